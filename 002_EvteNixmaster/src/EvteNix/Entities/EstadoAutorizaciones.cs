/*
 * Defines an authorization change set, with new, edited and removed entries under the JSON names
 * Nuevos, Editados and Eliminados. It also defines a payload that pairs an activity id with a
 * student id, both set by its constructor.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EvteNix.Entities
{
   public class EstadoAutorizaciones
   {
      [JsonProperty(PropertyName="Nuevos")]
      public List<Autorizaciones> AutorizacionesNuevas { get; set; }

      [JsonProperty(PropertyName = "Editados")]
      public List<Autorizaciones> AutorizacionesEditadas { get; set; }

      [JsonProperty(PropertyName = "Eliminados")]
      public List<string> AutorizacionesEliminadas { get; set; }
   }

   public class NuevaAutorizacion
   {
      public NuevaAutorizacion(string actividadId , string alumnoId)
      {
         this.actividadId = actividadId;
         this.alumnoId = alumnoId;
      }

      public string actividadId { get; set; }
      public string alumnoId { get; set; }
   }
}
