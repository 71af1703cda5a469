/*
 * Circular delta whose JSON keys are Nuevos, Modificados and Eliminados, mapped onto longer
 * property names. Deletions arrive as identifier strings only.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvteNix.Entities
{
    public class EstadoCirculares
    {
        [JsonProperty("Nuevos")]
        public List<Circulares> CircularesNuevas { get; set; }
        [JsonProperty("Modificados")]
        public List<Circulares> CircularesEditadas { get; set; }
        [JsonProperty("Eliminados")]
        public List<string> CircularesEliminadas { get; set; }
    }
}
