/*
 * Circular row in local SQLite and JSON, tied to a student by the locally set AlumnoId.
 */
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
    public class Circulares
    {
        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int IdLocal { get; set; }
        public string Id { get; set; }
        [JsonIgnore]
        public string AlumnoId { get; set; }
        public string Asunto { get; set; }
        public string FechaPublicacionFormat { get; set; }
        public string Fichero { get; set; }
        /// <summary>
        /// False counts as unread, both in the database count of LeerCircularesLeidas and in the
        /// in-memory count of LeerCircularesVistas.
        /// </summary>
        public bool Leida { get; set; }
    }
}
