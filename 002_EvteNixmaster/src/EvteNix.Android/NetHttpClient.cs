/*
 * Builds an HttpClient that accepts gzip or deflate responses and tags every request with headers
 * reporting whether the device looks connected through a VPN. GetClient first scans the .NET
 * network interfaces for tunnel interfaces. If none carries an address, it falls back to
 * IsVpnActiveNougat, which asks Android's ConnectivityManager. The result always ends up in a
 * "vpn" header, even when detection throws.
 */
using System;
using System.Text;
using System.Net.Http;
using System.Net.Security;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net;
using Android.Net;
using Android.OS;
using Android.Content;

namespace EvteNix
{
    public class NetHttpClient
    {
        public static HttpClient GetClient()
        {
            var webRequestHandler = new HttpClientHandler();
            // Decompression is only switched on when the handler supports it.
            if (webRequestHandler.SupportsAutomaticDecompression)
            {
                webRequestHandler.AutomaticDecompression = System.Net.DecompressionMethods.GZip |
                                                           System.Net.DecompressionMethods.Deflate;
            }

            var client = new HttpClient(webRequestHandler);
            // The Accept-Encoding value matches the two methods enabled above.
            client.DefaultRequestHeaders.Add("Accept-Encoding", "gzip,deflate");
            try
            {
                NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();

                System.Net.NetworkInformation.UnicastIPAddressInformationCollection addresses;
                bool vpn = false;
                if (networkInterfaces != null)
                {
                    // Each tunnel interface that has unicast addresses adds its first address as a
                    // "vpnCliente" value. Several tunnel interfaces therefore add several values.
                    foreach (NetworkInterface net in networkInterfaces)
                    {
                        
                        if (net.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        {
                            addresses = net.GetIPProperties().UnicastAddresses;
                            if (addresses.Count > 0)
                            {
                                foreach (IPAddressInformation add in addresses)
                                {
                                    vpn = true;
                                    
                                        client.DefaultRequestHeaders.Add("vpnCliente", add.Address.ToString());
                                    // Only the first address of each interface is used.
                                    break;
                                }
                            }
                        }
                    }
                }
                // The Android check only runs when no tunnel address was found. A VPN found this
                // way has no address, so the header says "sin ip".
                if (!vpn)
                {
                    vpn = IsVpnActiveNougat();
                    if(vpn)
                        client.DefaultRequestHeaders.Add("vpnCliente", "sin ip");
                }
                string vpnS = "false";
                if (vpn)
                    vpnS = "true";

                client.DefaultRequestHeaders.Add("vpn", vpnS);
            }
            catch (Exception ex)
            {
                // If anything above throws, the request is still sent with vpn set to false.
                client.DefaultRequestHeaders.Add("vpn", "false");
            }

            return client;
        }


        public static bool IsVpnActiveNougat()
        {
            // The context comes from Xamarin.Forms.
            Context ctx = Xamarin.Forms.Forms.Context;
            bool isVpn = false;
            // Below Nougat (API 24) no check is made, and the method returns false.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Nougat)
            {
                ConnectivityManager cm = (ConnectivityManager)ctx.GetSystemService(Context.ConnectivityService);

                Network[] networks = cm.GetAllNetworks();

                // The loop does not stop early: any network with a VPN transport makes the result
                // true.
                foreach (Network network in networks)
                {
                    NetworkCapabilities capabilities = cm.GetNetworkCapabilities(network);

                    if (capabilities.HasTransport(TransportType.Vpn))
                    {
                        isVpn = true;
                    }
                }
            }
            return isVpn;
        }
    }
}
