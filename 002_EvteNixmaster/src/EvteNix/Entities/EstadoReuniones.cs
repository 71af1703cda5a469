/*
 * Meeting delta with the same JSON keys as circulars: Nuevos, Modificados and Eliminados.
 * Deletions arrive as bare identifiers.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvteNix.Entities
{
    public class EstadoReuniones
    {
        [JsonProperty("Nuevos")]
        public List<Reuniones> ReunionesNuevas { get; set; }
        [JsonProperty("Modificados")]
        public List<Reuniones> ReunionesEditadas { get; set; }
        [JsonProperty("Eliminados")]
        public List<string> ReunionesEliminadas { get; set; }
    }
}
