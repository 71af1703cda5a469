/*
 * Holds two integer counters, MensajesNoLeidos and MensajesNoRespondidos.
 */
namespace EvteNix.Entities
{
    public class MensajesContadores
    {
        public int MensajesNoLeidos { get; set; }
        public int MensajesNoRespondidos { get; set; }
    }
}
