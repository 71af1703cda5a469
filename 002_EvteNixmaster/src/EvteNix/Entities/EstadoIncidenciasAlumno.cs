/*
 * Groups IncidenciasAlumno changes into new, modified and removed lists, which Newtonsoft maps to
 * the JSON keys Nuevos, Modificados and Eliminados.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvteNix.Entities
{
    public class EstadoIncidenciasAlumno
    {
        [JsonProperty("Nuevos")]
        public List<IncidenciasAlumno> IncidenciasAlumnoNuevas { set; get; }

        [JsonProperty("Modificados")]
        public List<IncidenciasAlumno> IncidenciasAlumnoEditadas { set; get; }


        /// <summary>
        /// Removed entries are plain strings rather than IncidenciasAlumno objects.
        /// </summary>
        [JsonProperty("Eliminados")]
        public List<string> IncidenciasAlumnoEliminadas { set; get; }




    }

}
