/*
 * Caps a count string for display: numbers above 99 become "99+", and any other text, including
 * non-numeric text, is returned unchanged.
 */
namespace AndroidFamiliasV2
{
    public static class NotificationsHelper
    {
        public static string getRealNotifications(string count)
        {
            int numero;
            if (int.TryParse(count, out numero) && numero > 99)
            {
                return "99+";
            }
            return count;
        }
    }
}
