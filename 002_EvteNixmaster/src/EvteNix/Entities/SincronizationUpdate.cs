/*
 * Holds one boolean result, Status, with no further logic.
 */
namespace EvteNix.Entities
{
    public class SincronizationUpdate
    {
        public bool Status { get; set; }
    }
}
