/*
 * Interview row in local SQLite and JSON, with two computed display strings that are neither
 * stored nor serialized.
 */
using System;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
    public class Entrevistas
    {
        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int IdLocal { get; set; }
        public string Id { get; set; }
        public string EntrevistaPadreId { get; set; }
        [JsonIgnore]
        public string AlumnoId { get; set; }
        public string Asunto { get; set; }
        public string Descripcion { get; set; }
        public string DescripcionAsistentes { get; set; }
        public string Lugar { get; set; }
        public DateTime FechaInicio { get; set; }
        public DateTime FechaFin { get; set; }
        public bool Rechazado { get; set; }

        /// <summary>
        /// Uses the long date pattern of the current culture; Ignore keeps it out of the table and
        /// JsonIgnore keeps it out of JSON.
        /// </summary>
        [Ignore, JsonIgnore]
        public string FechaInicioFormat => FechaInicio.ToString("D");

        /// <summary>
        /// The end time is shown only when it is later than the start: 09:00 and 09:30 give "09:00
        /// - 09:30", while equal times give "09:00".
        /// </summary>
        [Ignore, JsonIgnore]
        public string HoraInicioFinFormat => FechaInicio.ToString("HH:mm") + (FechaFin > FechaInicio ? " - " + FechaFin.ToString("HH:mm") : "");
    }
}
