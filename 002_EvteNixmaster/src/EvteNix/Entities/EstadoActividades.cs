/*
 * Groups an activity change set: new and modified ActividadesPersona lists plus removed
 * identifiers, read under the JSON names Nuevos, Modificados and Eliminados.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EvteNix.Entities
{
   public class EstadoActividades
   {
      [JsonProperty(PropertyName="Nuevos")]
      public List<ActividadesPersona> ActividadesNuevas { get; set; }

      [JsonProperty(PropertyName = "Modificados")]
      public List<ActividadesPersona> ActividadesEditadas { get; set; }

      [JsonProperty(PropertyName = "Eliminados")]
      public List<string> ActividadesEliminadas { get; set; }
   }
}
