/*
 * Drives MainWindowViewModel against a StubServer that each test starts and disposes, building it
 * through App.CreateMainWindowViewModel so the same HttpClient wiring is under test. PairedAsync
 * is the usual setup: a freshly issued code passed as --intake-pairing-token, the name Front desk
 * and a completed pair command. Tests set properties as the window's bindings would, await
 * commands with ExecuteAsync, and check the view model's texts together with each mail and stored
 * file that the server's Sent returns.
 */
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using JaldeVio.IntakeSender.App;
using JaldeVio.IntakeSender.App.ViewModels;
using JaldeVio.IntakeSender.App.Views;
using JaldeVio.IntakeSender.Core.Services;

namespace JaldeVio.IntakeSender.Tests;

/// <summary>
/// The window's jobs, through MainWindowViewModel built the way App builds it.
/// </summary>
public sealed class AppTests
{
    /// <summary>
    /// The server's Url becomes the base address and the settings go to an app folder in the
    /// server's directory, so each test uses only its own server and files.
    /// </summary>
    private static MainWindowViewModel Create(StubServer server, params string[] args)
        => App.App.CreateMainWindowViewModel(args, new AppPaths(Path.Combine(server.Directory, "app")), server.Url);

    private static async Task<MainWindowViewModel> PairedAsync(StubServer server)
    {
        // The code goes in as two arguments, flag then value; the first test uses the single
        // --intake-pairing-token=value form instead.
        var viewModel = Create(server, "--intake-pairing-token", await server.IssueCodeAsync());
        await viewModel.InitializeAsync();
        viewModel.SenderName = "Front desk";
        await viewModel.PairCommand.ExecuteAsync(null);
        return viewModel;
    }

    private static async Task SaveGroupAsync(MainWindowViewModel viewModel, string name, string members)
    {
        viewModel.NewGroupName = name;
        viewModel.NewGroupMembers = members;
        await viewModel.SaveGroupCommand.ExecuteAsync(null);
    }

    [AvaloniaFact]
    public async Task PairingShowsTheServersReasonThenPairsWithTheCodeFromTheCommandLine()
    {
        await using var server = await StubServer.StartAsync();
        // A code the server never issued, so the first pairing is expected to be refused.
        var viewModel = Create(server, "--intake-pairing-token=sair_sxp_wrong");
        await viewModel.InitializeAsync();
        viewModel.SenderName = "Front desk";

        await viewModel.PairCommand.ExecuteAsync(null);
        // The expected text is the server's own refusal message, so this checks that ReadAsync
        // passes it through unchanged.
        Assert.Equal("This invitation code is not valid.", viewModel.StatusText);
        Assert.True(viewModel.IsSetupVisible);

        // Setting PairingToken is expected to replace the code taken from the command line.
        viewModel.PairingToken = await server.IssueCodeAsync();
        await viewModel.PairCommand.ExecuteAsync(null);

        Assert.True(viewModel.IsWorkspaceVisible);
        Assert.Equal("Front desk online", viewModel.SenderStatusTitle);
        // A new sender has no groups, so the load after pairing is expected to report 0.
        Assert.Equal("0 contact groups loaded.", viewModel.StatusText);
        // Pairing is expected to save the settings, sender name included, to settings.json.
        Assert.Contains("Front desk", File.ReadAllText(Path.Combine(server.Directory, "app", "settings.json")));
    }

    [AvaloniaFact]
    public async Task GroupsLoadAtStartAndAFailedLoadMarksTheSenderOffline()
    {
        await using var server = await StubServer.StartAsync();
        await SaveGroupAsync(await PairedAsync(server), "Clients", "anna@example.com");

        // A second view model on the same settings folder acts as a restart and is expected to
        // load the saved pairing and its group.
        var restarted = Create(server);
        await restarted.InitializeAsync();
        var unreachable = App.App.CreateMainWindowViewModel([], new AppPaths(Path.Combine(server.Directory, "app")), "http://127.0.0.1:9/");
        await unreachable.InitializeAsync();

        Assert.Equal("Clients", restarted.SelectedGroup?.Name);
        Assert.Equal("Front desk offline", unreachable.SenderStatusTitle);
        Assert.Empty(unreachable.Groups);
    }

    [AvaloniaFact]
    public async Task AddFilesSkipsRepeatsAndMissingPathsAndSummarisesSeveralFiles()
    {
        await using var server = await StubServer.StartAsync();
        var viewModel = Create(server);
        var first = server.WriteFile("a.txt", "12345");

        // The same path in upper case counts as a repeat, and a path that does not exist is
        // skipped, leaving one 5-byte file.
        viewModel.AddFiles([first, first.ToUpperInvariant(), Path.Combine(server.Directory, "missing.txt")]);
        Assert.Equal("a.txt", viewModel.SelectedTransferName);
        Assert.Equal("5 B", viewModel.SelectedTransferSizeText);

        // first is added again and ignored; b.txt has 2043 bytes, and 5 + 2043 = 2048 bytes shows
        // as 2 KB.
        viewModel.AddFiles([first, server.WriteFile("b.txt", new string('x', 2043))]);
        Assert.Equal("2 file(s) selected", viewModel.QueueText);
        Assert.Equal("Archive of 2 files, original 2 KB", viewModel.SelectedTransferSizeText);
    }

    [AvaloniaFact]
    public async Task SendToTypedAddressesSendsAPlainLink()
    {
        await using var server = await StubServer.StartAsync();
        var viewModel = await PairedAsync(server);
        var path = server.WriteFile("report.txt", "numbers");
        viewModel.AddFiles([path]);
        // Encryption is turned off here; the encrypted test shows it is on by default and then
        // needs an access code.
        viewModel.EndToEndEncrypted = false;
        // Both ; and , separate addresses, and the entry without @ is expected to be dropped,
        // leaving two recipients.
        viewModel.EmailAddresses = "anna@example.com; not-an-address, bob@example.org";
        viewModel.Message = "For you";

        await viewModel.SendCommand.ExecuteAsync(null);

        var (mail, stored) = Assert.Single(server.Sent());
        Assert.Equal(["anna@example.com", "bob@example.org"], mail.GetProperty("to").EnumerateArray().Select(to => to.GetString()));
        Assert.False(mail.GetProperty("endToEndEncrypted").GetBoolean());
        // With encryption off, the stored bytes are the file's own text.
        Assert.Equal("numbers", System.Text.Encoding.UTF8.GetString(stored));
        Assert.Equal("Download link sent. Recipient download is not yet confirmed.", viewModel.StatusText);
        Assert.False(viewModel.HasFiles);
        // The source file is expected to remain after the send.
        Assert.True(File.Exists(path));
    }

    [AvaloniaFact]
    public async Task EncryptedSendNeedsAnAccessCodeAndWrapsTheKeyForEachRecipient()
    {
        await using var server = await StubServer.StartAsync();
        var viewModel = await PairedAsync(server);
        viewModel.AddFiles([server.WriteFile("secret.txt", "the plans")]);
        viewModel.EmailAddresses = "anna@example.com, bob@example.org";
        // Without an access code, an encrypted send is expected not to be allowed.
        Assert.False(viewModel.SendCommand.CanExecute(null));

        viewModel.AccessCode = "tiger-42";
        await viewModel.SendCommand.ExecuteAsync(null);

        var (mail, stored) = Assert.Single(server.Sent());
        Assert.True(mail.GetProperty("endToEndEncrypted").GetBoolean());
        // One wrapped key per recipient: two addresses give two envelopes.
        Assert.Equal(2, mail.GetProperty("encryptedKeyEnvelopes").GetArrayLength());
        // The stored file is expected to be 16 bytes longer than the 9-byte text, 25 in all.
        Assert.Equal("the plans".Length + 16, stored.Length);
        // The access code is expected to be cleared after the send.
        Assert.Equal(string.Empty, viewModel.AccessCode);
    }

    [AvaloniaFact]
    public async Task SendToAContactGroupGoesToItsMembers()
    {
        await using var server = await StubServer.StartAsync();
        var viewModel = await PairedAsync(server);
        // Members may also be separated by a newline.
        await SaveGroupAsync(viewModel, "Clients", "anna@example.com\ncarl@example.com");
        viewModel.TargetMode = "Group";
        viewModel.SelectedGroup = viewModel.Groups[0];
        viewModel.EndToEndEncrypted = false;
        viewModel.AddFiles([server.WriteFile("report.txt", "numbers")]);

        await viewModel.SendCommand.ExecuteAsync(null);

        var (mail, _) = Assert.Single(server.Sent());
        // The recipients come from the group's members; EmailAddresses is never set in this test.
        Assert.Equal(["anna@example.com", "carl@example.com"], mail.GetProperty("to").EnumerateArray().Select(to => to.GetString()));
    }

    [AvaloniaFact]
    public async Task SeveralFilesGoAsOneArchiveThatIsDeletedAfterTheSend()
    {
        await using var server = await StubServer.StartAsync();
        var viewModel = await PairedAsync(server);
        Directory.CreateDirectory(Path.Combine(server.Directory, "other"));
        // Two names that differ only in case, a.txt and A.TXT, taken from different folders.
        viewModel.AddFiles([server.WriteFile("a.txt", "one"), server.WriteFile(Path.Combine("other", "A.TXT"), "two")]);
        viewModel.EndToEndEncrypted = false;
        viewModel.EmailAddresses = "anna@example.com";
        // Folders already present under the app's temp folder are noted so that only folders
        // created by this send count below.
        var tempRoot = Path.Combine(Path.GetTempPath(), "Drasarix Sender");
        var foldersBefore = Directory.Exists(tempRoot) ? Directory.GetDirectories(tempRoot) : [];

        await viewModel.SendCommand.ExecuteAsync(null);

        var (mail, stored) = Assert.Single(server.Sent());
        var archiveName = mail.GetProperty("fileName").GetString()!;
        using var archive = new ZipArchive(new MemoryStream(stored));
        // The second name clashes with a.txt when case is ignored, so it is expected to be stored
        // as A (2).TXT inside the archive.
        Assert.Equal(["a.txt", "A (2).TXT"], archive.Entries.Select(entry => entry.FullName));
        // Neither the archive nor any folder created for it may remain after the send.
        Assert.Empty(Directory.GetFiles(tempRoot, archiveName, SearchOption.AllDirectories));
        Assert.Empty(Directory.GetDirectories(tempRoot).Except(foldersBefore));
    }

    [AvaloniaFact]
    public async Task SavedGroupAppearsInTheGroupList()
    {
        await using var server = await StubServer.StartAsync();
        var viewModel = await PairedAsync(server);

        // The name with spaces is expected to come back trimmed as Clients.
        await SaveGroupAsync(viewModel, " Clients ", "anna@example.com, bob@example.org");
        await viewModel.RefreshOptionsCommand.ExecuteAsync(null);

        var group = Assert.Single(viewModel.Groups);
        Assert.Equal("Clients", group.Name);
        // MemberText is expected to join members with a comma and a space.
        Assert.Equal("anna@example.com, bob@example.org", group.MemberText);
        // Saving is expected to clear the new-group fields.
        Assert.Equal(string.Empty, viewModel.NewGroupName);
    }

    [AvaloniaFact]
    public async Task RecipientModeIsRememberedInTheSettings()
    {
        await using var server = await StubServer.StartAsync();
        var viewModel = await PairedAsync(server);
        var settingsPath = Path.Combine(server.Directory, "app", "settings.json");

        viewModel.TargetMode = "Group";
        // The change is written in the background, so the test polls the file up to 50 times at 20
        // ms, about one second, until Group appears.
        for (var i = 0; i < 50 && !File.ReadAllText(settingsPath).Contains("\"Group\""); i++)
            await Task.Delay(20);
        var restarted = Create(server);
        await restarted.InitializeAsync();

        Assert.True(restarted.IsGroupMode);
    }

    [AvaloniaFact]
    public async Task ClearFormEmptiesTheQueueAndTheFields()
    {
        await using var server = await StubServer.StartAsync();
        var viewModel = Create(server);
        viewModel.AddFiles([server.WriteFile("a.txt", "one")]);
        viewModel.EmailAddresses = "anna@example.com";
        viewModel.AccessCode = "tiger-42";
        viewModel.Message = "Hi";

        viewModel.ClearFormCommand.Execute(null);

        Assert.False(viewModel.HasFiles);
        // Joining the three fields checks that all are empty in one assertion.
        Assert.Equal("", viewModel.EmailAddresses + viewModel.AccessCode + viewModel.Message);
        Assert.Equal("Form cleared.", viewModel.StatusText);
    }

    [AvaloniaFact]
    public async Task RequiredUpdateIsShownAndBlocksSendingAndSavingGroups()
    {
        await using var server = await StubServer.StartAsync();
        // Pairing comes before the update settings, so only the view model created after them sees
        // the required update.
        await PairedAsync(server);
        // 99.0.0 as both latest and minimum is meant to be above the app's version, so
        // UpdateService marks the update as forced.
        server.App.Configuration["Update:LatestVersion"] = "99.0.0";
        server.App.Configuration["Update:MinimumVersion"] = "99.0.0";
        var viewModel = Create(server);
        await viewModel.InitializeAsync();
        viewModel.AddFiles([server.WriteFile("a.txt", "one")]);
        viewModel.EmailAddresses = "anna@example.com";
        viewModel.EndToEndEncrypted = false;
        viewModel.NewGroupName = "Clients";
        viewModel.NewGroupMembers = "anna@example.com";

        Assert.True(viewModel.IsUpdateAvailable);
        Assert.Equal("Update required: version 99.0.0", viewModel.UpdateTitle);
        // Every other condition for sending and for saving a group is met above, so the required
        // update is what blocks both.
        Assert.False(viewModel.SendCommand.CanExecute(null));
        Assert.False(viewModel.SaveGroupCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task ClosingIsRefusedWhileAnOperationRuns()
    {
        await using var server = await StubServer.StartAsync();
        var viewModel = Create(server);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();

        // Setting IsBusy directly stands for a running operation; closing is then expected to be
        // cancelled and explained in StatusText.
        viewModel.IsBusy = true;
        window.Close();
        Assert.True(window.IsVisible);
        Assert.Equal("Please keep the app open until the current operation finishes.", viewModel.StatusText);

        viewModel.IsBusy = false;
        window.Close();
        Assert.False(window.IsVisible);
    }
}
