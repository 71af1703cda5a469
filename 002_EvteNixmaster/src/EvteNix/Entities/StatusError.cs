/*
 * Holds one integer error code, ErrorCode, with no further logic.
 */
namespace EvteNix.Entities
{
    public class StatusError
    {
        public int ErrorCode { get; set; }
    }
}
