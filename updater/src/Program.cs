/*
 * Checks a remote update.json for a newer agent version and, when one is found, replaces the
 * locally registered agent executable and rewrites the native messaging manifest that points to
 * it. Main drives a fixed sequence: fetch and compare versions, stop running agents, move the
 * current agent aside, download and extract the ZIP, write the manifest, delete old copies, record
 * the version and launch the log uploader. Every HTTP call goes through WithProxyFailover, which
 * builds a new client per attempt and can latch a process-wide switch that skips the proxy for all
 * later calls. The agent file moved aside is put back when the download or staging fails, and each
 * step is written to a log in the install folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Telsalin
{
    // Telsalin Updater.
    // Flow: fetch update.json -> compare versions -> stop agent -> download ZIP
    //       -> extract/rename agent -> write manifest -> cleanup -> write update.json -> loguploader.
    internal static class Program
    {
        /// <summary>
        /// The install folder comes from HKLM when set; every path below (manifest, local
        /// update.json, log file, ZIP and staging folders) is derived from it, so changing this
        /// value moves all of them together.
        /// </summary>
        static readonly string InstallDir = ReadRegistry("InstallDir") ?? @"C:\Program Files\Telsalin";
        /// <summary>
        /// The manifest is written by WriteManifest and parsed by ReadLocalVersion and
        /// PreRenameRunningAgent through the same "path" regex, so its layout must stay in step
        /// with those readers.
        /// </summary>
        static readonly string ManifestPath  = Path.Combine(InstallDir, "com.telsalin.sentinel.native.json");
        static readonly string LocalUpdateJson = Path.Combine(InstallDir, "update.json");
        const string ExtensionId     = "YOUR_CHROME_EXTENSION_ID";
        /// <summary>
        /// Both URLs can be overridden by HKLM values of the same name; UpdateJsonUrl also serves
        /// as the probe address when WinINET is asked which proxy applies.
        /// </summary>
        static readonly string UpdateJsonUrl = ReadRegistry("UpdateJsonUrl") ?? "https://agent-downloads.example/browser-agent/prod/windows/64/update.json";
        static readonly string AgentZipUrl   = ReadRegistry("AgentZipUrl") ?? "https://agent-downloads.example/browser-agent/prod/windows/64/telsalin-native-messaging-agent-windows.zip";

        /// <summary>
        /// The log sits in InstallDir\Log, the folder the log uploader scans for *.log, so this
        /// file is uploaded with the others; the uploader's snapshot for event "update" is appended
        /// to this same file name.
        /// </summary>
        static readonly string LogFile = Path.Combine(InstallDir, "Log", "Telsalin_Update.log");
        static readonly object LogLock = new object();

        // Explicit proxy captured at startup from the -proxy command line argument or
        // HKLM\Software\Telsalin\Install\Proxy. Null means "not supplied" - we then fall
        // back to ResolveSystemProxy() (which auto-detects via WinINET/WinHTTP).
        // When a failover kicks in we latch forceDirect too so subsequent requests in
        // the same process never retry the broken proxy.
        static string s_proxyOverride;
        static string s_proxyOverrideSource;      // "cmdline" / "registry" / null
        /// <summary>
        /// Set only after a direct attempt succeeds in WithProxyFailover and never cleared, so it
        /// lasts until the process exits; CreateClient checks it before resolving any proxy.
        /// </summary>
        static bool   s_forceDirect = false;

        [STAThread]
        static int Main(string[] args)
        {
            // ---------- Logging bootstrap ----------
            try { Directory.CreateDirectory(Path.GetDirectoryName(LogFile)); } catch { /* best effort */ }
            Log("==========================================================================");
            Log("--- Starting update check ---");

            // Proxy override: prefer -proxy on the command line; otherwise look at the
            // Proxy value in the install registry key.
            string cmdProxy = ParseProxyArg(args);
            // A command line value wins even when the registry also holds one; a blank value (for
            // example from "--proxy=") counts as absent and lets the registry value apply. The
            // source is kept because RunLogUploader forwards only command line overrides.
            if (!string.IsNullOrWhiteSpace(cmdProxy))
            {
                s_proxyOverride = cmdProxy.Trim();
                s_proxyOverrideSource = "cmdline";
            }
            else
            {
                string regProxy = ReadRegistry("Proxy");
                if (!string.IsNullOrWhiteSpace(regProxy))
                {
                    s_proxyOverride = regProxy.Trim();
                    s_proxyOverrideSource = "registry";
                }
            }
            if (s_proxyOverride != null)
            {
                Log("Proxy override (" + s_proxyOverrideSource + "): " + s_proxyOverride);
            }

            try
            {
                // Like every other exit from Main, this returns 0, so the exit code never
                // distinguishes success, skip or failure; only the log does.
                if (!Environment.Is64BitOperatingSystem)
                {
                    LogError("Unsupported architecture (not 64-bit). Exiting.");
                    return 0;
                }
                Log("OS: Windows  Architecture: 64");

                // ---------- Fetch update.json ----------
                string remoteVersion = FetchRemoteVersion();
                // FetchRemoteVersion returns null both when every request attempt fails and when
                // update.json holds no "version" string.
                if (remoteVersion == null)
                    return 0;   // failures logged inside helpers
                Log("Latest version: " + remoteVersion);

                // ---------- Read local version ----------
                string localVersion = ReadLocalVersion();
                Log("Local version: " + localVersion);

                // Zero or less covers equal versions, an older remote version and a failed
                // comparison, which CompareVersions reports as 0. Example: remote "1.3" is padded
                // to 1.3.0 and beats local 1.2.0, so the update proceeds.
                if (CompareVersions(remoteVersion, localVersion) <= 0)
                {
                    Log("No update needed.");
                    return 0;
                }
                Log(string.Format("Update available: {0} -> {1}", localVersion, remoteVersion));

                // ---------- Stop the running agent ----------
                StopRunningAgents();

                // Pre-rename the current agent EXE so the new one doesn't conflict.
                string currentAgent;
                // Stopping the agents first means no agent process is running from the file when
                // it is moved. The backup path is null when nothing was moved; currentAgent may
                // still be set, and RestoreAgent then does nothing.
                string backup = PreRenameRunningAgent(out currentAgent);

                // ---------- Download ZIP ----------
                string zipPath = DownloadAgentZip(remoteVersion);
                // Only download and staging failures restore the backup; once the new agent is
                // staged, the old file is left for CleanupOldAgents to delete.
                if (zipPath == null)
                {
                    RestoreAgent(backup, currentAgent);
                    return 0;
                }

                // ---------- Extract, stage, remove temp ----------
                string newAgentPath = ExtractAndStage(zipPath, remoteVersion);
                // The ZIP is deleted whether staging succeeded or not; the extraction folder is
                // removed inside ExtractAndStage.
                SafeDelete(zipPath);
                if (newAgentPath == null)
                {
                    RestoreAgent(backup, currentAgent);
                    return 0;
                }

                // ---------- Write native messaging manifest ----------
                WriteManifest(newAgentPath);

                // ---------- Cleanup backups / legacy artifacts ----------
                CleanupOldAgents(newAgentPath);

                // ---------- Write local update.json ----------
                WriteLocalUpdateJson(remoteVersion);

                // By this point the manifest names newAgentPath, the only agent EXE
                // CleanupOldAgents keeps, so the manifest and the files on disk agree.
                Log("Update completed. Installed version: " + remoteVersion);
                // The uploader runs only after a completed update; the no-update and failure paths
                // return before reaching it.
                RunLogUploader("update");
                return 0;
            }
            catch (Exception ex)
            {
                LogError("FATAL: " + ex.GetType().Name + ": " + ex.Message);
                // Exceptions reaching here come from steps that do not catch their own, such as
                // WriteManifest; the stack trace shows which step it was.
                LogError(ex.StackTrace ?? "(no stack)");
                return 0;
            }
            finally
            {
                // Runs on every return path, including the early returns inside the try, so each
                // run in the log ends with a separator line.
                Log("==========================================================================");
            }
        }

        // ==================================================================
        //   HTTP helpers
        // ==================================================================
        static HttpClient CreateClient(TimeSpan timeout, bool forceDirect, out bool usedProxy)
        {
            // Allow TLS 1.2 and TLS 1.3 for HTTPS calls.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12 |
                SecurityProtocolType.Tls13;

            // A new handler per client lets each attempt choose proxy or direct independently;
            // UseDefaultCredentials sends the running account's credentials to servers that ask
            // for them.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                UseDefaultCredentials = true
            };

            // Proxy routing: either direct (no proxy) for failover attempts or the
            // resolved proxy (explicit override > WinINET > WinHTTP) for normal calls.
            IWebProxy proxy = (forceDirect || s_forceDirect) ? null : ResolveProxy();
            // usedProxy tells WithProxyFailover whether a failure is worth retrying directly; it
            // is false when the caller or the latched s_forceDirect asked for direct, or when no
            // proxy resolved.
            if (proxy != null)
            {
                handler.Proxy = proxy;
                handler.UseProxy = true;
                usedProxy = true;
            }
            else
            {
                handler.UseProxy = false;
                usedProxy = false;
            }

            // The caller owns the returned client and disposes it, which also disposes the
            // handler.
            var client = new HttpClient(handler) { Timeout = timeout };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Telsalin-Updater/1.0");
            client.DefaultRequestHeaders.Add("Accept", "*/*");
            return client;
        }

        /// <summary>
        /// Runs action on a client using the resolved proxy and, only when that attempt threw while
        /// a proxy was in use, once more on a direct client. A failure reported by returning
        /// failValue without throwing is not retried. The first successful result is returned;
        /// failValue comes back when every allowed attempt throws.
        /// </summary>
        static T WithProxyFailover<T>(string op, TimeSpan timeout, Func<HttpClient, T> action, T failValue)
        {
            // Attempt 1: resolved proxy if any.
            bool usedProxy = false;
            try
            {
                using (HttpClient client = CreateClient(timeout, false, out usedProxy))
                    return action(client);
            }
            catch (Exception ex)
            {
                // A direct first attempt has nothing to fall back to, so its failure ends the
                // operation at once. CreateClient sets usedProxy before the client is used, so it
                // reflects the route that actually failed.
                if (!usedProxy)
                {
                    LogError(op + " failed (direct connection): " + ex.Message);
                    return failValue;
                }
                LogWarn(op + " via proxy failed: " + ex.Message + " -- retrying on a direct connection.");
            }

            // Attempt 2: direct connection. Latch s_forceDirect so later requests skip
            // the proxy outright (avoids paying the timeout/connect cost a second time).
            try
            {
                bool u;
                using (HttpClient client = CreateClient(timeout, true, out u))
                {
                    T result = action(client);
                    // The latch is set only after the direct attempt succeeds, so a run in which
                    // both routes fail keeps resolving the proxy for later calls.
                    s_forceDirect = true;
                    Log(op + " succeeded on direct-connection fallback (proxy bypassed for remainder of run).");
                    return result;
                }
            }
            catch (Exception ex)
            {
                LogError(op + " failed on direct-connection fallback too: " + ex.Message);
                return failValue;
            }
        }

        // Resolve the proxy to use for outbound connections.
        // Priority: explicit -proxy argument (or registry Proxy value) > WinINET
        // (current-user-specific, proxy.pac aware) > WinHTTP machine-level default
        // (netsh winhttp set proxy). Returns null when no proxy is usable / when
        // "none" is supplied explicitly.
        static IWebProxy ResolveProxy()
        {
            // Main stores only trimmed, non-blank values, so the lower-cased copy matches keywords
            // regardless of case, e.g. "DIRECT" becomes "direct" and selects no proxy.
            if (!string.IsNullOrWhiteSpace(s_proxyOverride))
            {
                string k = s_proxyOverride.ToLowerInvariant();
                if (k == "none" || k == "no" || k == "direct" || k == "off")
                {
                    LogDebug("Proxy: explicit direct (override='" + s_proxyOverride + "').");
                    return null;
                }
                if (k == "system" || k == "default" || k == "auto")
                {
                    return ResolveSystemProxy();
                }
                try
                {
                    string uri = s_proxyOverride;
                    if (!uri.Contains("://"))
                        uri = "http://" + uri;   // add a scheme so new WebProxy accepts it
                    var explicitProxy = new WebProxy(new Uri(uri), true);
                    explicitProxy.Credentials = CredentialCache.DefaultCredentials;
                    LogDebug("Proxy: override -> " + explicitProxy.Address);
                    return explicitProxy;
                }
                catch (Exception ex)
                {
                    LogWarn("Invalid proxy override '" + s_proxyOverride + "': " + ex.Message + " (falling back to system proxy)");
                }
            }
            // Also reached when no override is set at all.
            return ResolveSystemProxy();
        }

        // Accept --proxy <value>, -proxy <value>, /proxy <value>, --proxy=<value>, -proxy:<value>.
        static string ParseProxyArg(string[] args)
        {
            // Scans left to right and returns the first match; a bare flag with no following value
            // yields null.
            if (args == null) return null;
            for (int i = 0; i < args.Length; i++)
            {
                if (string.IsNullOrEmpty(args[i])) continue;
                string a = args[i];
                if (string.Equals(a, "-proxy", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(a, "/proxy", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(a, "--proxy", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length) return args[i + 1];
                    return null;
                }
                int eq = a.IndexOfAny(new[] { '=', ':' }, 1);
                if (eq > 0 && a.Substring(0, eq).TrimStart('-', '/').ToLowerInvariant() == "proxy")
                    return a.Substring(eq + 1);
            }
            return null;
        }

        /// <summary>
        /// The 64-bit registry view is opened explicitly so a 32-bit build reads the same key as a
        /// 64-bit one. A missing key, a value of another type such as a DWORD, or any exception
        /// yields null; exceptions are logged as warnings.
        /// </summary>
        static string ReadRegistry(string valueName)
        {
            try
            {
                using (RegistryKey installKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                                            .OpenSubKey(@"Software\Telsalin\Install"))
                {
                    if (installKey == null) return null;
                    return installKey.GetValue(valueName) as string;
                }
            }
            catch (Exception ex) { LogWarn("Failed reading " + valueName + " registry value: " + ex.Message); return null; }
        }

        // Priority: WinINET (current-user, proxy.pac/WPAD aware) > WinHTTP (machine-level).
        static IWebProxy ResolveSystemProxy()
        {
            // 1. WinINET.
            try
            {
                // GetSystemWebProxy follows the current user's Internet settings, including
                // auto-config scripts. GetProxy returns the probe URI itself when no proxy
                // applies, so only a different address counts as a proxy; otherwise detection
                // moves on to WinHTTP.
                IWebProxy sys = WebRequest.GetSystemWebProxy();
                sys.Credentials = CredentialCache.DefaultCredentials;
                var probe = new Uri(UpdateJsonUrl);
                Uri resolved = sys.GetProxy(probe);
                if (resolved != null && resolved.AbsoluteUri != probe.AbsoluteUri)
                {
                    LogDebug("Proxy: WinINET -> " + resolved.AbsoluteUri);
                    return sys;
                }
            }
            catch (Exception ex) { LogWarn("WinINET proxy probe failed: " + ex.Message); }

            // 2. WinHTTP machine-level default (set via netsh winhttp set proxy).
            try
            {
                // Consulted only when WinINET maps the probe URL to no proxy or its probe threw.
                WebProxy winhttpProxy = TryGetWinHttpDefaultProxy();
                if (winhttpProxy != null)
                {
                    winhttpProxy.Credentials = CredentialCache.DefaultCredentials;
                    LogDebug("Proxy: WinHTTP machine -> " + winhttpProxy.Address);
                    return winhttpProxy;
                }
            }
            catch (Exception ex) { LogWarn("WinHTTP proxy probe failed: " + ex.Message); }

            LogDebug("Proxy: none (direct connection).");
            return null;
        }

        /// <summary>
        /// Fills the struct with the machine-wide WinHTTP proxy setting; a false return sends
        /// TryGetWinHttpDefaultProxy down its null path.
        /// </summary>
        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool WinHttpGetDefaultProxyConfiguration(ref WINHTTP_PROXY_INFO config);

        /// <summary>
        /// Sequential layout with Unicode strings mirrors the native structure's field order, so
        /// the marshaller can fill the three fields; the two strings come back as managed strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINHTTP_PROXY_INFO
        {
            public uint dwAccessType;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszProxy;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszProxyBypass;
        }

        /// <summary>
        /// Any other access type, such as direct access, makes TryGetWinHttpDefaultProxy return
        /// null, which leaves the caller on a direct connection.
        /// </summary>
        const uint WINHTTP_ACCESS_TYPE_NAMED_PROXY = 3;

        static WebProxy TryGetWinHttpDefaultProxy()
        {
            var cfg = new WINHTTP_PROXY_INFO();
            if (!WinHttpGetDefaultProxyConfiguration(ref cfg)) return null;
            if (cfg.dwAccessType != WINHTTP_ACCESS_TYPE_NAMED_PROXY) return null;
            if (string.IsNullOrEmpty(cfg.lpszProxy)) return null;
            string uri = cfg.lpszProxy;
            if (!uri.Contains("://")) uri = "http://" + uri;
            // Example: "localhost;*.local" yields the entries localhost and *.local; doubled
            // separators add no empty entries.
            string[] bypass = string.IsNullOrEmpty(cfg.lpszProxyBypass)
                ? new string[0]
                : cfg.lpszProxyBypass.Split(new[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return new WebProxy(new Uri(uri), true, bypass);
        }

        static string FetchRemoteVersion()
        {
            // The 30 second limit applies to each attempt, so with the direct fallback the fetch
            // can take about a minute. GetStringAsync throws on a non-success status, which
            // triggers the failover.
            return WithProxyFailover("Fetch update.json", TimeSpan.FromSeconds(30), client =>
            {
                string json = client.GetStringAsync(UpdateJsonUrl).GetAwaiter().GetResult();
                Log("update.json fetched (" + json.Length + " bytes)");
                // The regex takes the first "version" key with a string value anywhere in the
                // text, without parsing JSON, so a numeric value does not match. Returning null
                // here does not throw, so it does not trigger the direct retry.
                var m = Regex.Match(json, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                if (!m.Success)
                {
                    LogError("Could not find \"version\" key in update.json: " + Truncate(json, 200));
                    return null;
                }
                return m.Groups[1].Value;
            }, null);
        }

        static string ReadLocalVersion()
        {
            try
            {
                // Every failure path here reports "0.0.0", which makes any remote version above
                // 0.0.0 count as newer, so a missing or broken install is treated as needing the
                // update.
                if (!File.Exists(ManifestPath))
                    return "0.0.0";

                string txt = File.ReadAllText(ManifestPath);
                var m = Regex.Match(txt, "\"path\"\\s*:\\s*\"([^\"]+)\"");
                if (!m.Success)
                    return "0.0.0";

                // Manifest stores JSON-escaped backslashes; restore them
                string agentPath = Regex.Unescape(m.Groups[1].Value);
                // Example: a manifest value C:\\Telsalin\\a.exe unescapes to C:\Telsalin\a.exe,
                // the form File.Exists and Process.Start expect.
                if (!File.Exists(agentPath))
                {
                    LogWarn("Manifest points to non-existent file: " + agentPath);
                    return "0.0.0";
                }

                // Invoke the agent with -v (it is the source of truth for its own version).
                string fromAgent = RunAgentVersion(agentPath);
                if (string.IsNullOrEmpty(fromAgent))
                {
                    LogWarn("Agent -v returned nothing for " + agentPath + "; treating as 0.0.0.");
                    return "0.0.0";
                }

                var cand = Regex.Match(fromAgent, @"\d+\.\d+\.\d+");
                return cand.Success ? cand.Value : "0.0.0";
            }
            catch (Exception ex)
            {
                LogError("Error reading local version: " + ex.Message);
                return "0.0.0";
            }
        }

        /// <summary>
        /// Returns the first non-blank line of the agent's standard output, or null when the
        /// process cannot start, is killed after 5 seconds, prints nothing, or throws.
        /// </summary>
        static string RunAgentVersion(string agentPath)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = agentPath,
                    Arguments = "-v",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var p = Process.Start(psi))
                {
                    if (p == null) return null;
                    // Both streams are read in the background, so the 5 s limit holds even when
                    // the agent keeps its output open.
                    var stdout = p.StandardOutput.ReadToEndAsync();
                    // Standard error is read and discarded so the child cannot stall on a full
                    // error pipe.
                    p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(5000))
                    {
                        try { p.Kill(); } catch { }
                        LogWarn("Agent -v timed out for " + agentPath);
                        return null;
                    }
                    string output = stdout.Result;
                    if (string.IsNullOrWhiteSpace(output)) return null;
                    foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string t = line.Trim();
                        if (t.Length > 0) return t;
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                LogError("RunAgentVersion failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the sign of remote compared with local after padding both to three parts;
        /// "1.10.0" is newer than "1.9.0" because Version compares each part numerically. A string
        /// Version cannot parse, such as "1.2.0-beta", throws and is reported as 0, which Main
        /// reads as no update.
        /// </summary>
        static int CompareVersions(string remote, string local)
        {
            try
            {
                var v1 = new Version(NormalizeVersion(remote));
                var v2 = new Version(NormalizeVersion(local));
                return v1.CompareTo(v2);
            }
            catch
            {
                LogWarn(string.Format(
                    "Version compare failed (remote='{0}', local='{1}'). Assuming no update.",
                    remote, local));
                return 0;
            }
        }

        // Pad to at least three components so [Version] accepts "1.1" etc.
        static string NormalizeVersion(string v)
        {
            // Only the number of dot-separated parts is checked: "2" becomes "2.0.0", "1.1"
            // becomes "1.1.0", and four-part strings pass through unchanged. Empty or null input
            // becomes "0.0.0".
            if (string.IsNullOrEmpty(v))
                return "0.0.0";
            string[] parts = v.Split('.');
            int count = parts.Length;
            while (count < 3)
            {
                v += ".0";
                count++;
            }
            return v;
        }

        static void StopRunningAgents()
        {
            try
            {
                // A process matches only when its executable lies under InstallDir (a
                // case-insensitive prefix test) and its file name contains the agent name;
                // processes whose path cannot be read are skipped.
                foreach (var proc in Process.GetProcesses())
                {
                    string exePath = TryGetProcessPath(proc);
                    if (exePath != null
                        && exePath.StartsWith(InstallDir, StringComparison.OrdinalIgnoreCase)
                        && Path.GetFileName(exePath).IndexOf("telsalin-native-messaging-agent", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        try
                        {
                            Log(string.Format("Stopping running agent PID={0} {1}", proc.Id, exePath));
                            proc.Kill();
                            // Waits up to 2 seconds per process; if it has not exited by then, the
                            // update continues anyway.
                            proc.WaitForExit(2000);
                        }
                        catch (Exception ex) { LogWarn("  Failed to stop PID=" + proc.Id + ": " + ex.Message); }
                    }
                }
            }
            catch (Exception ex) { LogError("Error enumerating processes: " + ex.Message); }
        }

        static string TryGetProcessPath(Process p)
        {
            // Reading MainModule throws for processes this account cannot inspect; those return
            // null and are skipped by the caller.
            try { return p.MainModule != null ? p.MainModule.FileName : null; }
            catch { return null; }
        }

        // Move the currently-registered agent aside BEFORE downloading, so the
        // ZIP extraction can use the canonical file name without conflicts.
        // Returns the backup path (null when nothing was moved) and the agent's own path.
        static string PreRenameRunningAgent(out string cur)
        {
            // cur is cleared first so callers see null unless the manifest names an agent path.
            cur = null;
            try
            {
                if (!File.Exists(ManifestPath)) return null;
                Match m = Regex.Match(File.ReadAllText(ManifestPath), "\"path\"\\s*:\\s*\"([^\"]+)\"");
                if (!m.Success) return null;
                cur = Regex.Unescape(m.Groups[1].Value);
                if (!File.Exists(cur)) return null;

                // The backup keeps the original path and appends ".old_" plus the local time as
                // yyyyMMdd_HHmmss, the form matched by the backup pattern in CleanupOldAgents. A
                // failed move is logged and null is returned, so RestoreAgent later does nothing
                // and the original stays in place.
                string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                string backup = cur + ".old_" + ts;
                try { File.Move(cur, backup); Log("Pre-renamed running agent to " + backup); return backup; }
                catch (Exception ex) { LogWarn("Pre-rename failed (continuing): " + ex.Message); }
            }
            catch (Exception ex) { LogError("PreRename error: " + ex.Message); }
            return null;
        }

        // Move the pre-renamed agent back when the update stops before the new one
        // is staged, so the manifest still names an existing agent.
        static void RestoreAgent(string backup, string cur)
        {
            if (backup == null) return;
            // Moves the backup back to the exact path taken from the manifest; if a file already
            // exists there the move throws, and the error is only logged.
            try { File.Move(backup, cur); Log("Restored agent " + cur); }
            catch (Exception ex) { LogError("Restoring agent " + backup + " failed: " + ex.Message); }
        }

        static string DownloadAgentZip(string version)
        {
            // The ZIP is written into InstallDir under a versioned name; Main deletes it after
            // staging.
            string zipPath = Path.Combine(InstallDir, "telsalin-native-messaging-agent-" + version + ".zip");
            string result = WithProxyFailover("Download agent ZIP", TimeSpan.FromMinutes(15), client =>
            {
                Log("Downloading " + AgentZipUrl);
                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // rather than buffered in memory. EnsureSuccessStatusCode throws on a non-success
                // status, which lets WithProxyFailover retry the download directly.
                HttpResponseMessage resp = client.GetAsync(AgentZipUrl, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                resp.EnsureSuccessStatusCode();

                using (Stream src = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (FileStream dst = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    src.CopyTo(dst);
                }
                Log(string.Format("Downloaded {0} ({1} bytes)", zipPath, new FileInfo(zipPath).Length));
                return zipPath;
            }, null);
            // The direct retry opens the file with FileMode.Create, truncating any partial file
            // from the proxied attempt; only when no attempt succeeded is the leftover removed
            // here.
            if (result == null) SafeDelete(zipPath);
            return result;
        }

        // ==================================================================
        //   Extraction + staging + cleanup
        // ==================================================================
        static string ExtractAndStage(string zipPath, string version)
        {
            // The GUID suffix gives each run its own extraction folder; the finally block deletes
            // it on every path.
            string tempExtract = Path.Combine(InstallDir, "temp_extract_" + Guid.NewGuid().ToString("N"));

            try
            {
                Directory.CreateDirectory(tempExtract);
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, tempExtract);

                // Single top-level directory ZIP layout, otherwise a flat ZIP
                // with the payload at the extraction root.
                string[] subDirs = Directory.GetDirectories(tempExtract);
                // The ZIP counts as wrapped when its root holds exactly one folder and no files;
                // e.g. a root containing only "agent-win/" copies from inside that folder, so its
                // files land directly in InstallDir.
                string src = (subDirs.Length == 1 && Directory.GetFiles(tempExtract).Length == 0)
                    ? subDirs[0]
                    : tempExtract;

                // The search includes subfolders, so an agent EXE nested deeper still counts.
                if (Directory.GetFiles(src, "telsalin-native-messaging-agent*.exe", SearchOption.AllDirectories).Length == 0)
                {
                    LogError("No telsalin-native-messaging-agent*.exe found in extracted ZIP.");
                    return null;
                }

                string newExeName = "telsalin-native-messaging-agent-" + version + ".exe";
                string newAgentPath = Path.Combine(InstallDir, newExeName);

                foreach (var file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                {
                    // The relative path is what remains after the source prefix, so payload
                    // subfolders are recreated under InstallDir and existing files there are
                    // overwritten.
                    string relPath = file.Substring(src.Length).TrimStart(Path.DirectorySeparatorChar);
                    string name = Path.GetFileName(file);
                    // Every EXE whose name contains the agent name is copied to the same versioned
                    // path in the install root, whatever folder it came from; if the ZIP holds
                    // several, the one copied last remains.
                    bool isAgent = name.IndexOf("telsalin-native-messaging-agent", StringComparison.OrdinalIgnoreCase) >= 0
                                   && file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                    string destPath = isAgent
                        ? newAgentPath
                        : Path.Combine(InstallDir, relPath);

                    string destDir = Path.GetDirectoryName(destPath);
                    if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);
                    CopyWithRetry(file, destPath);
                    LogDebug("Copied " + relPath + " -> " + destPath);
                }

                // Confirms the copy produced the file the manifest is about to point to.
                if (!File.Exists(newAgentPath))
                {
                    LogError("Expected new agent missing after copy: " + newAgentPath);
                    return null;
                }
                return newAgentPath;
            }
            catch (Exception ex)
            {
                LogError("Extract/stage failed: " + ex.Message);
                return null;
            }
            finally
            {
                try { if (Directory.Exists(tempExtract)) Directory.Delete(tempExtract, true); }
                catch { }
            }
        }

        // Copy with a few retries in case the destination is briefly locked.
        static void CopyWithRetry(string src, string dst, int attempts = 3, int delayMs = 1500)
        {
            // With the defaults a file gets 3 attempts with 1.5 second pauses, at most about 3
            // seconds of waiting; the last failure is rethrown so ExtractAndStage's catch returns
            // null.
            for (int i = 1; i <= attempts; i++)
            {
                try { File.Copy(src, dst, true); return; }
                catch (Exception ex)
                {
                    if (i == attempts) throw;
                    LogWarn(string.Format("Copy {0} -> {1} failed (attempt {2}): {3}; retrying...", src, dst, i, ex.Message));
                    Thread.Sleep(delayMs);
                }
            }
        }

        /// <summary>
        /// Only backslashes are escaped, and the "path" key stays on one line in the form the regex
        /// in ReadLocalVersion and PreRenameRunningAgent reads back; e.g. C:\Telsalin\a.exe is
        /// written as C:\\Telsalin\\a.exe.
        /// </summary>
        static void WriteManifest(string agentPath)
        {
            // JSON-escape backslashes
            string jsonPath = agentPath.Replace("\\", "\\\\");
            string json =
"{\r\n" +
"  \"name\": \"com.telsalin.sentinel.native\",\r\n" +
"  \"description\": \"Native messaging host for Telsalin\",\r\n" +
"  \"path\": \"" + jsonPath + "\",\r\n" +
"  \"type\": \"stdio\",\r\n" +
"  \"allowed_origins\": [\r\n" +
"    \"chrome-extension://" + ExtensionId + "/\"\r\n" +
"  ]\r\n" +
"}\r\n";
            // The manifest is overwritten without a BOM and outside any try, so a write failure
            // propagates to Main's catch.
            File.WriteAllText(ManifestPath, json, new UTF8Encoding(false));
            Log("Manifest written: " + ManifestPath + " -> " + agentPath);
        }

        // POST-INSTALL: Create local update.json so subsequent updater runs know the version.
        static void WriteLocalUpdateJson(string version)
        {
            try
            {
                // The file holds only the version key, e.g. {"version":"1.3.0"}; a failure to
                // write it is only a warning because the agent and manifest are already in place.
                File.WriteAllText(LocalUpdateJson, "{\"version\":\"" + version + "\"}", new UTF8Encoding(false));
            }
            catch (Exception ex) { LogWarn("Failed to write local update.json: " + ex.Message); }
        }

        /// <summary>
        /// keepPath is compared by full path ignoring case, so the new agent survives even though
        /// it matches the same pattern as the stale ones.
        /// </summary>
        static void CleanupOldAgents(string keepPath)
        {
            try
            {
                // Stale versioned agent EXEs other than the newly installed one.
                foreach (string f in Directory.GetFiles(InstallDir, "telsalin-native-messaging-agent*.exe"))
                {
                    if (!string.Equals(f, keepPath, StringComparison.OrdinalIgnoreCase))
                    {
                        if (TrySafeDelete(f)) LogDebug("Deleted old agent: " + f);
                        else                  LogWarn("Could not delete (locked?): " + f);
                    }
                }

                // Pre-rename backups (.old_YYYYMMDD_HHMMSS).
                foreach (string f in Directory.GetFiles(InstallDir, "telsalin-native-messaging-agent*.exe.old_*"))
                {
                    // Backups that cannot be deleted are skipped without a warning, unlike old
                    // agent EXEs.
                    if (TrySafeDelete(f)) LogDebug("Deleted backup: " + f);
                }

                // Legacy backup folder.
                string backupOld = Path.Combine(InstallDir, "backup_old");
                if (Directory.Exists(backupOld))
                {
                    try { Directory.Delete(backupOld, true); LogDebug("Removed " + backupOld); }
                    catch { /* ignore */ }
                }
            }
            catch (Exception ex) { LogWarn("Cleanup error: " + ex.Message); }
        }

        // ==================================================================
        //   Log uploader
        // ==================================================================
        static void RunLogUploader(string evt)
        {
            try
            {
                // The uploader resolves its install folder from the same registry value, so the
                // copy found here scans the same Log folder this updater writes to.
                string uploader = Path.Combine(InstallDir, "loguploader.exe");
                if (!File.Exists(uploader))
                {
                    LogWarn("loguploader.exe not found at " + uploader + "; skipping log upload.");
                    return;
                }

                var psi = new ProcessStartInfo
                {
                    FileName = uploader,
                    Arguments = "--event " + evt,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // Only a command line override is forwarded; a registry Proxy value is read by the
                // uploader itself.
                if (!string.IsNullOrWhiteSpace(s_proxyOverride) &&
                    string.Equals(s_proxyOverrideSource, "cmdline", StringComparison.OrdinalIgnoreCase))
                    psi.Arguments += " --proxy " + QuoteArgument(s_proxyOverride);
                using (var p = Process.Start(psi))
                {
                    if (p == null)
                    {
                        LogError("Failed to spawn loguploader.exe.");
                        return;
                    }
                    // The wait is capped at 30 seconds; the log uploader's Main returns 0 on every
                    // path, so the logged code marks completion rather than success.
                    Log("Spawned loguploader.exe PID=" + p.Id + " (event=" + evt + ").");

                    // Wait briefly to surface the exit code; if loguploader hangs
                    // we leave it running rather than block the update.
                    if (p.WaitForExit(30000))
                        Log("loguploader.exe exited with code " + p.ExitCode + ".");
                    else
                        LogWarn("loguploader.exe still running after 30s; leaving it to finish in the background.");
                }
            }
            catch (Exception ex)
            {
                LogError("RunLogUploader failed: " + ex.Message);
            }
        }

        // Quote a single command-line argument using the Windows argument parsing rules.
        static string QuoteArgument(string value)
        {
            // Backslashes are literal unless they precede a quote: a run of n backslashes before a
            // quote becomes 2n+1 followed by the quote, and other runs are copied as they are.
            // Example: a"b\ becomes "a\"b\\".
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') { backslashes++; continue; }
                if (c == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); }
                else { sb.Append('\\', backslashes); sb.Append(c); }
                backslashes = 0;
            }
            // The closing quote follows, so a trailing run of backslashes is doubled to stay
            // literal.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        // ==================================================================
        //   Small helpers
        // ==================================================================
        static bool TrySafeDelete(string path)
        {
            // Returns false instead of throwing, which CleanupOldAgents uses to choose between a
            // debug and a warning line.
            try { File.Delete(path); return true; }
            catch { return false; }
        }

        static void SafeDelete(string path)
        {
            // Errors are ignored, and a path that does not exist is simply left alone.
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        static string Truncate(string s, int max)
        {
            // Used to cap logged update.json text; e.g. 500 characters become the first 200 plus
            // "...". Null passes through unchanged.
            if (s != null && s.Length > max) return s.Substring(0, max) + "...";
            return s;
        }

        // ==================================================================
        //   Logging
        // ==================================================================
        static void LogInfo(string msg)  { Write("INFO ", msg); }
        static void LogWarn(string msg)  { Write("WARN ", msg); }
        static void LogError(string msg) { Write("ERROR", msg); }
        static void LogDebug(string msg) { Write("DEBUG", msg); }
        static void Log(string msg)      { LogInfo(msg); }

        static void Write(string level, string msg)
        {
            // Timestamps are UTC with the invariant culture, so lines read and sort the same on
            // any machine locale.
            string line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ssZ", CultureInfo.InvariantCulture)
                          + " [" + level + "] [Updater] " + msg + Environment.NewLine;
            try
            {
                // The lock serialises writes within this process only.
                lock (LogLock)
                {
                    File.AppendAllText(LogFile, line, new UTF8Encoding(false));
                }
            }
            catch
            {
                try
                {
                    // When LogFile cannot be written, for example because the Log folder could not
                    // be created, lines go to a fixed file in the temp folder; if that also fails
                    // the message is dropped rather than interrupting the update.
                    string tmp = Path.Combine(Path.GetTempPath(), "Telsalin_Update_fallback.log");
                    File.AppendAllText(tmp, line, new UTF8Encoding(false));
                }
                catch { }
            }
        }
    }
}
