/*
 * School row in local SQLite, tied to a person by PersonaId, which JSON skips.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
    public class Colegios
    {
        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int IdLocal { get; set; }
        public int ColegioId { get; set; }
        public string Nombre { get; set; }
        public string CalendarioEscolarId { get; set; }
        [JsonIgnore]
        public string PersonaId { get; set; }
        /// <summary>
        /// Not stored. Usuario.Alumnos takes this list ahead of Usuario.Hijos whenever the selected
        /// school has one.
        /// </summary>
        [Ignore]
        public ObservableCollection<Personas> HijosColegio { get; set; }
    }
}
