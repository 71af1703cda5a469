/*
 * Token claims kept as a SQLite row, with a local autoincrement key hidden from JSON. nbf and exp
 * are int, so epoch-second values must fit in 32 bits.
 */
using SQLite.Net.Attributes;
using Newtonsoft.Json;

namespace EvteNix.Entities
{
    [JsonObject(Title = "RootObject")]
    public class RootToken
    {
        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int idLocal { get; set; }
        public string iss { get; set; }
        public string aud { get; set; }
        public int nbf { get; set; }
        public int exp { get; set; }
        public string nameid { get; set; }
        public string unique_name { get; set; }
        public string authmethod { get; set; }
        public string auth_time { get; set; }
    }
}
