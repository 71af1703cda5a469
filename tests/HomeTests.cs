using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class HomeTests : App
    {
        [Fact]
        public void TheDrawerListsBothChildrenWithTheirCountsAndTheBadgeShowsTheUnreadTotal()
        {
            LogIn();
            var screen = Run("tap actionbar");
            Assert.Contains("userPhoto ImageView: [image 4x4]", screen);
            Assert.Contains("child_name TextView: \"Lucía García Martín (15)\"", screen);
            Assert.Contains("child_name TextView: \"Pablo García Martín (18)\"", screen);
            int badge = int.Parse(Regex.Match(screen, "notifi TextView: \"(\\d+)\"").Groups[1].Value);
            Assert.True(badge >= 15 + 18, screen);

            screen = Run("tap child_name 1");
            Assert.Contains("child_grid_menu GridView", screen);
            screen = Run("tap actionbar");
            Assert.DoesNotContain("child_name", screen);
        }

        [Fact]
        public void AStudentHasTheDrawerLockedAndClosesTheSessionAfterConfirming()
        {
            var screen = LogIn(user: "alumno");
            Assert.Contains("close_session Button: \"Cerrar sesión\"", screen);
            Assert.DoesNotContain("notifi", screen);
            Assert.DoesNotContain("childContainer", Run("tap actionbar"));

            screen = Run("tap close_session");
            Assert.Contains("¿Seguro que quieres cerrar la sesión?", screen);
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

            Restart(phone.DataDir);
            Assert.Contains("== PrincipalActivity ==", phone.Screen());
            Assert.DoesNotContain("Importante", ShowMessagesNotice());
        }

        string ShowMessagesNotice()
        {
            var alertHelper = typeof(AndroidFamiliasV2.LoginActivity).Assembly.GetType("AndroidFamiliasV2.AlertHelper");
            phone.OnUi(() => alertHelper.GetMethod("showAlertMessages").Invoke(null, new object[] { phone.Current }));
            phone.WaitIdle();
            return phone.Screen();
        }
    }
}
