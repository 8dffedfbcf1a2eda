/*
 * Runs the web setup end to end against a local release server. One fixture, shared by every test
 * in the "release server" collection, makes a certificate, starts ReleaseServer.exe on a free port
 * and points http_proxy at it. Each test publishes setup files into its releases folder and then
 * either runs GroundControl.WebSetup.exe as its own process or creates the window through
 * SetupForms and calls Run. Each test then checks the files left in the download folder. The
 * JobTests constructor empties the releases folder before every test, so published versions never
 * carry over.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GroundControl.WebSetup.Tests
{
    // The stand-in release server of stubs/, with its own certificate, releases and trust store,
    // reached as the program reaches it: through http_proxy, set before the first request.
    public sealed class ReleaseServerFixture : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "GroundControl-WebSetup-Tests-" + Guid.NewGuid().ToString("N"));
        readonly Process _server;

        public ReleaseServerFixture()
        {
            // Waited for because ReleaseServer.exe loads Root/server.pfx as soon as it starts.
            Start("bash", Path.Combine(Bin, "../../../../stubs/make-cert"), Root).WaitForExit();
            _server = Start("mono", Path.Combine(Bin, "ReleaseServer.exe"), "0", Root);
            // ReadLine blocks until the server prints its first line, the port it took for "0".
            // Setting it on this process lets both in-process windows and started child processes
            // see it.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + _server.StandardOutput.ReadLine());
            // Points the config home into Root, so Dispose removes whatever is kept there.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        public static ProcessStartInfo Command(string program, params string[] args)
        {
            // Each argument is wrapped in double quotes, so a path with spaces stays one argument.
            // Output is redirected so the fixture can read the server's port.
            return new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a + "\""))) {
                UseShellExecute = false, RedirectStandardOutput = true
            };
        }

        static Process Start(string program, params string[] args) { return Process.Start(Command(program, args)); }

        public string Releases { get { return Path.Combine(Root, "releases"); } }

        // The stand-in setup, or zeros where it is not an exe, published as VERSION of SIZE bytes.
        public void Publish(string version, long size, bool setup = true)
        {
            string file = Path.Combine(Releases, "GroundControl-" + version + "-Setup.exe");
            if (setup) { File.Copy(Path.Combine(Bin, "Installer.exe"), file, true); }
            // SetLength pads with zero bytes or cuts to SIZE. For example, Publish("3.0.0",
            // 614400, false) leaves 614400 zeros.
            using (FileStream fs = new FileStream(file, FileMode.OpenOrCreate)) { fs.SetLength(size); }
        }

        public void Dispose()
        {
            _server.Kill();
            Directory.Delete(Root, true);
        }
    }

    [CollectionDefinition("release server")]
    public class ReleaseServerCollection : ICollectionFixture<ReleaseServerFixture> {}

    [Collection("release server")]
    public class JobTests
    {
        /// <summary>
        /// The download folder the in-process window uses. The separate-process test moves it under
        /// Root/tmp through TMPDIR.
        /// </summary>
        static readonly string DownloadDir = Path.Combine(Path.GetTempPath(), "GroundControl-WebSetup");
        readonly ReleaseServerFixture _server;

        public JobTests(ReleaseServerFixture server)
        {
            _server = server;
            Directory.CreateDirectory(DownloadDir);
            foreach (string file in Directory.GetFiles(server.Releases)) { File.Delete(file); }
        }

        /// <summary>
        /// Polls for up to 60 seconds. DoEvents keeps a shown window's events running on this
        /// thread while it waits.
        /// </summary>
        static void Until(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done()) {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void WebSetupStartsTheNewestRelease()
        {
            // Both are 1 MiB. The server picks 2.4.1 as the higher Version, not by name order.
            _server.Publish("1.9.0", 1 << 20);
            _server.Publish("2.4.1", 1 << 20);
            string tmp = Directory.CreateDirectory(Path.Combine(_server.Root, "tmp")).FullName;
            ProcessStartInfo psi = ReleaseServerFixture.Command("mono", Path.Combine(ReleaseServerFixture.Bin, "GroundControl.WebSetup.exe"));
            psi.EnvironmentVariables["TMPDIR"] = tmp;
            using (Process setup = Process.Start(psi)) {
                bool exited = setup.WaitForExit(60000);
                if (!exited) { setup.Kill(); }
                Assert.True(exited, "the window did not close by itself");
            }
            string dir = Path.Combine(tmp, "GroundControl-WebSetup"), started = Path.Combine(dir, "setup-started.txt");
            // The started setup may write its line only after the web setup has exited, so the
            // test waits for it.
            Until(() => File.Exists(started));
            Assert.Equal(new[] { "GroundControl-2.4.1-Setup.exe" }, File.ReadAllLines(started));
            Assert.Empty(Directory.GetFiles(dir, "*.part"));
        }

        [Theory]
        [InlineData(0, true, "The server did not report a current version.")]
        [InlineData(100 * 1024, true, "Download failed.\r\nfile too small")]
        [InlineData(600 * 1024, false, "The downloaded file is not a valid setup.")]
        public void DownloadErrorsAreReported(int size, bool setup, string error)
        {
            // Size 0 publishes nothing, so the server answers ok:false. 100 KiB is rejected as too
            // small, and 600 KiB of zeros is not an exe.
            if (size > 0) { _server.Publish("3.0.0", size, setup); }
            using (var form = SetupForms.Create()) { Assert.Equal(error, SetupForms.Call(form, "Run")); }
            Assert.Empty(Directory.GetFiles(DownloadDir, "*.part"));
        }

        [Fact]
        public void SuccessfulRunDeletesOlderSetups()
        {
            _server.Publish("2.4.1", 1 << 20);
            string old = Path.Combine(DownloadDir, "GroundControl-1.0.0-Setup.exe");
            File.WriteAllText(old, "MZ");
            // Run returns null when it succeeds.
            using (var form = SetupForms.Create()) { Assert.Null(SetupForms.Call(form, "Run")); }
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(Path.Combine(DownloadDir, "GroundControl-2.4.1-Setup.exe")));
        }

        [Fact]
        public void ClosingTheWindowCancelsTheDownload()
        {
            // 400 MiB keeps the download running long enough to close the window midway.
            _server.Publish("9.0.0", 400L << 20);
            string final = Path.Combine(DownloadDir, "GroundControl-9.0.0-Setup.exe"), part = final + ".part";
            Form form = SetupForms.Create();
            form.Show();
            Until(() => File.Exists(part));
            form.Close();
            // Cancelling must remove the partial file and must not leave a finished setup.
            Until(() => !File.Exists(part));
            Assert.False(File.Exists(final));
        }
    }
}
