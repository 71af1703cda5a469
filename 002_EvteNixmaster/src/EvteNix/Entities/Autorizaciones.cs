/*
 * Authorization row kept in local SQLite and read from JSON. AlumnoId is skipped by JSON and is
 * the key Personas.LeerAutorizacionesVistas filters and updates by.
 */
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
    public class Autorizaciones
    {
        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int IdLocal { get; set; }
        public string ActividadId { get; set; }
        [JsonIgnore]
        public string AlumnoId { get; set; }
        public string Titulo { get; set; }
        public string FechaYLugar { get; set; }
        public string Descripcion { get; set; }
        public string RutaAdjunto { get; set; }
        /// <summary>
        /// False means pending; signing sets it to true both in memory and in the table.
        /// </summary>
        public bool Autorizada { get; set; }
    }
}
