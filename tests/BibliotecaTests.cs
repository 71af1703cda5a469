extern alias Tizen;
extern alias WinPhone81;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using EvteNix.DataAccess;
using EvteNix.Entities;
using EvteNix.Utils;
using EvteNix.ViewModels;
using Microsoft.AspNetCore.Builder;
using SQLite.Net.Platform.XamarinAndroid;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>The library's utilities and platform heads, called as their callers would.</summary>
    public class BibliotecaTests : IAsyncLifetime
    {
        WebApplication servicio;
        MainViewModel vm;

        public Task InitializeAsync()
        {
            // xUnit makes a new instance for every test, so each test gets its own service. Port 0
            // lets the OS pick a free port. The environment variable points the library at that
            // port.
            servicio = Server.Servicio.Iniciar("http://127.0.0.1:0/");
            Environment.SetEnvironmentVariable("EDUCAMOS_SERVICIO_URL", Server.Servicio.Direccion(servicio));
            return Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            // Some tests stop the service early to simulate a failed sync, so it may already be
            // stopped here.
            await servicio.StopAsync();
        }

        /// <summary>
        /// Kept so a second MainViewModel can reopen the same database as a restarted app would.
        /// </summary>
        string baseDatos;

        /// <summary>The library used directly, as the README's example: open the database, log in, synchronize.</summary>
        async Task IniciarSesion(string colegio = "colegio-sanjose", string dominio = "")
        {
            // A fresh folder on every call, so each test starts from an empty database.
            string carpeta = Path.Combine(Path.GetTempPath(), "educamos-lib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            baseDatos = Path.Combine(carpeta, "Padres.sqlite");
            vm = new MainViewModel();
            await vm.conectarDb(new SQLitePlatformAndroidN(), baseDatos);
            // The login call reports success as 1, not true.
            Assert.Equal(1, await vm.IniciarSesion("padre", "1234", colegio, dominio));
            Assert.True(await vm.Sincronizar());
            await vm.GuardarDatosUsuario();
        }

        [Fact]
        public async Task TheTimeComesFromTheNtpServerOfTheSettingOrElseFromTheLocalClock()
        {
            // A one-shot NTP server on loopback. Port 0 gives a free port, and the library is sent
            // there through EDUCAMOS_NTP.
            using (var ntp = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
            {
                var hora = new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Utc);
                var respuesta = Task.Run(async () =>
                {
                    var peticion = await ntp.ReceiveAsync();
                    var datos = new byte[48];
                    // Byte 0 of an NTP packet is 0x1C: leap indicator 0, version 3, mode 4
                    // (server).
                    datos[0] = 0x1C;
                    // NTP counts seconds from 1900-01-01 UTC. For example, 1900-01-01 00:01:00 is
                    // 60, sent as bytes 00 00 00 3C. A uint holds this count until early 2036, so
                    // 2031 fits.
                    uint segundos = (uint)(hora - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    // The transmit timestamp's seconds go big-endian into bytes 40 to 43. The
                    // fraction bytes stay zero.
                    datos[40] = (byte)(segundos >> 24); datos[41] = (byte)(segundos >> 16); datos[42] = (byte)(segundos >> 8); datos[43] = (byte)segundos;
                    await ntp.SendAsync(datos, datos.Length, peticion.RemoteEndPoint);
                });
                Environment.SetEnvironmentVariable("EDUCAMOS_NTP", "127.0.0.1:" + ((System.Net.IPEndPoint)ntp.Client.LocalEndPoint).Port);
                try
                {
                    // ObtenerFechaNTP returns local time, so the UTC time sent is compared after
                    // ToLocalTime.
                    Assert.Equal(hora.ToLocalTime(), await new MainViewModel().ObtenerFechaNTP());
                    // Nothing answers on loopback port 9. The library must then fall back to the
                    // local clock, checked within 5 seconds.
                    Environment.SetEnvironmentVariable("EDUCAMOS_NTP", "127.0.0.1:9");
                    Assert.True(Math.Abs((await new MainViewModel().ObtenerFechaNTP() - DateTime.Now).TotalSeconds) < 5);
                }
                finally
                {
                    // Cleared even on failure, so no other test reads this server's address.
                    Environment.SetEnvironmentVariable("EDUCAMOS_NTP", null);
                }
            }
        }

        [Fact]
        public async Task MessagesComePageByPageAndAreReadBackLocallyPageByPage()
        {
            await IniciarSesion();
            Assert.Equal(10, (await vm.obtenerMensajesUsuarioLoggeado(false, 1, 10)).Count);
            // Kept so the local read can be compared with it in the same order.
            var enLinea = (await vm.obtenerMensajesUsuarioLoggeado(false, 2, 10)).Select(m => m.Asunto).ToList();
            Assert.Equal(13, enLinea.Count);
            Assert.Equal(10, (await vm.obtenerMensajesUsuarioLoggeado(true, 1, 10)).Count);
            // A local read of page 2 must give the same subjects in the same order as the online
            // read.
            Assert.Equal(enLinea, (await vm.obtenerMensajesUsuarioLoggeado(true, 2, 10)).Select(m => m.Asunto));
        }

        [Fact]
        public async Task BirthdaysComeWithTheirPhotos()
        {
            await IniciarSesion();
            var cumpleannos = await vm.CargarCumpleanos(false);
            Assert.Equal(new[] { "Lucía", "Pablo" }, cumpleannos.Select(c => c.Nombre));
            // 89 50 4E 47 is the start of the PNG signature, so each birthday carries an actual
            // image.
            Assert.All(cumpleannos, c => Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, c.Foto.Take(4)));
            Assert.Equal(2, (await vm.CargarCumpleanos(true)).Count);
            await servicio.StopAsync();   // a sync that fails keeps the stored ones
            // Run with the service down. The stored birthdays must survive the failed sync.
            await vm.CargarCumpleanos(false);
            Assert.Equal(2, (await vm.CargarCumpleanos(true)).Count);
        }

        [Fact]
        public async Task ReportCardsAreListedAndOnesPdfDownloaded()
        {
            await IniciarSesion();
            vm.HijoSelected = vm.Usuario.PK_Colegio.HijosColegio.First(h => h.PersonaId == "5101");
            var boletines = await vm.ReadBoletines("5101", vm.Usuario);
            Assert.Equal(new[] { "boletin-1ev-lucia.pdf", "boletin-2ev-lucia.pdf" }, boletines.Select(b => b.NombreFichero));
            var pdf = await vm.ObtenerBoletines(boletines[0]);
            // A PDF file starts with "%PDF".
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
            await servicio.StopAsync();   // a sync that fails keeps the stored ones
            Assert.Equal(boletines.Select(b => b.NombreFichero), (await vm.ReadBoletines("5101", vm.Usuario)).Select(b => b.NombreFichero));
        }

        [Fact]
        public async Task AChildsListsAreReadWithNoChildSelected()
        {
            await IniciarSesion();
            Assert.Null(vm.HijoSelected);
            // Expected counts come from the same fixture the service loads, so this test follows
            // any edit to colegio.json.
            var lucia = Server.Datos.Cargar(Path.Combine(AppContext.BaseDirectory, "colegio.json"), DateTime.Today).Alumno("5101");
            Assert.Equal(lucia.Boletines.Count, (await vm.ReadBoletines("5101", vm.Usuario)).Count);
            Assert.Equal(lucia.Circulares.Count, (await vm.ReadCirculares("5101", vm.Usuario)).Count);
            Assert.Equal(lucia.Avisos.Count, (await vm.ObtenerAvisosBBDD("5101")).Count);
            Assert.Equal(lucia.Incidencias.Count, (await vm.IncidenciasAlumno("5101")).Count);
        }

        [Fact]
        public async Task HomeworkOfTheAccountsIsStoredAndReadBackLocally()
        {
            await IniciarSesion();
            // Child 5101's homework comes before 5102's, each in fixture order.
            var ids = new[] { "T5101-1", "T5101-2", "T5101-3", "T5101-4", "T5102-1", "T5102-2", "T5102-3", "T5102-4" };
            var tareas = await vm.CargarTareas(vm.Usuario.PersonaId, vm.Usuario, false);
            Assert.Equal(ids, tareas.Select(t => t.Id));
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, tareas[0].FotoThumb.Take(4));
            await vm.CargarTareas(vm.Usuario.PersonaId, vm.Usuario, false);   // a second sync replaces what the first stored
            var guardadas = await vm.CargarTareas(vm.Usuario.PersonaId, vm.Usuario, true);
            Assert.Equal(ids, guardadas.Select(t => t.Id));
            Assert.Equal(tareas[0].FotoThumb, guardadas[0].FotoThumb);
        }

        [Fact]
        public async Task StorageSavesDataAndLoadsItBack()
        {
            // A relative folder name, unique per run, so earlier runs leave nothing to load.
            string carpeta = "prueba-" + Guid.NewGuid().ToString("N");
            Assert.True(await Storage.SaveData(carpeta, "colegios.xml", new List<string> { "San José", "Montessori" }));
            Assert.Equal(new[] { "San José", "Montessori" }, await Storage.LoadData<List<string>>(carpeta, "colegios.xml"));
            Assert.Contains("<string>Montessori</string>", await Storage.ReadFile(carpeta, "colegios.xml"));
            // A missing file gives null rather than throwing.
            Assert.Null(await Storage.LoadData<List<string>>(carpeta, "no-existe.xml"));
        }

        [Fact]
        public void XmlSerializatorTakesAnObjectThroughXmlAndBack()
        {
            string xml = XmlSerializator.SerializeObject(new Colegios { ColegioId = 7, Nombre = "Colegio San José" });
            Assert.Contains("<Nombre>Colegio San José</Nombre>", xml);
            var colegio = XmlSerializator.DeserializeObject<Colegios>(xml);
            Assert.Equal(7, colegio.ColegioId);
            Assert.Equal("Colegio San José", colegio.Nombre);
        }

        [Fact]
        public void OcurrenceDatesGivesTheWeeklyOccurrencesOfARuleBetweenTwoDates()
        {
            // 2025-03-03 is a Monday. Mondays and Wednesdays up to the 19th at 23:59 give 3, 5,
            // 10, 12, 17 and 19, each at the start's 17:00.
            var ocurrencias = EvteNix.Utils.Utils.OcurrenceDates(new DateTime(2025, 3, 3, 17, 0, 0), "FREQ=WEEKLY;BYDAY=MO,WE", new DateTime(2025, 3, 19, 23, 59, 0));
            Assert.Equal(new[] { 3, 5, 10, 12, 17, 19 }, ocurrencias.Select(o => o.Period.StartTime.Value.Day));
            Assert.All(ocurrencias, o => Assert.Equal(17, o.Period.StartTime.Value.Hour));
            // With no rule there is no list at all, not an empty one.
            Assert.Null(EvteNix.Utils.Utils.OcurrenceDates(DateTime.Today, null, DateTime.Today));
        }

        [Fact]
        public async Task ObtenerFotoDownloadsAPersonsPhotoWithTheToken()
        {
            // A separate service of its own, stopped in finally even when an assertion fails.
            var servicio = Server.Servicio.Iniciar("http://127.0.0.1:0/");
            try
            {
                string url = Server.Servicio.Direccion(servicio);
                // A token is taken straight from the service's login, without going through
                // MainViewModel.
                var login = JsonConvert.DeserializeObject<Usuario>(await new HttpClient().GetStringAsync(url + "api/User/Login?userCode=padre&pass=1234&domain="));
                byte[] foto = await DataAccessEducamos.ObtenerFoto(login.Token, "5101", url);
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, foto.Take(4));
                // A rejected token gives an empty array, not null.
                Assert.Empty(await DataAccessEducamos.ObtenerFoto("token-falso", "5101", url));
            }
            finally
            {
                await servicio.StopAsync();
            }
        }

        /// <summary>The logins linked to the logged-in one: stored with its IdLocal as their IdUsuario.</summary>
        static List<Usuario> Vinculados(MainViewModel modelo) => modelo.DataBase.Table<Usuario>()
            .Where(u => u.UsuarioHeredado && u.IdUsuario == modelo.Usuario.IdLocal && u.IdLocal != modelo.Usuario.IdLocal).ToList();

        [Fact]
        public async Task ObtenerLoginHeredadoLinksTheLoginOfAnotherSchoolAndListsItsChildren()
        {
            // The Montessori login has no children, so any children seen later come from the link.
            await IniciarSesion("colegio-montessori", "colegio-montessori");
            Assert.Empty(vm.Usuario.PK_Colegio.HijosColegio);
            Assert.False(await vm.ObtenerLoginHeredado("padre", "mal", "colegio-sanjose"));
            Assert.True(await vm.ObtenerLoginHeredado("Padre", "1234", " Colegio-SanJose/"));
            Assert.Equal(new[] { "Lucía García Martín", "Pablo García Martín" }, vm.Usuario.PK_Colegio.HijosColegio.Select(h => h.Nombre));
            var vinculado = Assert.Single(Vinculados(vm));
            Assert.Equal(("padre", "colegio-sanjose", "5001", 1201), (vinculado.NombreUsuario, vinculado.UrlAplicacion, vinculado.PersonaId, vinculado.ColegioId));
            // The linked login expires about an hour from now, checked within one minute.
            Assert.InRange((vinculado.FechaExp - DateTime.Now.AddHours(1)).TotalMinutes, -1, 1);
            // Linking the same login a second time is refused.
            Assert.False(await vm.ObtenerLoginHeredado("padre", "1234", "colegio-sanjose"));
            // Turned down, the link leaves the database as it was: what is synchronized next is read back.
            Assert.Equal(2, (await vm.FetchMeetings(vm.Usuario, MainViewModel.DataProvider.Server)).Count);
        }

        [Fact]
        public async Task ALinkedLoginsCountersAreAnsweredForTheTokenItsCountCallsCarry()
        {
            await IniciarSesion("colegio-montessori", "colegio-montessori");
            Assert.True(await vm.ObtenerLoginHeredado("padre", "1234", "colegio-sanjose"));
            // San José's padre (colegio.json): 2 messages unread, 3 receipts unseen, 2 activities pending, and one meeting
            // new until it starts (R-SJ-1, this week's Thursday at 18:00).
            Assert.Equal((2, DateTime.Now < IncidenciasTests.Lunes.AddDays(3).AddHours(18) ? 1 : 0, 3, 2), (vm.MensajesSinLeer, vm.ReunionesNuevas, vm.RecibosNuevos, vm.Usuario.ActividadesCount));
            // The same calls with a token FijaLogin did not issue, and the headers the library sends for a linked login.
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Add("TokenWS", vm.TokenUsuario);
                http.DefaultRequestHeaders.Add("UsuarioWS", "|");
                foreach (string contador in new[] { "Mensajes", "Eventos", "Recibos", "Actividades" })
                {
                    // Each counter call carries the made-up token. Every one must be refused with
                    // 401.
                    var respuesta = await http.GetAsync(Server.Servicio.Direccion(servicio) + "api/Contador/" + contador + "Count?id=&userType=&Token=inventado");
                    Assert.Equal(System.Net.HttpStatusCode.Unauthorized, respuesta.StatusCode);
                }
            }
        }

        [Fact]
        public async Task LoginUsuarioConfigurableLogsAConfiguredLoginInAndReadsItsContext()
        {
            await IniciarSesion();
            var config = new Usuario();
            // A failed login leaves the passed Usuario without a token.
            Assert.False(await vm.LoginUsuarioConfigurable("padre", "mal", "colegio-montessori", config));
            Assert.Null(config.Token);
            // Upper case is accepted and stored as "padre".
            Assert.True(await vm.LoginUsuarioConfigurable("PADRE", "1234", "colegio-montessori", config));
            Assert.Equal(("padre", "colegio-montessori", vm.Usuario.IdLocal), (config.NombreUsuario, config.UrlAplicacion, config.IdUsuario));
            Assert.Equal(("6001", "Colegio Montessori Los Pinos"), (config.PersonaId, config.PK_Colegio.Nombre));
            Assert.InRange((config.FechaExp - DateTime.Now.AddHours(1)).TotalMinutes, -1, 1);
            // Only the configured login's own context is read. Its empty child list must not
            // replace the two children of the logged-in account.
            Assert.Empty(config.PK_Colegio.HijosColegio);
            Assert.Equal(2, vm.Usuario.PK_Colegio.HijosColegio.Count);
        }

        [Fact]
        public async Task listarMisContadoresAddsTheHomeCountersAndGivesEachChildHis()
        {
            await IniciarSesion();
            // After the sync these hold the service's counts for the login; the home counters add them again.
            int mensajes = vm.MensajesSinLeer, reuniones = vm.ReunionesNuevas, recibos = vm.RecibosNuevos, actividades = vm.Usuario.ActividadesCount;
            // Birthdays are not counted by the sync, so CumpleannosCount starts at 0 here.
            Assert.Equal((2, 0), (mensajes, vm.Usuario.CumpleannosCount));
            Assert.True(await vm.listarMisContadores(vm.Usuario));
            Assert.Equal((2 * mensajes, 2 * reuniones, 2 * recibos, 2 * actividades), (vm.MensajesSinLeer, vm.ReunionesNuevas, vm.RecibosNuevos, vm.Usuario.ActividadesCount));
            // The home counters set the two birthdays, Lucía's and Pablo's.
            Assert.Equal(2, vm.Usuario.CumpleannosCount);
            // Lucía: two notices unseen, one circular unread, one permission slip pending (colegio.json).
            var lucia = vm.Usuario.PK_Colegio.HijosColegio.First(h => h.PersonaId == "5101");
            Assert.Equal((2, 1, 1), (lucia.AvisosVistos, lucia.CircularesNoLeidas, lucia.AutorizacionesNoVistas));
        }

        [Fact]
        public async Task SincronizarUsuariosHeredadosListsTheLinkedLoginsChildrenAgainInARestoredSession()
        {
            await IniciarSesion("colegio-montessori", "colegio-montessori");
            Assert.True(await vm.ObtenerLoginHeredado("padre", "1234", "colegio-sanjose"));
            // The app starts again over the same database: the session comes back without the linked login's children.
            var otra = new MainViewModel();
            await otra.conectarDb(new SQLitePlatformAndroidN(), baseDatos);
            Assert.Equal("6001", otra.Usuario.PersonaId);
            Assert.Empty(otra.Usuario.PK_Colegio.HijosColegio);
            // This brings the linked login's children back into the restored session.
            await otra.SincronizarUsuariosHeredados();
            Assert.Equal(new[] { "5101", "5102" }, otra.Usuario.PK_Colegio.HijosColegio.Select(h => h.PersonaId));
            Assert.Equal("5001", Assert.Single(Vinculados(otra)).PersonaId);
        }

        [Fact]
        public async Task DataAccessEducamosCallUrlReturnsTheServicesAnswer()
        {
            string url = Server.Servicio.Direccion(servicio);
            // FijaLogin answers with UrlSc, the address later calls are made against. Here it is
            // the test service itself.
            var login = await DataAccessEducamos.CallURL<Login>(url + "api/User/FijaLogin", "POST", new LoginUsuario("padre", "1234", "colegio-montessori", ""));
            Assert.Equal(url, login.UrlSc);
            var contexto = await DataAccessEducamos.CallURL<Contexto>(login.UrlSc + "api/App/ObtenerContexto?aplicacionId=2", "GET", null, login.Token);
            Assert.Equal(("6001", "Colegio Montessori Los Pinos"), (contexto.Persona.PersonaId, contexto.Colegio.Nombre));
            // A rejected token or password makes CallURL return null instead of throwing.
            Assert.Null(await DataAccessEducamos.CallURL<Contexto>(url + "api/App/ObtenerContexto?aplicacionId=2", "GET", null, "token-falso"));
            Assert.Null(await DataAccessEducamos.CallURL<Login>(url + "api/User/FijaLogin", "POST", new LoginUsuario("padre", "mal", "colegio-montessori", "")));
        }

        [Fact]
        public void EachPlatformHeadGivesAWorkingClientWithItsHeaders()
        {
            // Every head defines EvteNix.NetHttpClient, so the extern aliases tell the Tizen and
            // Windows Phone ones apart.
            var tizen = Tizen::EvteNix.NetHttpClient.GetClient();
            Assert.Equal("false", tizen.DefaultRequestHeaders.GetValues("vpn").Single());
            var winPhone = WinPhone81::EvteNix.NetHttpClient.GetClient();
            Assert.False(winPhone.DefaultRequestHeaders.Contains("vpn"));
            // The Android head is reached by reflection through an assembly that holds the type.
            var android = (HttpClient)typeof(AndroidFamiliasV2.LoginActivity).Assembly.GetType("EvteNix.NetHttpClient").GetMethod("GetClient").Invoke(null, null);
            Assert.Equal("false", android.DefaultRequestHeaders.GetValues("vpn").Single());
            // Only the Android client is checked for gzip in Accept-Encoding.
            Assert.Contains("gzip", android.DefaultRequestHeaders.AcceptEncoding.ToString());
        }
    }
}
