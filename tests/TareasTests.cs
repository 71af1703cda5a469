using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AndroidFamiliasV2;
using Xunit;

namespace Tests
{
    public class TareasTests : App
    {
        /// <summary>
        /// This is an instance field because a test changes Visto on it. xUnit builds a new
        /// instance per test, so the change does not reach other tests.
        /// </summary>
        readonly Server.Datos datos = Server.Datos.Cargar(Path.Combine(AppContext.BaseDirectory, "colegio.json"), DateTime.Today);
        static readonly int entrada = ChildMenuAdapter.mEntries.FindIndex(e => e.Item2 == typeof(TareasExamenesActivity));

        /// <summary>The list as the device prints it: a header per day (today, yesterday, tomorrow or the long date), then that day's homework and exams.</summary>
        string Lista(string alumnoId, string boton = "")
        {
            var hoy = DateTime.Today;
            var filas = new List<string>();
            // Days are listed oldest first, each grouped under its date.
            foreach (var dia in datos.Alumno(alumnoId).Tareas.GroupBy(t => t.Fecha.Date).OrderBy(g => g.Key))
            {
                string fecha = dia.Key.ToString("D", CultureInfo.GetCultureInfo("es-ES"));
                // The es-ES long date starts in lower case, so its first letter is raised; today,
                // yesterday and tomorrow get words instead.
                fecha = dia.Key == hoy ? "Hoy" : dia.Key == hoy.AddDays(-1) ? "Ayer" : dia.Key == hoy.AddDays(1) ? "Mañana" : char.ToUpper(fecha[0]) + fecha.Substring(1);
                filas.Add("\"" + fecha + "\"");
                // TipoTareaId 1 is homework and any other value an exam. The student's rows also
                // carry the seen button.
                filas.AddRange(dia.Select(t => $"\"{(t.TipoTareaId == 1 ? "Tarea:" : "Examen:")} {t.NombreCompleto}\" | \"{t.NombreClaseMateria}\" | \"{(t.Visto ? "Vista" : "No vista")}\"" + boton));
            }
            // The count and indices include the headers, so item 1 is the first task under the
            // first header.
            return $"tareas_examenes_list ListView: ({filas.Count} rows)\n" + string.Join("\n", filas.Select((f, i) => $"    [{i}] {f}"));
        }

        /// <summary>The screen once the list has loaded (the library waits for the time server without a request in flight, so the phone may look idle before).</summary>
        string Cargada(string screen = null)
        {
            // The screen passed in is the failure message if the loading view never hides.
            Assert.True(phone.WaitFor(() => phone.Current is TareasExamenesActivity a && a.FindViewById(Resource.Id.loading).Visibility != Android.Views.ViewStates.Visible), screen);
            phone.WaitIdle();
            return phone.Screen();
        }

        /// <summary>Logs in and waits for the home screen (the login also waits for the time server with no request in flight).</summary>
        void Entrar(string user = "padre")
        {
            var screen = LogIn(user);
            // This waits up to 20 s for the home screen.
            Assert.True(phone.WaitFor(() => phone.Current is PrincipalActivity, 20000), screen);
            phone.WaitIdle();
        }

        /// <summary>The student's own menu grid on the home screen (opened by their name unless open already).</summary>
        string AbrirComoAlumno()
        {
            if (!phone.Screen().Contains("child_grid_menu"))
            {
                Run("tap child_name 0");
            }
            return Cargada(Run("item child_grid_menu " + entrada));
        }

        [Fact]
        public void AChildsHomeworkEntryListsHomeworkAndExamsUnderDateHeadersAndShowsOne()
        {
            Entrar();
            var screen = Cargada(Run("tap actionbar", "tap child_name 1", "item child_grid_menu " + entrada));
            Assert.Contains("alumno_name TextView: \"Pablo García Martín\"", screen);
            Assert.Contains(Lista("5102"), screen);

            var primera = datos.Alumno("5102").Tareas.OrderBy(t => t.Fecha.Date).First();
            screen = Run("item tareas_examenes_list 1");
            Assert.Contains($"tarea_titulo TextView: \"{(primera.TipoTareaId == 1 ? "Tarea:" : "Examen:")} {primera.NombreCompleto}\"", screen);
            Assert.Contains($"tarea_materia TextView: \"{primera.NombreClaseMateria}\"", screen);
            Assert.Contains($"tarea_description TextView: \"{primera.Descripcion}\"", screen);
            Assert.DoesNotContain("tarea_titulo", Run("back"));
        }

        [Fact]
        public void TheStudentTogglesTheSeenMarkAndItHoldsAfterReopening()
        {
            Entrar("alumno");
            const string boton = " | boton_visto_no_visto \"Marcar vista / no vista\"";
            Assert.Contains(Lista("5101", boton), AbrirComoAlumno());

            var tareas = datos.Alumno("5101").Tareas.OrderBy(t => t.Fecha.Date).ToList();
            // n counts tasks only, in the list's date order, and so picks the nth seen button.
            int n = tareas.FindIndex(t => !t.Visto);
            var screen = Cargada(Run("tap boton_visto_no_visto " + n));
            // The expected data is updated to match the tap.
            tareas[n].Visto = true;
            Assert.Contains(Lista("5101", boton), screen);

            Assert.Contains("== PrincipalActivity ==", Run("back"));
            Assert.Contains(Lista("5101", boton), AbrirComoAlumno());

            // The school's service recorded it: the parent sees it too.
            Restart(Path.Combine(Path.GetTempPath(), "educamos-test-" + Guid.NewGuid().ToString("N")));
            Entrar();
            // The parent's rows have no seen button.
            Assert.Contains(Lista("5101"), Cargada(Run("tap actionbar", "tap child_name 0", "item child_grid_menu " + entrada)));
        }
    }
}
