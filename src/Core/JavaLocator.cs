namespace TelviRix.Core;

/// <summary>
/// The Java bin folders the tools run from: java, keytool (JRE) and jarsigner (JDK). The chosen
/// folders are kept in <see cref="ToolPaths.JreFile"/> and <see cref="ToolPaths.JdkFile"/>.
/// </summary>
public static class JavaLocator
{
    public static string JreBin
    {
        get => ReadPath(ToolPaths.JreFile);
        set => WritePath(ToolPaths.JreFile, value);
    }

    public static string JdkBin
    {
        get => ReadPath(ToolPaths.JdkFile);
        set => WritePath(ToolPaths.JdkFile, value);
    }

    /// <summary>The file name of a Java tool on this system ("java.exe" on Windows).</summary>
    public static string Exe(string tool) => OperatingSystem.IsWindows() ? tool + ".exe" : tool;

    /// <summary>Null when the tools are there, else a message naming what is missing where.</summary>
    public static string? Problem(bool needJdk = false)
    {
        if (!File.Exists(Path.Combine(JreBin, Exe("java"))))
            return JreBin.Length == 0
                ? "Java was not found: choose the JRE bin folder (it holds java)."
                : "java was not found in the JRE bin folder: " + JreBin;
        if (needJdk && !File.Exists(Path.Combine(JdkBin, Exe("jarsigner"))))
            return JdkBin.Length == 0
                ? "The JDK was not found: choose the JDK bin folder (it holds jarsigner)."
                : "jarsigner was not found in the JDK bin folder: " + JdkBin;
        return null;
    }

    /// <summary>Looks in JAVA_HOME, PATH (links followed) and the usual install folders; keeps what it finds.</summary>
    public static void AutoDetect()
    {
        var candidates = new List<string>();
        var home = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrEmpty(home))
            candidates.Add(Path.Combine(home, "bin"));
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var java = Path.Combine(dir, Exe("java"));
            if (!File.Exists(java))
                continue;
            try
            {
                var target = new FileInfo(java).ResolveLinkTarget(returnFinalTarget: true);
                candidates.Add(Path.GetDirectoryName(target?.FullName ?? java)!);
            }
            catch { candidates.Add(dir); }
        }
        var roots = OperatingSystem.IsWindows()
            ? new[] { @"C:\Program Files\Java", @"C:\Program Files\Eclipse Adoptium", @"C:\Program Files\Microsoft", @"C:\Program Files\Android\Android Studio" }
            : OperatingSystem.IsMacOS() ? ["/Library/Java/JavaVirtualMachines"] : ["/usr/lib/jvm"];
        foreach (var root in roots.Where(Directory.Exists))
            foreach (var jvm in Directory.GetDirectories(root).Order())
                candidates.Add(OperatingSystem.IsMacOS() ? Path.Combine(jvm, "Contents", "Home", "bin") : Path.Combine(jvm, "bin"));

        var jre = candidates.FirstOrDefault(d => File.Exists(Path.Combine(d, Exe("java"))));
        var jdk = candidates.FirstOrDefault(d => File.Exists(Path.Combine(d, Exe("jarsigner"))));
        if (jdk != null)
            JdkBin = jdk;
        // A JDK also holds java and keytool, so it serves as the JRE when it comes first.
        if (jre != null)
            JreBin = jre;
    }

    private static string ReadPath(string file)
    {
        try { return File.Exists(file) ? File.ReadAllText(file).Trim() : ""; }
        catch { return ""; }
    }

    private static void WritePath(string file, string value)
    {
        Directory.CreateDirectory(ToolPaths.ConfigDir);
        File.WriteAllText(file, value.Trim());
    }
}
