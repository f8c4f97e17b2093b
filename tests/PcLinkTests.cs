/*
 * PcLink tests that run the stubs/route script instead of the system route command: the stubs
 * folder is put first on PATH, and ROUTE_TABLE points the script at a per-test file whose lines
 * list the current routes. PcLink keeps its added routes in a static table, so Dispose calls
 * CleanupOnExit to keep one test's routes from reaching the next, then restores PATH and deletes
 * the file. The last test runs Program.Main on an STA thread and ends it through the web API.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using SecNetLabor;
using Xunit;

namespace SecNetLabor.Tests
{
    // PcLink mit stubs/route vorn im Suchpfad und der Routentabelle in einem Testordner
    public class PcLinkTests : IDisposable
    {
        readonly string table = Path.Combine(Path.GetTempPath(), "snl-routes-" + Guid.NewGuid().ToString("N"));
        readonly string path = Environment.GetEnvironmentVariable("PATH");

        public PcLinkTests()
        {
            // Walks up from the output folder until a stubs/route file is found.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "route"))) dir = dir.Parent;
            // Prepending means Process.Start finds the stub before any system route.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir.FullName, "stubs") + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("ROUTE_TABLE", table);
        }

        public void Dispose()
        {
            PcLink.CleanupOnExit();
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("ROUTE_TABLE", null);
            File.Delete(table);
        }

        const string Routes = "\"routes\":[{\"net\":\"10.0.2.0\",\"mask\":\"255.255.255.0\"},{\"net\":\"10.0.3.0\",\"mask\":\"255.255.255.0\"}]";

        string Table() { return File.Exists(table) ? File.ReadAllText(table) : ""; }

        [Fact]
        public void ConnectAddsRoutesAndDisconnectRemovesThem()
        {
            var r = PcLink.Handle("{\"type\":\"connect\",\"gateway\":\"10.0.1.1\"," + Routes + "}");
            Assert.True((bool)r["ok"], (string)r["error"]);
            // One line per added route: net, "mask", mask, then the gateway.
            Assert.Equal("10.0.2.0 mask 255.255.255.0 10.0.1.1\n10.0.3.0 mask 255.255.255.0 10.0.1.1\n", Table());
            r = PcLink.Handle("{\"type\":\"disconnect\"," + Routes + "}");
            Assert.True((bool)r["ok"], (string)r["error"]);
            Assert.Equal("", Table());
            Assert.Null(PcLink.CleanupOnExit());
        }

        [Fact]
        public void CleanupOnExitRemovesTheRoutesOfThisRun()
        {
            PcLink.Handle("{\"type\":\"connect\",\"gateway\":\"10.0.1.1\"," + Routes + "}");
            Assert.Null(PcLink.CleanupOnExit());
            Assert.Equal("", Table());
        }

        [Fact]
        public void FailingRouteCommandIsReported()
        {
            // Deleting routes that were never added makes the stub fail; the error line pairs the
            // route with the command's output.
            var r = PcLink.Handle("{\"type\":\"disconnect\"," + Routes + "}");
            Assert.False((bool)r["ok"]);
            Assert.Contains("10.0.2.0 mask 255.255.255.0: Fehler beim Löschen der Route: Element nicht gefunden.", (string)r["error"]);
            // Eine Route, die beim Beenden nicht mehr gelöscht werden kann, wird genannt.
            PcLink.Handle("{\"type\":\"connect\",\"gateway\":\"10.0.1.1\"," + Routes + "}");
            File.WriteAllText(table, "10.0.3.0 mask 255.255.255.0 10.0.1.1\n");
            var left = PcLink.CleanupOnExit();
            Assert.StartsWith("10.0.2.0 mask 255.255.255.0: Fehler beim Löschen", left);
            Assert.DoesNotContain("10.0.3.0", left);
        }

        [Fact]
        public void BadInputIsRefusedBeforeRouteRuns()
        {
            Assert.Equal("kein gültiges JSON", PcLink.Handle("{nope")["error"]);
            Assert.Equal("unbekannter Befehl", PcLink.Handle("{\"type\":\"print\"}")["error"]);
            Assert.Equal("ungültiges Gateway: 10.0.1", PcLink.Handle("{\"type\":\"connect\",\"gateway\":\"10.0.1\"," + Routes + "}")["error"]);
            // The first route is valid but the second mask is not; all routes are checked before
            // route runs, so no table file is created.
            var r = PcLink.Handle("{\"type\":\"connect\",\"gateway\":\"10.0.1.1\",\"routes\":[{\"net\":\"10.0.2.0\",\"mask\":\"255.255.255.0\"},{\"net\":\"10.0.3.0\",\"mask\":\"255.0.255.0\"}]}");
            Assert.False((bool)r["ok"]);
            Assert.Equal("ungültige Maske: 255.0.255.0", r["error"]);
            Assert.False(File.Exists(table));
        }

        // Program.Main ohne Browser: Beenden, während das Adressfeld des Starts noch offen ist,
        // entfernt die Routen und beendet Main (braucht eine X-Anzeige).
        [Fact]
        public void QuitWhileTheStartBoxIsOpenEndsMain()
        {
            Server.Start();
            // Main sets a new token, checked after startup.
            string before = Program.Token, answer;
            var main = new Thread(delegate () {
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            }) { IsBackground = true };
            // STA is needed for the UI Main creates.
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            // Das Symbol im Infobereich entsteht nach dem Steuerelement, über das Beenden läuft.
            Assert.True(Wait.Until(() => typeof(Program).GetField("tray", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) != null));
            Assert.NotEqual(before, Program.Token);
            // Adds the routes through the web API, then ends Main with a quit command, after which
            // the routes must be gone.
            Server.Post("/api/pc", "{\"type\":\"connect\",\"gateway\":\"10.0.1.1\"," + Routes + "}", out answer);
            Assert.NotEqual("", Table());
            Server.Post("/api/cmd", "{\"type\":\"quit\"}", out answer);
            Assert.True(main.Join(10000));
            Assert.Equal("", Table());
        }
    }
}
