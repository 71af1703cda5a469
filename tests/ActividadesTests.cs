/*
 * Checks the activities screen against the school data in colegio.json: a child's list and each
 * row's detail, the parent's own list from the lateral menu, and enrolment. Each test runs on the
 * fresh service and phone that App gives it. It drives the app with text commands and compares the
 * returned screen dump with texts built from the same data. The grid row is found from the child
 * menu's entries, so it follows the menu's order.
 */
using System;
using System.IO;
using System.Linq;
using AndroidFamiliasV2;
using Server;
using Xunit;

namespace Tests
{
    public class ActividadesTests : App
    {
        /// <summary>
        /// The expected texts come from this copy of the data rather than from literals.
        /// </summary>
        static readonly Datos datos = Datos.Cargar(Path.Combine(AppContext.BaseDirectory, "colegio.json"), DateTime.Today);
        /// <summary>
        /// This is -1 if no entry opens ActividadesActivity, and then every command built from it
        /// names row -1.
        /// </summary>
        static readonly int entrada = ChildMenuAdapter.mEntries.FindIndex(e => e.Item2 == typeof(ActividadesActivity));

        /// <summary>
        /// Opens the drawer through the action bar, picks the child by its position there and taps
        /// the activities row of its menu grid. It returns the last screen dump.
        /// </summary>
        string OpenChildActivities(int child)
        {
            LogIn();
            return Run("tap actionbar", "tap child_name " + child, "item child_grid_menu " + entrada);
        }

        [Fact]
        public void AChildsActivitiesListNameAndDeadlineAndTheDetailOffersEnrolmentOnlyWhenNotEnrolled()
        {
            // Person 5101 is drawer child 0, whose name is checked below. Row i on screen must
            // show element i of the data, in data order.
            var actividades = datos.Alumno("5101").Actividades;
            var screen = OpenChildActivities(0);
            Assert.Contains("textViewSeleccionarHijo TextView: \"Lucía García Martín\"", screen);
            Assert.Contains($"mActividadesList ListView: ({actividades.Count} rows)", screen);
            for (int i = 0; i < actividades.Count; i++)
            {
                var a = actividades[i];
                Assert.Contains($"[{i}] \"{a.Actividad}\" | \"{a.FechaLimiteInscripcionFormat}\"", screen);
                screen = Run("item mActividadesList " + i);
                Assert.Contains($"textViewNombreActividadSeleccionada TextView: \"{a.Actividad}\"", screen);
                Assert.Contains($"textViewLimiteFecha TextView: \"{a.FechaLimiteInscripcionFormat}\"", screen);
                Assert.Contains($"textViewDescripcionActividad TextView: \"{a.DescripcionActividad}\"", screen);
                // Both sides are booleans, so this passes only when a child who is not enrolled
                // gets the Inscribir button and an enrolled one gets none.
                Assert.Equal(!a.Inscrito, screen.Contains("layoutInscribirMenor Button: \"Inscribir\""));
                // The screen returned by "back" is the list that the next row's check at the top
                // of the loop reads.
                Assert.DoesNotContain("mLayoutActividadExtendida", screen = Run("back"));
            }
        }

        [Fact]
        public void TheLateralMenuListsTheParentsOwnActivitiesNotYetEnrolledIn()
        {
            // Only account 1001's activities that are not yet enrolled are expected, so the row
            // count fails if an enrolled one is listed.
            var pendientes = datos.Cuentas.First(c => c.Id == "1001").Actividades.Where(a => !a.Inscrito).ToList();
            LogIn();
            var screen = Run("tap actionbar", "tap activities");
            Assert.Contains("== ActividadesActivity ==", screen);
            // There is no child selector here, because this list belongs to the account.
            Assert.DoesNotContain("textViewSeleccionarHijo", screen);
            Assert.Contains($"mActividadesList ListView: ({pendientes.Count} rows)", screen);
            for (int i = 0; i < pendientes.Count; i++)
            {
                Assert.Contains($"[{i}] \"{pendientes[i].Actividad}\" | \"{pendientes[i].FechaLimiteInscripcionFormat}\"", screen);
            }
        }

        [Fact]
        public void EnrollingShowsTheActivityAsEnrolledAlsoAfterReopeningAndClearsTheChildsCount()
        {
            var robotica = datos.Alumno("5101").Actividades[0];
            // The data has exactly one pending activity, so the grid row shows "1" and enrolling
            // in row 0 must clear it.
            Assert.Equal(1, datos.Alumno("5101").Actividades.Count(a => !a.Inscrito));
            LogIn();
            Assert.Contains($"[{entrada}] [image ic_menu8] | \"Actividades\" | \"1\"", Run("tap actionbar", "tap child_name 0"));

            // Enrolling closes the detail and returns to the list with no dialog on screen.
            var screen = Run("item child_grid_menu " + entrada, "item mActividadesList 0", "tap layoutInscribirMenor");
            Assert.DoesNotContain("mLayoutActividadExtendida", screen);
            Assert.DoesNotContain("dialog:", screen);
            screen = Run("item mActividadesList 0");
            Assert.Contains($"textViewNombreActividadSeleccionada TextView: \"{robotica.Actividad}\"", screen);
            Assert.DoesNotContain("layoutInscribirMenor", screen);

            // After going back to the home screen and reopening the drawer, the activities row has
            // no count column after its name.
            Assert.DoesNotContain("| \"Actividades\" | ", Run("back", "back", "tap actionbar"));
            // Reopening from the grid shows that the enrolment was kept.
            screen = Run("item child_grid_menu " + entrada, "item mActividadesList 0");
            Assert.Contains($"textViewNombreActividadSeleccionada TextView: \"{robotica.Actividad}\"", screen);
            Assert.DoesNotContain("layoutInscribirMenor", screen);
        }
    }
}
