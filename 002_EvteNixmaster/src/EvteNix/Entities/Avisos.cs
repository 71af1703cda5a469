/*
 * Notice row for local SQLite and JSON, plus static date state for the notices screen that all
 * instances share.
 */
using System;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
    public class Avisos
    {
        /// <summary>Estado de la pantalla de avisos: última fecha recuperada y semana seleccionada.</summary>
        public static DateTime FechaRecuperada { get; set; }
        /// <summary>
        /// These are static, so there is one selected range per process, and until they are
        /// assigned they hold DateTime.MinValue.
        /// </summary>
        public static DateTime FechaSeleccionarInicio { get; set; }
        public static DateTime FechaSeleccionarFin { get; set; }

        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int IdLocal { get; set; }
        public string Id { get; set; }
        [JsonIgnore]
        public string AlumnoId { get; set; }
        public string Anuncio { get; set; }
        public string TextoAviso { get; set; }
        public string RutaAdjunto { get; set; }
        public DateTime FechaLocalidad { get; set; }
        /// <summary>
        /// Notices with Visto false are the ones Personas.LeerAvisosVistos counts.
        /// </summary>
        public bool Visto { get; set; }
    }
}
