/*
 * Tests the parent's meetings screen end to end: each test logs in, waits for the home screen,
 * opens the meetings list from the lateral menu and asserts on the phone's text dump of the
 * screen. Rows are matched as pipe-separated cells, where accepted meetings print "(bold)" and
 * rejected ones print plain. One test changes a meeting's state through the service's HTTP API,
 * outside the phone. The others change it from the detail screen and then reopen the list to check
 * the row.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    public class ReunionesTests : App
    {
        /// <summary>Opens the parent's meetings from the lateral menu.</summary>
        string AbrirReuniones()
        {
            // The action bar tap has to come first so that the lateral menu entry is on screen.
            Run("tap actionbar", "tap reunions");
            // Callers assert on the text Ver returns, keyed on the list's id.
            return EntrevistasTests.Ver(phone, "reuniones_list");
        }

        [Fact]
        public void TheMeetingsEntryListsTheParentsMeetingsByDateAndATapShowsTheDetail()
        {
            LogIn();
            EntrevistasTests.Ver(phone, "== PrincipalActivity ==");
            var screen = AbrirReuniones();
            Assert.Contains("actionbar_title_text_view TextView: \"Reuniones\" (bold)", screen);
            // Rows are expected in ascending date order, and Dia builds each expected date text
            // from an ISO date.
            Assert.Contains("[0] \"Consejo escolar\" (bold) | \"" + EntrevistasTests.Dia("2025-03-05") + "\" (bold) | \"Horario: 17:30 - 19:00\" (bold) | \"Aceptada\"", screen);
            Assert.Contains("[1] \"Escuela de familias\" (bold) | \"" + EntrevistasTests.Dia("2025-03-11") + "\" (bold) | \"Horario: 17:00 - 18:00\" (bold) | \"Aceptada\"", screen);
            Assert.Contains("[2] \"Reunión general de padres de 3º ESO\" (bold) | \"" + EntrevistasTests.Dia("2025-03-13") + "\" (bold) | \"Horario: 18:00 - 19:00\" (bold) | \"Aceptada\"", screen);

            // The third row has attendees, a place and a description. Its button offers "Rechazar
            // reunión" because that meeting is accepted.
            screen = Run("item reuniones_list 2");
            Assert.Contains("reunion_asistentes TextView: \"Equipo docente de 3º ESO\"", screen);
            Assert.Contains("reunion_lugar TextView: \"Salón de actos\"", screen);
            Assert.Contains("reunion_descripcion TextView: \"Presentación de la salida al Prado y de la 3ª evaluación.\"", screen);
            Assert.Contains("reuniones_ok_text TextView: \"Rechazar reunión\"", screen);

            // After the third row was opened, the first row's detail must not still hold the third
            // row's description.
            screen = Run("back", "item reuniones_list 0");   // one with no description
            Assert.Contains("reunion_asunto_reunion TextView: \"Consejo escolar\" (bold)", screen);
            Assert.DoesNotContain("Presentación de la salida al Prado", screen);
        }

        [Fact]
        public async Task AMeetingDeclinedFromAnotherPhoneShowsDeclinedWhenTheMeetingsAreOpenedAgain()
        {
            LogIn();
            EntrevistasTests.Ver(phone, "== PrincipalActivity ==");
            Assert.Contains("[0] \"Consejo escolar\" (bold)", AbrirReuniones());
            Run("back");
            // The requests go straight to the running test service, as another device would.
            string url = Server.Servicio.Direccion(service);
            using (var http = new HttpClient())
            {
                // This logs in as the same user as the phone to obtain a token.
                var otro = JsonConvert.DeserializeObject<EvteNix.Entities.Usuario>(await http.GetStringAsync(url + "api/User/Login?userCode=padre&pass=1234&domain="));
                http.DefaultRequestHeaders.Add("TokenWS", otro.Token);
                http.DefaultRequestHeaders.Add("UsuarioWS", "padre|");
                // On success the service answers the JSON array [true].
                Assert.Equal("[true]", await http.GetStringAsync(url + "api/App/CambiarEstadoReunion?idReunion=R-SJ-2&nuevo_estado=rechazar"));
            }
            await Task.Delay(1500);   // the meetings are opened again a while later
            // The reopened row loses its "(bold)" marks and reads "Rechazada", so the list
            // reflects the change made on the server.
            Assert.Contains("[0] \"Consejo escolar\" | \"" + EntrevistasTests.Dia("2025-03-05") + "\" | \"Horario: 17:30 - 19:00\" | \"Rechazada\"", AbrirReuniones());
        }

        [Fact]
        public void DecliningAMeetingShowsItRejectedAlsoAfterReopeningAndAcceptingUndoesIt()
        {
            LogIn();
            EntrevistasTests.Ver(phone, "== PrincipalActivity ==");
            AbrirReuniones();
            // On an accepted meeting, the ok button rejects it.
            Run("item reuniones_list 0", "tap reuniones_ok");
            var screen = EntrevistasTests.Ver(phone, "reunion_estado_reunion TextView: \"Rechazada\"");
            Assert.Contains("reuniones_ok_text TextView: \"Aceptar reunión\"", screen);

            // The first back leaves the detail and the second leaves the list, so AbrirReuniones
            // starts from the home screen.
            Run("back", "back");
            Assert.Contains("[0] \"Consejo escolar\" | \"" + EntrevistasTests.Dia("2025-03-05") + "\" | \"Horario: 17:30 - 19:00\" | \"Rechazada\"", AbrirReuniones());

            // The same button now accepts, which restores the bold row.
            Run("item reuniones_list 0", "tap reuniones_ok");
            EntrevistasTests.Ver(phone, "reunion_estado_reunion TextView: \"Aceptada\"");
            Run("back", "back");
            Assert.Contains("[0] \"Consejo escolar\" (bold) | \"" + EntrevistasTests.Dia("2025-03-05") + "\" (bold) | \"Horario: 17:30 - 19:00\" (bold) | \"Aceptada\"", AbrirReuniones());
        }
    }
}
