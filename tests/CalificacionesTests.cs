/*
 * Drives the grades screen through the App base class. Each test logs in, opens a child's grades
 * entry from the menu grid and reads the screen text. The tests cover the active evaluation's
 * subjects, one subject's marks, going back to the list, and switching evaluations through the
 * header dialog.
 */
using Xunit;

namespace Tests
{
    public class CalificacionesTests : App
    {
        /// <summary>
        /// The child index picks which child_name row to tap. The grid position comes from Entrada
        /// for the grades activity type, so a reordered grid needs no change here.
        /// </summary>
        string OpenGrades(int child = 0)
        {
            LogIn();
            return Run("tap actionbar", "tap child_name " + child, "item child_grid_menu " + Entrada(typeof(AndroidFamiliasV2.CalificacionesActivity)));
        }

        [Fact]
        public void GradesShowTheActiveEvaluationsSubjectsWithTheirNewGradesAndEachSubjectsMarks()
        {
            var screen = OpenGrades();
            Assert.Contains("== CalificacionesActivity ==", screen);
            Assert.Contains("textViewActionbarSubtitle TextView: \"Lucía García Martín\"", screen);
            Assert.Contains("textViewPersonalizarTitulo TextView: \"2ª Evaluación\"", screen);
            Assert.Contains("listViewCalificacionesMaterias ListView: (3 rows)", screen);
            Assert.Contains("[0] \"Matemáticas (1)\" (bold)", screen);
            Assert.Contains("[1] \"Lengua Castellana y Literatura (2)\" (bold)", screen);
            Assert.Contains("[2] \"   Expresión oral (1)\" (bold)", screen);

            // Row 1 opens that subject's marks on the same screen, and the title switches from the
            // evaluation to the subject name.
            screen = Run("item listViewCalificacionesMaterias 1");
            Assert.Contains("textViewPersonalizarTitulo TextView: \"Lengua Castellana y Literatura\"", screen);
            Assert.Contains("listViewCalificacionesDetalleNotas ListView: (2 rows)", screen);
            Assert.Contains("[0] \"Examen de sintaxis\" | \"7\"", screen);
            Assert.Contains("[1] \"Exposición oral\" | \"9,5\"", screen);

            // Back returns to the evaluation's list within the same activity, so the detail list
            // must have left the screen.
            screen = Run("back");
            Assert.Contains("textViewPersonalizarTitulo TextView: \"2ª Evaluación\"", screen);
            Assert.Contains("listViewCalificacionesMaterias ListView: (3 rows)", screen);
            Assert.DoesNotContain("listViewCalificacionesDetalleNotas", screen);
        }

        [Fact]
        public void TappingTheHeaderOffersTheEvaluationsAndChoosingOneShowsItsSubjects()
        {
            OpenGrades(1);
            var screen = Run("tap linearlayoutCalificacionesSeller");
            Assert.Contains("dialog: Evaluación", screen);
            Assert.Contains("[0] 1ª Evaluación", screen);
            Assert.Contains("[1] 2ª Evaluación", screen);

            // Button 0 picks the first dialog item; that closes the dialog and reloads the list
            // for that evaluation.
            screen = Run("button 0");
            Assert.DoesNotContain("dialog:", screen);
            Assert.Contains("textViewPersonalizarTitulo TextView: \"1ª Evaluación\"", screen);
            Assert.Contains("listViewCalificacionesMaterias ListView: (2 rows)", screen);
            // The trailing newline, with carriage returns stripped, pins where the row ends, so
            // these rows carry neither a count in parentheses nor the bold marker.
            Assert.Contains("[0] \"Ciencias de la Naturaleza\"\n", screen.Replace("\r", ""));
            Assert.Contains("[1] \"Lengua Castellana\"\n", screen.Replace("\r", ""));

            screen = Run("item listViewCalificacionesMaterias 1");
            Assert.Contains("[0] \"Dictado\" | \"6\"", screen);
            Assert.Contains("[1] \"Lectura comprensiva\" | \"7\"", screen);
        }
    }
}
