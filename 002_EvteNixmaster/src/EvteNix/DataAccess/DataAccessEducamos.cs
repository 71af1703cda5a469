/*
 * Sends HTTP requests through the DataAccess helper and turns JSON responses into typed values, so
 * callers get a default value instead of an exception. CallURL picks a GET or POST path from the
 * tipo text. ObtenerFoto builds a photo URL from a base address plus a resource path.
 * DownloadImageAsync fetches raw bytes with its own HttpClient. A token is handed to DataAccess as
 * an "Authorization=token" string.
 */
using EvteNix.Properties;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvteNix.DataAccess
{
    public class DataAccessEducamos
    {
        /// <summary>
        /// The tipo check ignores case through ToUpper, so "get" behaves like "GET". Any other
        /// verb, such as "PUT", returns default(T), which is null for reference types.
        /// </summary>
        public static async Task<T> CallURL<T>(string url, string tipo, object objectParameters = null, string token = null, CancellationTokenSource cts = null)
        {
            try
            {
                // A null objectParameters serializes to the JSON text "null".
                string json = JsonConvert.SerializeObject(objectParameters);
                string parameters = "";
                if (!String.IsNullOrEmpty(token))
                {
                    parameters = String.Format("Authorization={0}", token);
                }
                if (tipo.ToUpper().Equals("GET"))
                {
                    // The stream is deserialized directly, without first being read into a string,
                    // and the stream and both readers are disposed when the block exits.
                    using (Stream stream = await DataAccess.GETStream(url, parameters, cts))
                    using (var sr = new StreamReader(stream))
                    using (var reader = new JsonTextReader(sr))
                    {
                        var serializer = new JsonSerializer();
                        return serializer.Deserialize<T>(reader);
                    }
                }
                else if (tipo.ToUpper().Equals("POST"))
                {
                    string val = await DataAccess.POST(url, json, parameters);
                    return JsonConvert.DeserializeObject<T>(val);
                }
                else
                {
                    return default(T);
                }
            }
            catch (WebException) { return default(T); }
            catch (JsonException) { return default(T); }
            catch (Exception) { return default(T); }
        }


        public static async Task<byte[]> ObtenerFoto(string token, string personaId, string urlSc)
        {
            String url = urlSc + Resources.UrlObtenerFoto;
            try
            {
                url += String.Format("?personaId={0}", personaId);
                string parameters = String.Format("Authorization={0}", token);
                var val = await DataAccess.GET(url, parameters);
                // Newtonsoft reads a byte[] from a base64 JSON string, so the response must be a
                // quoted base64 value.
                return JsonConvert.DeserializeObject<byte[]>(val);
            }
            catch (Exception)
            {
                // Any failure returns an empty array rather than null, unlike DownloadImageAsync.
                return new byte[0];
            }
        }

        public static async Task<byte[]> DownloadImageAsync(string source)
        {
            using (HttpClient client = new HttpClient())
            {
                // A server slower than five seconds cancels the request, which is caught below and
                // yields null.
                client.Timeout = TimeSpan.FromSeconds(5);
                using (MemoryStream ms = new MemoryStream())
                {
                    try
                    {
                        // For example, ".../img-h/a.jpg" becomes ".../img/a.jpg".
                        if (source.Contains("-h/"))
                        {
                            source = source.Replace("-h/", "/");
                        }
                        HttpResponseMessage response = null;
                        try
                        {
                            response = await client.GetAsync(source);
                            response.EnsureSuccessStatusCode();
                        }
                        catch (Exception) { /* If there are errors in the request, just ignore it. */return null; }
                        // This line is only reached when the status code indicates success.
                        return await response.Content.ReadAsByteArrayAsync();
                    }
                    catch (HttpRequestException) { }
                    catch (IOException) { }
                    catch (ArgumentException) { }
                }
            }
            // This is reached when reading the body throws one of the three caught exception
            // types.
            return null;
        }

    }
}
