/*
 * Checks the circulars list and PDF handling against the expected data loaded from colegio.json.
 * Static fields hold student 5101's circulars and the index of the first unread one, and Fila
 * builds the exact row text the list must show. The tests open an unread circular online and check
 * that its bytes are on disk, then reopen it offline. They also see its read state from a fresh
 * data directory, and get the no-connection alert for a PDF that was never downloaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EvteNix.Entities;
using Xunit;

namespace Tests
{
    public class CircularesTests : App
    {
        static readonly Server.Datos datos = Server.Datos.Cargar(Path.Combine(AppContext.BaseDirectory, "colegio.json"), DateTime.Today);
        static readonly Circulares[] circulares = datos.Alumno("5101").Circulares.ToArray();
        /// <summary>
        /// FindIndex gives -1 when every circular is already read.
        /// </summary>
        static readonly int noLeida = Array.FindIndex(circulares, c => !c.Leida);

        /// <summary>Logs in and opens Lucía's circulars.</summary>
        string AbrirCirculares()
        {
            LogIn();
            return EsperaAvisos.Abrir(phone, 0, Entrada(typeof(AndroidFamiliasV2.CircularesActivity)));
        }

        static string Fila(int i, bool leida)
        {
            // Unread rows are bold in both columns, so the marker follows both the subject and the
            // date; an unread row 2 reads [2] "subject" (bold) | "date" (bold).
            string negrita = leida ? "" : " (bold)";
            return "[" + i + "] \"" + circulares[i].Asunto + "\"" + negrita + " | \"" + circulares[i].FechaPublicacionFormat + "\"" + negrita;
        }

        [Fact]
        public void TheChildsCircularsAreListedWithTheUnreadOnesInBold()
        {
            var screen = AbrirCirculares();
            Assert.Contains("== CircularesActivity ==", screen);
            Assert.Contains("child_selected_title TextView: \"Lucía García Martín\"", screen);
            Assert.Contains("circularesList ListView: (" + circulares.Length + " rows)", screen);
            for (int i = 0; i < circulares.Length; i++)
            {
                Assert.Contains(Fila(i, circulares[i].Leida), screen);
            }
        }

        [Fact]
        public void OpeningACircularSavesAndOpensItsPdfAndMarksItRead()
        {
            AbrirCirculares();
            var screen = Run("item circularesList " + noLeida);
            var c = circulares[noLeida];
            // Regex.Escape keeps dots and other characters in the file name literal, while .*
            // leaves the path before the folder open.
            Assert.Matches("opened: .*EducamosFam/" + Regex.Escape(c.Fichero) + @" \(application/pdf\)", screen);
            Assert.Contains(Fila(noLeida, true), screen);
            // Single fails unless exactly one copy of the file exists anywhere under the phone's
            // data directory. Its bytes must equal the base64 content that the data holds for that
            // name.
            var fichero = Directory.GetFiles(phone.DataDir, c.Fichero, SearchOption.AllDirectories).Single();
            Assert.Equal(Convert.FromBase64String(datos.Fichero(c.Fichero)), File.ReadAllBytes(fichero));

            // Back and in again: still read; the PDF is on disk, so it opens without the internet.
            Run("back", "tap actionbar", "item child_grid_menu " + Entrada(typeof(AndroidFamiliasV2.CircularesActivity)));
            screen = EsperaAvisos.Esperar(phone);
            Assert.Contains(Fila(noLeida, true), screen);
            screen = Run("offline", "item circularesList " + noLeida);
            Assert.Contains("opened: ", screen);
            Assert.DoesNotContain("no hay conexión", screen);

            // Another phone asks the service afresh: it is read there too.
            Restart(Path.Combine(Path.GetTempPath(), "educamos-test-" + Guid.NewGuid().ToString("N")));
            Assert.Contains(Fila(noLeida, true), AbrirCirculares());
        }

        [Fact]
        public void OfflineACircularNotOnDiskGivesTheNoInternetAlert()
        {
            AbrirCirculares();
            // On a fresh data directory nothing has been downloaded, so row 0's PDF cannot be on
            // disk.
            var screen = Run("offline", "item circularesList 0");
            Assert.Contains("Este documento no está descargado y no hay conexión a internet.", screen);
            Assert.DoesNotContain("opened:", screen);
        }
    }
}
