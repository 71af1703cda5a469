/*
 * Route for a student: its name and stop type, whether the student is at school, and the list of
 * stops.
 */
using System.Collections.Generic;

namespace EvteNix.Entities
{
    public class RutaAlumno
    {
        public string RutaNombre { get; set; }
        public int TipoParadaRutaId { get; set; }
        public bool EstaEnColegio { get; set; }
        public List<ParadaList> ParadaList { get; set; }
    }
}
