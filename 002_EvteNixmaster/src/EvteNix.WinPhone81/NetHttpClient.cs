/*
 * Returns a new HttpClient over a default handler, without adding any default request headers.
 */
using System.Net.Http;
using System.Net.Security;
using System.Net.Http.Headers;

namespace EvteNix
{
    public class NetHttpClient
    {
        public static HttpClient GetClient()
        {
            var webRequestHandler = new HttpClientHandler();
            return new HttpClient(webRequestHandler);
        }
    }
}
