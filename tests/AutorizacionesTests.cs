/*
 * Checks permission slips for the first child: the slip's detail, and that authorizing hides its
 * button after reopening the screen and on a newly started phone. It also checks that the
 * attachment is saved and opened. Rows are found by their visible text through Fila, not by fixed
 * indices. Esperar waits for idleness after each load that first asks the time.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class AutorizacionesTests : App
    {
        /// <summary>From the home screen, opens Lucía's permission slips from her menu grid (the drawer may be open already).</summary>
        string AbrirAutorizacionesDeLucia()
        {
            var screen = Esperar();
            // If the grid isn't shown, it taps the child when the drawer already lists children,
            // or else opens the drawer.
            if (!screen.Contains("child_grid_menu"))
            {
                screen = Run(screen.Contains("child_name") ? "tap child_name 0" : "tap actionbar");
            }
            // This is reached when the first tap only opened the drawer, so the child still has to
            // be picked.
            if (!screen.Contains("child_grid_menu"))
            {
                screen = Run("tap child_name 0");
            }
            Run("item child_grid_menu " + Fila(screen, "\"Autorizaciones\""));
            return Esperar();
        }

        /// <summary>The screen once the app is idle: a load asks the time first, which can outlast Run's wait.</summary>
        string Esperar()
        {
            phone.WaitIdle(30000);
            return phone.Screen();
        }

        /// <summary>
        /// Captures the bracketed index on the first line containing the text, with [^\n]* keeping
        /// the match on one line. For example, a line "[2] "Visita al Museo del Prado"" gives "2".
        /// With no match it gives "", and the command then ends with no index.
        /// </summary>
        static string Fila(string screen, string texto) => Regex.Match(screen, @"\[(\d+)\][^\n]*" + Regex.Escape(texto)).Groups[1].Value;

        [Fact]
        public void AuthorizingASlipHidesItsButtonAlsoAfterReopeningTheScreenAndOnANewPhone()
        {
            LogIn();
            var screen = AbrirAutorizacionesDeLucia();
            Assert.Contains("== AutorizacionesActivity ==", screen);
            Assert.Contains("actionbar_subtitle TextView: \"Lucía García Martín\"", screen);
            Assert.Contains("\"Día del deporte\"", screen);

            screen = Run("item autorizaciones_list " + Fila(screen, "\"Visita al Museo del Prado\""));
            Assert.Contains("container_info_autorizaciones_title TextView: \"Visita al Museo del Prado\"", screen);
            // The date is matched as dd/mm/yyyy followed by the place, not as a literal.
            Assert.Matches("container_info_date TextView: \"\\d{2}/\\d{2}/\\d{4}, Museo del Prado \\(Madrid\\)\"", screen);
            Assert.Contains("container_info_detail_description TextView: \"Salida en autocar a las 9:00 y regreso a las 14:00. Coste: 12 €.\"", screen);
            Assert.Contains("container_info_detail_autorización_button_text TextView: \"Autorizar\"", screen);

            Run("tap container_info_detail_autorización_button");
            screen = Esperar();
            // The trailing space keeps this from matching longer ids such as
            // container_info_detail_description, so only the detail view itself must be gone.
            Assert.DoesNotContain("container_info_detail ", screen);
            Assert.DoesNotContain("No se ha podido enviar la autorización", screen);
            screen = Run("item autorizaciones_list " + Fila(screen, "\"Visita al Museo del Prado\""));
            Assert.Contains("container_info_autorizaciones_title TextView: \"Visita al Museo del Prado\"", screen);
            Assert.DoesNotContain("container_info_detail_autorización_button", screen);

            // Going back twice to the home screen and reopening checks that the state outlives the
            // screen.
            Run("back", "back");
            screen = AbrirAutorizacionesDeLucia();
            screen = Run("item autorizaciones_list " + Fila(screen, "\"Visita al Museo del Prado\""));
            Assert.Contains("container_info_autorizaciones_title TextView: \"Visita al Museo del Prado\"", screen);
            Assert.DoesNotContain("container_info_detail_autorización_button", screen);

            // A new data folder means a new phone with no local state, so a hidden button here
            // shows that the service kept the authorization.
            Restart(Path.Combine(Path.GetTempPath(), "educamos-test-" + System.Guid.NewGuid().ToString("N")));
            LogIn();
            screen = AbrirAutorizacionesDeLucia();
            screen = Run("item autorizaciones_list " + Fila(screen, "\"Visita al Museo del Prado\""));
            Assert.Contains("container_info_autorizaciones_title TextView: \"Visita al Museo del Prado\"", screen);
            Assert.DoesNotContain("container_info_detail_autorización_button", screen);
        }

        [Fact]
        public void TheAttachmentIsSavedUnderEducamosFamAndOpened()
        {
            LogIn();
            var screen = AbrirAutorizacionesDeLucia();
            screen = Run("item autorizaciones_list " + Fila(screen, "\"Día del deporte\""));
            Assert.Contains("container_info_detail_descargar_button Button: \"Ver documento\"", screen);
            // This slip has a document and no authorize button.
            Assert.DoesNotContain("container_info_detail_autorización_button", screen);

            screen = Run("tap container_info_detail_descargar_button");
            // The path must lie under an EducamosFam folder. If there is no match the group is "",
            // File.Exists fails, and the screen is shown as the message.
            var fichero = Regex.Match(screen, @"opened: (\S+/EducamosFam/autorizacion-dia-deporte\.pdf) \(application/pdf\)").Groups[1].Value;
            Assert.True(File.Exists(fichero), screen);
            // The saved file must begin with the PDF header.
            Assert.StartsWith("%PDF", File.ReadAllText(fichero));
            Assert.DoesNotContain("No se ha podido descargar el documento", screen);
        }
    }
}
