using System;
using System.IO;
using System.Threading.Tasks;
using Device;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A fresh school service and a fresh phone for each test: the service in-process on a free port, the app's data in a new folder.</summary>
    public abstract class App : IAsyncLifetime
    {
        protected Phone phone;
        protected WebApplication service;

        public Task InitializeAsync()
        {
            // Port 0 lets the system pick a free port. Direccion gives the address actually bound.
            service = Server.Servicio.Iniciar("http://127.0.0.1:0/");
            // This sets a process-wide variable before the phone starts. That is why parallel test
            // runs are disabled for the assembly.
            Environment.SetEnvironmentVariable("EDUCAMOS_SERVICIO_URL", Server.Servicio.Direccion(service));
            Restart(Path.Combine(Path.GetTempPath(), "educamos-test-" + Guid.NewGuid().ToString("N")));
            return Task.CompletedTask;
        }

        /// <summary>A new start of the app (a new process on a real phone) over the data in dataDir.</summary>
        protected void Restart(string dataDir)
        {
            // Clears the static view model so the new start does not inherit the previous one's
            // state.
            AndroidFamiliasV2.StaticMainViewModel.mainViewModel = null;
            phone = new Phone(dataDir);
            phone.Start();
        }

        protected string LogIn(string user = "padre", string password = "1234", string school = "colegio-sanjose", bool remember = false)
        {
            Run("type textEditUserName " + user, "type textEditPassword " + password, "type textSchool " + school);
            if (remember)
            {
                Run("check checkboxRemember");
            }
            Run("tap buttonEnter");
            // Leaving the login screen or a dialog appearing (such as a failed login) both end the
            // wait, which lasts up to 30 s.
            phone.WaitFor(() => !(phone.Current is AndroidFamiliasV2.LoginActivity) || Android.Host.Shell.Dialogs.Count > 0, 30000);
            phone.WaitIdle(30000);
            return phone.Screen();
        }

        public async Task DisposeAsync()
        {
            await service.StopAsync();
        }

        /// <summary>The row of a child's menu grid that opens this screen.</summary>
        protected static int Entrada(Type screen)
        {
            return AndroidFamiliasV2.ChildMenuAdapter.mEntries.FindIndex(e => e.Item2 == screen);
        }

        protected string Run(params string[] commands)
        {
            // Only the last command's screen is returned. With no commands the result is null.
            string screen = null;
            foreach (var command in commands)
            {
                screen = phone.Execute(command);
            }
            return screen;
        }
    }
}
