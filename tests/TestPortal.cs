extern alias portal;

using portal::PortalServer;
using Serilog;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xunit;
using ZenmeVan;
using ZenmeVan.ViewModel;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObmeVio.Tests
{
    /// <summary>
    /// The portal's replacement on this machine, started once, and the program's globals pointed
    /// at it as the start-up leaves them, logged in as "tester".
    /// </summary>
    public static class TestPortal
    {
        /// <summary>
        /// This fixed port is shared by all tests. Together with the globals, it is why parallel
        /// test runs are disabled above.
        /// </summary>
        public const int ApiPort = 47300;

        /// <summary>
        /// Lazy starts the listeners once per run. A second Start would fail to bind the same
        /// ports.
        /// </summary>
        private static readonly Lazy<Portal> portal = new Lazy<Portal>(() =>
        {
            var started = new Portal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal-data.json"));
            started.Start(ApiPort);
            return started;
        });

        public static Portal Portal => portal.Value;

        public static void UseTempConfig()
        {
            Global.log = Global.log ?? new LoggerConfiguration().CreateLogger();
            // Each call gets a fresh temp INI, so no test reads another's config.
            Global.INIFILE = Path.GetTempFileName();
            Global.WriteDefaultConfig();
            Global.CONFIG["Option"]["ApiUrl"] = "http://127.0.0.1:" + ApiPort;
            Global.mainViewModel = new MainViewModel();
        }

        public static async Task<MainViewModel> LoggedIn(string userid = "tester", string password = "test1234")
        {
            Assert.NotNull(Portal);
            UseTempConfig();
            Global.mainViewModel.UserId = userid;
            Global.mainViewModel.Password = password;
            await Global.mainViewModel.Login();
            Assert.True(Global.mainViewModel.IsLoggedIn);
            return Global.mainViewModel;
        }

        /// <summary>
        /// The caller's line number goes into the timeout message.
        /// </summary>
        public static async Task WaitFor(Func<bool> condition, int seconds = 20, [CallerLineNumber] int line = 0)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                // The condition is checked before the deadline, so it still gets one check after
                // time runs out.
                Assert.True(DateTime.Now < end, "timed out waiting at line " + line);
                await Task.Delay(100);
            }
        }
    }
}
