using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace TelviRix.Core;

/// <summary>
/// The build jobs, run with the tools of the config folder. External runs log their output, a failing
/// exit throws with the tool's last lines, and cancelling the token kills the running tool.
/// </summary>
public sealed class BuildPipeline(Action<string> log, Action<int, int, string> step, CancellationToken token)
{
    /// <summary>
    /// The debug key, used for fast test apks and for the debug copy beside a release apk.
    /// </summary>
    private static readonly SigningInfo DebugKey = new(ToolPaths.DebugKeystore, "android", "androiddebugkey");

    /// <summary>
    /// Each access of the tool properties below goes through ExtractFromPack again, into ToolsDir
    /// under the entry's own name.
    /// </summary>
    private static string Tool(string pack, string entry, bool executable = false) =>
        ToolPaths.ExtractFromPack(pack, entry, Path.Combine(ToolPaths.ToolsDir, entry), executable);

    private static string Aapt2 => Tool(ToolPaths.ResourcePack, OperatingSystem.IsWindows() ? "aapt2.exe" : "aapt2", executable: true);
    private static string AndroidJar => Tool(ToolPaths.ResourcePack, "android.jar");
    private static string Java(string tool, bool jdk = false) => Path.Combine(jdk ? JavaLocator.JdkBin : JavaLocator.JreBin, JavaLocator.Exe(tool));

    /// <summary>Package, versions and SDK levels of an apk, from aapt2 dump badging.</summary>
    public async Task<ManifestValues> ReadApkInfoAsync(string apk)
    {
        var badging = await RunAsync(Aapt2, "dump", "badging", apk);
        // A field that badging does not print becomes an empty string, not null.
        string Find(string pattern) => Regex.Match(badging, pattern, RegexOptions.Multiline) is { Success: true } m ? m.Groups[1].Value : "";
        return new ManifestValues
        {
            PackageName = Find(@"^package: name='([^']*)'"),
            VersionCode = Find(@"^package: .*versionCode='([^']*)'"),
            VersionName = Find(@"^package: .*versionName='([^']*)'"),
            MinSdk = Find(@"^sdkVersion:'([^']*)'"),
            TargetSdk = Find(@"^targetSdkVersion:'([^']*)'"),
        };
    }

    /// <summary>Fills the library's manifest template and writes it to <see cref="ToolPaths.CreatedManifest"/>.</summary>
    public string CreateManifest(LibraryInfo library, ManifestValues values)
    {
        using var zip = ZipFile.OpenRead(Tool(ToolPaths.ResourcePack, library.Id + ".zip"));
        var entry = zip.GetEntry("AndroidManifest.xml") ?? throw new FileNotFoundException($"The manifest template of {library.Title} is missing");
        using var reader = new StreamReader(entry.Open());
        // Placeholders are replaced as plain text. A placeholder the template lacks is skipped,
        // and any other braces stay as written.
        var text = reader.ReadToEnd()
            .Replace("{package}", values.PackageName)
            .Replace("{versionCode}", values.VersionCode)
            .Replace("{versionName}", values.VersionName)
            .Replace("{minSdk}", values.MinSdk)
            .Replace("{targetSdk}", values.TargetSdk);
        Directory.CreateDirectory(ToolPaths.ManifestDir);
        File.WriteAllText(ToolPaths.CreatedManifest, text);
        log("Manifest written: " + ToolPaths.CreatedManifest);
        return ToolPaths.CreatedManifest;
    }

    /// <summary>A debug-signed apk in out_apk/, linked against the given manifest with the library's files.</summary>
    public async Task<string> BuildFastApkAsync(string apk, string manifest, LibraryInfo library)
    {
        // Six steps: the four of DecodeAndLinkAsync, then packing and signing.
        const int n = 6;
        // Every build starts from a reset work folder. The finally runs Cleanup on success,
        // failure and cancel alike.
        ToolPaths.ResetWorkDir();
        try
        {
            var (decoded, linked) = await DecodeAndLinkAsync(apk, manifest, library, proto: false, n);
            Step(5, n, "Packing and aligning");
            // The linked apk is only opened for update; disposing it writes the added entries
            // before Align reads the file.
            using (var zip = ZipFile.Open(linked, ZipArchiveMode.Update))
                AddDecodedFiles(zip, decoded, module: false);
            var aligned = Path.Combine(ToolPaths.WorkDir, "aligned.apk");
            // Aligning comes before signing, because moving bytes after apksigner would break its
            // signature.
            ZipAligner.Align(linked, aligned);
            Step(6, n, "Signing with the debug key");
            var output = OutputPath(ToolPaths.OutApkDir, apk, "_test.apk");
            await SignApkAsync(aligned, output, DebugKey);
            return output;
        }
        finally { ToolPaths.Cleanup(); }
    }

    /// <summary>A release bundle in out_aab/, signed with jarsigner and the user's key.</summary>
    public async Task<string> BuildAabAsync(string apk, string manifest, LibraryInfo library, SigningInfo signing)
    {
        const int n = 7;
        ToolPaths.ResetWorkDir();
        try
        {
            // Bundletool takes resources in protobuf form, so this link uses --proto-format.
            var (decoded, linked) = await DecodeAndLinkAsync(apk, manifest, library, proto: true, n);
            Step(5, n, "Packing the base module");
            var module = Path.Combine(ToolPaths.WorkDir, "base.zip");
            using (var zip = ZipFile.Open(module, ZipArchiveMode.Create))
            {
                using (var linkedZip = ZipFile.OpenRead(linked))
                    foreach (var e in linkedZip.Entries)
                    {
                        using var from = e.Open();
                        // In a bundle module the manifest lives under manifest/. Resources stay at
                        // the module root, for example "base/resources.pb" in the bundle.
                        using var to = zip.CreateEntry(e.FullName == "AndroidManifest.xml" ? "manifest/AndroidManifest.xml" : e.FullName).Open();
                        from.CopyTo(to);
                    }
                AddDecodedFiles(zip, decoded, module: true);
            }
            // The module zip is closed when its block ends, so bundletool reads a complete file.
            Step(6, n, "Building the bundle");
            var unsigned = Path.Combine(ToolPaths.WorkDir, "unsigned.aab");
            await RunAsync(Java("java"), "-jar", ToolPaths.BundleToolJar, "build-bundle", "--modules=" + module,
                "--output=" + unsigned, "--config=" + ToolPaths.BundleConfig);
            Step(7, n, "Signing the bundle");
            var output = OutputPath(ToolPaths.OutAabDir, apk, ".aab");
            // Bundles are jar-signed. The alias names the signature files: alias "upload" gives
            // META-INF/UPLOAD.SF.
            await RunAsync(Java("jarsigner", jdk: true), "-keystore", signing.Keystore, "-storepass", signing.Password,
                "-keypass", signing.Password, "-signedjar", output, unsigned, signing.Alias);
            return output;
        }
        finally { ToolPaths.Cleanup(); }
    }

    /// <summary>A universal apk from a bundle, signed with the user's key, and a debug-signed copy beside it.</summary>
    public async Task<string> BuildApkFromAabAsync(string aab, SigningInfo signing)
    {
        const int n = 4;
        ToolPaths.ResetWorkDir();
        try
        {
            Step(1, n, "Building the universal apk");
            var apks = Path.Combine(ToolPaths.WorkDir, "app.apks");
            await RunAsync(Java("java"), "-jar", ToolPaths.BundleToolJar, "build-apks", "--bundle=" + aab, "--output=" + apks,
                "--mode=universal", "--aapt2=" + Aapt2);
            Step(2, n, "Aligning");
            var universal = Path.Combine(ToolPaths.WorkDir, "universal.apk");
            using (var zip = ZipFile.OpenRead(apks))
                (zip.GetEntry("universal.apk") ?? throw new InvalidDataException("universal.apk is missing in the .apks")).ExtractToFile(universal);
            var aligned = Path.Combine(ToolPaths.WorkDir, "aligned.apk");
            // Both signatures start from the same aligned apk, each written to its own output.
            ZipAligner.Align(universal, aligned);
            Step(3, n, "Signing with your key");
            var output = OutputPath(ToolPaths.OutApkDir, aab, ".apk");
            await SignApkAsync(aligned, output, signing);
            Step(4, n, "Signing the debug copy");
            await SignApkAsync(aligned, OutputPath(ToolPaths.OutApkDir, aab, "_debug.apk"), DebugKey);
            return output;
        }
        finally { ToolPaths.Cleanup(); }
    }

    /// <summary>A new RSA key in created_sign/; returns the keystore's path.</summary>
    public async Task<string> GenerateKeystoreAsync(string dname, string password, string alias)
    {
        Step(1, 1, "Creating the key");
        Directory.CreateDirectory(ToolPaths.CreatedSignDir);
        // The alias and a timestamp to the second name the file, so earlier keystores stay.
        // Example: upload_20240101_120000.keystore.
        var path = Path.Combine(ToolPaths.CreatedSignDir, $"{alias}_{DateTime.Now:yyyyMMdd_HHmmss}.keystore");
        await RunAsync(Java("keytool"), "-genkeypair", "-keystore", path, "-storepass", password, "-keypass", password,
            "-alias", alias, "-keyalg", "RSA", "-keysize", "2048", "-validity", "10000", "-dname", dname);
        return path;
    }

    /// <summary>Decodes the apk, copies the library's files in and links its resources against the manifest.</summary>
    private async Task<(string Decoded, string Linked)> DecodeAndLinkAsync(string apk, string manifest, LibraryInfo library, bool proto, int n)
    {
        var work = ToolPaths.WorkDir;
        var apktool = Tool(ToolPaths.ApktoolPack, "apktool.jar");
        var framework = Path.Combine(work, "framework");
        var decoded = Path.Combine(work, "decoded");
        Step(1, n, "Decoding the apk");
        // The framework is installed into the work folder, so decoding uses the pack's android.jar
        // and a private framework path.
        await RunAsync(Java("java"), "-jar", apktool, "if", "-p", framework, AndroidJar);
        // With -s the dex files stay compiled, and with -f any old output folder is replaced.
        await RunAsync(Java("java"), "-jar", apktool, "d", "-s", "-f", "-p", framework, "-o", decoded, apk);

        Step(2, n, "Adding " + library.Title);
        using (var zip = ZipFile.OpenRead(Tool(ToolPaths.ResourcePack, library.Id + ".zip")))
            foreach (var e in zip.Entries.Where(e => e.Name.Length > 0 && e.FullName != "AndroidManifest.xml"))
            {
                var target = Path.Combine(decoded, e.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                e.ExtractToFile(target, overwrite: true);
            }

        Step(3, n, "Compiling resources");
        var flat = Path.Combine(work, "res.zip");
        await RunAsync(Aapt2, "compile", "--dir", Path.Combine(decoded, "res"), "-o", flat);

        Step(4, n, "Linking resources");
        var linked = Path.Combine(work, "linked.apk");
        // --auto-add-overlay lets the library add resources the apk never declared.
        // --proto-format, when used, goes before the compiled resources.
        await RunAsync(Aapt2, ["link", "-I", AndroidJar, "--manifest", manifest, "--auto-add-overlay", "-o", linked,
            .. proto ? new[] { "--proto-format" } : [], flat]);
        return (decoded, linked);
    }

    /// <summary>Dex, lib, assets and unknown files of the decoded apk, at their apk paths or their module paths.</summary>
    private static void AddDecodedFiles(ZipArchive zip, string decoded, bool module)
    {
        // The apk keeps dex and unknown files at its root. A module puts them under dex/ and
        // root/. lib/ and assets/ are the same in both.
        foreach (var dex in Directory.GetFiles(decoded, "classes*.dex"))
            Add(zip, dex, (module ? "dex/" : "") + Path.GetFileName(dex));
        foreach (var folder in new[] { "lib", "assets" })
            foreach (var file in Files(Path.Combine(decoded, folder)))
                Add(zip, file, folder + "/" + Relative(Path.Combine(decoded, folder), file));
        var unknown = Path.Combine(decoded, "unknown");
        foreach (var file in Files(unknown))
            Add(zip, file, (module ? "root/" : "") + Relative(unknown, file));
    }

    /// <summary>
    /// A missing folder adds nothing.
    /// </summary>
    private static IEnumerable<string> Files(string dir) =>
        Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories) : [];

    private static string Relative(string dir, string file) => Path.GetRelativePath(dir, file).Replace('\\', '/');

    // Native libraries stay uncompressed so that they can be page-aligned and loaded in place.
    private static void Add(ZipArchive zip, string file, string name) =>
        zip.CreateEntryFromFile(file, name, name.EndsWith(".so", StringComparison.Ordinal) ? CompressionLevel.NoCompression : CompressionLevel.Optimal);

    private static string OutputPath(string dir, string source, string suffix)
    {
        Directory.CreateDirectory(dir);
        // Example: "b4atest.apk" with "_test.apk" gives "b4atest_test.apk".
        return Path.Combine(dir, Path.GetFileNameWithoutExtension(source) + suffix);
    }

    private Task SignApkAsync(string input, string output, SigningInfo key) =>
        RunAsync(Java("java"), "-jar", ToolPaths.ApkSignerJar, "sign", "--ks", key.Keystore, "--ks-pass", "pass:" + key.Password,
            "--ks-key-alias", key.Alias, "--key-pass", "pass:" + key.Password, "--out", output, input);

    private void Step(int i, int n, string name)
    {
        // Cancellation is checked between steps as well as inside tool runs.
        token.ThrowIfCancellationRequested();
        step(i, n, name);
        log($"[{i}/{n}] {name}");
    }

    /// <summary>Runs a tool, logs its output and returns it; throws with its last lines when it fails.</summary>
    private async Task<string> RunAsync(string exe, params string[] args)
    {
        token.ThrowIfCancellationRequested();
        // A "-jar" run is named after its jar, any other after its executable. A failing jarsigner
        // therefore reports "jarsigner failed".
        var name = Path.GetFileName(args is ["-jar", var jar, ..] ? jar : exe);
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each argument whole, so a dname such as "CN=Test, C=US" stays one
        // argument.
        foreach (var a in args)
            psi.ArgumentList.Add(a);

        var output = new StringBuilder();
        var tail = new Queue<string>();
        void OnLine(string? line)
        {
            if (line == null)
                return;
            // Output and error lines arrive on separate threads.
            lock (output)
            {
                output.AppendLine(line);
                tail.Enqueue(line);
                // Only the last 12 lines are kept for the error message.
                if (tail.Count > 12)
                    tail.Dequeue();
            }
            log(line);
        }

        using var process = new Process { StartInfo = psi };
        process.OutputDataReceived += (_, e) => OnLine(e.Data);
        process.ErrorDataReceived += (_, e) => OnLine(e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try { await process.WaitForExitAsync(token); }
        catch (OperationCanceledException)
        {
            // Killing the whole tree also stops the java children. Killing a process that has
            // already exited can throw, which is ignored.
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        // The parameterless WaitForExit also waits for the redirected streams to end, so every
        // line is in output before the exit code is read.
        process.WaitForExit();
        lock (output)
        {
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"{name} failed (exit code {process.ExitCode}):\n" + string.Join("\n", tail));
            return output.ToString();
        }
    }
}
