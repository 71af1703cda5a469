/*
 * Tests the interviews list, its detail view, and declining and then reconfirming an interview.
 * Dia and Ver are public so other test classes reuse them. Dia turns a colegio.json date into the
 * text the screen shows once the data is moved to the current week. Ver waits until a text is on
 * screen with no loading wheel. AbrirEntrevistas reaches the entry through the action bar and menu
 * grid, after the test has logged in and waited for the home screen.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Device;
using Xunit;

namespace Tests
{
    public class EntrevistasTests : App
    {
        /// <summary>A date of colegio.json (written around the week of 2025-03-10) as the screen shows it: moved to this week, long Spanish form.</summary>
        public static string Dia(string fecha)
        {
            var hoy = DateTime.Today;
            // Steps back to this week's Monday, because ((int)DayOfWeek + 6) % 7 counts days since
            // Monday: Wednesday 3 gives 2, and Sunday 0 gives 6. It then adds the date's offset
            // from the reference Monday, so a date three days after it becomes this Thursday.
            var dia = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7)) + (DateTime.Parse(fecha, CultureInfo.InvariantCulture) - new DateTime(2025, 3, 10));
            string texto = dia.ToString("D", CultureInfo.GetCultureInfo("es-ES"));
            // Spanish long dates begin with a lowercase weekday, so only the first character is
            // raised.
            return char.ToUpper(texto[0]) + texto.Substring(1);
        }

        /// <summary>The screen once it shows texto and no loading wheel: the device may fall idle early while the
        /// library polls the (absent) time server, so a loading screen is waited out.</summary>
        public static string Ver(Phone phone, string texto)
        {
            phone.WaitFor(() => phone.Screen() is string s && s.Contains(texto) && !s.Contains("ProgressBar: (working)"));
            return phone.Screen();
        }

        /// <summary>Opens Lucía's interviews from her menu grid (the entry is found by its text).</summary>
        string AbrirEntrevistas()
        {
            var screen = Run("tap actionbar");
            // When the grid is not yet on screen, tapping the first child brings it up; otherwise
            // that tap is skipped.
            if (!screen.Contains("child_grid_menu"))
            {
                screen = Run("tap child_name 0");
            }
            // The regex captures the bracketed index of the grid row whose text is exactly
            // "Entrevistas". With no match the captured value is empty and the command carries no
            // index.
            Run("item child_grid_menu " + Regex.Match(screen, "\\[(\\d+)\\][^\\n]*\"Entrevistas\"").Groups[1].Value);
            return Ver(phone, "entrevistas_list");
        }

        [Fact]
        public void TheInterviewsEntryListsTheChildsInterviewsAndATapShowsTheDetail()
        {
            LogIn();
            Ver(phone, "== PrincipalActivity ==");
            var screen = AbrirEntrevistas();
            Assert.Contains("actionbar_subtitle TextView: \"Lucía García Martín\"", screen);
            // Confirmed rows show the title, date and time columns in bold, but not the status
            // column.
            Assert.Contains("[0] \"Orientación académica\" (bold) | \"Confirmada\" | \"" + Dia("2025-02-20") + "\" (bold) | \"Horario: 16:30 - 17:00\" (bold)", screen);
            Assert.Contains("[1] \"Seguimiento de la 2ª evaluación\" (bold) | \"Confirmada\" | \"" + Dia("2025-03-13") + "\" (bold) | \"Horario: 17:00 - 17:30\" (bold)", screen);

            screen = Run("item entrevistas_list 1");
            Assert.Contains("container_info_entrevista_with TextView: \"Javier Moreno Gil (tutor)\"", screen);
            Assert.Contains("container_info_entrevista_where TextView: \"Sala de tutorías, 2ª planta\"", screen);
            Assert.Contains("container_info_entrevista_description TextView: \"Revisión de las notas de Matemáticas.\"", screen);
            Assert.Contains("container_info_entrevista_confirmar_button_txt TextView: \"Rechazar entrevista\"", screen);

            // The previous interview's description must not linger on this detail.
            screen = Run("back", "item entrevistas_list 0");   // one with no description
            Assert.Contains("container_info_entrevista_title TextView: \"Orientación académica\"", screen);
            Assert.DoesNotContain("Revisión de las notas de Matemáticas.", screen);
        }

        [Fact]
        public void DecliningAnInterviewShowsItRejectedAlsoAfterReopeningAndConfirmingUndoesIt()
        {
            LogIn();
            Ver(phone, "== PrincipalActivity ==");
            AbrirEntrevistas();
            // On a confirmed interview the button declines it; Ver polls for the new status
            // instead of reading the screen at once.
            Run("item entrevistas_list 1", "tap container_info_detail_confirmar_button");
            var screen = Ver(phone, "container_info_entrevista_sub_title TextView: \"Rechazada\"");
            Assert.Contains("container_info_entrevista_confirmar_button_txt TextView: \"Confirmar entrevista\"", screen);

            // Two backs leave the list, and reopening it reads it afresh: the declined row has
            // lost its bold.
            Run("back", "back");
            Assert.Contains("[1] \"Seguimiento de la 2ª evaluación\" | \"Rechazada\"", AbrirEntrevistas());

            Run("item entrevistas_list 1", "tap container_info_detail_confirmar_button");
            Ver(phone, "container_info_entrevista_sub_title TextView: \"Confirmada\"");
            Run("back", "back");
            // Confirming again brings back the bold row, so the decline is undone in the list as
            // well.
            Assert.Contains("[1] \"Seguimiento de la 2ª evaluación\" (bold) | \"Confirmada\"", AbrirEntrevistas());
        }
    }
}
