using System.Buffers.Binary;
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using TelviRix.Core;
using TelviRix.ViewModels;

namespace TelviRix.Tests;

public class PipelineTests
{
    /// <summary>A started view model (licence refused: no server set) with the test apk and a library chosen.</summary>
    internal static async Task<MainViewModel> StartedViewModel(string library)
    {
        // Fresh settings mean no licence server, so the licence is refused, as the summary says.
        var vm = TestEnv.NewViewModel();
        await vm.InitializeAsync();
        vm.ApkPath = TestEnv.MakeApk();
        vm.SelectedLibrary = vm.Libraries.Single(l => l.Id == library);
        return vm;
    }

    [AvaloniaFact]
    public async Task Create_manifest_shows_the_apk_values_and_writes_them()
    {
        var vm = await StartedViewModel("ads");

        await vm.CreateManifestCommand.ExecuteAsync(null);
        Assert.True(vm.ShowManifestDialog, vm.ResultText);
        Assert.Equal(("b4a.example.test", "7", "1.7", "30"), (vm.MvPackage, vm.MvVersionCode, vm.MvVersionName, vm.MvTargetSdk));
        // Every other value comes from the test apk unchanged.
        Assert.Equal("21", vm.MvMinSdk); // the apk says 14, the library's floor is 21

        // The edited value, not the apk's, must reach the file.
        vm.MvVersionName = "2.0";
        await vm.ConfirmManifestCommand.ExecuteAsync(null);
        Assert.False(vm.ShowManifestDialog, vm.DialogError);
        Assert.Equal(ToolPaths.CreatedManifest, vm.ManifestPath);
        var manifest = File.ReadAllText(vm.ManifestPath);
        Assert.Contains("package=\"b4a.example.test\"", manifest);
        Assert.Contains("android:versionName=\"2.0\"", manifest);
        Assert.Contains("android:minSdkVersion=\"21\"", manifest);
    }

    [AvaloniaFact]
    public async Task Fast_apk_asks_for_the_manifest_then_builds_a_debug_signed_apk()
    {
        var vm = await StartedViewModel("ads");

        await vm.FastApkCommand.ExecuteAsync(null);
        Assert.True(vm.ShowManifestDialog, vm.ResultText);
        // The fast build first opens the manifest dialog. The changed code 8 must show in the
        // built apk's badging.
        vm.MvVersionCode = "8";
        await vm.ConfirmManifestCommand.ExecuteAsync(null);

        Assert.False(vm.ResultIsError, vm.ResultText);
        var apk = Path.Combine(ToolPaths.OutApkDir, "b4atest_test.apk");
        Assert.Contains(apk, vm.ResultText);
        // apksigner verify -v prints "Verified using v" followed by the scheme number.
        Assert.Contains("Verified using v", TestEnv.Run(TestEnv.Java("java"), "-jar", ToolPaths.ApkSignerJar, "verify", "-v", apk));
        var badging = TestEnv.Run("aapt2", "dump", "badging", apk);
        Assert.Contains("package: name='b4a.example.test' versionCode='8' versionName='1.7'", badging);
        using var zip = ZipFile.OpenRead(apk);
        var names = zip.Entries.Select(e => e.FullName).ToList();
        Assert.Subset(names.ToHashSet(), new HashSet<string> { "classes.dex", "assets/www/index.html", "assets/ads-placeholder.txt", "lib/arm64-v8a/libads-placeholder.so", "resources.arsc" });
    }

    [AvaloniaFact]
    public async Task New_key_checks_the_dialog_then_makes_a_keystore_and_fills_the_signing_fields()
    {
        var vm = await StartedViewModel("basic");
        vm.NewKeyCommand.Execute(null);
        Assert.True(vm.ShowKeyDialog);
        (vm.KdName, vm.KdUnit, vm.KdOrganization, vm.KdCity, vm.KdState) = ("Jane Doe", "Apps", "Acme, Inc.", "Berlin", "Berlin");
        (vm.KdPassword, vm.KdPasswordAgain, vm.KdAlias) = ("secret1", "secret1", "upload");

        // The country is still empty, so the first confirm is refused.
        await vm.ConfirmKeyCommand.ExecuteAsync(null);
        Assert.Equal("Fill in every field.", vm.DialogError);

        // " de " is trimmed and uppercased to "DE".
        vm.KdCountry = " de ";
        await vm.ConfirmKeyCommand.ExecuteAsync(null);

        Assert.False(vm.ResultIsError, vm.ResultText);
        Assert.StartsWith(ToolPaths.CreatedSignDir, vm.KeystorePath);
        Assert.Equal(("secret1", "upload"), (vm.KeyPassword, vm.KeyAlias));
        var list = TestEnv.Run(TestEnv.Java("keytool"), "-list", "-v", "-keystore", vm.KeystorePath, "-storepass", "secret1");
        Assert.Contains("Alias name: upload", list);
        // The comma of "Acme, Inc." comes back as a space, and keytool quotes the value.
        Assert.Contains("CN=Jane Doe, OU=Apps, O=\"Acme  Inc.\", L=Berlin, ST=Berlin, C=DE", list);
    }

    [Fact]
    public void Validate_rejects_what_would_break_the_build()
    {
        // The library sets a min SDK floor of 21. A null floor accepts any min SDK.
        var floor = new LibraryInfo("ads", "Ads", 21);
        ManifestValues Values(string code = "3", string min = "21", string target = "33") =>
            new() { PackageName = "b4a.example", VersionCode = code, VersionName = "1.0", MinSdk = min, TargetSdk = target };

        Assert.Null(Values().Validate(floor));
        Assert.Null(Values(min: "14").Validate(new LibraryInfo("basic", "Basic", null)));
        Assert.Equal("Fill in every field.", new ManifestValues { PackageName = "b4a.example" }.Validate(floor));
        // The version code must be a whole number, so "1.2" fails.
        Assert.Contains("version code", Values(code: "1.2").Validate(floor));
        Assert.Contains("whole numbers", Values(target: "x").Validate(floor));
        Assert.Contains("at least 21", Values(min: "19").Validate(floor));
        // A target of 20 is below the min of 21.
        Assert.Contains("below the min SDK", Values(target: "20").Validate(floor));
    }

    [Fact]
    public void ZipAligner_aligns_stored_entries_to_4_and_so_files_to_16384()
    {
        var input = Path.Combine(TestEnv.NewDir(), "in.zip");
        using (var zip = ZipFile.Open(input, ZipArchiveMode.Create))
            foreach (var (name, level) in new[] { ("a.txt", CompressionLevel.Optimal), ("b.bin", CompressionLevel.NoCompression), ("lib/x86/libz.so", CompressionLevel.NoCompression), ("c.bin", CompressionLevel.NoCompression) })
                using (var s = zip.CreateEntry(name, level).Open())
                    s.Write(new byte[name.Length * 7 + 1]);
        var output = input + ".aligned";
        ZipAligner.Align(input, output);

        var bytes = File.ReadAllBytes(output);
        // The end record is 22 bytes because the archive has no comment. Its offset 16 holds the
        // start of the central directory, and offset 10 the entry count.
        var eocd = bytes.Length - 22;
        var cd = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(eocd + 16));
        var stored = 0;
        for (var i = 0; i < BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(eocd + 10)); i++)
        {
            // In a central header, the name length is at offset 28, the local header offset at 42,
            // and the name starts at 46.
            var nameLen = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(cd + 28));
            var name = System.Text.Encoding.UTF8.GetString(bytes, cd + 46, nameLen);
            var local = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(cd + 42));
            // The local header is 30 bytes plus its name and extra field. Offsets 26 and 28 hold
            // their lengths.
            var data = local + 30 + BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(local + 26)) + BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(local + 28));
            // Method 0 marks a stored entry. Only those are aligned.
            if (BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(local + 8)) == 0)
            {
                stored++;
                Assert.Equal(0, data % (name.EndsWith(".so") ? 16384 : 4));
            }
            // Skips the 46 fixed bytes, the name, the extra field (offset 30) and the comment
            // (offset 32).
            cd += 46 + nameLen + BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(cd + 30)) + BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(cd + 32));
        }
        // b.bin, libz.so and c.bin are stored. a.txt is deflated.
        Assert.Equal(3, stored);
        using var aligned = ZipFile.OpenRead(output);
        // The padding must leave every entry readable at full length. 100000 is above every size
        // written.
        Assert.All(aligned.Entries, e => Assert.Equal(e.Length, new BinaryReader(e.Open()).ReadBytes(100000).Length));
    }
}
