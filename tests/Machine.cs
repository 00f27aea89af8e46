/*
 * Builds a throwaway machine for each test: a temporary folder holding an install folder with a
 * copy of loguploader.exe, a server folder, and an XML registry tree that mono reads through
 * MONO_REGISTRY_PATH. Tests edit Registry and HttpProxy, optionally start stubs/Server with Serve,
 * then call Run, which writes the registry file and starts the program under mono with a cleaned
 * proxy environment. Registry edits therefore take effect only at the next Run. The log accessors
 * and Uploaded read the results back, and Dispose kills the server and deletes everything.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace Telsalin.Tests;

// One stand-in machine a test: its own registry (MONO_REGISTRY_PATH), temporary folder,
// absolute install folder holding loguploader.exe, and server folder for stubs/Server.
sealed class Machine : IDisposable
{
    static readonly string Output = AppContext.BaseDirectory;                       // tests/bin/<Configuration>/net10.0/
    /// <summary>
    /// Output ends in a separator, so the four steps leave net10.0, the configuration folder, bin
    /// and tests in turn, arriving at the repository root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(Output, "../../../.."));
    /// <summary>
    /// DirectoryInfo ignores the trailing separator, so Parent is the configuration folder (for
    /// example Debug), and Built reuses that name for every project.
    /// </summary>
    static readonly string Configuration = new DirectoryInfo(Output).Parent!.Name;
    public static readonly string Updater = Built("updater", "net48/updater.exe");
    public static readonly string AgentDir = Built("stubs/Agent", "net48");
    public static readonly string AgentExe = Path.Combine(AgentDir, "telsalin-native-messaging-agent.exe");
    public static readonly string AgentZip = Built("stubs/Agent", "telsalin-native-messaging-agent-windows.zip");
    public const string Unresolvable = "http://updates.telsalin.invalid";

    /// <summary>
    /// A fresh, randomly named folder under the temp root; Dispose deletes it recursively.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("telsalin-").FullName;
    public string Install => Path.Combine(Dir, "install");
    public string ServerDir => Path.Combine(Dir, "server");
    public string Manifest => Path.Combine(Install, "com.telsalin.sentinel.native.json");
    public string Uploader => Path.Combine(Install, "loguploader.exe");
    public string ServedZip => Path.Combine(ServerDir, "telsalin-native-messaging-agent-windows.zip");
    /// <summary>
    /// The port is picked once, at construction; Url, the registry URLs and Serve's --urls all use
    /// it.
    /// </summary>
    readonly int port = FreePort();
    public string Url => "http://127.0.0.1:" + port;
    /// <summary>
    /// Written to HKLM software/telsalin/install on every Run, so tests may change or remove
    /// entries at any point before calling Run.
    /// </summary>
    public readonly Dictionary<string, string> Registry;
    /// <summary>
    /// When set, Run passes it on as http_proxy, after clearing every inherited proxy variable.
    /// </summary>
    public string? HttpProxy;
    Process? server;

    public Machine()
    {
        Directory.CreateDirectory(ServerDir);
        Directory.CreateDirectory(Install);
        // The uploader runs from inside Install, and the snapshot checks expect loguploader.exe to
        // be listed among the install folder's files.
        File.Copy(Built("loguploader", "net48/loguploader.exe"), Uploader);
        Registry = new()
        {
            ["Tenant"] = "acme",
            ["InstallDir"] = Install,
            ["UpdateJsonUrl"] = Url + "/update.json",
            ["AgentZipUrl"] = Url + "/telsalin-native-messaging-agent-windows.zip",
            ["ApiBase"] = Url + "/api",
        };
    }

    static string Built(string project, string file) => Path.Combine(Root, project, "bin", Configuration, file);

    // A local port that nothing listens on.
    public static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port; stopping the listener releases it, so
        // nothing listens there afterwards.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Starts stubs/Server over ServerDir, serving update.json and, if asked, the stand-in agent's ZIP.
    public void Serve(string updateJson, bool agentZip = true)
    {
        File.WriteAllText(Path.Combine(ServerDir, "update.json"), updateJson);
        // File.Copy throws if the ZIP already exists, so Serve is meant to be called once per
        // Machine.
        if (agentZip) File.Copy(AgentZip, ServedZip);
        server = Process.Start("dotnet", [Built("stubs/Server", "net10.0/Server.dll"), ServerDir, "--urls", Url]);
        // Polls every 100 ms until a TCP connect succeeds; after 20 seconds the filter stops
        // catching, so the last SocketException escapes and fails the test.
        for (var until = DateTime.Now.AddSeconds(20); ; Thread.Sleep(100))
        {
            try { new TcpClient("127.0.0.1", port).Dispose(); return; }
            catch (SocketException) when (DateTime.Now < until) { }
        }
    }

    // Writes a manifest that names this agent, as an install leaves it.
    public void Register(string agent) => File.WriteAllText(Manifest, "{ \"path\": \"" + agent + "\" }");

    // Installs and registers an agent that answers this version to -v.
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public string InstallAgent(string version)
    {
        string agent = Path.Combine(Install, "telsalin-native-messaging-agent-" + version + ".exe");
        // This shell script prints the version when run, and its owner-only execute bit lets a
        // Unix host run it directly, which is why the method is marked unsupported on Windows.
        File.WriteAllText(agent, "#!/bin/sh\necho " + version + "\n");
        File.SetUnixFileMode(agent, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Register(agent);
        return agent;
    }

    // Starts a program under mono, as the scheduled task or the installer does, and waits for it.
    public void Run(string exe, params string[] args)
    {
        // Mirrors the HKLM key path under the registry root that MONO_REGISTRY_PATH points to,
        // where values.xml is read from.
        string key = Path.Combine(Dir, "registry/LocalMachine/software/telsalin/install");
        Directory.CreateDirectory(key);
        // Every entry is stored as a string value, and the file is rewritten on each Run, so edits
        // and removals made since the last run apply.
        new XElement("values", Registry.Select(v => new XElement("value",
            new XAttribute("name", v.Key), new XAttribute("type", "string"), v.Value))).Save(Path.Combine(key, "values.xml"));

        var start = new ProcessStartInfo("mono") { ArgumentList = { exe } };
        foreach (string a in args) start.ArgumentList.Add(a);
        start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
        // With TMPDIR pointing at Dir, the uploader's log that UploaderLog reads is expected to
        // land in this Machine's own folder.
        start.Environment["TMPDIR"] = Dir;
        // Proxy variables inherited from the test runner are removed, so only HttpProxy can set a
        // proxy.
        foreach (string v in new[] { "http_proxy", "HTTP_PROXY", "https_proxy", "HTTPS_PROXY", "no_proxy", "NO_PROXY" })
            start.Environment.Remove(v);
        if (HttpProxy != null) start.Environment["http_proxy"] = HttpProxy;
        using Process p = Process.Start(start)!;
        // Each run is allowed two minutes; the exit code is not checked, only what the logs and
        // uploads hold afterwards.
        Assert.True(p.WaitForExit(120_000), exe + " did not exit");
    }

    public string UpdaterLog => File.ReadAllText(Path.Combine(Install, "Log", "Telsalin_Update.log"));
    public string UploaderLog => File.ReadAllText(Path.Combine(Dir, "Telsalin_LogUpload.log"));

    // The one file the server stored under uploads/<tenant>/<system>/<date>/ with this name.
    public string Uploaded(string tenant, string name) =>
        File.ReadAllText(Directory.GetFiles(Path.Combine(ServerDir, "uploads", tenant), name, SearchOption.AllDirectories).Single());

    public void Dispose()
    {
        // The server is stopped and awaited first, so the folder it serves from is no longer in
        // use when it is deleted.
        if (server != null) { server.Kill(); server.WaitForExit(); }
        Directory.Delete(Dir, true);
    }
}
