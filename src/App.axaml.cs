using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using TelviRix.ViewModels;
using TelviRix.Views;

namespace TelviRix;

public partial class App : Application
{
    /// <summary>
    /// Loads the XAML that belongs to this class; it must run before any styles or resources are
    /// used.
    /// </summary>
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new MainViewModel();
            var window = new MainWindow { DataContext = vm };
            // The view model gets the window's services as delegates, so tests can replace them,
            // as BundleTests does with PickFile.
            vm.PickFile = async (title, patterns) =>
            {
                var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = title,
                    FileTypeFilter = [new FilePickerFileType(title) { Patterns = patterns }],
                });
                // Null when the dialog is cancelled or the picked item has no local path.
                return files.FirstOrDefault()?.TryGetLocalPath();
            };
            vm.PickFolder = async title =>
                (await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title }))
                .FirstOrDefault()?.TryGetLocalPath();
            // Clipboard can be null, and the completed task keeps awaiting callers from getting
            // null.
            vm.CopyText = text => window.Clipboard?.SetTextAsync(text) ?? Task.CompletedTask;
            vm.RequestClose = window.Close;
            // Initialisation waits until the window has opened. Closing calls Shutdown, which
            // saves the settings.
            window.Opened += async (_, _) => await vm.InitializeAsync();
            window.Closed += (_, _) => vm.Shutdown();
            desktop.MainWindow = window;
        }
        base.OnFrameworkInitializationCompleted();
    }
}
