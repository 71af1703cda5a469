/*
 * Formats a date as dd/MM/yyyy with no time; "/" becomes the current culture's date separator.
 */
using System;

namespace AndroidFamiliasV2
{
    public static class DateHelper
    {
        public static string FormatDateTimeWithoutHour(DateTime fecha)
        {
            return fecha.ToString("dd/MM/yyyy");
        }
    }
}
