/*
 * Builds an HttpClient whose default headers report whether the device has a tunnel network
 * interface. When MainViewModel.appStatusDB is 3 or 0, it scans every interface, adds a vpnCliente
 * header for a tunnel it finds, and sets a vpn header to true or false. Otherwise, or if the scan
 * throws, vpn is false.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using EvteNix.ViewModels;

namespace EvteNix
{
    public class NetHttpClient
    {
        public static HttpClient GetClient()
        {
            var webRequestHandler = new HttpClientHandler();

            var client = new HttpClient(webRequestHandler);
            try
            {
                if (MainViewModel.appStatusDB == 3 || MainViewModel.appStatusDB == 0)
                {
                    NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                    IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();

                    System.Net.NetworkInformation.UnicastIPAddressInformationCollection addresses;
                    bool vpn = false;
                    if (networkInterfaces != null)
                    {
                        foreach (NetworkInterface net in networkInterfaces)
                        {
                            if (net.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                            {
                                // A tunnel that has addresses reports only its first unicast
                                // address. This break leaves only the inner loop, so later
                                // interfaces are still scanned.
                                addresses = net.GetIPProperties().UnicastAddresses;
                                if (addresses.Count > 0)
                                {
                                    foreach (IPAddressInformation add in addresses)
                                    {
                                        vpn = true;
                                        client.DefaultRequestHeaders.Add("vpnCliente", add.Address.ToString());
                                        break;
                                    }
                                }
                                else
                                {
                                    // A tunnel with no unicast address still counts as a VPN and
                                    // sends placeholder text instead of an address. This break
                                    // ends the whole interface scan.
                                    vpn = true;
                                    client.DefaultRequestHeaders.Add("vpnCliente", "sin ip");
                                    break;
                                }
                            }
                        }
                    }
                    // The header value is lowercase text, and it is true only when at least one
                    // tunnel interface was seen.
                    string vpnS = "false";
                    if (vpn)
                        vpnS = "true";

                    client.DefaultRequestHeaders.Add("vpn", vpnS);
                }
                else
                {
                    client.DefaultRequestHeaders.Add("vpn", "false");
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading interface data falls back to reporting no VPN, so
                // the caller still receives a usable client.
                client.DefaultRequestHeaders.Add("vpn", "false");
            }

            return client;
        }
    }
}
