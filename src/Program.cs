/*
 * Bootstraps an installation: a small dialog asks a release endpoint for the current version and
 * setup link, downloads that setup executable into a temp folder and launches it. Once the form is
 * shown, it starts a BackgroundWorker whose Run method fetches and checks the release JSON. Run
 * then downloads to a .part file, verifies it, renames it to its final name and starts it. Run
 * returns null on success or cancellation and a localized error text otherwise. Status and
 * progress reach the UI thread through BeginInvoke. Closing the form sets a shared cancel flag and
 * aborts whichever HTTP request is in flight, and the worker then exits quietly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace GroundControl.WebSetup
{
    internal static class Program
    {
        const string ReleaseUrl = "https://downloads.example/release.php";

        [STAThread]
        static void Main()
        {
            // Set before any request so every HttpWebRequest in the process negotiates TLS 1.2;
            // both the release lookup and the download go over HTTPS.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }

        sealed class SetupForm : Form
        {
            readonly Label _status;
            readonly ProgressBar _bar;
            /// <summary>
            /// True when the UI culture is German; chooses between the German and English text of
            /// every status line and error message.
            /// </summary>
            readonly bool _de;
            /// <summary>
            /// Written by the UI thread on close and polled by the worker thread between steps and
            /// inside the download loop, hence volatile.
            /// </summary>
            volatile bool _cancel;
            /// <summary>
            /// The request currently in flight, replaced by Get on the worker thread for each
            /// redirect hop so the closing handler aborts exactly that one.
            /// </summary>
            volatile HttpWebRequest _active;

            public SetupForm()
            {
                _de = string.Equals(
                    CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
                    "de",
                    StringComparison.OrdinalIgnoreCase);

                Text = "GroundControl Setup";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new Size(480, 128);
                Font = new Font("Segoe UI", 10f);

                _status = new Label {
                    AutoSize = false,
                    Left = 18, Top = 18, Width = 444, Height = 48,
                    Text = _de
                        ? "Aktuelle Version wird ermittelt …"
                        : "Looking up the current version …"
                };
                _bar = new ProgressBar {
                    Left = 18, Top = 78, Width = 444, Height = 22,
                    Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30
                };

                Controls.Add(_status);
                Controls.Add(_bar);

                // Work starts only after the form is shown, so the window handle exists and Post
                // can marshal status updates to it.
                Shown += delegate { StartWork(); };
                FormClosing += delegate {
                    _cancel = true;
                    // Aborting makes the worker's blocking GetResponse or Read throw a
                    // WebException with status RequestCanceled, which IsAbort treats as a quiet
                    // cancellation; errors from the abort itself are ignored.
                    try { if (_active != null) { _active.Abort(); } }
                    catch (Exception) {}
                };
            }

            void StartWork()
            {
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += delegate(object sender, DoWorkEventArgs e) {
                    e.Result = Run();
                };
                worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) {
                    // RunWorkerCompleted runs on the UI thread; after a user close no message is
                    // shown and Close is not called a second time.
                    if (_cancel || IsDisposed) { return; }
                    // An exception escaping Run arrives as e.Error; otherwise Run's string result
                    // is the error text, and null means success or cancellation.
                    string message = e.Error != null ? e.Error.Message : (e.Result as string);
                    if (!string.IsNullOrEmpty(message)) {
                        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    // Success: the real installer was started. Close either way.
                    Close();
                };
                worker.RunWorkerAsync();
            }

            string Run()
            {
                string json;
                try { json = DownloadText(ReleaseUrl); }
                catch (Exception ex) {
                    // A canceled request is not an error: returning null lets the form close
                    // silently.
                    if (_cancel || IsAbort(ex)) { return null; }
                    return (_de
                        ? "Die aktuelle Version konnte nicht ermittelt werden.\r\n"
                        : "Could not look up the current version.\r\n") + ex.Message;
                }
                if (_cancel) { return null; }

                string version, setupUrl, problem;
                if (!TryReadRelease(json, out version, out setupUrl, out problem)) { return problem; }

                SetStatus(_de
                    ? "Version " + version + " wird heruntergeladen …"
                    : "Downloading version " + version + " …");
                SetProgress(-1);

                string dir = Path.Combine(Path.GetTempPath(), "GroundControl-WebSetup");
                Directory.CreateDirectory(dir);
                // The version can go into the file name as is because TryReadRelease admits only
                // digits and dots, e.g. 3.2.1 gives GroundControl-3.2.1-Setup.exe.
                string final = Path.Combine(dir, "GroundControl-" + version + "-Setup.exe");
                string part = final + ".part";

                // A previous setup run may still hold its file. Do not kill that
                // running installer; just leave this stale payload until the next
                // download attempt.
                if (!TryDelete(final)) {
                    // TryDelete fails here only when the existing setup file cannot be deleted,
                    // which is reported as an installation already in progress.
                    return _de
                        ? "Die Installation läuft bereits."
                        : "The installation is already running.";
                }

                // Stale payloads from older version lookups.
                DeleteStale(dir, final);
                TryDelete(part);

                // Downloading under the .part name means a half-written file never carries the
                // final name.
                try { DownloadFile(setupUrl, part); }
                catch (Exception ex) {
                    TryDelete(part);
                    if (_cancel || IsAbort(ex)) { return null; }
                    return (_de ? "Download fehlgeschlagen.\r\n" : "Download failed.\r\n") + ex.Message;
                }
                // The loop checks the flag only before each read, so a close during the last read
                // still ends here and the partial file is removed.
                if (_cancel) { TryDelete(part); return null; }

                if (!LooksLikeExe(part)) {
                    TryDelete(part);
                    return _de
                        ? "Die heruntergeladene Datei ist kein gültiges Setup."
                        : "The downloaded file is not a valid setup.";
                }

                // File.Move throws if the destination exists, so the final name is cleared first.
                TryDelete(final);
                File.Move(part, final);

                SetStatus(_de
                    ? "Installation wird gestartet …"
                    : "Starting installation …");
                try {
                    ProcessStartInfo psi = new ProcessStartInfo {
                        FileName = final,
                        UseShellExecute = true,
                        WorkingDirectory = dir
                    };
                    // UseShellExecute lets the shell launch the executable; a null result means no
                    // process was started and is treated as a failure.
                    Process started = Process.Start(psi);
                    if (started == null) { throw new InvalidOperationException("Process.Start"); }
                }
                catch (Exception ex) {
                    return (_de
                        ? "Die Installation konnte nicht gestartet werden.\r\n"
                        : "Could not start the installation.\r\n") + ex.Message;
                }
                return null;
            }

            bool TryReadRelease(string json, out string version, out string setupUrl, out string error)
            {
                version = null; setupUrl = null; error = null;

                Dictionary<string, object> data;
                try {
                    // Null input becomes empty, and surrounding whitespace and a leading byte
                    // order mark are stripped before parsing; any parse failure leaves data null.
                    data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>((json ?? "").Trim().TrimStart('\uFEFF'));
                } catch (Exception) { data = null; }

                if (data == null || !IsTrue(data, "ok")) {
                    error = _de
                        ? "Der Server hat keine aktuelle Version gemeldet."
                        : "The server did not report a current version.";
                    return false;
                }

                // Missing keys give empty strings, which then fail the version check or the URL
                // check below.
                version  = data.ContainsKey("version")   ? Convert.ToString(data["version"]).Trim()   : "";
                setupUrl = data.ContainsKey("setup_url") ? Convert.ToString(data["setup_url"]).Trim() : "";

                // Requires at least two dot-separated digit groups: 1.4 and 10.0.2 pass, while 7,
                // v1.4 or 1.4-beta fail.
                if (!Regex.IsMatch(version ?? "", @"^[0-9]+(\.[0-9]+)+$")) {
                    error = _de
                        ? "Der Server hat eine ungültige Versionsnummer gemeldet."
                        : "The server reported an invalid version.";
                    return false;
                }

                string badUrl;
                if (!IsAllowedSetupUrl(setupUrl, version, out badUrl)) {
                    error = (_de
                        ? "Der Download-Link der aktuellen Version ist ungültig.\r\n"
                        : "The download link for the current version is invalid.\r\n") + badUrl;
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Accepts only an absolute https URL on the fixed download host, without credentials,
            /// query or fragment, whose path names exactly this version's setup file; badUrl
            /// receives the part shown to the user.
            /// </summary>
            static bool IsAllowedSetupUrl(string url, string version, out string badUrl)
            {
                badUrl = null;
                Uri u;
                if (!Uri.TryCreate(url, UriKind.Absolute, out u)) { badUrl = url ?? ""; return false; }

                if (!string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(u.Host, "downloads.example", StringComparison.OrdinalIgnoreCase) ||
                    !string.IsNullOrEmpty(u.UserInfo) || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment)) {
                    // Do not echo query/fragment/credentials back into the UI.
                    badUrl = u.GetLeftPart(UriPartial.Path);
                    return false;
                }
                // For version 1.4 the only accepted path is /releases/GroundControl-1.4-Setup.exe,
                // compared case-sensitively.
                string expected = "/releases/GroundControl-" + version + "-Setup.exe";
                if (!string.Equals(u.AbsolutePath, expected, StringComparison.Ordinal)) {
                    badUrl = u.AbsolutePath;
                    return false;
                }
                return true;
            }

            string DownloadText(string url)
            {
                // The 30-second timeout covers connecting and receiving the response headers.
                using (HttpWebResponse resp = Get(url, 30000))
                using (Stream s = resp.GetResponseStream())
                using (StreamReader r = new StreamReader(s, Encoding.UTF8)) {
                    string text = r.ReadToEnd();
                    // The limit is checked after the whole body is read and counts characters,
                    // 262144 of them, not bytes.
                    if (text.Length > 256 * 1024) { throw new InvalidOperationException("response too large"); }
                    return text;
                }
            }

            void DownloadFile(string url, string partPath)
            {
                using (HttpWebResponse resp = Get(url, 60000))
                using (Stream src = resp.GetResponseStream())
                using (FileStream dst = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    // ContentLength is -1 when the server sends no length, which passes the check
                    // below; no percentage is shown then and the bar stays in marquee mode.
                    long total = resp.ContentLength;
                    // Refuse anything implausible before downloading it.
                    if (total == 0 || total > 1024L * 1024 * 1024) { throw new InvalidOperationException("unexpected size"); }
                    byte[] buf = new byte[256 * 1024];
                    long done = 0;
                    int lastPct = -1;
                    int n;
                    while (true) {
                        // Checked before each read so a close stops the download between chunks;
                        // Run catches this exception and, with _cancel set, returns null.
                        if (_cancel) { throw new OperationCanceledException(); }
                        n = src.Read(buf, 0, buf.Length);
                        if (n <= 0) { break; }
                        dst.Write(buf, 0, n);
                        done += n;
                        if (total > 0) {
                            // For example, 5 MiB of a 20 MiB file gives 25. The cap keeps a body
                            // longer than announced from passing 100, and SetProgress is posted
                            // only when the whole percent changes.
                            int pct = (int)Math.Min(100, (done * 100) / total);
                            if (pct != lastPct) { lastPct = pct; SetProgress(pct); }
                        }
                    }
                    // Applies even without a ContentLength, so a body under 512 KiB is rejected
                    // here before LooksLikeExe runs.
                    if (done < 512L * 1024) { throw new InvalidOperationException("file too small"); }
                }
            }

            HttpWebResponse Get(string url, int timeoutMs)
            {
                // At most four requests, the first plus three redirects; a fourth redirect falls
                // through to the exception after the loop.
                for (int hop = 0; hop < 4; hop++) {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    // Redirects are followed by hand so each target can be checked before it is
                    // requested.
                    req.AllowAutoRedirect = false;
                    req.UserAgent = "GroundControl-Setup";
                    req.Timeout = timeoutMs;
                    req.ReadWriteTimeout = 120000;
                    req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    _active = req;

                    // HttpWebRequest raises WebException itself for 4xx and 5xx responses, so only
                    // 2xx and 3xx reach the checks below.
                    HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                    int code = (int)resp.StatusCode;
                    if (code >= 300 && code < 400) {
                        string loc = resp.Headers["Location"];
                        resp.Close();
                        Uri next;
                        // A relative Location is resolved against the current URL; a result that
                        // leaves HTTPS or the download host is refused below.
                        if (string.IsNullOrEmpty(loc) || !Uri.TryCreate(new Uri(url), loc, out next)) {
                            throw new InvalidOperationException("redirect");
                        }
                        if (!string.Equals(next.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                            !string.Equals(next.Host, "downloads.example", StringComparison.OrdinalIgnoreCase)) {
                            throw new InvalidOperationException("redirect");
                        }
                        url = next.ToString();
                        continue;
                    }
                    // Any other success code, such as 204 or 206, is rejected as well.
                    if (resp.StatusCode != HttpStatusCode.OK) {
                        resp.Close();
                        throw new InvalidOperationException("HTTP " + code);
                    }
                    // The caller owns and disposes the returned response.
                    return resp;
                }
                throw new InvalidOperationException("redirect");
            }

            static bool LooksLikeExe(string path)
            {
                FileInfo fi = new FileInfo(path);
                // Uses the same 512 KiB floor as DownloadFile; a file too short for two bytes
                // cannot match because ReadByte returns -1 at the end.
                if (!fi.Exists || fi.Length < 512L * 1024) { return false; }
                using (FileStream fs = fi.OpenRead()) {
                    int first = fs.ReadByte();
                    int second = fs.ReadByte();
                    // Only the two-byte MZ header of an executable is checked, nothing deeper.
                    return first == 'M' && second == 'Z';
                }
            }

            static void DeleteStale(string dir, string keep)
            {
                string[] files;
                try { files = Directory.GetFiles(dir); } catch (Exception) { return; }
                foreach (string f in files) {
                    // The current target is kept; every other file following this tool's setup or
                    // .part naming is removed, and files that cannot be deleted are left in place.
                    if (string.Equals(f, keep, StringComparison.OrdinalIgnoreCase)) { continue; }
                    string name = Path.GetFileName(f);
                    if (name.StartsWith("GroundControl-", StringComparison.OrdinalIgnoreCase) &&
                        (name.EndsWith("-Setup.exe", StringComparison.OrdinalIgnoreCase) ||
                         name.EndsWith("-Setup.exe.part", StringComparison.OrdinalIgnoreCase))) {
                        TryDelete(f);
                    }
                }
            }

            static bool TryDelete(string path)
            {
                // Returns true when the file is absent or deleted, and false only when deletion
                // throws, e.g. because another process holds it open.
                try { if (File.Exists(path)) { File.Delete(path); } return true; }
                catch (Exception) { return false; }
            }

            static bool IsTrue(Dictionary<string, object> data, string key)
            {
                object value;
                if (!data.TryGetValue(key, out value) || value == null) { return false; }
                if (value is bool) { return (bool)value; }
                // Accepts a JSON true or the string "true" in any case; a number such as 1 does
                // not count.
                return string.Equals(Convert.ToString(value), "true", StringComparison.OrdinalIgnoreCase);
            }

            static bool IsAbort(Exception ex)
            {
                WebException we = ex as WebException;
                return we != null && we.Status == WebExceptionStatus.RequestCanceled;
            }

            void SetStatus(string text)
            {
                Post(delegate {
                    if (!_status.IsDisposed) { _status.Text = text; }
                });
            }

            void SetProgress(int percent)
            {
                Post(delegate {
                    if (_bar.IsDisposed) { return; }
                    // A negative percent switches back to the marquee style for steps with no
                    // known length.
                    if (percent < 0) {
                        _bar.Style = ProgressBarStyle.Marquee;
                        return;
                    }
                    _bar.Style = ProgressBarStyle.Continuous;
                    // Clamped to the bar's default 0 to 100 range so setting Value does not throw.
                    _bar.Value = Math.Max(0, Math.Min(100, percent));
                });
            }

            void Post(Action action)
            {
                // Updates come from the worker thread; before the handle exists or after disposal
                // they are dropped rather than queued.
                if (!IsHandleCreated || IsDisposed) { return; }
                // BeginInvoke queues the action on the UI thread without waiting; it throws
                // InvalidOperationException if the handle is destroyed between the check and the
                // call.
                try { BeginInvoke(action); }
                catch (InvalidOperationException) { /* handle gone */ }
            }
        }
    }
}
