/*
 * Runs updater.exe under mono on a fresh Machine, then checks the install folder, the manifest,
 * the updater's log and the server's uploads. Each test sets what Serve offers as update.json and
 * the agent ZIP, may plant older agents with InstallAgent or write the manifest itself, then calls
 * Run once. Proxy tests point UpdateJsonUrl at an unresolvable host, so they check only the logged
 * order of proxy and direct attempts. Two tests also follow the hand-over to loguploader.exe,
 * through the uploads folder or UploaderLog.
 */
using System.IO.Compression;

namespace Telsalin.Tests;

public class UpdaterTests
{
    // A first install over a manifest that names no file, handed over to the log
    // uploader, which finds the tenant in HKLM and uploads the updater's log with its snapshot.
    [Fact]
    public void InstallsTheAgentAndHandsOverToTheLogUploader()
    {
        using var m = new Machine();
        // The served version 1.2.0 matches the assembly version of the agent inside the served
        // ZIP.
        m.Serve("{\"version\":\"1.2.0\"}");
        // This manifest has no path key, so there is no local agent to probe, and the local
        // version is expected to read 0.0.0.
        File.WriteAllText(m.Manifest, "{ \"name\": \"com.telsalin.sentinel.native\" }");

        m.Run(Machine.Updater);

        string log = m.UpdaterLog;
        Assert.Contains("Local version: 0.0.0", log);
        string agent = Path.Combine(m.Install, "telsalin-native-messaging-agent-1.2.0.exe");
        Assert.True(File.Exists(agent));
        Assert.Contains("\"path\": \"" + agent + "\"", File.ReadAllText(m.Manifest));
        Assert.True(File.Exists(Path.Combine(m.Install, "telsalin-native-messaging-agent.exe.config")));
        // The updater is expected to keep update.json in the install folder exactly as it was
        // served.
        Assert.Equal("{\"version\":\"1.2.0\"}", File.ReadAllText(Path.Combine(m.Install, "update.json")));
        // No downloaded ZIP and no extraction folder may be left behind after a successful
        // install.
        Assert.Empty(Directory.GetFiles(m.Install, "*.zip"));
        Assert.Empty(Directory.GetDirectories(m.Install, "temp_extract_*"));
        Assert.Contains("loguploader.exe exited with code 0.", log);
        // The updater's completion line must come before the snapshot marker in the uploaded file;
        // [\s\S]* lets the match span line breaks.
        Assert.Matches(@"Update completed\. Installed version: 1\.2\.0[\s\S]*\[Telsalin Update\] snapshot start",
                       m.Uploaded("acme", "update_Telsalin_Update.log"));
    }

    // Versions are padded to three parts, so "1.2" is not newer than the agent's 1.2.0.
    [Fact]
    public void ARemoteVersionThatIsNotNewerDownloadsNothing()
    {
        using var m = new Machine();
        m.Serve("{\"version\":\"1.2\"}");
        string agent = Path.Combine(m.Install, "telsalin-native-messaging-agent-1.2.0.exe");
        File.Copy(Machine.AgentExe, agent);
        m.Register(agent);

        m.Run(Machine.Updater);

        string log = m.UpdaterLog;
        Assert.Contains("Local version: 1.2.0", log);
        Assert.Contains("No update needed.", log);
        Assert.DoesNotContain("Downloading", log);
        // update.json is expected to be stored only when an update is actually installed.
        Assert.False(File.Exists(Path.Combine(m.Install, "update.json")));
    }

    [Fact]
    public void UpdateJsonWithoutAVersionInstallsNothing()
    {
        using var m = new Machine();
        // This is valid JSON, but it names the version under latest instead of version.
        m.Serve("{\"latest\":\"1.2.0\"}");

        m.Run(Machine.Updater);

        Assert.Contains("Could not find \"version\" key in update.json", m.UpdaterLog);
        // This test never creates a manifest, so its absence shows the updater stopped before
        // installing anything.
        Assert.False(File.Exists(m.Manifest));
    }

    // The older agent, moved aside before the download, is moved back.
    [Theory]
    [InlineData(false, "Download agent ZIP failed")]
    [InlineData(true, "No telsalin-native-messaging-agent*.exe found in extracted ZIP.")]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void AFailedDownloadOrAZipWithoutTheAgentKeepsTheInstalledAgent(bool zipWithoutAgent, string error)
    {
        using var m = new Machine();
        // With agentZip false no ZIP is served, so the download gets a 404 unless the test writes
        // its own ZIP.
        m.Serve("{\"version\":\"1.2.0\"}", agentZip: false);
        string old = m.InstallAgent("1.0.0");
        // The manifest is captured right after InstallAgent registered the old agent, so it can be
        // compared after the failure.
        string manifest = File.ReadAllText(m.Manifest);
        // A ZIP holding only readme.txt downloads fine but contains no agent executable.
        if (zipWithoutAgent)
        {
            using ZipArchive zip = ZipFile.Open(m.ServedZip, ZipArchiveMode.Create);
            using StreamWriter readme = new(zip.CreateEntry("readme.txt").Open());
            readme.Write("no agent here");
        }

        m.Run(Machine.Updater);

        Assert.Contains(error, m.UpdaterLog);
        Assert.Equal(manifest, File.ReadAllText(m.Manifest));
        // Exactly the old agent must remain, under its original path, with no new agent file
        // beside it.
        Assert.Equal([old], Directory.GetFiles(m.Install, "telsalin-native-messaging-agent-*"));
        Assert.Empty(Directory.GetFiles(m.Install, "*.zip"));
        Assert.Empty(Directory.GetDirectories(m.Install, "temp_extract_*"));
    }

    // The agent that answers 1.0.0 is moved aside and removed with the other older agent and
    // backup_old\; the ZIP holds one top folder.
    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void AnInstallOverAnOlderAgentLeavesNoneOfItBehind()
    {
        using var m = new Machine();
        m.Serve("{\"version\":\"1.2.0\"}", agentZip: false);
        // includeBaseDirectory puts the agent's files under a single top folder inside the ZIP.
        ZipFile.CreateFromDirectory(Machine.AgentDir, m.ServedZip, CompressionLevel.Fastest, includeBaseDirectory: true);
        // Only this registered agent answers 1.0.0 to -v; the empty 0.9.0 file below is a second,
        // older agent that is never run.
        m.InstallAgent("1.0.0");
        File.WriteAllText(Path.Combine(m.Install, "telsalin-native-messaging-agent-0.9.0.exe"), "");
        Directory.CreateDirectory(Path.Combine(m.Install, "backup_old"));

        m.Run(Machine.Updater);

        Assert.Contains("Update available: 1.0.0 -> 1.2.0", m.UpdaterLog);
        // Only the new agent may remain, so both older agents are expected to be deleted.
        Assert.Equal(["telsalin-native-messaging-agent-1.2.0.exe"],
                     Directory.GetFiles(m.Install, "telsalin-native-messaging-agent-*").Select(Path.GetFileName));
        Assert.False(Directory.Exists(Path.Combine(m.Install, "backup_old")));
        Assert.Contains("telsalin-native-messaging-agent-1.2.0.exe\"", File.ReadAllText(m.Manifest));
    }

    // Every proxy here bypasses 127.0.0.1, so the update server is a dotted host that does not
    // resolve and the proxy a closed local port: the attempt through it fails and is retried direct.
    [Theory]
    [InlineData("cmdline", "-proxy", "PROXY")]
    [InlineData("cmdline", "-proxy:PROXY")]
    [InlineData("registry")]
    public void ARequestThatFailsThroughTheProxyIsRetriedDirect(string source, params string[] args)
    {
        using var m = new Machine();
        string proxy = "127.0.0.1:" + Machine.FreePort();
        m.Registry["UpdateJsonUrl"] = Machine.Unresolvable + "/update.json";
        if (source == "registry") m.Registry["Proxy"] = proxy;

        // PROXY becomes the real address, giving "-proxy" and the address as two arguments, or
        // "-proxy:" joined with the address as one; the registry case passes no arguments.
        m.Run(Machine.Updater, args.Select(a => a.Replace("PROXY", proxy)).ToArray());

        string log = m.UpdaterLog;
        // Every case is expected to log the same override line, with source naming where the value
        // came from.
        Assert.Contains("Proxy override (" + source + "): " + proxy, log);
        Assert.Contains("Fetch update.json via proxy failed", log);
        Assert.Contains("Fetch update.json failed on direct-connection fallback too", log);
    }

    [Fact]
    public void ProxyNoneGoesDirectFromTheStart()
    {
        using var m = new Machine();
        m.Registry["UpdateJsonUrl"] = Machine.Unresolvable + "/update.json";

        // Passing none disables the proxy altogether, so the single attempt is logged as direct
        // and no fallback follows.
        m.Run(Machine.Updater, "--proxy", "none");

        string log = m.UpdaterLog;
        Assert.Contains("Fetch update.json failed (direct connection)", log);
        Assert.DoesNotContain("via proxy", log);
    }

    // The proxy from the command line is handed on to the log uploader.
    [Fact]
    public void TheCommandLineProxyIsHandedOnToTheLogUploader()
    {
        using var m = new Machine();
        m.Serve("{\"version\":\"1.2.0\"}");
        string proxy = "127.0.0.1:" + Machine.FreePort();

        // /proxy is a third spelling of the option; the uploader's log must then show the same
        // value as a command-line override.
        m.Run(Machine.Updater, "/proxy", proxy);

        Assert.Contains("Update completed. Installed version: 1.2.0", m.UpdaterLog);
        Assert.Contains("Proxy override (cmdline): " + proxy, m.UploaderLog);
    }
}
