/*
 * Deserializes a two-item tuple into named properties: Item1 is the school name and Item2 its list
 * of children.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvteNix.Entities
{
    [JsonObject(Title = "RootObject")]
    public class HijosColegio
    {
        [JsonProperty("Item1")]
        public string nombre_colegio { get; set; }
        [JsonProperty("Item2")]
        public List<Personas> hijos_colegio { get; set; }
    }
}
