/*
 * Runs loguploader.exe under mono on a fresh Machine, then checks the uploader's own log and the
 * files the server stored under its uploads folder. Each test fills the Machine's registry values
 * or proxy environment, starts the server with Serve when an upload is meant to land, calls Run
 * once and reads UploaderLog or Uploaded. Dispose then kills the server and deletes the whole
 * folder.
 */
namespace Telsalin.Tests;

public class LogUploaderTests
{
    // --tenant wins over HKLM Tenant; the snapshot is appended to the event's log,
    // and every Log\*.log is uploaded in order.
    [Fact]
    public void WritesTheSnapshotAndUploadsEveryLog()
    {
        using var m = new Machine();
        m.Serve("{}");
        // For -v, the copied agent prints its assembly version in three parts, so both this file
        // name and the expected "-v -> 1.2.0" line in the snapshot carry 1.2.0.
        File.Copy(Machine.AgentExe, Path.Combine(m.Install, "telsalin-native-messaging-agent-1.2.0.exe"));
        Directory.CreateDirectory(Path.Combine(m.Install, "Log"));
        File.WriteAllText(Path.Combine(m.Install, "Log", "Telsalin_Agent.log"), "agent line\n");
        File.WriteAllText(Path.Combine(m.Install, "Log", "Telsalin_Install.log"), "installer line\n");

        // --tenant globex takes the place of the registry's acme, so both stored files are
        // expected under uploads/globex, and --event install gives each stored name its install_
        // prefix.
        m.Run(m.Uploader, "--tenant", "globex", "--event", "install");

        // Uploaded fails unless exactly one file with this name exists anywhere under the tenant
        // folder, so this also proves the log was stored once.
        string snapshot = m.Uploaded("globex", "install_Telsalin_Install.log");
        Assert.StartsWith("installer line\n", snapshot);
        Assert.Contains("event       : install", snapshot);
        Assert.Contains("tenant      : globex", snapshot);
        Assert.Contains("    InstallDir = " + m.Install, snapshot);
        Assert.Contains("    loguploader.exe  (", snapshot);
        Assert.Contains("telsalin-native-messaging-agent-1.2.0.exe -v -> 1.2.0", snapshot);
        Assert.Contains("-- scheduled task --", snapshot);
        Assert.Equal("agent line\n", m.Uploaded("globex", "install_Telsalin_Agent.log"));
        string log = m.UploaderLog;
        // The Agent log sorts before the Install log by name, and its OK line is expected first;
        // the uploaded=2 check below ensures both lines are present.
        Assert.True(log.IndexOf("[OK] install_Telsalin_Agent.log") < log.IndexOf("[OK] install_Telsalin_Install.log"));
        Assert.Contains("Done. uploaded=2  failed=0", log);
    }

    [Fact]
    public void WithNoTenantNothingIsWrittenOrUploaded()
    {
        using var m = new Machine();
        // With Tenant gone from the registry and no --tenant passed, neither source can supply a
        // tenant.
        m.Registry.Remove("Tenant");

        m.Run(m.Uploader, "--event", "install");

        Assert.Contains("No tenant id available", m.UploaderLog);
        Assert.DoesNotContain("Done.", m.UploaderLog);
        // No Log folder existed before the run, so its absence shows the snapshot was never
        // written.
        Assert.False(Directory.Exists(Path.Combine(m.Install, "Log")));
    }

    [Fact]
    public void AServerErrorCountsAsFailed()
    {
        using var m = new Machine();
        m.Serve("{}");
        // With ApiBase under /missing, the POST misses the server's only mapped route,
        // /api/logs/upload, and the static file handler finds no such file, so the request ends in
        // 404.
        m.Registry["ApiBase"] = m.Url + "/missing";

        m.Run(m.Uploader);

        string log = m.UploaderLog;
        Assert.Contains("[FAIL] install_Telsalin_Install.log -> 404", log);
        Assert.Contains("Done. uploaded=0  failed=1", log);
    }

    // Every proxy here bypasses 127.0.0.1, so the log API is a dotted host that does not
    // resolve and the proxy a closed local port: the whole batch is sent again direct.
    [Theory]
    [InlineData("cmdline", "Proxy override (cmdline): PROXY")]
    [InlineData("registry", "Proxy override (registry): PROXY")]
    [InlineData("system", "Proxy: WinINET -> http://PROXY/")]
    public void ABatchThatFailsThroughTheProxyIsSentAgainDirect(string source, string used)
    {
        using var m = new Machine();
        // The listener behind this port has been stopped, so connections through this proxy are
        // refused.
        string proxy = "127.0.0.1:" + Machine.FreePort();
        m.Registry["ApiBase"] = Machine.Unresolvable + "/api";
        // Each case supplies the proxy from exactly one source: the --proxy argument, the registry
        // Proxy value, or http_proxy, which the expected line shows being read as the WinINET
        // system proxy.
        if (source == "registry") m.Registry["Proxy"] = proxy;
        if (source == "system") m.HttpProxy = "http://" + proxy;

        // Only the cmdline case passes --tenant; the other two cases rely on the registry tenant
        // acme.
        m.Run(m.Uploader, source == "cmdline" ? ["--tenant", "acme", "--proxy", proxy] : []);

        string log = m.UploaderLog;
        Assert.Contains(used.Replace("PROXY", proxy), log);
        // One upload is expected in total, since no Log files were prepared beforehand.
        Assert.Contains("All 1 upload(s) failed via proxy; retrying on a direct connection.", log);
        Assert.Contains("Done. uploaded=0  failed=1", log);
    }
}
