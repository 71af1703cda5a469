/*
 * Recurrence settings of a personal event, stored in SQLite and exchanged as JSON. It holds the
 * weekday flags and week count, the day and month options, the start and end choices, and the rule
 * and exception strings, side by side. The autoincrement IdLocal, ReunionId, AlumnoId and PadreId
 * are local only.
 */
using SQLite.Net.Attributes;
using Newtonsoft.Json;

namespace EvteNix.Entities
{
    public class EventoPersonalPeriodicidad
    {
        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int IdLocal { get; set; }

        public string Id { get; set; }
        
        [JsonIgnore]
        public string ReunionId { get; set; }
        
        [JsonIgnore]
        public string AlumnoId { get; set; }
        
        public int ColegioId { get; set; }
        public int FrecuenciaPeriodicidadId { get; set; }

        /// <summary>
        /// The D and M members are typed object and marked [Ignore], so they get no table column
        /// and survive only in JSON. A row read back from SQLite leaves them null.
        /// </summary>
        [Ignore]
        public object DPeriodico { get; set; }
        [Ignore]
        public object DTodos { get; set; }
        [Ignore]
        public object DNumeroDias { get; set; }
        /// <summary>
        /// Nullable so that a value absent from the JSON stays null and is stored as NULL, not as
        /// false or zero.
        /// </summary>
        public int? SNumeroSemanas { get; set; }
        public bool? SLunes { get; set; }
        public bool? SMartes { get; set; }
        public bool? SMiercoles { get; set; }
        public bool? SJueves { get; set; }
        public bool? SViernes { get; set; }
        public bool? SSabado { get; set; }
        public bool? SDomingo { get; set; }
        [Ignore]
        public object MDiaMes { get; set; }
        [Ignore]
        public object MDiaSemana { get; set; }
        [Ignore]
        public object MDia { get; set; }
        [Ignore]
        public object MNumeroMeses1 { get; set; }
        [Ignore]
        public object MOrdinalDia { get; set; }
        [Ignore]
        public object MDiaSemanaId { get; set; }
        [Ignore]
        public object MNumeroMeses2 { get; set; }
        public string IFechaComienzo { get; set; }
        public string FechaInicioRecurrencia { get; set; }
        /// <summary>
        /// Three end modes: no end, after INumeroRepeticiones occurrences, or at
        /// IFechaFinalizacion. Nothing here forces exactly one flag to be true.
        /// </summary>
        public bool? ISinFinalizacion { get; set; }
        public bool? IFinalizacionPorRepeticiones { get; set; }
        public int? INumeroRepeticiones { get; set; }
        public bool? IFinalizacionPorFecha { get; set; }
        public string IFechaFinalizacion { get; set; }
        /// <summary>
        /// The rule and its exceptions are kept as plain strings and are not parsed here.
        /// </summary>
        public string ReglaRecurrencia { get; set; }
        public string ExcepcionesRecurrencia { get; set; }

        [JsonIgnore]
        public string PadreId { get; set; }
    }
}
