using System.IO.Compression;

namespace TelviRix.Core;

/// <summary>
/// Fixed working paths of the app. Everything lives next to the executable: "config", "out_apk", "out_aab".
/// 'work' and 'tools' are sub-folders of <see cref="ConfigDir"/>; they are deleted after a run.
/// </summary>
public static class ToolPaths
{
    /// <summary>
    /// AppContext.BaseDirectory normally ends with a separator; trimming it keeps BaseDir in the
    /// same form as the combined paths below.
    /// </summary>
    public static readonly string BaseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    public static readonly string ConfigDir = Path.Combine(BaseDir, "config");
    public static readonly string WorkDir = Path.Combine(ConfigDir, "work");
    /// <summary>
    /// This lies inside WorkDir, so ResetWorkDir and Cleanup remove the extracted tools together
    /// with the work folder.
    /// </summary>
    public static readonly string ToolsDir = Path.Combine(WorkDir, "tools");
    public static readonly string OutApkDir = Path.Combine(BaseDir, "out_apk");
    public static readonly string OutAabDir = Path.Combine(BaseDir, "out_aab");
    public static readonly string ManifestDir = Path.Combine(BaseDir, "Created_Manifest");
    public static readonly string CreatedSignDir = Path.Combine(BaseDir, "created_sign");
    public static readonly string CreatedManifest = Path.Combine(ManifestDir, "AndroidManifest.xml");
    // internal tools in config; not intended for editing by the user.
    /// <summary>Resource pack (in the config directory).</summary>
    public static readonly string ResourcePack = Path.Combine(ConfigDir, "aapt.dll");
    /// <summary>Apktool pack (in the config folder).</summary>
    public static readonly string ApktoolPack = Path.Combine(ConfigDir, "apktool.dll");
    public static readonly string ApkSignerJar = Path.Combine(ConfigDir, "apksigner.jar");
    public static readonly string BundleToolJar = Path.Combine(ConfigDir, "bundletool.jar");
    public static readonly string BundleConfig = Path.Combine(ConfigDir, "BundleConfig.json");
    public static readonly string DebugKeystore = Path.Combine(ConfigDir, "debug.keystore");
    public static readonly string LicenseFile = Path.Combine(ConfigDir, "licens.txt");
    public static readonly string SettingsFile = Path.Combine(ConfigDir, "settings.json");
    public static readonly string JreFile = Path.Combine(ConfigDir, "jre.txt");
    public static readonly string JdkFile = Path.Combine(ConfigDir, "jdk.txt");

    /// <summary>Password of the bundled private packs.</summary>
    public const string BundlePassword = "<bundle-password>";

    /// <summary>Recreates an empty work directory.</summary>
    public static void ResetWorkDir()
    {
        DeleteDirectory(WorkDir);
        Directory.CreateDirectory(WorkDir);
    }

    /// <summary>Removes temporary data of finished/aborted run. Keeps settings.json, licens.txt, keystore and configs.</summary>
    public static void Cleanup()
    {
        DeleteDirectory(WorkDir);
        // These are sub-folders of ConfigDir. The output folders beside the executable (OutApkDir,
        // OutAabDir) are not touched.
        foreach (var d in new[] { "base", "apktool", "aapt", "Helper", "lib", "out_aab", "out_apk" })
            DeleteDirectory(Path.Combine(ConfigDir, d));
        foreach (var f in new[] { "appodeal.zip", "openvpn.zip", "v2ray.zip", "openvpn-v2ray.zip", "v2ray-open-appodeal.zip", "mybundle.aab" })
            TryDelete(Path.Combine(ConfigDir, f));
    }

    /// <summary>Recursive delete with retries; strips read-only attributes when access is denied.</summary>
    public static void DeleteDirectory(string dir)
    {
        // At most four attempts, and the loop ends as soon as the folder is gone. After the last
        // failure it returns without throwing. Access errors clear attributes and retry at once.
        // Other I/O errors, such as a file still open, wait 150 ms first. Any other exception
        // propagates.
        for (var attempt = 0; attempt < 4 && Directory.Exists(dir); attempt++)
        {
            try { Directory.Delete(dir, recursive: true); }
            catch (UnauthorizedAccessException)
            {
                try
                {
                    foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                        File.SetAttributes(f, FileAttributes.Normal);
                }
                catch { /* next attempt */ }
            }
            catch (IOException) { Thread.Sleep(150); }
        }
    }

    /// <summary>
    /// Best effort: any failure is swallowed and the file may remain.
    /// </summary>
    public static void TryDelete(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); } catch { }
    }

    /// <summary>True if the folder can be created and a test file can be written in it.</summary>
    public static bool IsWritable(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            // A random name keeps concurrent checks or leftover files from colliding with the
            // probe file.
            var t = Path.Combine(dir, ".write_" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(t, "");
            File.Delete(t);
            return true;
        }
        catch { return false; }
    }

    // --- single private packs ---

    /// <summary>Extracts one entry from a pack into the target file (size check avoids re-extraction every run).</summary>
    public static string ExtractFromPack(string pack, string entryName, string targetFile, bool executable = false)
    {
        using var zip = ZipFile.OpenRead(pack);
        var entry = zip.GetEntry(entryName) ?? throw new FileNotFoundException($"'{entryName}' is missing in {Path.GetFileName(pack)}");
        // targetFile needs a directory part, otherwise this call fails.
        Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);
        // Only the uncompressed length is compared, so an existing file of the same size is kept
        // even if its content differs.
        if (!File.Exists(targetFile) || new FileInfo(targetFile).Length != entry.Length)
            entry.ExtractToFile(targetFile, overwrite: true);
        // Mode 0755 is set on every call, including when the file was not re-extracted.
        if (executable && !OperatingSystem.IsWindows())
            File.SetUnixFileMode(targetFile, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                                             UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        return targetFile;
    }
}
