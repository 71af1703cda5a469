/*
 * Pairs a task list with a forum list, both starting empty rather than null.
 */
using System.Collections.Generic;

namespace EvteNix.Entities
{
    public class TareasContador
    {
        public List<Tareas> Tareas { get; set; } = new List<Tareas>();
        public List<Foro> Foros { get; set; } = new List<Foro>();
    }
}
