/*
 * Two process-wide mutable strings, both starting as "NO".
 */
namespace EvteNix.IServices
{
    public static class CategoriaPreferencias
    {
        public static string UltimaSincroTareas = "NO";
        public static string RealUltimaSincroTareas = "NO";
    }
}
