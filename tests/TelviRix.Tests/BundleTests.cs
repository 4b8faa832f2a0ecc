using System.IO.Compression;
using Avalonia.Headless.XUnit;
using TelviRix.Core;

namespace TelviRix.Tests;

public class BundleTests
{
    /// <summary>
    /// A fresh keystore per test, made by the real keytool. Its password is both the store and the
    /// key password.
    /// </summary>
    private static async Task<SigningInfo> NewKey(string password)
    {
        var pipeline = new BuildPipeline(_ => { }, (_, _, _) => { }, CancellationToken.None);
        return new SigningInfo(await pipeline.GenerateKeystoreAsync("CN=Test, C=US", password, "upload"), password, "upload");
    }

    [AvaloniaFact]
    public async Task Release_bundle_is_a_signed_module_layout()
    {
        // "ads" brings a native library and a min SDK floor of 21.
        var vm = await PipelineTests.StartedViewModel("ads");
        var key = await NewKey("secret1");
        (vm.KeystorePath, vm.KeyPassword, vm.KeyAlias) = (key.Keystore, key.Password, key.Alias);
        // Creating and confirming the manifest gives BuildAab the manifest path it builds against.
        await vm.CreateManifestCommand.ExecuteAsync(null);
        await vm.ConfirmManifestCommand.ExecuteAsync(null);

        await vm.BuildAabCommand.ExecuteAsync(null);

        Assert.False(vm.ResultIsError, vm.ResultText);
        // Output files take the name of the test apk, b4atest.apk.
        var aab = Path.Combine(ToolPaths.OutAabDir, "b4atest.aab");
        Assert.Contains(aab, vm.ResultText);
        Assert.Contains("jar verified", TestEnv.Run(Path.Combine(JavaLocator.JdkBin, "jarsigner"), "-verify", aab));
        using var zip = ZipFile.OpenRead(aab);
        var names = zip.Entries.Select(e => e.FullName).ToHashSet();
        // Bundletool puts the module under "base/". UPLOAD.SF comes from the alias "upload".
        Assert.Subset(names, new HashSet<string> { "base/manifest/AndroidManifest.xml", "base/resources.pb", "base/dex/classes.dex",
            "base/assets/www/index.html", "base/lib/arm64-v8a/libads-placeholder.so", "META-INF/UPLOAD.SF" });
        Assert.Contains(names, n => n.StartsWith("base/res/drawable"));
    }

    [AvaloniaFact]
    public async Task Apk_from_bundle_is_signed_with_the_user_key_and_has_a_debug_copy()
    {
        var vm = await PipelineTests.StartedViewModel("basic");
        var key = await NewKey("secret2");
        var pipeline = new BuildPipeline(_ => { }, (_, _, _) => { }, CancellationToken.None);
        // The bundle is built straight through the pipeline, so the test only drives the
        // apk-from-bundle command.
        var manifest = pipeline.CreateManifest(vm.SelectedLibrary!, await pipeline.ReadApkInfoAsync(vm.ApkPath));
        var aab = await pipeline.BuildAabAsync(vm.ApkPath, manifest, vm.SelectedLibrary!, key);
        (vm.KeystorePath, vm.KeyPassword, vm.KeyAlias) = (key.Keystore, key.Password, key.Alias);
        // The file picker returns the bundle without a dialog.
        vm.PickFile = (_, _) => Task.FromResult<string?>(aab);

        await vm.ApkFromAabCommand.ExecuteAsync(null);

        Assert.False(vm.ResultIsError, vm.ResultText);
        var apk = Path.Combine(ToolPaths.OutApkDir, "b4atest.apk");
        var verify = TestEnv.Run(TestEnv.Java("java"), "-jar", ToolPaths.ApkSignerJar, "verify", "--print-certs", apk);
        Assert.Contains("CN=Test, C=US", verify);
        // The versions of the test apk (7 and 1.7) survive the apk, bundle and apk round trip.
        Assert.Contains("package: name='b4a.example.test' versionCode='7' versionName='1.7'", TestEnv.Run("aapt2", "dump", "badging", apk));
        Assert.Contains("CN=Android Debug", TestEnv.Run(TestEnv.Java("java"), "-jar", ToolPaths.ApkSignerJar, "verify", "--print-certs",
            Path.Combine(ToolPaths.OutApkDir, "b4atest_debug.apk")));
        using var zip = ZipFile.OpenRead(apk);
        Assert.Subset(zip.Entries.Select(e => e.FullName).ToHashSet(), new HashSet<string> { "classes.dex", "resources.arsc", "assets/basic-placeholder.txt" });
    }

    [AvaloniaFact]
    public async Task Wrong_keystore_password_fails_with_the_tool_message()
    {
        var vm = await PipelineTests.StartedViewModel("basic");
        var key = await NewKey("secret3");
        (vm.KeystorePath, vm.KeyPassword, vm.KeyAlias) = (key.Keystore, "wrong-password", key.Alias);
        await vm.CreateManifestCommand.ExecuteAsync(null);
        await vm.ConfirmManifestCommand.ExecuteAsync(null);

        await vm.BuildAabCommand.ExecuteAsync(null);

        Assert.True(vm.ResultIsError);
        Assert.Contains("jarsigner failed", vm.ResultText);
        Assert.Contains("password was incorrect", vm.ResultText);
        Assert.Equal("Failed", vm.StepText);
    }
}
