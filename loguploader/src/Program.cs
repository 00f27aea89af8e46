/*
 * Collects the .log files in the install's Log folder and posts each one as a multipart form to
 * the upload endpoint. Before that, it appends a diagnostic snapshot of the machine and install to
 * an event-named .log file in the same folder. Main reads the tenant, event and proxy settings
 * from arguments, falling back to the registry, then writes the snapshot, lists the files and
 * resolves a proxy. It hands the list to UploadBatch, which shares one HttpClient across the
 * UploadOne calls, and reruns the whole batch with no proxy if every upload through a proxy fails.
 * All progress goes through Write into a separate log in the temp folder, and Main returns 0 on
 * every path.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Telsalin
{
    /// <summary>
    /// Uploads Telsalin agent log files (from C:\Program Files\Telsalin\Log\*.log)
    /// to https://log.uploads.example/api/logs/upload as multipart/form-data with
    /// fields tenant_id, system_id, date and a file part.
    ///
    /// Behaviour:
    ///   - Works behind a proxy. A --proxy argument or the HKLM Proxy value
    ///     takes precedence; otherwise it tries the system (WinINET) proxy,
    ///     then the machine-wide WinHTTP proxy, then falls back to a direct
    ///     connection. Uploads go out with DefaultNetworkCredentials so
    ///     NTLM/Negotiate auth proxies work.
    ///   - When every upload fails via a proxy it retries the whole batch on
    ///     a direct connection.
    ///
    /// Every invocation first appends a snapshot to its event's log containing OS version,
    /// the HKLM install registry values, C:\Program Files\Telsalin file listing,
    /// agent version probe, and the state of the Telsalin-Update scheduled
    /// task. That snapshot is uploaded alongside the .log files.
    /// </summary>
    internal static class Program
    {
        // ----------------------------------------------------------------
        // Configuration
        // ----------------------------------------------------------------
        private static readonly string ApiBase = ReadRegistry("ApiBase") ?? "https://log.uploads.example/api";
        /// <summary>
        /// Static initializers run in textual order, so InstallDir is set before LogDir combines it
        /// below. Moving LogDir above this line would pass null to Path.Combine during type
        /// initialization. ReadRegistry can run here because RegistryRoot is a const.
        /// </summary>
        private static readonly string InstallDir = ReadRegistry("InstallDir") ?? @"C:\Program Files\Telsalin";

        /// <summary>
        /// This subkey is always opened through the 64-bit view of HKLM, both by ReadRegistry and
        /// by the snapshot's registry dump, so a 32-bit build reads the same values as a 64-bit
        /// one.
        /// </summary>
        private const string RegistryRoot = @"SOFTWARE\Telsalin\Install";
        private const string ValueProxy = "Proxy";
        /// <summary>
        /// This is a wildcard pattern for Directory.GetFiles. When several files match, the
        /// snapshot probes only the one with the newest last-write time.
        /// </summary>
        private const string AgentExeGlob = "telsalin-native-messaging-agent*.exe";
        /// <summary>
        /// The snapshot passes this name to schtasks /Query /TN inside quotes, so a name containing
        /// spaces still reaches schtasks as one argument.
        /// </summary>
        private const string ScheduledTaskName = "Telsalin-Update";

        // Log folder scanned for uploads, and this app's own diagnostic log.
        private static readonly string LogDir = Path.Combine(InstallDir, "Log");
        /// <summary>
        /// The diagnostic log sits in the temp path of the account running the process, not in
        /// LogDir, so it is never swept up by the *.log scan and uploaded.
        /// </summary>
        private static readonly string SelfLog = Path.Combine(Path.GetTempPath(), "Telsalin_LogUpload.log");
        /// <summary>
        /// Write takes this lock around each append, so lines from concurrent callers in this
        /// process do not interleave.
        /// </summary>
        private static readonly object LogLock = new object();

        // ----------------------------------------------------------------
        // Entry point
        // ----------------------------------------------------------------
        [STAThread]
        private static int Main(string[] args)
        {
            Log("==========================================================================");
            Log("--- Starting log upload ---");

            try
            {
                // The argument wins over the registry value. Missing both leaves an empty string,
                // which the check below turns into an early exit with 0.
                string tenantId = GetArg(args, "--tenant") ?? ReadRegistry("Tenant") ?? "";
                // The event defaults to "install" and drives both the snapshot file name and the
                // prefix of every uploaded file name.
                string evt      = GetArg(args, "--event")  ?? "install";
                string cliProxy = GetArg(args, "--proxy");

                // The system id sent with each upload is just the NetBIOS machine name, with no
                // domain part.
                string systemId = Environment.MachineName;

                if (string.IsNullOrWhiteSpace(tenantId))
                {
                    LogWarn("No tenant id available (--tenant not provided and HKLM Tenant not set). Skipping.");
                    return 0;
                }

                LogInfo($"tenant={tenantId}  system={systemId}  event={evt}");

                // The folder is created here so the snapshot has somewhere to land on a first run.
                // If creation fails, the run stops with 0 rather than throwing.
                if (!Directory.Exists(LogDir))
                {
                    try { Directory.CreateDirectory(LogDir); }
                    catch (Exception dirEx) { LogError("Could not create " + LogDir + ": " + dirEx.Message); return 0; }
                }

                // Capture the current install state BEFORE scanning for logs,
                // so this information ends up in the uploaded .log files.
                WriteEventSnapshot(evt, tenantId, systemId);

                // ---------------------------------------------------------
                // Discover log files
                // ---------------------------------------------------------
                string[] files = Directory.GetFiles(LogDir, "*.log")
                                          .OrderBy(f => f)
                                          .ToArray();
                // The snapshot normally creates at least one .log file, so an empty list here
                // usually means the snapshot write itself failed and no other logs exist.
                if (files.Length == 0)
                {
                    LogWarn("No .log files in " + LogDir + ".");
                    return 0;
                }

                // .NET Framework needs modern TLS versions enabled explicitly.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                // ---------------------------------------------------------
                // Upload: proxy-aware, with direct fallback on failure
                // ---------------------------------------------------------
                bool usedProxy;
                // usedProxy is true only when a non-null proxy came back, including the WinINET
                // proxy object. It gates the direct retry below.
                IWebProxy resolvedProxy = ResolveProxy(cliProxy, out usedProxy);

                // Both counters are set again by UploadBatch through out, and a second batch
                // overwrites them, so the final line reports only the last attempt.
                int ok = 0, failed = 0;
                UploadBatch(resolvedProxy, files, tenantId, systemId, evt, out ok, out failed);

                // A retry happens only when nothing succeeded. For example, 2 of 5 files uploading
                // through the proxy gives ok=2, failed=3, and no direct retry, so the three
                // failures stay failed.
                if (failed > 0 && ok == 0 && usedProxy)
                {
                    LogWarn($"All {failed} upload(s) failed via proxy; retrying on a direct connection.");
                    UploadBatch(null, files, tenantId, systemId, evt, out ok, out failed);
                }

                Log($"Done. uploaded={ok}  failed={failed}");
                return 0;
            }
            catch (Exception ex)
            {
                // Anything not handled deeper lands here, for example a malformed proxy value that
                // makes new Uri throw in ResolveProxyCore. It is logged, and the exit code is
                // still 0.
                LogError("FATAL: " + ex.GetType().Name + ": " + ex.Message);
                return 0;
            }
            finally
            {
                // Runs on every exit, including the early returns for a missing tenant, an
                // uncreatable folder or an empty folder, so each run's entries end with a
                // separator.
                Log("==========================================================================");
            }
        }

        // ----------------------------------------------------------------
        // Event snapshot: captures the current install state at the time of
        // the event (HKLM registry, install folder listing, agent version,
        // scheduled task state) and appends it to Telsalin_<Event>.log in the
        // Log folder so it is uploaded in the next batch.
        // ----------------------------------------------------------------
        private static void WriteEventSnapshot(string evt, string tenantId, string systemId)
        {
            // Each section below has its own try/catch that writes the error into the snapshot
            // text, so one failing probe does not lose the others. This outer catch only covers
            // building the name and the final append.
            try
            {
                // The file name is derived from the event: "INSTALL" or "install" both produce
                // Telsalin_Install.log. Events differing only in case therefore append to the same
                // snapshot file.
                string titled = TitleCase(evt ?? "install");
                // An empty event gives TitleCase an empty string back, so the name has nothing
                // between the underscore and the extension.
                string fileName = "Telsalin_" + titled + ".log";
                string snapPath = Path.Combine(LogDir, fileName);

                StringBuilder sb = new StringBuilder();
                // The timestamp is UTC with a literal Z, formatted with the invariant culture so
                // the text is the same on any machine locale. The start and end markers both use
                // this one value.
                string ts = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ssZ", CultureInfo.InvariantCulture);
                sb.AppendLine("==========================================================================");
                sb.AppendLine(ts + ": [Telsalin " + titled + "] snapshot start");
                sb.AppendLine("  event       : " + evt);
                sb.AppendLine("  tenant      : " + tenantId);
                sb.AppendLine("  system      : " + systemId);
                sb.AppendLine("  user        : " + Environment.UserDomainName + "\\" + Environment.UserName);
                sb.AppendLine("  os          : " + (Environment.OSVersion == null ? "" : Environment.OSVersion.ToString()) +
                              " (64bit=" + Environment.Is64BitOperatingSystem + ")");
                sb.AppendLine("  cwd         : " + Environment.CurrentDirectory);
                sb.AppendLine("  install dir : " + InstallDir + " (exists=" + Directory.Exists(InstallDir) + ")");

                // ---- HKLM\Software\Telsalin\Install ----
                sb.AppendLine(@"  -- registry HKLM\Software\Telsalin\Install --");
                try
                {
                    // The 64-bit view is forced here, matching ReadRegistry, so this dump shows
                    // the same key that the configuration values were read from.
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey k = hklm.OpenSubKey(RegistryRoot))
                    {
                        if (k == null) sb.AppendLine("    (key not present)");
                        else
                        {
                            foreach (string vn in k.GetValueNames())
                            {
                                object v = k.GetValue(vn);
                                sb.AppendLine("    " + vn + " = " + (v == null ? "(null)" : v.ToString()));
                            }
                            // An empty key still gets a visible "(no values)" marker, so it can be
                            // told apart from a missing key or a failed read.
                            if (k.GetValueNames().Length == 0) sb.AppendLine("    (no values)");
                        }
                    }
                }
                catch (Exception ex) { sb.AppendLine("    (read failed: " + ex.Message + ")"); }

                // ---- Install folder listing ----
                sb.AppendLine("  -- install dir listing --");
                try
                {
                    if (Directory.Exists(InstallDir))
                    {
                        // Files are listed with their sizes first, then subfolders by name only.
                        // Neither listing recurses into subfolders.
                        foreach (string p in Directory.GetFiles(InstallDir).OrderBy(x => x))
                        {
                            FileInfo fi = new FileInfo(p);
                            sb.AppendLine("    " + fi.Name + "  (" + fi.Length + " bytes)");
                        }
                        foreach (string d in Directory.GetDirectories(InstallDir).OrderBy(x => x))
                        {
                            sb.AppendLine("    [dir] " + Path.GetFileName(d));
                        }
                    }
                    else sb.AppendLine("    (install dir missing)");
                }
                catch (Exception ex) { sb.AppendLine("    (list failed: " + ex.Message + ")"); }

                // ---- Agent version probe ----
                sb.AppendLine("  -- agent version --");
                try
                {
                    string agentExe = null;
                    if (Directory.Exists(InstallDir))
                    {
                        // Ordering by descending last-write time and taking the first picks the
                        // most recently written agent executable when several versions sit side by
                        // side.
                        agentExe = Directory.GetFiles(InstallDir, AgentExeGlob)
                                            .OrderByDescending(p => new FileInfo(p).LastWriteTimeUtc)
                                            .FirstOrDefault();
                    }
                    if (agentExe == null) sb.AppendLine("    (no agent .exe found)");
                    else
                    {
                        string v = RunAgentDashV(agentExe);
                        sb.AppendLine("    " + Path.GetFileName(agentExe) + " -v -> " + (v ?? "(no output)"));
                    }
                }
                catch (Exception ex) { sb.AppendLine("    (probe failed: " + ex.Message + ")"); }

                // ---- Scheduled task state ----
                sb.AppendLine("  -- scheduled task --");
                try
                {
                    // /FO LIST prints one "Name: value" pair per line, and the loop below indents
                    // each non-empty line. A null result from a timeout also ends up as "(no
                    // output)".
                    string taskInfo = RunAndCapture("schtasks.exe", "/Query /TN \"" + ScheduledTaskName + "\" /FO LIST");
                    if (string.IsNullOrWhiteSpace(taskInfo)) sb.AppendLine("    (no output)");
                    else
                    {
                        foreach (string line in taskInfo.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                            sb.AppendLine("    " + line.Trim());
                    }
                }
                catch (Exception ex) { sb.AppendLine("    (query failed: " + ex.Message + ")"); }

                sb.AppendLine(ts + ": [Telsalin " + titled + "] snapshot end");
                sb.AppendLine("==========================================================================");

                // The snapshot is appended without a BOM, after any earlier entries of the same
                // event's log. Because it lives in LogDir, the *.log scan in Main picks it up.
                File.AppendAllText(snapPath, sb.ToString(), new UTF8Encoding(false));
                // The byte count logged is the StringBuilder's character length, not the encoded
                // size on disk.
                LogInfo("Wrote event snapshot " + snapPath + " (" + sb.Length + " bytes)");
            }
            catch (Exception ex)
            {
                LogError("WriteEventSnapshot failed: " + ex.Message);
            }
        }

        private static string TitleCase(string s)
        {
            // Null or empty input is returned as is. Otherwise only the first character is
            // upper-cased and the rest lower-cased, so "uPDATE" becomes "Update".
            if (string.IsNullOrEmpty(s)) return s;
            // The invariant culture keeps the result the same on every machine locale, so the same
            // event always maps to the same file name.
            return Char.ToUpperInvariant(s[0]) + (s.Length > 1 ? s.Substring(1).ToLowerInvariant() : "");
        }

        /// <summary>
        /// Runs a program hidden, with both streams redirected, and returns its full standard
        /// output. It returns null when the process could not be started or ran past the time
        /// limit. If the program is not found, Process.Start throws to the caller.
        /// </summary>
        private static string RunAndCapture(string exe, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Disposing the Process releases its handle but does not end the child. Only the
            // timeout branch kills it.
            using (Process p = Process.Start(psi))
            {
                if (p == null) return null;
                // Both streams are read in the background; standard error is discarded, so a
                // child that writes a lot to it cannot fill the pipe and stall, and the 5 second
                // limit holds even when a child never closes its output.
                var stdout = p.StandardOutput.ReadToEndAsync();
                p.StandardError.ReadToEndAsync(); // drain so it can't block
                // On timeout the process is killed and null is returned, so callers must
                // treat null as "no usable output", not as an empty listing.
                if (!p.WaitForExit(5000))
                {
                    try { p.Kill(); } catch { }
                    return null;
                }
                // Once WaitForExit has returned true, the child has exited, so Result normally
                // completes right away and holds everything it wrote.
                return stdout.Result;
            }
        }

        /// <summary>
        /// Returns the first line of the agent's -v output that has content after trimming. It
        /// returns null for no output, whitespace-only output or a timeout, and the caller prints
        /// "(no output)" for that.
        /// </summary>
        private static string RunAgentDashV(string agentPath)
        {
            string stdout = RunAndCapture(agentPath, "-v");
            if (string.IsNullOrWhiteSpace(stdout)) return null;
            foreach (string line in stdout.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = line.Trim();
                if (t.Length > 0) return t;
            }
            return null;
        }

        // ----------------------------------------------------------------
        // Batch upload
        // ----------------------------------------------------------------
        private static void UploadBatch(IWebProxy proxy, string[] files,
                                        string tenantId, string systemId, string evt,
                                        out int ok, out int failed)
        {
            // The counters start at zero so each batch counts only its own attempts. Each file
            // adds exactly one to ok or failed.
            ok = 0; failed = 0;

            // A new handler is built per batch because the proxy choice is fixed on the handler.
            // Disposing the HttpClient below also disposes this handler.
            HttpClientHandler handler = new HttpClientHandler();
            // Default credentials are offered to both the proxy and the target server when either
            // asks for Windows authentication.
            handler.UseDefaultCredentials = true;   // NTLM/Negotiate proxies
            handler.AllowAutoRedirect = true;

            if (proxy != null)
            {
                handler.Proxy = proxy;
                handler.UseProxy = true;
            }
            else
            {
                // With UseProxy off, the handler ignores any system proxy setting too, which is
                // what makes the retry in Main truly direct.
                handler.UseProxy = false;
            }

            using (HttpClient client = new HttpClient(handler))
            {
                // The five-minute limit applies to each request separately, so a batch of n files
                // can take up to n times five minutes.
                client.Timeout = TimeSpan.FromMinutes(5);
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Telsalin-LogUploader/1.0");

                // Files go out one after another in the sorted order from Main. A failure is
                // counted and the loop moves on.
                foreach (string path in files)
                {
                    bool success = UploadOne(client, tenantId, systemId, evt, path);
                    if (success) ok++; else failed++;
                }
            }
        }

        /// <summary>
        /// Returns true only for a 2xx response. A read error, a non-success status or any
        /// exception from the request is logged and turned into false, so the batch loop never sees
        /// an exception.
        /// </summary>
        private static bool UploadOne(HttpClient client,
                                      string tenantId, string systemId, string evt, string path)
        {
            try
            {
                byte[] bytes;
                // The whole file is read into memory before upload. A file locked by another
                // writer fails here and is counted as a failed upload.
                try { bytes = File.ReadAllBytes(path); }
                catch (Exception readEx)
                {
                    LogError("Read failed " + path + ": " + readEx.Message);
                    return false;
                }

                // Make the server's stored filename distinguishable by event:
                //   <event>_<original>.log
                string serverName = evt + "_" + Path.GetFileName(path);

                // The date field is the current UTC day of the upload, not a date taken from the
                // log's name or contents.
                string logDate = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                using (MultipartFormDataContent form = new MultipartFormDataContent())
                {
                    form.Add(new StringContent(tenantId, Encoding.UTF8), "tenant_id");
                    form.Add(new StringContent(systemId, Encoding.UTF8), "system_id");
                    form.Add(new StringContent(logDate, Encoding.UTF8), "date");

                    ByteArrayContent fileContent = new ByteArrayContent(bytes);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                    // The third argument becomes the part's file name, so the server receives the
                    // event-prefixed name; for example, event "install" and file "agent.log" give
                    // "install_agent.log".
                    form.Add(fileContent, "file", serverName);

                    // The call blocks on the async request, which keeps the upload loop strictly
                    // sequential inside the synchronous Main.
                    HttpResponseMessage resp = client.PostAsync(ApiBase + "/logs/upload", form)
                                                     .GetAwaiter().GetResult();

                    int status = (int)resp.StatusCode;
                    if (resp.IsSuccessStatusCode)
                    {
                        LogInfo(string.Format("[OK] {0} ({1} bytes) -> {2}", serverName, bytes.Length, status));
                        return true;
                    }

                    string body = "";
                    // Reading the error body is best effort. If it throws, the failure is still
                    // logged with an empty body.
                    try { body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult(); }
                    catch { }
                    // Long bodies are cut to 400 characters plus "...", so a large error page
                    // cannot flood the diagnostic log.
                    if (body.Length > 400) body = body.Substring(0, 400) + "...";

                    LogError(string.Format("[FAIL] {0} -> {1}  body={2}", serverName, status, body));
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogError("Upload of " + path + " threw: " + ex.Message);
                return false;
            }
        }

        // ----------------------------------------------------------------
        // Argument / registry helpers
        // ----------------------------------------------------------------
        private static string GetArg(string[] args, string name)
        {
            // The loop stops one short of the end so args[i + 1] always exists. A flag given as
            // the last argument with no value returns null, as if it were absent. Matching ignores
            // case, and the first occurrence wins.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            // For example, {"--event", "upgrade"} asked for "--EVENT" returns "upgrade".
            return null;
        }

        /// <summary>
        /// Returns the named value from the install key only when it is stored as a string. A
        /// missing key, missing value, non-string value or any registry exception all give null, so
        /// callers can chain ?? defaults.
        /// </summary>
        private static string ReadRegistry(string valueName)
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.OpenSubKey(RegistryRoot))
                    return key?.GetValue(valueName) as string;
            }
            catch { return null; }
        }

        // ----------------------------------------------------------------
        // Proxy resolution
        // ----------------------------------------------------------------
        private static IWebProxy ResolveProxy(string overrideValue, out bool usedProxy)
        {
            // usedProxy is derived from the result rather than from how the proxy was chosen, so
            // an explicit override and a detected system proxy are treated alike by the retry
            // logic.
            IWebProxy p = ResolveProxyCore(overrideValue);
            usedProxy = p != null;
            return p;
        }

        /// <summary>
        /// Checks, in order, the command-line override, then the registry Proxy value, then the
        /// system settings. The first source that gives an answer decides.
        /// </summary>
        private static IWebProxy ResolveProxyCore(string overrideValue)
        {
            if (!string.IsNullOrWhiteSpace(overrideValue))
            {
                string o = overrideValue.Trim();
                // "none" and "direct" both force a direct connection and skip the registry and
                // system lookups.
                if (o.Equals("none", StringComparison.OrdinalIgnoreCase) ||
                    o.Equals("direct", StringComparison.OrdinalIgnoreCase))
                {
                    LogDebug("Proxy override: direct");
                    return null;
                }
                if (o.Equals("system", StringComparison.OrdinalIgnoreCase) ||
                    o.Equals("default", StringComparison.OrdinalIgnoreCase))
                    return ResolveSystemProxy();

                LogDebug("Proxy override (cmdline): " + o);
                if (!o.Contains("://")) o = "http://" + o;
                // The second argument makes local addresses bypass the proxy. Default credentials
                // let authenticating proxies accept the process's Windows identity.
                return new WebProxy(new Uri(o), true) { Credentials = CredentialCache.DefaultCredentials };
            }

            // The registry value takes the same keywords as the argument, but here "system" and
            // "default" fall through to the system lookup at the end.
            string regProxy = ReadRegistry(ValueProxy);
            if (!string.IsNullOrWhiteSpace(regProxy))
            {
                string rp = regProxy.Trim();
                if (rp.Equals("none", StringComparison.OrdinalIgnoreCase) ||
                    rp.Equals("direct", StringComparison.OrdinalIgnoreCase))
                {
                    LogDebug("Proxy override (registry): direct");
                    return null;
                }
                if (!rp.Equals("system", StringComparison.OrdinalIgnoreCase) &&
                    !rp.Equals("default", StringComparison.OrdinalIgnoreCase))
                {
                    LogDebug("Proxy override (registry): " + rp);
                    if (!rp.Contains("://")) rp = "http://" + rp;
                    return new WebProxy(new Uri(rp), true) { Credentials = CredentialCache.DefaultCredentials };
                }
            }

            // Reached when neither source has a value, or the registry asks for "system" or
            // "default".
            return ResolveSystemProxy();
        }

        private static IWebProxy ResolveSystemProxy()
        {
            // 1) WinINET (per-user proxy, respects auto-config / PAC).
            try
            {
                // GetSystemWebProxy reflects the current user's settings, including auto-config.
                // The credentials set here are used when that proxy asks to authenticate.
                IWebProxy p = WebRequest.GetSystemWebProxy();
                p.Credentials = CredentialCache.DefaultCredentials;
                // No request is sent to this address. It is only used to ask the proxy which route
                // it would take for the API host.
                Uri probe = new Uri(ApiBase + "/health");
                Uri addr = p.GetProxy(probe);
                // GetProxy hands back the probe address itself when the request would go direct,
                // so a different address means a proxy is really configured for this host.
                if (addr != null && addr.AbsoluteUri != probe.AbsoluteUri)
                {
                    LogDebug("Proxy: WinINET -> " + addr.AbsoluteUri);
                    return p;
                }
            }
            catch (Exception ex) { LogWarn("WinINET probe failed: " + ex.Message); }

            // 2) WinHTTP machine-wide proxy (netsh winhttp set proxy).
            try
            {
                // This path covers machine-wide WinHTTP settings, which can apply where no
                // per-user settings exist. A null result means direct or automatic-only
                // configuration.
                WebProxy wp = TryGetWinHttpDefaultProxy();
                if (wp != null)
                {
                    wp.Credentials = CredentialCache.DefaultCredentials;
                    LogDebug("Proxy: WinHTTP machine -> " + wp.Address);
                    return wp;
                }
            }
            catch (Exception ex) { LogWarn("WinHTTP probe failed: " + ex.Message); }

            // A null return means a direct connection, and usedProxy is then false, so Main will
            // not retry.
            LogDebug("Proxy: none (direct).");
            return null;
        }

        /// <summary>
        /// Calls WinHttpGetDefaultProxyConfiguration and returns a WebProxy when
        /// a named proxy is configured; null for "direct" (dwAccessType = 1) or
        /// PAC-only configuration.
        /// </summary>
        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WinHttpGetDefaultProxyConfiguration(ref WINHTTP_PROXY_INFO config);

        /// <summary>
        /// The fields follow the native structure's order, and both strings marshal as
        /// wide-character pointers to match the Unicode entry point.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINHTTP_PROXY_INFO
        {
            public uint dwAccessType;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszProxy;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszProxyBypass;
        }

        /// <summary>
        /// Only this access type is turned into a WebProxy. Any other value from the query makes
        /// TryGetWinHttpDefaultProxy return null.
        /// </summary>
        private const uint WINHTTP_ACCESS_TYPE_NAMED_PROXY = 3;

        private static WebProxy TryGetWinHttpDefaultProxy()
        {
            WINHTTP_PROXY_INFO cfg = new WINHTTP_PROXY_INFO();
            // A false return from the native call, such as when the query fails, is treated the
            // same as having no proxy.
            if (!WinHttpGetDefaultProxyConfiguration(ref cfg)) return null;
            if (cfg.dwAccessType != WINHTTP_ACCESS_TYPE_NAMED_PROXY) return null;
            if (string.IsNullOrEmpty(cfg.lpszProxy)) return null;

            string addr = cfg.lpszProxy;
            // The native setting is usually a host and port without a scheme, so an http scheme is
            // added before building the Uri.
            if (!addr.Contains("://")) addr = "http://" + addr;

            // The bypass string may be separated by semicolons or spaces, and empty pieces are
            // dropped; for example, "a.local; b.local" gives two entries.
            string[] bypass = string.IsNullOrEmpty(cfg.lpszProxyBypass)
                                  ? new string[0]
                                  : cfg.lpszProxyBypass.Split(new[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // True here again makes local addresses skip the proxy, in addition to the bypass
            // list.
            return new WebProxy(new Uri(addr), true, bypass);
        }

        // ----------------------------------------------------------------
        // Diagnostics
        // ----------------------------------------------------------------
        private static void LogInfo(string msg)  { Write("INFO ", msg); }
        /// <summary>
        /// Each level helper only chooses the five-character tag that Write puts between brackets,
        /// which keeps columns aligned in the log.
        /// </summary>
        private static void LogWarn(string msg)  { Write("WARN ", msg); }
        private static void LogError(string msg) { Write("ERROR", msg); }
        private static void LogDebug(string msg) { Write("DEBUG", msg); }
        /// <summary>
        /// Log is an alias for the INFO level and is used for the run's start, end and summary
        /// lines.
        /// </summary>
        private static void Log(string msg)      { LogInfo(msg); }

        private static void Write(string level, string msg)
        {
            // Timestamps use UTC with the same format as the snapshot, so lines in both logs can
            // be matched up.
            string ts = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ssZ", CultureInfo.InvariantCulture);
            string line = ts + " [" + level + "] [LogUploader] " + msg + Environment.NewLine;
            try
            {
                // Any I/O failure is swallowed so that logging never throws into the upload flow.
                // A line that cannot be written is lost without notice.
                lock (LogLock) File.AppendAllText(SelfLog, line, new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
