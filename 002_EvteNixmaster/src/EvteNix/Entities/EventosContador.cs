/*
 * Carries two plain event counts, unread and past, with no logic.
 */
namespace EvteNix.Entities
{
    public class EventosContador
    {
        public int EventosNoLeidos { get; set; }
        public int EventosPasados { get; set; }
    }
}
