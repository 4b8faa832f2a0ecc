/*
 * Headless start-up tests for the main view model and window. Each test builds a view model on
 * cleared settings through TestEnv, runs its initialisation, and checks the library list, the
 * restored settings, the Java status or the licence message. Tests that move a pack or change
 * JavaLocator paths put them back in finally blocks, because every test shares one config folder
 * and the static Java paths.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using TelviRix.Core;
using TelviRix.Views;

namespace TelviRix.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Start_fills_the_library_list_and_restores_saved_settings()
    {
        var apk = TestEnv.MakeApk();
        // This is called only to delete the old settings, licence and manifest files and to find
        // Java. The settings saved next must be on disk before the view model below is built, so
        // that it reads them.
        TestEnv.NewViewModel();
        new AppSettings { Apk = apk, Alias = "upload", Library = "ads" }.Save();
        var vm = new ViewModels.MainViewModel();

        await vm.InitializeAsync();

        Assert.Equal(["basic", "ads"], vm.Libraries.Select(l => l.Id));
        Assert.Equal(21, vm.SelectedLibrary?.MinSdk);
        Assert.Equal(apk, vm.ApkPath);
        Assert.Equal("upload", vm.KeyAlias);
        Assert.Equal("Java is ready.", vm.JavaStatus);

        // Shutdown must write the changed alias back, so that AppSettings.Load returns "release"
        // rather than the saved "upload".
        vm.KeyAlias = "release";
        vm.Shutdown();
        Assert.Equal("release", AppSettings.Load().Alias);
    }

    [AvaloniaFact]
    public async Task Start_without_the_packs_says_the_config_folder_is_incomplete()
    {
        var vm = TestEnv.NewViewModel();
        // With the apktool pack renamed, initialisation reports a licence failure and leaves the
        // library list empty. The finally block renames the pack back even when InitializeAsync
        // throws.
        File.Move(ToolPaths.ApktoolPack, ToolPaths.ApktoolPack + ".away");
        try { await vm.InitializeAsync(); }
        finally { File.Move(ToolPaths.ApktoolPack + ".away", ToolPaths.ApktoolPack); }

        Assert.Contains("config folder is incomplete", vm.LicenseMessage);
        Assert.True(vm.LicenseFailed);
        Assert.Empty(vm.Libraries);
    }

    [Fact]
    public void Java_problem_names_the_missing_tool_and_folder()
    {
        JavaLocator.AutoDetect();
        // The JavaLocator paths are static, so they are saved here and restored in finally for
        // later tests.
        var (jre, jdk) = (JavaLocator.JreBin, JavaLocator.JdkBin);
        var empty = TestEnv.NewDir();
        try
        {
            JavaLocator.JreBin = empty;
            Assert.Contains("java was not found in the JRE bin folder: " + empty, JavaLocator.Problem());

            JavaLocator.JreBin = jre;
            JavaLocator.JdkBin = empty;
            // Without needJdk only the JRE folder is checked, so an empty JDK folder gives no
            // problem.
            Assert.Null(JavaLocator.Problem());
            Assert.Contains("jarsigner was not found in the JDK bin folder: " + empty, JavaLocator.Problem(needJdk: true));

            JavaLocator.AutoDetect();
            Assert.Null(JavaLocator.Problem(needJdk: true));
        }
        finally { (JavaLocator.JreBin, JavaLocator.JdkBin) = (jre, jdk); }
    }

    [AvaloniaFact]
    public void Window_shows_the_step_text_and_the_version_in_its_title()
    {
        var vm = TestEnv.NewViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();

        Assert.Contains(vm.Version, window.Title);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Ready");
        window.Close();
    }
}
