/*
 * Drives the tool's main window. It restores saved paths, checks the licence, lets the user pick a
 * library, files and Java folders, and starts build jobs through BuildPipeline. The constructor
 * loads settings and starts the log timer, and InitializeAsync must run after it to check the
 * folders, load the library catalog, prepare the work folder, detect Java and check the licence.
 * Each job command validates its inputs with the Require helpers and then goes through RunAsync,
 * which runs one job at a time, owns the cancellation source and forwards pipeline log and step
 * callbacks to the UI. Log lines from any thread collect in a locked buffer that a timer flushes
 * into LogText. The manifest dialog can hold back a build and resume it through _afterManifest
 * once the manifest is confirmed.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelviRix.Core;

namespace TelviRix.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Read once in the constructor and written back by SaveSettings after each successful job,
    /// after a manifest is confirmed, and on Shutdown.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly LicenseService _license = new();
    private readonly DispatcherTimer _logTimer;
    /// <summary>
    /// Started only after a licence check returns Valid, so it never closes the window while the
    /// licence screen is showing.
    /// </summary>
    private readonly DispatcherTimer _licenseTimer;
    /// <summary>
    /// Filled by Log from any thread while holding a lock on this builder, and emptied by FlushLog
    /// on the UI thread.
    /// </summary>
    private readonly StringBuilder _pendingLog = new();
    /// <summary>
    /// Touched only on the UI thread. Holds the full visible log, capped at 300000 characters by
    /// FlushLog.
    /// </summary>
    private readonly StringBuilder _log = new();
    private readonly Stopwatch _elapsed = new();
    /// <summary>
    /// Non-null only while RunAsync is running a job. Cancel and Shutdown signal it, and RunAsync
    /// disposes it and clears it at the end.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Work to resume after the manifest dialog is confirmed. ConfirmManifestAsync and CloseDialogs
    /// clear it.
    /// </summary>
    private Func<Task>? _afterManifest;

    /// <summary>
    /// Set by the view. It receives a dialog title and file patterns and returns null when the user
    /// cancels. The browse commands do nothing while it is unset.
    /// </summary>
    public Func<string, string[], Task<string?>>? PickFile { get; set; }
    public Func<string, Task<string?>>? PickFolder { get; set; }
    public Func<string, Task>? CopyText { get; set; }
    public Action? RequestClose { get; set; }

    public ObservableCollection<LibraryInfo> Libraries { get; } = [];

    /// <summary>
    /// Stays true until InitializeAsync has selected the first library, so that initial selection
    /// does not clear the restored manifest path. If the catalog fails to load, it stays true.
    /// </summary>
    private bool _restoring = true;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLibrary))]
    private LibraryInfo? _selectedLibrary;

    partial void OnSelectedLibraryChanged(LibraryInfo? value)
    {
        if (_restoring)
            return;
        // A manifest generated for another library cannot be reused.
        if (string.Equals(ManifestPath, ToolPaths.CreatedManifest, StringComparison.OrdinalIgnoreCase))
            ManifestPath = "";
        // A result shown for the previous library no longer applies.
        HasResult = false;
    }

    public bool HasLibrary => SelectedLibrary != null;

    public string ToolFolder => ToolPaths.BaseDir;
    public string Version { get; } = "v" + (typeof(MainViewModel).Assembly.GetName().Version?.ToString(2) ?? "");

    [ObservableProperty] private string _apkPath = "";
    [ObservableProperty] private string _manifestPath = "";
    [ObservableProperty] private string _keystorePath = "";
    [ObservableProperty] private string _keyPassword = "";
    [ObservableProperty] private string _keyAlias = "";
    [ObservableProperty] private string _jreBin = "";
    [ObservableProperty] private string _jdkBin = "";
    [ObservableProperty] private string _javaStatus = "";

    [ObservableProperty] private bool _javaOk;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanRun))] private bool _isBusy;
    [ObservableProperty] private string _stepText = "Ready";
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _elapsedText = "";
    [ObservableProperty] private string _logText = "";
    [ObservableProperty] private string _resultText = "";
    [ObservableProperty] private bool _resultIsError;
    [ObservableProperty] private bool _hasResult;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRun))]
    private bool _isLicensed;
    [ObservableProperty] private bool _licenseChecking = true;
    [ObservableProperty] private bool _licenseFailed;
    [ObservableProperty] private string _licenseMessage = "Checking the licence…";
    [ObservableProperty] private bool _canEnterLicense;
    [ObservableProperty] private string _licenseInput = "";

    [ObservableProperty] private bool _showManifestDialog;
    [ObservableProperty] private string _mvPackage = "";
    [ObservableProperty] private string _mvVersionCode = "";
    [ObservableProperty] private string _mvVersionName = "";
    [ObservableProperty] private string _mvMinSdk = "";
    [ObservableProperty] private string _mvTargetSdk = "";
    [ObservableProperty] private string _dialogError = "";

    [ObservableProperty] private bool _showKeyDialog;
    [ObservableProperty] private string _kdName = "";
    [ObservableProperty] private string _kdUnit = "";
    [ObservableProperty] private string _kdOrganization = "";
    [ObservableProperty] private string _kdCity = "";
    [ObservableProperty] private string _kdState = "";
    [ObservableProperty] private string _kdCountry = "";
    [ObservableProperty] private string _kdPassword = "";
    [ObservableProperty] private string _kdPasswordAgain = "";
    [ObservableProperty] private string _kdAlias = "key0";

    [ObservableProperty] private bool _showAbout;
    [ObservableProperty] private bool _showJavaDialog;

    public MainViewModel()
    {
        _settings = AppSettings.Load();
        // Each path is restored only if its file still exists. Otherwise it is left empty, so the
        // Require checks ask for it again.
        ApkPath = File.Exists(_settings.Apk) ? _settings.Apk : "";
        ManifestPath = File.Exists(_settings.Manifest) ? _settings.Manifest : "";
        KeystorePath = File.Exists(_settings.Keystore) ? _settings.Keystore : "";
        KeyAlias = _settings.Alias;

        // Log lines are batched into LogText every 120 ms instead of raising a property change for
        // every line.
        _logTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(120), DispatcherPriority.Background, (_, _) => FlushLog());
        _logTimer.Start();

        // Re-validates the licence session every few seconds and closes the tool
        // once it is no longer valid.
        _licenseTimer = new DispatcherTimer(TimeSpan.FromSeconds(3), DispatcherPriority.Background, (_, _) =>
        {
            if (IsLicensed && !_license.SessionValid())
                RequestClose?.Invoke();
        });
    }

    /// <summary>
    /// The steps run in a fixed order. Each early failure sets LicenseFailed with a message and
    /// returns before any licence check, so IsLicensed stays false and CanRun stays false.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (!ToolPaths.IsWritable(ToolPaths.ConfigDir))
        {
            LicenseChecking = false;
            LicenseFailed = true;
            LicenseMessage = "The tool folder is not writable:\n" + ToolPaths.BaseDir
                           + "\n\nMove the tool to a folder you own (for example Desktop or Documents) and start it again.";
            return;
        }

        if (!File.Exists(ToolPaths.ResourcePack) || !File.Exists(ToolPaths.ApktoolPack))
        {
            LicenseChecking = false;
            LicenseFailed = true;
            LicenseMessage = "The config folder is incomplete (aapt.dll / apktool.dll are missing next to the program).";
            return;
        }
        try
        {
            // The catalog is read on the thread pool. The additions to the observable collection
            // happen after the await, back on the UI thread.
            foreach (var lib in await Task.Run(LibraryCatalog.Load))
                Libraries.Add(lib);
            // The saved library is matched by Id, ignoring case, with the first entry as fallback.
            // An empty catalog makes Libraries[0] throw, and the catch below reports that as a
            // catalog error.
            SelectedLibrary = Libraries.FirstOrDefault(l =>
                string.Equals(l.Id, _settings.Library, StringComparison.OrdinalIgnoreCase)) ?? Libraries[0];
            _restoring = false;
        }
        catch (Exception catalogError)
        {
            LicenseChecking = false;
            LicenseFailed = true;
            LicenseMessage = "The package catalog could not be read from config/aapt.dll:\n" + catalogError.Message;
            return;
        }

        // File cleanup and Java probing run off the UI thread. Auto-detection runs only when the
        // JDK-level check reports a problem, so folders that already work are kept.
        await Task.Run(() =>
        {
            ToolPaths.Cleanup();
            ToolPaths.ResetWorkDir();
            if (JavaLocator.Problem(needJdk: true) != null)
                JavaLocator.AutoDetect();
        });
        // Copies the locator's folders and status into the bound properties, back on the UI
        // thread.
        RefreshJava();

        await CheckLicenseAsync();
    }

    /// <summary>
    /// Also bound as a retry command. It resets the licence screen state before each check.
    /// </summary>
    [RelayCommand]
    private async Task CheckLicenseAsync()
    {
        LicenseChecking = true;
        LicenseFailed = false;
        LicenseMessage = "Checking the licence…";

        var result = await _license.CheckAsync();
        LicenseChecking = false;

        // Only the Valid state unlocks the tool. Every other state leaves LicenseFailed set and
        // shows the service's message.
        IsLicensed = result.State == LicenseState.Valid;
        LicenseFailed = !IsLicensed;
        LicenseMessage = result.Message;
        CanEnterLicense = result.State == LicenseState.Invalid;

        // For an Invalid result, a code saved earlier is loaded into the empty input box. Read
        // errors are ignored, so the user can still type a code.
        if (CanEnterLicense && LicenseInput.Length == 0)
        {
            try
            {
                if (File.Exists(ToolPaths.LicenseFile))
                    LicenseInput = File.ReadAllText(ToolPaths.LicenseFile).Trim();
            }
            catch { }
        }

        if (IsLicensed)
        {
            _licenseTimer.Start();
            Log("Licence OK. Tool folder: " + ToolPaths.BaseDir);
        }
    }

    [RelayCommand]
    private async Task ActivateLicenseAsync()
    {
        // Writes the trimmed code to the licence file and then runs the normal check again. An
        // empty code or a failed write stops before the check.
        var code = LicenseInput.Trim();
        if (code.Length == 0)
        {
            LicenseMessage = "Enter your licence code first.";
            return;
        }
        try
        {
            await File.WriteAllTextAsync(ToolPaths.LicenseFile, code);
        }
        catch (Exception ex)
        {
            LicenseMessage = "The licence could not be saved: " + ex.Message;
            return;
        }
        // Hides the entry box while the check runs. CheckLicenseAsync shows it again if the result
        // is still Invalid.
        CanEnterLicense = false;
        await CheckLicenseAsync();
    }

    [RelayCommand]
    private void Exit() => RequestClose?.Invoke();

    /// <summary>
    /// Signals any running job to stop and then saves the current paths.
    /// </summary>
    public void Shutdown()
    {
        _cts?.Cancel();
        SaveSettings();
    }

    private void SaveSettings()
    {
        _settings.Apk = ApkPath;
        _settings.Manifest = ManifestPath;
        _settings.Keystore = KeystorePath;
        _settings.Alias = KeyAlias;
        // Keeps the previously saved library id when nothing is selected.
        if (SelectedLibrary != null)
            _settings.Library = SelectedLibrary.Id;
        _settings.Save();
    }

    /// <summary>
    /// Falls back to the first catalog entry and throws if the catalog is empty.
    /// </summary>
    private LibraryInfo Library => SelectedLibrary ?? Libraries[0];
    /// <summary>
    /// Both IsLicensed and IsBusy notify CanRun, so the job buttons update when either changes.
    /// </summary>
    public bool CanRun => IsLicensed && !IsBusy;

    // ------------------------------------------------------------------ picking

    [RelayCommand]
    private async Task BrowseApkAsync()
    {
        if (PickFile == null) return;
        var path = await PickFile("Select the apk compiled by B4A", ["*.apk"]);
        if (path != null)
            ApkPath = path;
    }

    [RelayCommand]
    private async Task BrowseManifestAsync()
    {
        if (PickFile == null) return;
        var path = await PickFile("Select the merged AndroidManifest.xml", ["*.xml"]);
        if (path != null)
            ManifestPath = path;
    }

    [RelayCommand]
    private async Task BrowseKeystoreAsync()
    {
        if (PickFile == null) return;
        // The trailing "*" pattern lets keystores with any extension be picked.
        var path = await PickFile("Select the signing keystore", ["*.keystore", "*.jks", "*"]);
        if (path != null)
            KeystorePath = path;
    }

    [RelayCommand]
    private async Task BrowseJreAsync()
    {
        if (PickFolder == null) return;
        var path = await PickFolder("Select the JRE bin folder");
        if (path != null)
        {
            // The choice is stored on JavaLocator, and RefreshJava then copies it into the bound
            // properties and status.
            JavaLocator.JreBin = path;
            RefreshJava();
        }
    }

    [RelayCommand]
    private async Task BrowseJdkAsync()
    {
        if (PickFolder == null) return;
        var path = await PickFolder("Select the JDK bin folder");
        if (path != null)
        {
            JavaLocator.JdkBin = path;
            RefreshJava();
        }
    }

    [RelayCommand]
    private void DetectJava()
    {
        JavaLocator.AutoDetect();
        RefreshJava();
    }

    private void RefreshJava()
    {
        JreBin = JavaLocator.JreBin;
        JdkBin = JavaLocator.JdkBin;
        // The status always checks for a full JDK, even though some commands need only a runtime.
        var problem = JavaLocator.Problem(needJdk: true);
        JavaOk = problem == null;
        JavaStatus = problem ?? "Java is ready.";
    }

    // ------------------------------------------------------------------ create manifest

    [RelayCommand]
    private Task CreateManifestAsync() => OpenManifestDialogAsync(null);

    /// <summary>
    /// Reads package values from the apk as a quiet job, so the log and step display stay
    /// untouched. values stays null if the read failed, was cancelled, or RunAsync returned at once
    /// because another job was running.
    /// </summary>
    private async Task OpenManifestDialogAsync(Func<Task>? then)
    {
        if (!RequireApk() || !RequireJava())
            return;

        ManifestValues? values = null;
        await RunAsync("Reading the apk", async p => values = await p.ReadApkInfoAsync(ApkPath), quiet: true);
        if (values == null)
            return;

        MvPackage = values.PackageName;
        MvVersionCode = values.VersionCode;
        MvVersionName = values.VersionName;
        MvTargetSdk = values.TargetSdk;
        // Raises minSdk to the library's minimum when the apk's value is lower. With a library
        // minimum of 21, an apk value of "19" becomes "21", "24" stays "24", and a non-numeric
        // value is kept as it is.
        MvMinSdk = Library.MinSdk is { } libraryMinSdk && int.TryParse(values.MinSdk, out var apk) && apk < libraryMinSdk
            ? libraryMinSdk.ToString()
            : values.MinSdk;
        DialogError = "";
        // Remembers which command opened the dialog, so confirming it can resume that command.
        _afterManifest = then;
        ShowManifestDialog = true;
    }

    [RelayCommand]
    private async Task ConfirmManifestAsync()
    {
        var values = new ManifestValues
        {
            PackageName = MvPackage.Trim(),
            VersionCode = MvVersionCode.Trim(),
            VersionName = MvVersionName.Trim(),
            MinSdk = MvMinSdk.Trim(),
            TargetSdk = MvTargetSdk.Trim(),
        };
        var library = Library;
        // A validation message keeps the dialog open and shows the message in it.
        var problem = values.Validate(library);
        if (problem != null)
        {
            DialogError = problem;
            return;
        }
        try
        {
            // This pipeline has no step reporting and no cancellation. CreateManifest runs
            // synchronously on the UI thread, and its log lines still reach the log.
            var pipeline = new BuildPipeline(Log, (_, _, _) => { }, CancellationToken.None);
            ManifestPath = pipeline.CreateManifest(library, values);
        }
        catch (Exception ex)
        {
            DialogError = ex.Message;
            return;
        }
        ShowManifestDialog = false;
        SaveSettings();

        // Cleared before awaiting, so a later confirmation cannot run the same continuation twice.
        var then = _afterManifest;
        _afterManifest = null;
        if (then != null)
            await then();
        else
            ShowResult("Manifest created for " + library.Title + ": " + ManifestPath, false);
    }

    [RelayCommand]
    private void CloseDialogs()
    {
        ShowManifestDialog = false;
        ShowKeyDialog = false;
        ShowAbout = false;
        ShowJavaDialog = false;
        _afterManifest = null;
    }

    // ------------------------------------------------------------------ fast test apk

    [RelayCommand]
    private async Task FastApkAsync()
    {
        // If no manifest exists, the dialog is opened with this method as the continuation. After
        // confirmation ManifestPath points at a real file, so the second pass goes straight to the
        // build.
        if (!RequireApk() || !RequireJava())
            return;
        if (!File.Exists(ManifestPath))
        {
            await OpenManifestDialogAsync(FastApkAsync);
            return;
        }
        var library = Library;
        await RunAsync("Fast test apk · " + library.Title, async p =>
        {
            var output = await p.BuildFastApkAsync(ApkPath, ManifestPath, library);
            ShowResult("Debug apk ready: " + output, false);
        });
    }

    // ------------------------------------------------------------------ release bundle

    [RelayCommand]
    private async Task BuildAabAsync()
    {
        // A bundle needs a full JDK and complete signing details. These are checked before the
        // manifest, so the dialog is not shown for a build that would then be refused.
        if (!RequireApk() || !RequireJava(needJdk: true) || !RequireSigning())
            return;
        if (!File.Exists(ManifestPath))
        {
            await OpenManifestDialogAsync(BuildAabAsync);
            return;
        }
        var library = Library;
        // The signing values are captured before the job starts, so edits made during the run do
        // not affect it.
        var signing = new SigningInfo(KeystorePath, KeyPassword, KeyAlias.Trim());
        await RunAsync("Release bundle · " + library.Title, async p =>
        {
            var aab = await p.BuildAabAsync(ApkPath, ManifestPath, library, signing);
            ShowResult("Signed bundle ready: " + aab, false);
        });
    }

    [RelayCommand]
    private async Task ApkFromAabAsync()
    {
        // Needs no apk or manifest. The bundle is chosen here, and cancelling the picker ends the
        // command.
        if (!RequireJava() || !RequireSigning() || PickFile == null)
            return;
        var aab = await PickFile("Select the .aab to convert", ["*.aab"]);
        if (aab == null)
            return;
        var signing = new SigningInfo(KeystorePath, KeyPassword, KeyAlias.Trim());
        await RunAsync("Apk from bundle", async p =>
        {
            var output = await p.BuildApkFromAabAsync(aab, signing);
            ShowResult("Signed apk ready: " + output + "  (a debug-signed copy is next to it)", false);
        });
    }

    // ------------------------------------------------------------------ signing key

    [RelayCommand]
    private void NewKey()
    {
        if (!RequireJava())
            return;
        DialogError = "";
        ShowKeyDialog = true;
    }

    [RelayCommand]
    private async Task ConfirmKeyAsync()
    {
        // The checks run in order and stop at the first message: empty fields, password length,
        // mismatch, then country code length.
        var fields = new[] { KdName, KdUnit, KdOrganization, KdCity, KdState, KdCountry };
        if (fields.Any(string.IsNullOrWhiteSpace) || string.IsNullOrWhiteSpace(KdAlias))
        {
            DialogError = "Fill in every field.";
            return;
        }
        if (KdPassword.Length < 6)
        {
            DialogError = "The password needs at least 6 characters.";
            return;
        }
        if (KdPassword != KdPasswordAgain)
        {
            DialogError = "The two passwords are different.";
            return;
        }
        // The length is measured after trimming, so " de " passes and becomes "DE" in the name
        // below.
        if (KdCountry.Trim().Length != 2)
        {
            DialogError = "The country code has two letters (for example US, DE, TR).";
            return;
        }

        // CleanDnPart replaces commas with spaces and drops quotes, so one field cannot split into
        // extra name parts. For example, "Sales, East" becomes "Sales  East".
        var dname = $"CN={CleanDnPart(KdName)}, OU={CleanDnPart(KdUnit)}, O={CleanDnPart(KdOrganization)}, L={CleanDnPart(KdCity)}, S={CleanDnPart(KdState)}, C={CleanDnPart(KdCountry).ToUpperInvariant()}";
        var password = KdPassword;
        var alias = KdAlias.Trim();
        // The dialog closes before the job starts. The password fields keep their values.
        ShowKeyDialog = false;

        await RunAsync("New signing key", async p =>
        {
            var path = await p.GenerateKeystoreAsync(dname, password, alias);
            // The new keystore is wired into the signing fields only after generation succeeds.
            KeystorePath = path;
            KeyPassword = password;
            KeyAlias = alias;
            ShowResult("Key created: " + path + "  — keep a backup of this file and its password.", false);
        });
    }

    internal static string CleanDnPart(string s) => s.Trim().Replace(",", " ").Replace("\"", "");

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    // ------------------------------------------------------------------ core runner

    private async Task RunAsync(string title, Func<BuildPipeline, Task> work, bool quiet = false)
    {
        // If a job is already running, this returns at once without running the work or raising an
        // error. Callers see no result in that case.
        if (IsBusy)
            return;

        IsBusy = true;
        HasResult = false;
        _cts = new CancellationTokenSource();
        _elapsed.Restart();
        StepText = title;
        Progress = 0;
        if (!quiet)
            Log("──── " + title + " ────");

        // The elapsed label updates twice a second. "m\:ss" prints the minutes component, so 75
        // seconds shows "1:15". Runs of an hour or more wrap the minutes.
        var ticker = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background,
            (_, _) => ElapsedText = _elapsed.Elapsed.ToString(@"m\:ss"));
        ticker.Start();
        try
        {
            // Quiet runs discard both log lines and step reports.
            var log = quiet ? (Action<string>)(_ => { }) : Log;
            var step = quiet
                ? (Action<int, int, string>)((_, _, _) => { })
                : (i, n, name) =>
                {
                    // The pipeline may report steps from another thread, so updates are posted to
                    // the UI thread. Posts that arrive after the job ended are ignored, so they
                    // cannot overwrite the final status.
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (!IsBusy)
                            return;
                        StepText = "Step " + i + " of " + n + " · " + name;
                        // Shows the share of steps already completed. Step 3 of 4 gives 50.
                        Progress = (100.0 * (i - 1)) / n;
                    });
                };
            var pipeline = new BuildPipeline(log, step, _cts.Token);
            await work(pipeline);
            // IsBusy is cleared before the final status is set, so queued step posts cannot
            // replace "Finished".
            IsBusy = false;
            Progress = quiet ? 0 : 100;
            StepText = quiet ? "Ready" : "Finished in " + _elapsed.Elapsed.ToString(@"m\:ss");
            SaveSettings();
        }
        catch (OperationCanceledException)
        {
            IsBusy = false;
            Log("Cancelled.");
            StepText = "Cancelled";
            Progress = 0;
        }
        catch (Exception ex)
        {
            IsBusy = false;
            Log("ERROR: " + ex.Message);
            StepText = "Failed";
            Progress = 0;
            // Failures show the exception message as an error result. Cancellation only logs and
            // does not show a result.
            ShowResult(ex.Message, true);
        }
        finally
        {
            ticker.Stop();
            ElapsedText = _elapsed.Elapsed.ToString(@"m\:ss");
            // The cancellation source is disposed and cleared on every path, so a later Cancel has
            // nothing left to signal.
            _cts.Dispose();
            _cts = null;
            IsBusy = false;
        }
    }

    // ------------------------------------------------------------------ checks

    private bool RequireApk()
    {
        if (File.Exists(ApkPath))
            return true;
        ShowResult("Select the apk compiled by B4A first.", true);
        return false;
    }

    private bool RequireJava(bool needJdk = false)
    {
        var problem = JavaLocator.Problem(needJdk);
        if (problem == null)
            return true;
        ShowResult(problem, true);
        ShowJavaDialog = true;
        return false;
    }

    private bool RequireSigning()
    {
        // Checks the keystore file first, then the password, then the trimmed alias, and reports
        // only the first problem.
        string? problem = !File.Exists(KeystorePath)
            ? "Select the signing keystore first."
            : KeyPassword.Length == 0
                ? "Enter the keystore password first."
                : KeyAlias.Trim().Length == 0
                    ? "Enter the key alias first."
                    : null;
        if (problem == null)
            return true;
        ShowResult(problem, true);
        return false;
    }

    private void ShowResult(string text, bool error)
    {
        ResultText = text;
        ResultIsError = error;
        HasResult = true;
    }

    [RelayCommand]
    private void DismissResult() => HasResult = false;

    // ------------------------------------------------------------------ log

    private void Log(string line)
    {
        // Safe to call from pipeline threads. The text only reaches the screen on the next timer
        // flush.
        lock (_pendingLog)
            _pendingLog.AppendLine(line);
    }

    private void FlushLog()
    {
        string chunk;
        // The buffer is swapped out under the lock, and the larger append and string copy happen
        // after the lock is released.
        lock (_pendingLog)
        {
            if (_pendingLog.Length == 0)
                return;
            chunk = _pendingLog.ToString();
            _pendingLog.Clear();
        }
        _log.Append(chunk);
        // Drops the oldest characters to stay at 300000. A log of 300050 characters loses its
        // first 50.
        if (_log.Length > 300000)
            _log.Remove(0, _log.Length - 300000);
        LogText = _log.ToString();
    }

    [RelayCommand]
    private async Task CopyLogAsync()
    {
        if (CopyText != null)
            await CopyText(_log.ToString());
    }

    [RelayCommand]
    private void ClearLog()
    {
        _log.Clear();
        LogText = "";
    }

    [RelayCommand]
    private void OpenOutput()
    {
        try
        {
            // Opens the tool folder with explorer on Windows and xdg-open elsewhere. A failed
            // launch is ignored.
            var psi = new ProcessStartInfo(OperatingSystem.IsWindows() ? "explorer.exe" : "xdg-open")
            {
                ArgumentList = { ToolPaths.BaseDir },
            };
            Process.Start(psi);
        }
        catch { }
    }

    [RelayCommand]
    private void About() => ShowAbout = true;

    [RelayCommand]
    private void JavaSettings() => ShowJavaDialog = true;

    [RelayCommand]
    private void OpenLink(string url)
    {
        try
        {
            // The link is opened through the shell's default handler. A failed launch is ignored.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }
}
