/*
 * Checks the bus screen: route name, subtitle, one row per stop in time order with the school
 * added last, each stop's state drawable, and the empty message for a child with no route. The
 * second test writes an edited copy of the data and restarts the service on it. It then points the
 * app at the new address before logging in.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AndroidFamiliasV2;
using Newtonsoft.Json.Linq;
using Server;
using Xunit;

namespace Tests
{
    public class AutobusTests : App
    {
        static readonly string fichero = Path.Combine(AppContext.BaseDirectory, "colegio.json");
        static readonly int entrada = ChildMenuAdapter.mEntries.FindIndex(e => e.Item2 == typeof(AutobusActivity));

        /// <summary>The child's bus screen once it has loaded (the library asks the time server before the route).</summary>
        string OpenBus(int child)
        {
            LogIn();
            Run("tap actionbar", "tap child_name " + child, "item child_grid_menu " + entrada);
            // The result of WaitFor is asserted, so a timeout fails here rather than in a later
            // Contains.
            Assert.True(phone.WaitFor(() => phone.Current is AutobusActivity a && !a.mIsLoading));
            return phone.Screen();
        }

        [Fact]
        public void AChildsBusEntryShowsTheRouteAndOneRowPerStopWithItsTimeAndStateInRouteOrder()
        {
            var ruta = Datos.Cargar(fichero, DateTime.Today).Alumno("5101").Ruta;
            // The screen lists stops by time whatever their order in the data.
            var paradas = ruta.ParadaList.OrderBy(p => p.ParadaHora).ToList();
            var screen = OpenBus(0);
            Assert.Contains("alumno_name TextView: \"Lucía García Martín\"", screen);
            Assert.Contains($"bus_title TextView: \"{ruta.RutaNombre}\"", screen);
            // The route type is asserted first, so a change in the data fails here and not as a
            // subtitle mismatch.
            Assert.Equal(1, ruta.TipoParadaRutaId);
            Assert.Contains("bus_subtitle TextView: \"Ruta de ida al colegio\"", screen);

            // A route to school ends at the school, which the library adds as the last stop.
            var filas = paradas.SelectMany((p, i) => new[] { $"parada_name TextView: \"Parada {i + 1}: \"", $"parada_hora TextView: \"{p.ParadaHora}\"", $"parada_message TextView: \"{p.ParadaNombre}\"" })
                .Concat(new[] { $"parada_name TextView: \"Parada {paradas.Count + 1}\"", "parada_hora TextView", "parada_message TextView: \"Colegio (llegada)\"" });
            // Only trimmed stop-field lines are kept, with parada_item lines left out, and they
            // are compared as a sequence, so count and order both matter. With three stops, the
            // lines expected are "Parada 1: " to "Parada 3: ", then "Parada 4" with no colon, a
            // time line whose text is not checked, and "Colegio (llegada)".
            Assert.Equal(filas, screen.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("parada_") && !l.StartsWith("parada_item")));

            // The data has the bus at stop 2: stop 1 is behind it (notified), stop 2 reached, the rest pending.
            var estados = Enumerable.Range(0, paradas.Count + 1).Select(i => phone.Find("bus_point", i).BackgroundResource);
            Assert.Equal(new[] { Resource.Drawable.parada_green_init, Resource.Drawable.parada_yellow, Resource.Drawable.parada_blue, Resource.Drawable.parada_blue_final }, estados);
        }

        [Fact]
        public async Task AChildWithoutARouteShowsTheEmptyMessage()
        {
            var datos = JObject.Parse(File.ReadAllText(fichero));
            // Only child 5102 loses its route, and the copy is written into the phone's data
            // folder.
            datos["Alumnos"].First(a => (string)a["PersonaId"] == "5102")["Ruta"] = null;
            string sinRuta = Path.Combine(phone.DataDir, "colegio-sin-ruta.json");
            File.WriteAllText(sinRuta, datos.ToString());
            // The old service is stopped before the new one starts on the edited file.
            await service.StopAsync();
            service = Servicio.Iniciar("http://127.0.0.1:0/", sinRuta);
            // This replaces the address that InitializeAsync set, so the login below goes to the
            // new service.
            Environment.SetEnvironmentVariable("EDUCAMOS_SERVICIO_URL", Servicio.Direccion(service));

            // Child 1 in the drawer is the one edited above.
            var screen = OpenBus(1);
            Assert.Contains("== AutobusActivity ==", screen);
            Assert.Contains("empty_message TextView: \"No hay ruta de autobús.\"", screen);
            Assert.DoesNotContain("parada_name", screen);
        }
    }
}
