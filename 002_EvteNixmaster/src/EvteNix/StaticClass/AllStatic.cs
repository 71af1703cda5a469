/*
 * Process-wide statics: cached byte buffers, a message flag, an NTP-backed clock, URI encoding and
 * week-start arithmetic.
 */
using System;

namespace EvteNix.StaticClass
{
    public static class AllStatic
    {
        public const string NONE = "NONE";
        public static byte[] BytesModelUsuario;
        public static byte[] BytesFotosHijos;
        public static bool traerMensajes = true;
        private static DateTime? _fechaNTP;

        public static DateTime FechaNTP
        {
            // Falls back to the device clock until a value is assigned.
            get { return _fechaNTP ?? DateTime.Now; }
            set { _fechaNTP = value; }
        }

        public static string Encode(string texto)
        {
            // A null input becomes an empty string.
            return Uri.EscapeDataString(texto ?? "");
        }

        public static DateTime InicioSemana(DateTime fecha)
        {
            // The week starts on Monday: Sunday (0) goes back 6 days, Wednesday (3) goes back 2,
            // and the time of day is dropped.
            int dias = ((int)fecha.DayOfWeek + 6) % 7;
            return fecha.Date.AddDays(-dias);
        }
    }
}
