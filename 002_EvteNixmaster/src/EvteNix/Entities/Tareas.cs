/*
 * Task or exam row in local SQLite and JSON. AlumnoId, PersonaId and FotoThumb are skipped by
 * JSON, while Guardar and EsAlumno exist only in memory.
 */
using System;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
    public class Tareas
    {
        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int IdLocal { get; set; }
        public string Id { get; set; }
        public string TareaId { get; set; }
        public string TareaLocalId { get; set; }
        [JsonIgnore]
        public string AlumnoId { get; set; }
        [JsonIgnore]
        public string PersonaId { get; set; }
        public string ColegioId { get; set; }
        public string EpgId { get; set; }
        public string RecipientsPersonaId { get; set; }
        public int TipoTareaId { get; set; }
        public string NombreCompleto { get; set; }
        public string NombreClaseMateria { get; set; }
        public string Descripcion { get; set; }
        public DateTime Fecha { get; set; }
        public DateTime? FechaEntrega { get; set; }
        /// <summary>
        /// Rows with Visto false are the ones Personas.LeerTareasYExamenesVistos counts.
        /// </summary>
        public bool Visto { get; set; }
        public string UrlPhoto { get; set; }
        public string UrlThumbnail { get; set; }
        [JsonIgnore]
        public byte[] FotoThumb { get; set; }

        /// <summary>Columna del estado de la tarea (la SQL usa EstadoTareaId).</summary>
        public int EstadoTareaId { get; set; }
        /// <summary>El mismo estado con el nombre que usa el código.</summary>
        [Ignore]
        public int EstadoId { get { return EstadoTareaId; } set { EstadoTareaId = value; } }

        /// <summary>
        /// Neither a column nor part of JSON, so it is false again whenever a row is read back.
        /// </summary>
        [Ignore, JsonIgnore]
        public bool Guardar { get; set; }
        [Ignore, JsonIgnore]
        public bool EsAlumno { get; set; }
    }
}
