/*
 * Checks the notices of the first child: the list for one day, changing the day with the arrows
 * and the picker, a notice's detail and attachment, the seen state recorded by the service, and
 * the offline alert. Expected lists come from the data, filtered by the date of FechaLocalidad.
 * EsperaAvisos waits for the loading view to disappear before waiting for idleness, so that a
 * pause in a slow load doesn't count as done.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    public class AvisosTests : App
    {
        static readonly Server.Datos datos = Server.Datos.Cargar(Path.Combine(AppContext.BaseDirectory, "colegio.json"), DateTime.Today);
        /// <summary>
        /// This is the first of 5101's notices with an attachment. Its date gives a day with a
        /// non-empty list, and the tests open row 0 of that day as this notice.
        /// </summary>
        static readonly EvteNix.Entities.Avisos conAdjunto = datos.Alumno("5101").Avisos.First(a => a.RutaAdjunto != null);

        /// <summary>Logs in and opens Lucía's notices (today's).</summary>
        string AbrirAvisos()
        {
            LogIn();
            return EsperaAvisos.Abrir(phone, 0, 0);
        }

        /// <summary>
        /// A day with no notices must show the empty message and no list. Otherwise each row i must
        /// show the subject followed by a line end when seen, or by " (bold)" when not; for
        /// example, an unseen subject X in row 0 reads [0] "X" (bold). Removing "\r" lets the "\n"
        /// match either line ending.
        /// </summary>
        static void AssertLista(string screen, DateTime dia)
        {
            var avisos = datos.Alumno("5101").Avisos.Where(a => a.FechaLocalidad.Date == dia.Date).ToList();
            if (avisos.Count == 0)
            {
                Assert.Contains("No hay avisos para este día.", screen);
                Assert.DoesNotContain("avisosList", screen);
            }
            else
            {
                Assert.Contains("avisosList ListView: (" + avisos.Count + " rows)", screen);
            }
            for (int i = 0; i < avisos.Count; i++)
            {
                Assert.Contains("[" + i + "] \"" + avisos[i].Anuncio + "\"" + (avisos[i].Visto ? "\n" : " (bold)"), screen.Replace("\r", ""));
            }
        }

        [Fact]
        public void TheNoticesOfADayAreListedAndTheDayChangesWithTheArrowsAndThePicker()
        {
            var screen = AbrirAvisos();
            Assert.Contains("== AvisosActivity ==", screen);
            Assert.Contains("child_selected_title TextView: \"Lucía García Martín\"", screen);
            AssertLista(screen, DateTime.Today);

            var dia = conAdjunto.FechaLocalidad.Date;
            Assert.Contains("date picker", Run("tap date"));
            // The picker takes a yyyy-MM-dd date, and this opens the attachment's day.
            AssertLista(Run("date " + dia.ToString("yyyy-MM-dd")), dia);
            // Next moves one day forward, and two taps on previous land one day before the
            // attachment's day.
            AssertLista(Run("tap nextDate"), dia.AddDays(1));
            AssertLista(Run("tap prevDate"), dia);
            AssertLista(Run("tap prevDate"), dia.AddDays(-1));
        }

        [Fact]
        public void OpeningANoticeShowsItAndItsAttachmentIsSavedAndOpened()
        {
            AbrirAvisos();
            Run("tap date", "date " + conAdjunto.FechaLocalidad.ToString("yyyy-MM-dd"));
            var screen = Run("item avisosList 0");
            Assert.Contains("avisoAsunto TextView: \"" + conAdjunto.Anuncio + "\"", screen);
            Assert.Contains("avisoTexto TextView: \"" + conAdjunto.TextoAviso + "\"", screen);
            Assert.Contains("forwardAviso Button", screen);
            // forwardAviso moves the detail to another notice, whose subject is checked as a
            // literal.
            Assert.Contains("avisoAsunto TextView: \"Entrega de trabajos de Tecnología\"", Run("tap forwardAviso"));

            // backAviso returns to the notice with the attachment before its icon is tapped.
            screen = Run("tap backAviso", "tap iconoAdjuntoAviso");
            Assert.Matches("opened: .*EducamosFam/" + Regex.Escape(conAdjunto.RutaAdjunto) + @" \(application/pdf\)", screen);
            // Exactly one copy must exist under the phone's folder, and its bytes must equal the
            // base64 content the data holds for that path.
            var fichero = Directory.GetFiles(phone.DataDir, conAdjunto.RutaAdjunto, SearchOption.AllDirectories).Single();
            Assert.Equal(Convert.FromBase64String(datos.Fichero(conAdjunto.RutaAdjunto)), File.ReadAllBytes(fichero));
        }

        [Fact]
        public void ANoticeOpenedIsReportedSeenByTheService()
        {
            LogIn();
            EsperaAvisos.Esperar(phone);
            // Reads the count shown in brackets after Lucía's name in the drawer.
            int antes = int.Parse(Regex.Match(Run("tap actionbar"), "Lucía García Martín \\((\\d+)\\)").Groups[1].Value);
            Run("tap child_name 0", "item child_grid_menu 0");
            EsperaAvisos.Esperar(phone);
            // Opening row 0 of the attachment's day marks that notice as seen.
            Run("tap date", "date " + conAdjunto.FechaLocalidad.ToString("yyyy-MM-dd"), "item avisosList 0");

            // Another phone asks the service afresh.
            Restart(Path.Combine(Path.GetTempPath(), "educamos-test-" + Guid.NewGuid().ToString("N")));
            LogIn();
            EsperaAvisos.Esperar(phone);
            // The new phone gets its count from the service, so one fewer proves the service
            // recorded the notice as seen; this relies on the notice being unseen before.
            Assert.Contains("Lucía García Martín (" + (antes - 1) + ")", Run("tap actionbar"));
            Run("tap child_name 0", "item child_grid_menu 0");
            EsperaAvisos.Esperar(phone);
            var screen = Run("tap date", "date " + conAdjunto.FechaLocalidad.ToString("yyyy-MM-dd"));
            // The row now ends with a line end, with no " (bold)".
            Assert.Contains("[0] \"" + conAdjunto.Anuncio + "\"\n", screen.Replace("\r", ""));
        }

        [Fact]
        public void OfflineANoticeNotDownloadedGivesTheNoInternetAlert()
        {
            AbrirAvisos();
            // Going offline after the detail opens and before the icon is tapped leaves this fresh
            // phone without the attachment.
            Run("tap date", "date " + conAdjunto.FechaLocalidad.ToString("yyyy-MM-dd"), "item avisosList 0", "offline");
            var screen = Run("tap iconoAdjuntoAviso");
            Assert.Contains("Este documento no está descargado y no hay conexión a internet.", screen);
            Assert.DoesNotContain("opened:", screen);
        }
    }

    /// <summary>Waits that hold on a slow (loaded) machine, where a pause in the app can look like idleness.</summary>
    static class EsperaAvisos
    {
        /// <summary>Waits for the home screen or the list to finish loading (no loading view on screen), then for idleness.</summary>
        public static string Esperar(Device.Phone phone)
        {
            // The check compares type names, so a null current screen also ends the wait.
            phone.WaitFor(() => phone.Current?.GetType().Name != "LoginActivity");
            // It polls for up to 400 × 50 ms, which is 20 seconds, while a loading view is on
            // screen, and only then waits for idleness.
            for (int i = 0; i < 400 && phone.Find("loading") != null; i++)
            {
                Thread.Sleep(50);
            }
            phone.WaitIdle();
            return phone.Screen();
        }

        /// <summary>Opens entry K of child N's menu on the home screen, and returns the screen once its list has loaded.</summary>
        public static string Abrir(Device.Phone phone, int hijo, int entrada)
        {
            // The home screen has to finish loading before the drawer is opened. Entry 0 is the
            // one these tests use for notices.
            Esperar(phone);
            phone.Execute("tap actionbar");
            phone.Execute("tap child_name " + hijo);
            phone.Execute("item child_grid_menu " + entrada);
            return Esperar(phone);
        }
    }
}
