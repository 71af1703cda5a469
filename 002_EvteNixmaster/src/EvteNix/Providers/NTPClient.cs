/*
 * Queries an NTP server over UDP and returns the server's transmit time as local time, or null on
 * a timeout or on any exception. GetTime records whether the last call got an answer.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace EvteNix.Providers
{
    public class NTPClient
    {
        public bool GetTime { get; set; }

        public string Servidor
        {
            // EDUCAMOS_NTP holds "host" or "host:port"; when it is unset, the loopback address is
            // used.
            get { return Environment.GetEnvironmentVariable("EDUCAMOS_NTP") ?? "127.0.0.1"; }
        }

        public async Task<DateTime?> ObtenerHora(int milisegundos = 1000)
        {
            try
            {
                using (var udp = new UdpClient())
                {
                    var peticion = new byte[48];
                    // 0x1B sets NTP version 3 in client mode, and the other 47 bytes stay zero.
                    peticion[0] = 0x1B;
                    var partes = Servidor.Split(':');
                    // The port defaults to 123. A non-numeric port makes int.Parse throw, which
                    // ends in the catch.
                    udp.Connect(partes[0], partes.Length > 1 ? int.Parse(partes[1]) : 123);
                    await udp.SendAsync(peticion, peticion.Length);
                    var recibir = udp.ReceiveAsync();
                    if (await Task.WhenAny(recibir, Task.Delay(milisegundos)) != recibir)
                    {
                        GetTime = false;
                        return null;
                    }
                    var datos = recibir.Result.Buffer;
                    // Bytes 40 to 47 are the transmit timestamp: big-endian whole seconds since
                    // 1900, followed by a 32-bit fraction.
                    ulong segundos = (ulong)datos[40] << 24 | (ulong)datos[41] << 16 | (ulong)datos[42] << 8 | datos[43];
                    ulong fraccion = (ulong)datos[44] << 24 | (ulong)datos[45] << 16 | (ulong)datos[46] << 8 | datos[47];
                    // Example: a fraction of 0x80000000 adds 2147483648 × 1000 / 4294967296 = 500
                    // ms.
                    var milis = segundos * 1000 + fraccion * 1000 / 0x100000000L;
                    GetTime = true;
                    return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milis).ToLocalTime();
                }
            }
            catch (Exception)
            {
                GetTime = false;
                return null;
            }
        }
    }
}
