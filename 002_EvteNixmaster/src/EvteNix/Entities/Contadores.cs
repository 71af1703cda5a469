using System.Collections.Generic;

namespace EvteNix.Entities
{
    /// <summary>Contadores de aprendizaje de un alumno (api/Contador/ContadoresAprendizaje): pares clave/valor.</summary>
    public class Contadores : List<EstadosInt>
    {
    }
}
