/*
 * Activity row for the local SQLite table and for JSON. IdLocal and PersonaId are skipped by JSON,
 * so PersonaId has to be set locally before per-person queries can find the row.
 */
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
    public class ActividadesPersona
    {
        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int IdLocal { get; set; }
        public string IdConcepto { get; set; }
        [JsonIgnore]
        public string PersonaId { get; set; }
        public string Actividad { get; set; }
        public string DescripcionActividad { get; set; }
        public string FechaLimiteInscripcionFormat { get; set; }
        /// <summary>
        /// Rows with Inscrito false are the ones Personas.LeerActividadesVistas counts as pending.
        /// </summary>
        public bool Inscrito { get; set; }
    }
}
