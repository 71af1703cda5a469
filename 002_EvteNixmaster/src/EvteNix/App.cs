/*
 * Holds one process-wide push token string in a static property that any code can read or replace.
 */
namespace EvteNix
{
    public static class App
    {
        public static string TokenPush { get; set; }
    }
}
