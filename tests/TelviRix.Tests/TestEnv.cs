/*
 * Shared test setup: it finds the repository root, makes sure the config folder exists, hands out
 * fresh temp folders and view models, runs external tools, builds a small apk and starts the
 * licence stub server. The static constructor runs make-config.sh before first use when the
 * resource pack or the debug keystore is absent, so tests can read the packs through ToolPaths.
 * MakeApk and StartLicenseServer rely on Run-style process starts, with aapt2 and python3 taken
 * from the path.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using TelviRix.Core;
using TelviRix.Tests;
using TelviRix.ViewModels;

[assembly: AvaloniaTestApplication(typeof(TestEnv))]
// All tests share the config folder beside the test assembly.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelviRix.Tests;

/// <summary>The config folder from stubs/make-config.sh beside the test assembly, a small B4A-like apk and tool runs.</summary>
public static class TestEnv
{
    public static readonly string Repo = FindRepo();
    /// <summary>
    /// There is one temp folder per run, and NewDir gives each caller its own GUID-named subfolder
    /// inside it, so tests do not write into each other's files.
    /// </summary>
    public static readonly string Temp = Directory.CreateTempSubdirectory("telvirix").FullName;

    public static string NewDir() => Directory.CreateDirectory(Path.Combine(Temp, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Avalonia's headless test runner finds this method through the AvaloniaTestApplication
    /// attribute, which points at this class, and starts the app without a display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    static TestEnv()
    {
        // make-config.sh runs only when either file is missing, and it receives the config folder
        // as its argument.
        if (!File.Exists(ToolPaths.ResourcePack) || !File.Exists(ToolPaths.DebugKeystore))
            Run("bash", Path.Combine(Repo, "stubs", "make-config.sh"), ToolPaths.BaseDir);
    }

    private static string FindRepo()
    {
        var dir = AppContext.BaseDirectory;
        // The search walks up one folder at a time. At the file-system root GetDirectoryName
        // returns null, and the search throws.
        while (!File.Exists(Path.Combine(dir, "stubs", "make-config.sh")))
            dir = Path.GetDirectoryName(dir) ?? throw new DirectoryNotFoundException("stubs/make-config.sh");
        return dir;
    }

    /// <summary>A view model on fresh settings, without saved licence or manifest, with Java found.</summary>
    public static MainViewModel NewViewModel()
    {
        // Deleting these files gives each new view model defaults instead of a previous test's
        // settings, licence or manifest.
        foreach (var f in new[] { ToolPaths.SettingsFile, ToolPaths.LicenseFile, ToolPaths.CreatedManifest })
            ToolPaths.TryDelete(f);
        // AutoDetect runs only when an earlier test left the JRE or JDK path unusable.
        if (JavaLocator.Problem(needJdk: true) != null)
            JavaLocator.AutoDetect();
        return new MainViewModel();
    }

    /// <summary>Runs a tool and returns its output; throws with the output when it fails.</summary>
    public static string Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Standard error is read asynchronously while standard output is read to the end, so
        // neither pipe fills up and stalls the tool. The returned text is stdout followed by
        // stderr.
        var stderr = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd() + stderr.Result;
        p.WaitForExit();
        // A non-zero exit throws with the command line and the combined output, so a failed tool
        // run fails the test with the tool's own message.
        return p.ExitCode == 0 ? output : throw new InvalidOperationException($"{exe} {string.Join(' ', args)}: {output}");
    }

    public static string Java(string tool) => Path.Combine(JavaLocator.JreBin, tool);

    /// <summary>An apk as B4A makes one: manifest, a drawable and a string, classes.dex, an asset.</summary>
    public static string MakeApk()
    {
        var dir = NewDir();
        Directory.CreateDirectory(Path.Combine(dir, "res", "drawable"));
        Directory.CreateDirectory(Path.Combine(dir, "res", "values"));
        File.WriteAllText(Path.Combine(dir, "AndroidManifest.xml"), """
            <manifest xmlns:android="http://schemas.android.com/apk/res/android" package="b4a.example.test"
                android:versionCode="7" android:versionName="1.7">
              <uses-sdk android:minSdkVersion="14" android:targetSdkVersion="30"/>
              <application android:icon="@drawable/icon" android:label="@string/app_name"/>
            </manifest>
            """);
        File.WriteAllText(Path.Combine(dir, "res", "drawable", "icon.xml"),
            """<shape xmlns:android="http://schemas.android.com/apk/res/android"><solid android:color="#ff0000"/></shape>""");
        File.WriteAllText(Path.Combine(dir, "res", "values", "strings.xml"), """<resources><string name="app_name">Test</string></resources>""");
        // aapt2 link needs android.jar, which is extracted from the resource pack into the apk's
        // folder.
        var androidJar = ToolPaths.ExtractFromPack(ToolPaths.ResourcePack, "android.jar", Path.Combine(dir, "android.jar"));
        var apk = Path.Combine(dir, "b4atest.apk");
        // The resources are compiled into res.zip first, then linked with the manifest into the
        // apk.
        Run("aapt2", "compile", "--dir", Path.Combine(dir, "res"), "-o", Path.Combine(dir, "res.zip"));
        Run("aapt2", "link", "-I", androidJar, "--manifest", Path.Combine(dir, "AndroidManifest.xml"), "-o", apk, Path.Combine(dir, "res.zip"));
        using (var zip = ZipFile.Open(apk, ZipArchiveMode.Update))
        {
            // The apk gets a classes.dex that holds only the dex magic bytes, plus an HTML asset.
            // Disposing the archive at the end of the block writes both before the path is
            // returned.
            using (var dex = zip.CreateEntry("classes.dex").Open())
                dex.Write("dex\n035\0"u8);
            using var asset = new StreamWriter(zip.CreateEntry("assets/www/index.html").Open());
            asset.Write("<p>hi</p>");
        }
        return apk;
    }

    /// <summary>Starts stubs/license-server.py on a free loopback port; returns its address.</summary>
    public static (Process Server, string Address) StartLicenseServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system choose a free port. The listener is then stopped so that the
        // Python server can bind to that port.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = Process.Start(new ProcessStartInfo("python3") { RedirectStandardOutput = true, ArgumentList = { Path.Combine(Repo, "stubs", "license-server.py"), port.ToString() } })!;
        // The loop polls the port up to 100 times, 100 ms apart, and stops at the first accepted
        // connection.
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        // The process is returned so the caller can stop the server.
        return (server, "http://127.0.0.1:" + port);
    }
}
