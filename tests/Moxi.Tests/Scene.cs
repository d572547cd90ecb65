using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Moxi.Tests
{
    /// <summary>Each test starts a new play session: an empty scene and a data folder of its own.</summary>
    public abstract class SceneTest : IDisposable
    {
        /// <summary>
        /// A folder per test, named by a new GUID, so runs never share files.
        /// </summary>
        protected readonly string dataRoot = Path.Combine(Path.GetTempPath(), "moxi-test-" + Guid.NewGuid().ToString("N"));

        protected SceneTest()
        {
            // Application.DataRoot and the engine are static, which is why the assembly runs its
            // tests one at a time.
            Application.DataRoot = dataRoot;
            Engine.Reset();
        }

        public virtual void Dispose()
        {
            Engine.Reset();
            // A folder still held open is left behind rather than failing the test.
            try { Directory.Delete(dataRoot, true); } catch (IOException) { }
        }

        // the native SDK stand-in reads its settings from the process environment (getenv)
        [System.Runtime.InteropServices.DllImport("libc")] protected static extern int setenv(string name, string value, int overwrite);
        [System.Runtime.InteropServices.DllImport("libc")] protected static extern int unsetenv(string name);

        /// <summary>
        /// Started on first use, then shared by every test in the process.
        /// </summary>
        static readonly Lazy<MoxiStandIn.FirmwareServer> server =
            new Lazy<MoxiStandIn.FirmwareServer>(() => new MoxiStandIn.FirmwareServer(FreePort(), MoxiStandIn.FirmwareServer.DefaultFolder));

        /// <summary>The update server stand-in with the files that ship beside it, one for all tests.</summary>
        protected static MoxiStandIn.FirmwareServer UpdateServer => server.Value;

        protected static int FreePort()
        {
            // Port 0 asks the system for a free port. The listener is stopped so the server can
            // bind it.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs frames until the condition holds or the real time runs out.</summary>
        protected static bool RunUntil(Func<bool> condition, float seconds = 5f)
        {
            Engine.RunFor(seconds, condition);
            // Checked once more after the frames, so the result holds even when time ran out on
            // the last frame.
            return condition();
        }

        /// <summary>A typed command, then the frame it happens in.</summary>
        protected static void Type(string command)
        {
            // Execute returns false when the command cannot be carried out; the command is then
            // the failure message.
            Assert.True(TextScreen.Execute(command), command);
            Engine.Frame();
        }

        protected static T Widget<T>(string path) where T : Component =>
            Engine.AllGameObjects(true).First(g => Engine.Matches(g, path)).GetComponent<T>();
        protected static bool Shown(string path) => Engine.AllGameObjects(false).Any(g => g.activeInHierarchy && Engine.Matches(g, path));

        /// <summary>The setup wizard's Next, once it can be pressed.</summary>
        protected static void Next()
        {
            Assert.True(RunUntil(() => Widget<UnityEngine.UI.Button>("SetupUI(Clone)/nextButton").interactable, 8));
            Type("click nextButton");
        }
    }
}
