/*
 * Checks that each list screen keeps its rows after a sync fails. For each case the test opens the
 * screen and records its "(N rows)" header. It may then backdate the person's stored sync dates,
 * and it stops the service. It opens the screen again so that the sync fails, switches the phone
 * offline, and expects the same header on a last open.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AndroidFamiliasV2;
using SQLite.Net;
using SQLite.Net.Platform.XamarinAndroid;
using Xunit;

namespace Tests
{
    /// <summary>A sync that fails (the service down while the phone is online) keeps what the screen stored before.</summary>
    public class SincronizacionTests : App
    {
        /// <summary>
        /// This is the date of student 5101's first notice in the fixture data, which gives the
        /// notices screen a non-empty day.
        /// </summary>
        static readonly DateTime diaConAvisos = Server.Datos.Cargar(Path.Combine(AppContext.BaseDirectory, "colegio.json"), DateTime.Today).Alumno("5101").Avisos[0].FechaLocalidad;

        /// <summary>Opens the screen (a lateral menu entry, or Lucía's menu entry for the screen's class) and waits for it to load.</summary>
        string Abrir(string entrada)
        {
            var screen = Run("tap actionbar");
            // These two are entries of the lateral menu; every other value names an activity class
            // reached through the child's grid.
            if (entrada == "activities" || entrada == "reunions")
            {
                Run("tap " + entrada);
            }
            else
            {
                if (!screen.Contains("child_grid_menu"))
                {
                    Run("tap child_name 0");
                }
                // Entrada turns the activity type, looked up by name in the app's assembly, into
                // its position in the grid.
                Run("item child_grid_menu " + Entrada(typeof(LoginActivity).Assembly.GetType("AndroidFamiliasV2." + entrada)));
            }
            // The test waits up to 30 seconds for the "(working)" marker to clear before it reads
            // the screen.
            phone.WaitFor(() => !phone.Screen().Contains("(working)"), 30000);
            phone.WaitIdle();
            // The notices screen is moved to diaConAvisos so that its list has rows.
            return entrada == "AvisosActivity" ? Run("tap date", "date " + diaConAvisos.ToString("yyyy-MM-dd")) : phone.Screen();
        }

        /// <summary>The phone last synced the person's data three weeks ago.</summary>
        void Envejecer(string personaId)
        {
            string hace = DateTime.Now.AddDays(-21).ToString("o");
            using (var db = new SQLiteConnection(new SQLitePlatformAndroidN(), Path.Combine(phone.DataDir, "Documents", "Padres.sqlite")))
            {
                var columnas = new[] { "ReunionesPadre", "AvisosHijo", "TareasHijo", "CircularesHijo", "BoletinesHijo", "EntrevistasHijo", "IncidenciasHijo", "AutorizacionesHijo" };
                // With eight columns this builds "SET FechaSincroReunionesPadreString = ?, …" and
                // passes eight copies of hace followed by personaId. Exactly one updated row is
                // required.
                Assert.Equal(1, db.Execute("UPDATE FechasSincro SET " + string.Join(", ", columnas.Select(c => "FechaSincro" + c + "String = ?")) + " WHERE PersonaId = ?",
                    columnas.Select(c => (object)hace).Append(personaId).ToArray()));
            }
        }

        /// <summary>
        /// The third value is the person whose sync dates are backdated, and null skips that step.
        /// </summary>
        [Theory]
        [InlineData("activities", "mActividadesList", null)]
        [InlineData("reunions", "reuniones_list", "5001")]
        [InlineData("ActividadesActivity", "mActividadesList", null)]
        [InlineData("AvisosActivity", "avisosList", "5101")]
        [InlineData("CircularesActivity", "circularesList", "5101")]
        [InlineData("TareasExamenesActivity", "tareas_examenes_list", "5101")]
        [InlineData("IncidenciasActivity", "incidenciasListView", "5101")]
        [InlineData("AutorizacionesActivity", "autorizaciones_list", "5101")]
        [InlineData("EntrevistasActivity", "entrevistas_list", "5101")]
        public void AListSyncedBeforeIsStillThereOfflineAfterASyncThatFailed(string entrada, string lista, string personaSincronizada)
        {
            LogIn();
            // This captures, for example, "reuniones_list ListView: (3 rows)". An empty match
            // means the list was not found.
            var filas = Regex.Match(Abrir(entrada), lista + " ListView: \\(\\d+ rows\\)").Value;
            Assert.NotEqual("", filas);
            Assert.DoesNotContain("(0 rows)", filas);
            Run("back");
            if (personaSincronizada != null)
            {
                Envejecer(personaSincronizada);
            }

            // The phone stays online, so the next open attempts a sync against a stopped service.
            service.StopAsync().GetAwaiter().GetResult();
            Abrir(entrada);
            Run("back", "offline");
            // The offline open must show the same row count as before the failed sync.
            Assert.Contains(filas, Abrir(entrada));
        }
    }
}
