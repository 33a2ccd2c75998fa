/*
 * Connects the main window's UI events to its view model. It starts the view model's async
 * initialization when the window opens and blocks closing while the view model is busy. File paths
 * from the picker or from drag-and-drop go to AddFiles, and two buttons set the target mode.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using JaldeVio.IntakeSender.App.ViewModels;

namespace JaldeVio.IntakeSender.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // DataContext is read when the window opens rather than in the constructor, so a context
        // assigned after construction still gets initialized.
        Opened += async (_, _) =>
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                await viewModel.InitializeAsync();
            }
        };
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (DataContext is MainWindowViewModel { IsBusy: true } viewModel)
        {
            // Cancelling the close keeps the window open, and the status text tells the user why.
            e.Cancel = true;
            viewModel.StatusText = "Please keep the app open until the current operation finishes.";
        }

        base.OnClosing(e);
    }

    private async void ChooseFiles_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose files",
            AllowMultiple = true
        });
        // LocalPath turns each picked file's URI into a file-system path before it is handed to
        // AddFiles.
        viewModel.AddFiles(files.Select(file => file.Path.LocalPath));
    }

    private void Files_DragOver(object? sender, DragEventArgs e)
    {
        // Copy accepts the drag only when it carries files. Any other drag is refused with None.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Files_Drop(object? sender, DragEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        var files = e.DataTransfer.TryGetFiles();
        if (files is null)
        {
            return;
        }

        // Items with no local path (null or whitespace) are filtered out first, so Cast<string>
        // only narrows the nullable type.
        viewModel.AddFiles(files.Select(file => file.TryGetLocalPath()).Where(path => !string.IsNullOrWhiteSpace(path)).Cast<string>());
    }

    private void EmailMode_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            // This button and the Group button each assign a fixed string to TargetMode.
            viewModel.TargetMode = "Email";
        }
    }

    private void GroupMode_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.TargetMode = "Group";
        }
    }
}
