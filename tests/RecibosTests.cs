/*
 * Tests the receipts screen against the expected receipts loaded from colegio.json. Fila builds
 * each row's text, and Esperar runs a command and polls until a text appears. The tests read a
 * child's receipts and the family's receipts ten at a time, loading more as scrolling reaches the
 * end. They replay the same pages offline from what was stored online, and open one receipt's
 * detail with its state colour and concepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Host;
using Android.Widget;
using AndroidFamiliasV2;
using EvteNix.Entities;
using Xunit;

namespace Tests
{
    public class RecibosTests : App
    {
        static readonly Server.Datos datos = Server.Datos.Cargar(Path.Combine(AppContext.BaseDirectory, "colegio.json"), DateTime.Today);

        /// <summary>The students' receipts as the service pages them: newest first.</summary>
        static List<Recibos> RecibosDe(params string[] alumnos) =>
            alumnos.SelectMany(a => datos.Alumno(a).Recibos).OrderByDescending(r => r.FechaCargo).ThenBy(r => r.ReciboId).ToList();

        /// <summary>
        /// Two spaces come before the parenthesis and the date is dd/MM/yyyy, matching the screen
        /// text character for character.
        /// </summary>
        static string Fila(Recibos r) =>
            $"\"Recibo nº {r.prefijo}{(int)r.NumeroRecibo}  ({r.ReducidoRemesa})\" | \"Forma de pago: {r.TipoPago}\" | \"Fecha de cargo: {r.FechaCargo:dd/MM/yyyy}\" | \"{r.Estado}\"";

        /// <summary>Runs the command and returns the screen once it shows texto (a minute at most): on a busy machine
        /// the device may find the app idle before a page has arrived.</summary>
        string Esperar(string comando, string texto)
        {
            var screen = Run(comando);
            // Polls at most 600 times, 100 ms apart, about a minute. The last screen is returned
            // even when texto never appears, so the caller's asserts report the failure.
            for (int i = 0; i < 600 && !screen.Contains(texto); i++)
            {
                Thread.Sleep(100);
                screen = phone.Screen();
            }
            return screen;
        }

        string AbrirRecibosDelHijo(int hijo)
        {
            LogIn();
            Esperar("screen", "== PrincipalActivity ==");
            Run("tap actionbar", "tap child_name " + hijo);
            // The grid position of the receipts entry is looked up in the adapter's entries by
            // activity type.
            int entrada = ChildMenuAdapter.mEntries.FindIndex(e => e.Item2 == typeof(RecibosActivity));
            // "(1" matches any row count starting with 1, such as 10, so this only waits for the
            // first page to arrive.
            return Esperar("item child_grid_menu " + entrada, "recibos_list ListView: (1");
        }

        [Fact]
        public void AChildsReceiptsShowTheFirstTenAndScrollingToTheEndLoadsTheRest()
        {
            // RecibosDe merges the given students' receipts, newest charge date first and equal
            // dates by ascending ReciboId, so index i is the row i the screen must show.
            var recibos = RecibosDe("5101");
            var screen = AbrirRecibosDelHijo(0);
            Assert.Contains("actionbar_student_chat TextView: \"Lucía García Martín\"", screen);
            Assert.Contains("recibos_list ListView: (10 rows)", screen);
            for (int i = 0; i < 10; i++)
            {
                Assert.Contains($"[{i}] " + Fila(recibos[i]), screen);
            }

            // One scroll loads the page holding receipt 10, and a further scroll must add no rows,
            // so this child's list ends at 11.
            screen = Esperar("scroll recibos_list", "recibos_list ListView: (11 rows)");
            Assert.Contains("recibos_list ListView: (11 rows)", screen);
            Assert.Contains("[10] " + Fila(recibos[10]), screen);
            Assert.Contains("recibos_list ListView: (11 rows)", Run("scroll recibos_list"));
        }

        [Fact]
        public void TheLateralMenuListsTheFamilysReceiptsAPageAtATimeUntilNoneAreLeft()
        {
            var recibos = RecibosDe("5101", "5102");
            LogIn();
            Esperar("screen", "== PrincipalActivity ==");
            Run("tap actionbar");
            var screen = Esperar("tap receivers", "recibos_list ListView: (1");
            Assert.Contains("== RecibosActivity ==", screen);
            // From the lateral menu no child is selected, so the child name bar is missing and
            // both children's receipts are listed.
            Assert.DoesNotContain("actionbar_student_chat", screen);
            Assert.Contains("recibos_list ListView: (10 rows)", screen);
            Assert.Contains("[0] " + Fila(recibos[0]), screen);

            Assert.Contains("recibos_list ListView: (20 rows)", Esperar("scroll recibos_list", "(20 rows)"));
            // The third page brings the total to recibos.Count, and one more scroll must leave it
            // there.
            screen = Esperar("scroll recibos_list", $"({recibos.Count} rows)");
            Assert.Contains($"recibos_list ListView: ({recibos.Count} rows)", screen);
            Assert.Contains($"[{recibos.Count - 1}] " + Fila(recibos.Last()), screen);
            Assert.Contains($"recibos_list ListView: ({recibos.Count} rows)", Run("scroll recibos_list"));
        }

        [Fact]
        public void OfflineTheStoredPagesReadBackPageByPageAsTheyCameOnline()
        {
            var familia = RecibosDe("5101", "5102");
            var lucia = RecibosDe("5101");
            AbrirRecibosDelHijo(0);
            // The online pass loads every page of the child's list and of the family's list, so
            // each page is stored for the offline pass.
            Esperar("scroll recibos_list", "(11 rows)");
            Run("back", "tap actionbar");
            Esperar("tap receivers", "(10 rows)");
            Esperar("scroll recibos_list", "(20 rows)");
            Esperar("scroll recibos_list", $"({familia.Count} rows)");

            // Offline, the family list must come back in the same steps: 10 rows, then 20, then
            // all of them.
            Run("back", "offline", "tap actionbar");
            var screen = Esperar("tap receivers", "recibos_list ListView: (1");
            Assert.Contains("recibos_list ListView: (10 rows)", screen);
            Assert.Contains("recibos_list ListView: (20 rows)", Esperar("scroll recibos_list", "(20 rows)"));
            screen = Esperar("scroll recibos_list", $"({familia.Count} rows)");
            for (int i = 0; i < familia.Count; i++)
            {
                // The newline after each row, with carriage returns stripped, makes each row end
                // exactly where Fila's text does.
                Assert.Contains($"[{i}] " + Fila(familia[i]) + "\n", screen.Replace("\r", ""));
            }

            Run("back");
            // The child's receipts come back offline through the grid entry, paged the same way
            // from the first 10 rows on.
            screen = Esperar("item child_grid_menu " + Entrada(typeof(RecibosActivity)), "recibos_list ListView: (1");
            Assert.Contains("recibos_list ListView: (10 rows)", screen);
            screen = Esperar("scroll recibos_list", $"({lucia.Count} rows)");
            for (int i = 0; i < lucia.Count; i++)
            {
                Assert.Contains($"[{i}] " + Fila(lucia[i]) + "\n", screen.Replace("\r", ""));
            }
        }

        [Fact]
        public void TappingAReceiptShowsItsDetailWithTheStateInItsColourAndItsConcepts()
        {
            var recibo = RecibosDe("5102")[0];
            AbrirRecibosDelHijo(1);
            var screen = Run("item recibos_list 0");
            Assert.Contains($"recibos_concepto TextView: \"Recibo nº {recibo.prefijo}{(int)recibo.NumeroRecibo}  ({recibo.ReducidoRemesa})\"", screen);
            Assert.Contains($"recibos_formapago TextView: \"Forma de pago: {recibo.TipoPago}\"", screen);
            Assert.Contains($"recibos_fechacargo TextView: \"Fecha de cargo: {recibo.FechaCargo:dd/MM/yyyy}\"", screen);
            Assert.Contains($"recibos_estado TextView: \"{recibo.Estado}\"", screen);
            var concepto = recibo.ReciboConcepto[0];
            Assert.Contains($"recibo_detalle ListView: (1 rows)\n      [0] \"{concepto.NombreConcepto}\" | \"{concepto.ImportePresentacion}\"", screen.Replace("\r", ""));
            // EstadoId 1 (pending) is shown in concordeLightColor, any other state in aquaMarinaColor.
            Assert.Equal(1, recibo.EstadoId);
            // The state's text colour is compared as ARGB with the resource colour used for a
            // pending receipt.
            Assert.Equal(AppRes.Color(Resource.Color.concordeLightColor).ToArgb(), ((TextView)phone.Find("recibos_estado")).CurrentTextColor);

            // The first back closes the detail within the receipts screen, and the second leaves
            // it for home.
            screen = Run("back");
            Assert.Contains("== RecibosActivity ==", screen);
            Assert.DoesNotContain("recibo_general_layout", screen);
            Assert.Contains("== PrincipalActivity ==", Run("back"));
        }
    }
}
