/*
 * Covers the parent's home screen and lateral menu, the student's own menu with its logout
 * confirmation, and two alerts reached by reflection on the app assembly. The messages notice must
 * stay dismissed across a restart. A report card must give the not-downloaded alert until its PDF
 * is written to disk, and then open. Both reflection paths call the app's static method on the UI
 * thread with the current activity, then wait for the phone to go idle before reading the screen.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class HomeTests : App
    {
        [Fact]
        public void TheHomeScreenListsBothChildrenWithTheirCountsAndTheActionBarTogglesTheLateralMenu()
        {
            var screen = LogIn();
            Assert.Contains("userPhoto ImageView: [image 4x4]", screen);
            Assert.Contains("child_name TextView: \"Lucía García Martín (15)\"", screen);
            Assert.Contains("child_name TextView: \"Pablo García Martín (18)\"", screen);
            Assert.DoesNotContain("left_drawer", screen);
            // The badge total is parsed from the screen. It must be at least the two children's
            // counts, 15 + 18 = 33, so extra items may add to it.
            int badge = int.Parse(Regex.Match(screen, "notifi TextView: \"(\\d+)\"").Groups[1].Value);
            Assert.True(badge >= 15 + 18, screen);

            Assert.Contains("child_grid_menu GridView", Run("tap child_name 1"));
            // The first action bar tap opens the lateral menu and the next one closes it. A third
            // tap opens it again so receivers can be tapped.
            screen = Run("tap actionbar");
            Assert.Contains("receivers_text TextView: \"Recibos (3)\"", screen);
            Assert.Contains("close_session_text TextView: \"Cerrar sesión\"", screen);
            Assert.DoesNotContain("left_drawer", Run("tap actionbar"));
            Assert.Contains("== RecibosActivity ==", Run("tap actionbar", "tap receivers"));
        }

        [Fact]
        public void AStudentSeesTheirOwnMenuWithNoLateralMenuAndClosesTheSessionAfterConfirming()
        {
            var screen = LogIn(user: "alumno");
            Assert.Contains("close_session Button: \"Cerrar sesión\"", screen);
            Assert.DoesNotContain("notifi", screen);
            Assert.DoesNotContain("left_drawer", Run("tap actionbar"));

            // Their own interviews, without the confirm or decline button of a parent.
            Run("tap child_name 0", "item child_grid_menu " + Entrada(typeof(AndroidFamiliasV2.EntrevistasActivity)));
            EntrevistasTests.Ver(phone, "entrevistas_list");
            screen = Run("item entrevistas_list 1");
            Assert.Contains("container_info_entrevista_with TextView", screen);
            Assert.DoesNotContain("container_info_entrevista_confirmar_button_txt", screen);

            Run("back", "back");
            screen = Run("tap close_session");
            Assert.Contains("¿Seguro que quieres cerrar la sesión?", screen);
            // The negative answer keeps the session on the home screen; the positive one, given
            // after a second tap, ends on the login screen.
            Assert.Contains("== PrincipalActivity ==", Run("button negative"));

            Run("tap close_session");
            Assert.Contains("== LoginActivity ==", Run("button positive"));
        }
    
        [Fact]
        public void TheMessagesNoticeOnceUnderstoodStaysAwayAfterARestart()
        {
            LogIn();
            Assert.Contains("Importante", ShowMessagesNotice());
            Run("button positive");

            // Reusing the same data directory makes the saved account log in by itself. The stored
            // acknowledgement must then keep the notice from showing again.
            Restart(phone.DataDir);
            Assert.Contains("== PrincipalActivity ==", phone.Screen());
            Assert.DoesNotContain("Importante", ShowMessagesNotice());
        }

        string ShowMessagesNotice()
        {
            // AlertHelper is looked up by its full name in the app assembly, and its static
            // showAlertMessages is invoked with the current activity.
            var alertHelper = typeof(AndroidFamiliasV2.LoginActivity).Assembly.GetType("AndroidFamiliasV2.AlertHelper");
            phone.OnUi(() => alertHelper.GetMethod("showAlertMessages").Invoke(null, new object[] { phone.Current }));
            phone.WaitIdle();
            return phone.Screen();
        }
    
        [Fact]
        public void AReportCardOpensOnceItsPdfIsDownloaded()
        {
            LogIn();
            var vm = AndroidFamiliasV2.StaticMainViewModel.mainViewModel;
            var filesHelper = typeof(AndroidFamiliasV2.LoginActivity).Assembly.GetType("AndroidFamiliasV2.FilesHelper");
            var boletin = phone.OnUi(() =>
            {
                // Selects the first child before reading that child's report cards; the first one
                // returned is used.
                vm.HijoSelected = vm.Usuario.PK_Colegio.HijosColegio[0];
                return vm.ReadBoletines(vm.HijoSelected.PersonaId, vm.Usuario);
            }).Result[0];
            phone.OnUi(() => filesHelper.GetMethod("openBoletin").Invoke(null, new object[] { boletin, phone.Current }));
            phone.WaitIdle();
            // With no file on disk, opening gives the not-downloaded alert, which is then
            // dismissed.
            Assert.Contains("no está descargado", phone.Screen());
            Run("button positive");

            byte[] pdf = phone.OnUi(() => vm.ObtenerBoletines(boletin)).Result;
            // Writing the downloaded bytes into the download folder under the phone's data
            // directory lets the second open find the file and hand it over as a PDF.
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(phone.DataDir, "sdcard", "EducamosFam", boletin.NombreFichero), pdf);
            phone.OnUi(() => filesHelper.GetMethod("openBoletin").Invoke(null, new object[] { boletin, phone.Current }));
            phone.WaitIdle();
            Assert.Contains("EducamosFam/" + boletin.NombreFichero + " (application/pdf)", phone.Screen());
        }
    }
}
