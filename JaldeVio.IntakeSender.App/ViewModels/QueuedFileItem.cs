/*
 * One file waiting to be sent; its size text comes from MainWindowViewModel.FormatBytes.
 */
namespace JaldeVio.IntakeSender.App.ViewModels;

public sealed class QueuedFileItem
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public long SizeBytes { get; init; }

    public string SizeText => MainWindowViewModel.FormatBytes(SizeBytes);
}
