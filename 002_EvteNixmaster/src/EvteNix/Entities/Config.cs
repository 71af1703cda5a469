using System;

namespace EvteNix.Entities
{
    public class Config
    {
        public string UrlBaseStorage { get; set; }

        /// <summary>Momento de la última sincronización con el servidor.</summary>
        public static DateTime LastUpdate { get; set; }

        /// <summary>URL base del servicio (EDUCAMOS_SERVICIO_URL o el servidor local), terminada en "/".</summary>
        public string UrlServicioCole()
        {
            // The environment variable wins, and an empty or whitespace value falls back to the
            // local server.
            string url = Environment.GetEnvironmentVariable("EDUCAMOS_SERVICIO_URL");
            if (string.IsNullOrWhiteSpace(url)) url = "http://127.0.0.1:5080/";
            // The trailing "/" lets callers append relative paths such as
            // Resources.UrlObtenerFoto.
            return url.EndsWith("/") ? url : url + "/";
        }
    }
}
