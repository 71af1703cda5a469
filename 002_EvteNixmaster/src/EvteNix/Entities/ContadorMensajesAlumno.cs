/*
 * Carries a single integer: a student's count of unseen messages.
 */
namespace EvteNix.Entities
{
    public class ContadorMensajesAlumno
    {
        public int MensajesNoVistos { get; set; }
    }
}
