/*
 * Holds one integer counter, RecibosNoVistos, with no further logic.
 */
namespace EvteNix.Entities
{
    public class RecibosContador
    {
        public int RecibosNoVistos { get; set; }
    }
}
