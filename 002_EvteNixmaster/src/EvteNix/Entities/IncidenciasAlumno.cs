/*
 * Incident row for a student in local SQLite and JSON. AlumnoId is set locally, and IsChecked
 * lives only in memory.
 */
using System;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
    public class IncidenciasAlumno
    {
        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int IdLocal { get; set; }
        public string IncidenciaAlumnoId { get; set; }
        public string IncidenciaAlumnoDetalleId { get; set; }
        [JsonIgnore]
        public string AlumnoId { get; set; }
        public string IncidenciaNombre { get; set; }
        public string MateriaNombre { get; set; }
        public string ProfesorNombreApellidos { get; set; }
        public string ComentarioProfesor { get; set; }
        public DateTime Fecha { get; set; }
        public string HoraInicioFormat { get; set; }
        public bool Justificable { get; set; }
        /// <summary>
        /// Null means undecided. Personas.JustificarIncidenciaVista counts a justifiable row as
        /// pending when this is null or false.
        /// </summary>
        public bool? Justificada { get; set; }
        [Ignore, JsonIgnore]
        public bool IsChecked { get; set; }
    }
}
