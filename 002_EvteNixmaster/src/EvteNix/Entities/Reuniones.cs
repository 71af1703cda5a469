/*
 * Meeting row in local SQLite and JSON, with memory-only extras (rejected dates and recurrence)
 * and computed display strings. Clone returns a shallow copy.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
    public class Reuniones
    {
        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int IdLocal { get; set; }
        public string Id { get; set; }
        public string ReunionPadreId { get; set; }
        [JsonIgnore]
        public string PadreId { get; set; }
        public string Asunto { get; set; }
        public string Descripcion { get; set; }
        public string DescripcionAsistentes { get; set; }
        public string Lugar { get; set; }
        public DateTime FechaInicio { get; set; }
        /// <summary>
        /// Stored as text, unlike FechaInicio, and parsed only when HoraInicioFinFormat is read.
        /// </summary>
        public string FechaFin { get; set; }
        public bool Rechazado { get; set; }
        [Ignore]
        public List<DateTime> FechasRechazadas { get; set; }
        [Ignore]
        public EventoPersonalPeriodicidad EventoPersonalPeriodicidad { get; set; }

        /// <summary>Fecha larga de la cultura actual, p. ej. "lunes, 5 de marzo de 2018".</summary>
        [Ignore, JsonIgnore]
        public string FechaInicioFormat => FechaInicio.ToString("D");

        [Ignore, JsonIgnore]
        public string HoraInicioFinFormat
        {
            get
            {
                DateTime fin;
                // The end time appears only if FechaFin parses in the current culture, with no
                // check that it comes after the start. A start at 09:00 with "10:30" gives "09:00
                // - 10:30"; null or unparsable text gives "09:00".
                return FechaInicio.ToString("HH:mm") + (DateTime.TryParse(FechaFin, out fin) ? " - " + fin.ToString("HH:mm") : "");
            }
        }

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the FechasRechazadas list and the
        /// EventoPersonalPeriodicidad object with the original.
        /// </summary>
        public Reuniones Clone() => (Reuniones)MemberwiseClone();
    }
}
