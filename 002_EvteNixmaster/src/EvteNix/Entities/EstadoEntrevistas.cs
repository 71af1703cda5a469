/*
 * Holds Entrevistas changes in three lists; the Newtonsoft attributes map them to the JSON keys
 * Nuevos, Modificados and Eliminados.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvteNix.Entities
{
    public class EstadoEntrevistas
    {
        [JsonProperty("Nuevos")]
        public List<Entrevistas> EntrevistasNuevas { set; get; }

        [JsonProperty("Modificados")]
        public List<Entrevistas> EntrevistasEditadas { set; get; }


        /// <summary>
        /// Removals carry only strings, not whole Entrevistas objects.
        /// </summary>
        [JsonProperty("Eliminados")]
        public List<string> EntrevistasEliminadas { set; get; }




    }
}
