/*
 * Storage token whose expiry is kept as a round-trip "o" string. SQLite stores the string, which
 * is hidden from JSON. The DateTime view is computed from that string and is excluded from the
 * table.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
    public class TokenStorageFoto
    {
        private string _fechaExpiracionUtcString;
        public string Token { get; set; }
        [JsonIgnore]
        public string FechaExpiracionUtcString
        {
            get { return _fechaExpiracionUtcString; }
            set { _fechaExpiracionUtcString = value; }
        }

        private DateTime _fechaExpiracionUtc;
        [Ignore]
        public DateTime FechaExpiracionUtc
        {
            get
            {
                // RoundtripKind restores the Kind written by "o". For example, a Utc value saved
                // ending in Z reads back as Utc. With no string, the last value set is returned.
                if (!string.IsNullOrEmpty(FechaExpiracionUtcString))
                    return DateTime.Parse(FechaExpiracionUtcString, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                else
                    return _fechaExpiracionUtc;
            }
            set
            {
                // Setting the DateTime rewrites the string so both views stay in step. Setting the
                // string directly wins on the next read.
                _fechaExpiracionUtc = value;
                FechaExpiracionUtcString = _fechaExpiracionUtc.ToString("o", CultureInfo.InvariantCulture);
            }
        }
    }
}
