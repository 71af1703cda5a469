/*
 * Holds one string property, File, with no further logic.
 */
namespace EvteNix.Entities
{
    public class Foto
    {
        public string File { get; set; }
    }
}
