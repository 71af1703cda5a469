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
            servicio = Server.Servicio.Iniciar("http://127.0.0.1:0/");
            Environment.SetEnvironmentVariable("EDUCAMOS_SERVICIO_URL", Server.Servicio.Direccion(servicio));
            return Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            await servicio.StopAsync();
        }

        /// <summary>The library used directly, as the README's example: open the database, log in, synchronize.</summary>
        async Task IniciarSesion()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "educamos-lib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            vm = new MainViewModel();
            await vm.conectarDb(new SQLitePlatformAndroidN(), Path.Combine(carpeta, "Padres.sqlite"));
            Assert.Equal(1, await vm.IniciarSesion("padre", "1234", "colegio-sanjose"));
            Assert.True(await vm.Sincronizar());
            await vm.GuardarDatosUsuario();
        }

        [Fact]
        public async Task TheTimeComesFromTheNtpServerOfTheSettingOrElseFromTheLocalClock()
        {
            using (var ntp = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
            {
                var hora = new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Utc);
                var respuesta = Task.Run(async () =>
                {
                    var peticion = await ntp.ReceiveAsync();
                    var datos = new byte[48];
                    datos[0] = 0x1C;
                    uint segundos = (uint)(hora - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    datos[40] = (byte)(segundos >> 24); datos[41] = (byte)(segundos >> 16); datos[42] = (byte)(segundos >> 8); datos[43] = (byte)segundos;
                    await ntp.SendAsync(datos, datos.Length, peticion.RemoteEndPoint);
                });
                Environment.SetEnvironmentVariable("EDUCAMOS_NTP", "127.0.0.1:" + ((System.Net.IPEndPoint)ntp.Client.LocalEndPoint).Port);
                try
                {
                    Assert.Equal(hora.ToLocalTime(), await new MainViewModel().ObtenerFechaNTP());
                    Environment.SetEnvironmentVariable("EDUCAMOS_NTP", "127.0.0.1:9");
                    Assert.True(Math.Abs((await new MainViewModel().ObtenerFechaNTP() - DateTime.Now).TotalSeconds) < 5);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("EDUCAMOS_NTP", null);
                }
            }
        }

        [Fact]
        public async Task MessagesComePageByPageAndAreStoredLocally()
        {
            await IniciarSesion();
            var pagina1 = (await vm.obtenerMensajesUsuarioLoggeado(false, 1, 2)).Select(m => m.Asunto).ToList();
            Assert.Equal(2, pagina1.Count);
            var pagina2 = (await vm.obtenerMensajesUsuarioLoggeado(false, 2, 2)).Select(m => m.Asunto).ToList();
            Assert.Equal(3, pagina2.Count);
            Assert.Equal(pagina1, pagina2.Take(2));
            Assert.Equal(3, (await vm.obtenerMensajesUsuarioLoggeado(true, 1, 10)).Count);
        }

        [Fact]
        public async Task BirthdaysComeWithTheirPhotos()
        {
            await IniciarSesion();
            var cumpleannos = await vm.CargarCumpleanos(false);
            Assert.Equal(new[] { "Lucía", "Pablo" }, cumpleannos.Select(c => c.Nombre));
            Assert.All(cumpleannos, c => Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, c.Foto.Take(4)));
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
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        }

        [Fact]
        public async Task HomeworkOfTheAccountsIsStoredAndReadBackLocally()
        {
            await IniciarSesion();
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
            string carpeta = "prueba-" + Guid.NewGuid().ToString("N");
            Assert.True(await Storage.SaveData(carpeta, "colegios.xml", new List<string> { "San José", "Montessori" }));
            Assert.Equal(new[] { "San José", "Montessori" }, await Storage.LoadData<List<string>>(carpeta, "colegios.xml"));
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
            var ocurrencias = EvteNix.Utils.Utils.OcurrenceDates(new DateTime(2025, 3, 3, 17, 0, 0), "FREQ=WEEKLY;BYDAY=MO,WE", new DateTime(2025, 3, 19, 23, 59, 0));
            Assert.Equal(new[] { 3, 5, 10, 12, 17, 19 }, ocurrencias.Select(o => o.Period.StartTime.Value.Day));
            Assert.All(ocurrencias, o => Assert.Equal(17, o.Period.StartTime.Value.Hour));
            Assert.Null(EvteNix.Utils.Utils.OcurrenceDates(DateTime.Today, null, DateTime.Today));
        }

        [Fact]
        public async Task ObtenerFotoDownloadsAPersonsPhotoWithTheToken()
        {
            var servicio = Server.Servicio.Iniciar("http://127.0.0.1:0/");
            try
            {
                string url = Server.Servicio.Direccion(servicio);
                var login = JsonConvert.DeserializeObject<Usuario>(await new HttpClient().GetStringAsync(url + "api/User/Login?userCode=padre&pass=1234&domain="));
                byte[] foto = await DataAccessEducamos.ObtenerFoto(login.Token, "5101", url);
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, foto.Take(4));
                Assert.Empty(await DataAccessEducamos.ObtenerFoto("token-falso", "5101", url));
            }
            finally
            {
                await servicio.StopAsync();
            }
        }

        [Fact]
        public void EachPlatformHeadGivesAWorkingClientWithItsHeaders()
        {
            var tizen = Tizen::EvteNix.NetHttpClient.GetClient();
            Assert.Equal("false", tizen.DefaultRequestHeaders.GetValues("vpn").Single());
            var winPhone = WinPhone81::EvteNix.NetHttpClient.GetClient();
            Assert.False(winPhone.DefaultRequestHeaders.Contains("vpn"));
            var android = (HttpClient)typeof(AndroidFamiliasV2.LoginActivity).Assembly.GetType("EvteNix.NetHttpClient").GetMethod("GetClient").Invoke(null, null);
            Assert.Equal("false", android.DefaultRequestHeaders.GetValues("vpn").Single());
            Assert.Contains("gzip", android.DefaultRequestHeaders.AcceptEncoding.ToString());
        }
    }
}
