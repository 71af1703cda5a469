/*
 * Tests the incidents list: justifying one ticked incident with a comment, justifying a date span
 * through a new absence, and the alerts for an empty comment or no connection. Lunes and
 * LunesPasado are this week's and last week's Monday, the dates the moved data lands on.
 * OpenIncidents logs in and opens a child's incidents. Until polls the screen because loads can
 * finish after the phone reports idle. Row picks one row by its subject, so status checks do not
 * depend on row order.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    public class IncidenciasTests : App
    {
        // colegio.json's week of 2025-03-10 is moved to this week: its Monday 2025-03-03 is last Monday.
        internal static readonly DateTime Lunes = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
        /// <summary>
        /// Lunes steps back ((int)DayOfWeek + 6) % 7 days, the days since Monday: Monday 1 gives 0,
        /// and Sunday 0 gives 6. LunesPasado is seven days before that.
        /// </summary>
        static readonly DateTime LunesPasado = Lunes.AddDays(-7);

        string OpenIncidents(int child)
        {
            LogIn();
            // Waits for the home badge before tapping, so the action bar and the child list are on
            // screen.
            Until(s => s.Contains("notifi TextView"));
            Run("tap actionbar", "tap child_name " + child, "item child_grid_menu " + Entrada(typeof(AndroidFamiliasV2.IncidenciasActivity)));
            return Until(s => s.Contains("incidenciasListView ListView: (3 rows)"));
        }

        /// <summary>The screen once the condition holds: the library's time check before each load (ObtenerFechaNTP's
        /// Task.Delay loop) can pause longer than the phone's idle wait when the machine is busy.</summary>
        string Until(Func<string, bool> condition)
        {
            var screen = phone.Screen();
            // Polls at most 300 times, 50 ms apart, about 15 seconds. The last screen is returned
            // even when the condition never held, and the caller's asserts then fail on it.
            for (int i = 0; i < 300 && !condition(screen); i++)
            {
                Thread.Sleep(50);
                screen = phone.Screen();
            }
            return screen;
        }

        /// <summary>
        /// Only row lines match: those starting with [ after indentation whose text holds ":
        /// subject". TrimEnd drops a trailing carriage return so EndsWith works, and no match gives
        /// an empty string rather than null.
        /// </summary>
        static string Row(string screen, string subject) =>
            screen.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith("[") && l.Contains(": " + subject + "\""))?.TrimEnd() ?? "";

        [Fact]
        public void TickingAnIncidentAndGivingACommentJustifiesIt()
        {
            var screen = OpenIncidents(0);
            Assert.Contains("actionbar_user TextView: \"Lucía García Martín\"", screen);
            Assert.Contains("incidenciasListView ListView: (3 rows)", screen);
            string row = Row(screen, "Física y Química");
            // An unticked row starts with [ ] and an empty first column. This absence is dated
            // last Tuesday, six days before this Monday.
            Assert.Contains("[ ] \"\" | \"Falta de asistencia: Física y Química\" | \"Profesor: Marta Sánchez Ruiz\" | \""
                + Lunes.AddDays(-6).ToString("dd/MM/yyyy") + " - 08:30\"", row);
            Assert.EndsWith("\"Sin justificar\"", row);
            Assert.EndsWith("\"Justificada\"", Row(screen, "Matemáticas"));
            Assert.EndsWith("\"No justificable\"", Row(screen, "Tecnología"));

            // Tapping row 0 ticks it. The action bar button then opens the justification panel,
            // which shows the teacher's comment.
            Assert.Contains("[x]", Row(Run("item incidenciasListView 0"), "Física y Química"));
            screen = Run("tap actionbar_buttonEvents");
            Assert.Contains("incidencias_container_text_comment_professor TextView: \"No asistió a primera hora.\"", screen);

            Run("type incidencias_container_comment_justify Cita con el médico", "tap incidencia_done");
            // Polls until the row shows the new status, because the list changes after the save
            // rather than at once.
            screen = Until(s => Row(s, "Física y Química").EndsWith("\"Justificada\""));
            Assert.DoesNotContain("incidencias_container_one", screen);
            Assert.EndsWith("\"Justificada\"", Row(screen, "Física y Química"));
            Assert.DoesNotContain("Sin justificar", screen);
        }

        [Fact]
        public void ANewAbsenceBetweenTwoDatesJustifiesTheIncidentsInThatSpan()
        {
            var screen = OpenIncidents(1);
            Assert.EndsWith("\"Sin justificar\"", Row(screen, "Matemáticas"));

            // Both pickers take last Monday, from 08:00 to 14:00, so the span covers only that
            // morning.
            Run("tap actionbar_buttonEvents",
                "tap new_incidents_date_from", "date " + LunesPasado.ToString("yyyy-MM-dd"), "time 08:00",
                "tap new_incidents_date_to", "date " + LunesPasado.ToString("yyyy-MM-dd"), "time 14:00");
            screen = Run("type new_incidents_comments_text Gripe");
            Assert.Contains("new_incidents_date_from TextView: \"" + LunesPasado.ToString("dd/MM/yyyy") + " 08:00\"", screen);
            Assert.Contains("new_incidents_date_to TextView: \"" + LunesPasado.ToString("dd/MM/yyyy") + " 14:00\"", screen);

            Run("tap new_incidents_done");
            screen = Until(s => Row(s, "Matemáticas").EndsWith("\"Justificada\""));
            Assert.DoesNotContain("incidencias_container_new", screen);
            Assert.EndsWith("\"Justificada\"", Row(screen, "Matemáticas"));
            // Música's row stays unjustified, so only incidents inside the span change.
            Assert.EndsWith("\"Sin justificar\"", Row(screen, "Música"));
        }

        [Fact]
        public void AnEmptyCommentOrNoConnectionShowsTheAlertAndJustifiesNothing()
        {
            OpenIncidents(0);
            Run("item incidenciasListView 0", "tap actionbar_buttonEvents");
            var screen = Run("tap incidencia_done");
            Assert.Contains("Escribe un comentario para la justificación.", screen);

            // After the empty-comment alert is dismissed, a comment is typed and the phone goes
            // offline, so this save fails for lack of connection instead.
            Run("button positive", "type incidencias_container_comment_justify Cita con el médico", "offline");
            screen = Run("tap incidencia_done");
            Assert.Contains("No hay conexión a internet.", screen);

            // Back closes the panel, and the incident keeps its unjustified status after both
            // refused saves.
            screen = Run("button positive", "online", "back");
            Assert.EndsWith("\"Sin justificar\"", Row(screen, "Física y Química"));
        }
    }
}
