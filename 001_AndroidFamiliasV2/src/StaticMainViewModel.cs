/*
 * Process-wide holder for the shared MainViewModel, which LoginActivity creates when null, plus
 * property names and an offline flag.
 */
using EvteNix.ViewModels;

namespace AndroidFamiliasV2
{
    public static class StaticMainViewModel
    {
        public static MainViewModel mainViewModel = null;
        public static string PROPERTY_PHOTO = "Foto";
        public static string PROPERTY_NOTIFICACIONES_TOTALES = "NotificacionesTotales";
        public static bool isOfflineSession = false;
    }
}
