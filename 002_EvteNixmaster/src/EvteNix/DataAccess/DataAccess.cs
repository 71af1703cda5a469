/*
 * Sends GET and POST requests through one shared HttpClient and returns the body as text or as a
 * stream. The parameters string is not added to the URL; each name=value pair becomes a request
 * header instead. On a non-success status, EnsureSuccessStatusCode throws HttpRequestException, so
 * callers get an exception rather than the error body.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvteNix.DataAccess
{
    public static class DataAccess
    {
        private static readonly HttpClient cliente = new HttpClient();

        private static HttpRequestMessage Peticion(HttpMethod metodo, string url, string parameters)
        {
            var peticion = new HttpRequestMessage(metodo, url);
            foreach (var parametro in (parameters ?? "").Split('&'))
            {
                // Example: "token=abc&lang=es" adds the headers token: abc and lang: es. A piece
                // with no '=', or one that starts with '=', is skipped. A value keeps any further
                // '=' characters.
                int igual = parametro.IndexOf('=');
                if (igual > 0)
                {
                    peticion.Headers.TryAddWithoutValidation(parametro.Substring(0, igual), parametro.Substring(igual + 1));
                }
            }
            return peticion;
        }

        public static async Task<Stream> GETStream(string url, string parameters, CancellationTokenSource cts)
        {
            // Only GETStream can be canceled; a null source means no cancellation.
            var respuesta = await cliente.SendAsync(Peticion(HttpMethod.Get, url, parameters), cts?.Token ?? CancellationToken.None);
            respuesta.EnsureSuccessStatusCode();
            return await respuesta.Content.ReadAsStreamAsync();
        }

        public static async Task<string> GET(string url, string parameters)
        {
            var respuesta = await cliente.SendAsync(Peticion(HttpMethod.Get, url, parameters));
            respuesta.EnsureSuccessStatusCode();
            return await respuesta.Content.ReadAsStringAsync();
        }

        public static async Task<string> POST(string url, string json, string parameters)
        {
            var peticion = Peticion(HttpMethod.Post, url, parameters);
            peticion.Content = new StringContent(json ?? "", Encoding.UTF8, "application/json");
            var respuesta = await cliente.SendAsync(peticion);
            respuesta.EnsureSuccessStatusCode();
            return await respuesta.Content.ReadAsStringAsync();
        }
    }
}
