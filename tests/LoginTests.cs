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
            Assert.True(File.Exists(Path.Combine(phone.DataDir, "Documents", "Padres.sqlite")));

            screen = Run("type textEditUserName padre", "tap buttonEnter");
            Assert.Contains("Rellena todos los campos", screen);

            screen = Run("button positive");
            Assert.DoesNotContain("Rellena todos los campos", screen);
            Assert.Contains("LoginActivity", screen);
        }
    }
}
