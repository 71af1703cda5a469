/*
 * Forum entry row in local SQLite and JSON. Guardar is neither stored nor serialized, so it lives
 * only on the object in memory.
 */
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
    public class Foro
    {
        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int IdLocal { get; set; }
        public string EpgId { get; set; }
        public string FromPersonaId { get; set; }
        public int Adjunto { get; set; }
        [Ignore, JsonIgnore]
        public bool Guardar { get; set; }
    }
}
