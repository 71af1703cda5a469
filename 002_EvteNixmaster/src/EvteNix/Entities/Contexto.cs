/*
 * Groups the school, person, configuration, permission list and user that are read or written
 * together as one JSON object.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvteNix.Entities
{
    [JsonObject(Title = "RootObject")]
    public class Contexto
    {
        public Colegios Colegio { get; set; }
        public Personas Persona { get; set; }
        public Config Config { get; set; }
        public List<Permisos> Permisos { get; set; }
        public Usuario Usuario { get; set; }
    }
}
