/*
 * Attendee record used both as JSON and as a local SQLite row. IdLocal, ReunionId and PadreId
 * carry JsonIgnore, so they stay local. The two [Ignore] role members are exchanged in JSON but
 * get no table column.
 */
using SQLite.Net.Attributes;
using Newtonsoft.Json;

namespace EvteNix.Entities
{
    public class Asistente
    {
        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int IdLocal { get; set; }

        [JsonIgnore]
        public string ReunionId { get; set; }
        public string EventoPersonalAsistenteId { get; set; }
        public string EventoPersonalId { get; set; }
        public int ColegioId { get; set; }
        public bool EsPeriodico { get; set; }

        public bool Rechazado { get; set; }
        /// <summary>
        /// The C# name differs because a member cannot share its enclosing class's name. The JSON
        /// key stays "Asistente".
        /// </summary>
        [JsonProperty(PropertyName = "Asistente")]
        public bool _asistente { get; set; }
        public string TipoEventoPersonal { get; set; }
        public string FechasRechazadas { get; set; }
        [JsonIgnore]
        public string PadreId { get; set; }
        public string Id { get; set; }
        public string Nombre { get; set; }
        public string Apellidos { get; set; }
        public string NombreClase { get; set; }
        public int TipoPersona { get; set; }

        [Ignore]
        public object RolesPersona { get; set; }
        [Ignore]
        public object RolesPersonalStr { get; set; }


    }
}
