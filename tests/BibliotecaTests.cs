extern alias Tizen;
extern alias WinPhone81;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using EvteNix.DataAccess;
using EvteNix.Entities;
using EvteNix.Utils;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>The library's utilities and platform heads, called as their callers would.</summary>
    public class BibliotecaTests
    {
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
