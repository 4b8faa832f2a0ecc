using Avalonia.Headless.XUnit;
using TelviRix.Core;

namespace TelviRix.Tests;

public class LicenseTests
{
    [AvaloniaFact]
    public async Task Check_against_the_refusing_server_offers_the_code_box()
    {
        // The stub server refuses every code.
        var (server, address) = TestEnv.StartLicenseServer();
        try
        {
            // Called only to clear saved state. The view model below is made after the settings
            // and licence file are written.
            TestEnv.NewViewModel();
            new AppSettings { LicenseServer = address }.Save();
            File.WriteAllText(ToolPaths.LicenseFile, "ABCD-1234");
            var vm = new ViewModels.MainViewModel();

            await vm.CheckLicenseCommand.ExecuteAsync(null);

            Assert.False(vm.IsLicensed);
            Assert.False(vm.CanRun);
            Assert.True(vm.CanEnterLicense);
            Assert.Equal("This licence code is not valid.", vm.LicenseMessage);
            Assert.Equal("ABCD-1234", vm.LicenseInput);
            // The server is killed first so that ReadToEnd reaches the end of its output.
            server.Kill();
            // "ABCD-1234" has nine characters.
            Assert.Contains("check of a 9-character code", server.StandardOutput.ReadToEnd());
        }
        finally { server.Kill(); }
    }

    [AvaloniaFact]
    public async Task Activate_saves_the_code_and_checks_it_again()
    {
        var (server, address) = TestEnv.StartLicenseServer();
        try
        {
            var vm = TestEnv.NewViewModel();
            new AppSettings { LicenseServer = address }.Save();

            await vm.ActivateLicenseCommand.ExecuteAsync(null);
            Assert.Equal("Enter your licence code first.", vm.LicenseMessage);
            Assert.False(File.Exists(ToolPaths.LicenseFile));

            // The spaces are trimmed before the code is saved.
            vm.LicenseInput = " WXYZ-9876 ";
            await vm.ActivateLicenseCommand.ExecuteAsync(null);
            Assert.Equal("WXYZ-9876", File.ReadAllText(ToolPaths.LicenseFile));
            Assert.Equal("This licence code is not valid.", vm.LicenseMessage);
            Assert.True(vm.CanEnterLicense);
            Assert.False(vm.IsLicensed);
        }
        finally { server.Kill(); }
    }

    [AvaloniaFact]
    public async Task Unset_or_unreachable_server_is_the_third_state_without_code_box()
    {
        // Fresh settings name no licence server.
        var vm = TestEnv.NewViewModel();
        File.WriteAllText(ToolPaths.LicenseFile, "ABCD-1234");
        await vm.CheckLicenseCommand.ExecuteAsync(null);
        Assert.Contains("not set", vm.LicenseMessage);
        Assert.False(vm.CanEnterLicense);

        // The server is started and killed to get an address where nothing listens.
        var (server, address) = TestEnv.StartLicenseServer();
        server.Kill();
        server.WaitForExit();
        new AppSettings { LicenseServer = address }.Save();
        var result = await new LicenseService().CheckAsync();
        Assert.Equal(LicenseState.Unavailable, result.State);
        Assert.Contains("could not be reached", result.Message);
    }
}
