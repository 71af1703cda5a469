/*
 * Exercises the login screen: an incomplete form, right and wrong credentials, a mistyped school,
 * remember me with auto login across a restart, and offline login against the local database.
 * LogIn's optional user, password, school and remember arguments change one field at a time from
 * its defaults. Logging out goes through the lateral menu's my_space entry.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class LoginTests : App
    {
        [Fact]
        public void StartShowsTheLoginScreenAndAnEmptyFieldIsRefused()
        {
            var screen = phone.Screen();
            Assert.Contains("LoginActivity", screen);
            Assert.Contains("textEditUserName", screen);
            Assert.Contains("checkboxRemember", screen);
            // The local database file already exists before any login, in the Documents folder of
            // the phone's data directory.
            Assert.True(File.Exists(Path.Combine(phone.DataDir, "Documents", "Padres.sqlite")));

            // Only the user name is filled in, so the empty fields must stop the login with an
            // alert.
            screen = Run("type textEditUserName padre", "tap buttonEnter");
            Assert.Contains("Rellena todos los campos", screen);

            screen = Run("button positive");
            Assert.DoesNotContain("Rellena todos los campos", screen);
            Assert.Contains("LoginActivity", screen);
        }

        [Fact]
        public void RightUserPasswordAndSchoolOpenTheHomeScreenWithTheSchoolsName()
        {
            var screen = LogIn();
            Assert.Contains("== PrincipalActivity ==", screen);
            Assert.Contains("school TextView: \"Colegio San José\"", screen);
        }

        [Fact]
        public void AWrongPasswordOrSchoolShowsLoginBadAndStaysOnTheLoginScreen()
        {
            var screen = LogIn(password: "9999");
            Assert.Contains("Usuario, contraseña o colegio incorrectos", screen);
            Assert.Contains("== LoginActivity ==", Run("button positive"));

            screen = LogIn(school: "colegio-otro");
            Assert.Contains("Usuario, contraseña o colegio incorrectos", screen);
        }

        [Fact]
        public void AMistypedSchoolNeitherLocksTheAccountOutNorOpensTheOneLoadedBefore()
        {
            // A mistyped school is refused, yet the right credentials work straight afterwards, so
            // the failure does not lock the account.
            Assert.Contains("Usuario, contraseña o colegio incorrectos", LogIn(school: "colegio-xyz"));
            Run("button positive");
            var screen = LogIn();
            Assert.Contains("== PrincipalActivity ==", screen);
            Assert.Contains("Colegio San José", screen);

            Run("tap actionbar", "tap my_space");
            // After logout, a student with a mistyped school must be refused rather than entering
            // the school the parent's session loaded.
            screen = LogIn(user: "alumno", school: "colegio-xyz");
            Assert.Contains("Usuario, contraseña o colegio incorrectos", screen);
            Assert.Contains("== LoginActivity ==", screen);
            Run("button positive");
            screen = LogIn(user: "alumno");
            Assert.Contains("close_session Button", screen);
            // The student sees only their own screen, without the second child's name.
            Assert.DoesNotContain("Pablo", screen);
        }

        [Fact]
        public void RememberMeFillsTheFormAfterLogoutAndAConnectedAccountLogsInByItself()
        {
            LogIn(remember: true);
            var screen = Run("tap actionbar", "tap my_space");
            Assert.Contains("== LoginActivity ==", screen);
            Assert.Contains("textEditUserName EditText: \"padre\"", screen);
            Assert.Contains("textSchool EditText: \"colegio-sanjose\"", screen);

            // Logging in again without remember me, then restarting on the same data directory,
            // must still reach the home screen without the form.
            LogIn(remember: false);
            Restart(phone.DataDir);
            screen = phone.Screen();
            Assert.Contains("== PrincipalActivity ==", screen);
            Assert.Contains("Colegio San José", screen);
        }

        [Fact]
        public void OfflineTheSavedAccountOpensFromTheLocalDatabaseAndAWrongPasswordIsRefused()
        {
            LogIn();
            // Logs out and cuts the connection, so the next two logins can only be checked against
            // the stored account.
            Run("tap actionbar", "tap my_space", "offline");

            var screen = LogIn(password: "0000");
            Assert.Contains("Usuario, contraseña o colegio incorrectos", screen);

            Run("button positive");
            screen = LogIn();
            Assert.Contains("== PrincipalActivity ==", screen);
            Assert.Contains("Colegio San José", screen);
        }
    }
}
