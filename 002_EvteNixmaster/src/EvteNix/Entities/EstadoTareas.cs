using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EvteNix.Entities
{
    public class EstadoTareas
    {
        [JsonProperty("Nuevos")]
        public List<Tareas> TareasNuevas { get; set; }
        [JsonProperty("Modificados")]
        public List<Tareas> TareasEditadas { get; set; }
        [JsonProperty("Eliminados")]
        public List<string> TareasEliminadas { get; set; }

        /// <summary>Movimiento de tarea sin tipar (otra versión del API), se convierte con TratarJSON.</summary>
        public object TareasModificadas { get; set; }
        public bool IsError { get; set; }
        public DateTime ServerDateTime { get; set; }
    }
}
