/*
 * Report-card file row in local SQLite. AlumnoId, which JSON skips, is the filter
 * Personas.LeerBoletinesNoVistos loads rows by.
 */
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
    public class Boletines
    {
        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int IdLocal { get; set; }
        public string ClaseAlumnoBoletinId { get; set; }
        [JsonIgnore]
        public string AlumnoId { get; set; }
        public string NombreFichero { get; set; }
    }
}
