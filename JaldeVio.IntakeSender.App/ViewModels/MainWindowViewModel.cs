/*
 * Pairs this sender with a server using a pairing token, loads contact groups, queues local files
 * and sends them through the send service to typed email addresses or to a selected group.
 * InitializeAsync loads stored settings and checks for updates first; only when the stored
 * settings hold a sender id and device token does it load groups and start a 45-second timer that
 * keeps reloading them to track online state. Every server call authenticates with the sender id
 * and device token in the shared _settings object, which pairing fills in and saves. IsBusy and
 * IsForceUpdate gate the commands, and two or more queued files are zipped into a temporary
 * archive that is deleted once the send attempt ends.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using JaldeVio.IntakeSender.Core.Models;
using JaldeVio.IntakeSender.Core.Services;

namespace JaldeVio.IntakeSender.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly JsonSettingsStore _settingsStore;
    private readonly IntakeSenderApiService _api;
    private readonly IntakeSecureLinkSendService _sendService;
    private readonly UpdateService _updateService;
    /// <summary>
    /// Created once by StartHeartbeat, which returns early when this is already set, so pairing
    /// again cannot add a second timer.
    /// </summary>
    private DispatcherTimer? _heartbeatTimer;
    /// <summary>
    /// Holds defaults until InitializeAsync replaces it with the loaded settings; PairAsync,
    /// SendAsync and OnTargetModeChanged change and save this same instance.
    /// </summary>
    private IntakeSenderSettings _settings = new();
    /// <summary>
    /// Stops a heartbeat tick and a manual refresh from rebuilding Groups at the same time while
    /// one of them awaits the server.
    /// </summary>
    private bool _isRefreshingOptions;
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(45);

    public MainWindowViewModel(
        JsonSettingsStore settingsStore,
        IntakeSenderApiService api,
        IntakeSecureLinkSendService sendService,
        UpdateService updateService,
        IReadOnlyList<string> startupArgs)
    {
        _settingsStore = settingsStore;
        _api = api;
        _sendService = sendService;
        _updateService = updateService;

        // Accepts either "--intake-pairing-token value" or "--intake-pairing-token=value"; a
        // missing or blank value leaves PairingToken empty.
        var tokenArg = ReadArgument(startupArgs, "--intake-pairing-token");
        if (!string.IsNullOrWhiteSpace(tokenArg)) PairingToken = tokenArg;
    }

    public string VersionText => "Version " + GetVersion();

    public ObservableCollection<QueuedFileItem> QueuedFiles { get; } = new();
    public ObservableCollection<GroupOptionItem> Groups { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSetupVisible)), NotifyPropertyChangedFor(nameof(IsWorkspaceVisible))] private bool isPaired;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PairCommand)), NotifyCanExecuteChangedFor(nameof(SendCommand)), NotifyCanExecuteChangedFor(nameof(SaveGroupCommand))] private bool isBusy;
    [ObservableProperty] private bool isOnline;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand)), NotifyCanExecuteChangedFor(nameof(SaveGroupCommand))] private bool isForceUpdate;
    [ObservableProperty] private bool isUpdateAvailable;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))] private GroupOptionItem? selectedGroup;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PairCommand))] private string senderName = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PairCommand))] private string pairingToken = string.Empty;
    [ObservableProperty] private string statusText = "Ready.";
    [ObservableProperty] private string updateTitle = string.Empty;
    [ObservableProperty] private string updateMessage = string.Empty;
    [ObservableProperty] private string updateDownloadUrl = string.Empty;
    /// <summary>
    /// Modes are matched as the exact strings "Email" and "Group"; any other value makes both
    /// IsEmailMode and IsGroupMode false.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmailMode)), NotifyPropertyChangedFor(nameof(IsNotEmailMode)), NotifyPropertyChangedFor(nameof(IsGroupMode)), NotifyPropertyChangedFor(nameof(IsNotGroupMode)), NotifyCanExecuteChangedFor(nameof(SendCommand))] private string targetMode = "Email";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))] private string emailAddresses = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))] private string accessCode = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PrimaryActionText)), NotifyCanExecuteChangedFor(nameof(SendCommand))] private bool endToEndEncrypted = true;
    [ObservableProperty] private string message = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveGroupCommand))] private string newGroupName = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveGroupCommand))] private string newGroupMembers = string.Empty;

    public bool IsSetupVisible => !IsPaired;
    public bool IsWorkspaceVisible => IsPaired;
    public bool IsEmailMode => TargetMode == "Email";
    public bool IsNotEmailMode => !IsEmailMode;
    public bool IsGroupMode => TargetMode == "Group";
    public bool IsNotGroupMode => !IsGroupMode;
    public bool HasFiles => QueuedFiles.Count > 0;
    public string QueueText => QueuedFiles.Count == 0 ? "Project.zip, media folders, archives" : $"{QueuedFiles.Count} file(s) selected";
    /// <summary>
    /// With two or more files this is built from the current clock on each read, so it is not the
    /// stored name of the archive created on send.
    /// </summary>
    public string SelectedTransferName => QueuedFiles.Count == 0
        ? string.Empty
        : QueuedFiles.Count == 1
            ? QueuedFiles[0].Name
            : BuildArchiveFileName(DateTime.Now);

    /// <summary>
    /// For two files of 1000 and 1048 bytes the sum is 2048, shown as "Archive of 2 files, original
    /// 2 KB".
    /// </summary>
    public string SelectedTransferSizeText => QueuedFiles.Count == 0
        ? string.Empty
        : QueuedFiles.Count == 1
            ? QueuedFiles[0].SizeText
            : $"Archive of {QueuedFiles.Count} files, original {FormatBytes(QueuedFiles.Sum(file => file.SizeBytes))}";

    public string PrimaryActionText => EndToEndEncrypted ? "Encrypt and send file" : "Send file";
    /// <summary>
    /// Unpaired with a blank name this reads "Drasarix sender"; paired with SenderName "Desk" and
    /// IsOnline false it reads "Desk offline".
    /// </summary>
    public string SenderStatusTitle => !IsPaired
        ? (string.IsNullOrWhiteSpace(SenderName) ? "Drasarix sender" : SenderName)
        : ((string.IsNullOrWhiteSpace(SenderName) ? "Sender" : SenderName) + (IsOnline ? " online" : " offline"));

    /// <summary>
    /// SenderStatusTitle depends on IsPaired, SenderName and IsOnline, so each of their change
    /// hooks raises it.
    /// </summary>
    partial void OnIsPairedChanged(bool value) => OnPropertyChanged(nameof(SenderStatusTitle));

    partial void OnSenderNameChanged(string value) => OnPropertyChanged(nameof(SenderStatusTitle));

    partial void OnIsOnlineChanged(bool value) => OnPropertyChanged(nameof(SenderStatusTitle));

    partial void OnTargetModeChanged(string value)
    {
        _settings.LastTargetMode = value;
        // The save is not awaited, so the handler returns at once and the write finishes in the
        // background.
        _ = _settingsStore.SaveAsync(_settings);
    }

    public async Task InitializeAsync()
    {
        // Holding IsBusy during startup keeps Pair, Send and SaveGroup disabled until settings and
        // groups are loaded.
        IsBusy = true;
        try
        {
            _settings = await _settingsStore.LoadAsync();
            SenderName = _settings.SenderName;
            // Paired state comes only from the stored settings; no server check happens here.
            IsPaired = _settings.SenderId.HasValue && !string.IsNullOrWhiteSpace(_settings.DeviceToken);
            // Any stored value other than "Group", including an empty one, falls back to "Email".
            TargetMode = _settings.LastTargetMode == "Group" ? "Group" : "Email";
            StatusText = IsPaired ? "Sender ready." : "Pair this sender with Drasarix.";
            // The update check swallows its own exceptions, so a failure there never stops the
            // paired startup below.
            await CheckForUpdatesAsync();

            if (IsPaired)
            {
                await RefreshOptionsInternalAsync(updateStatus: true);
                StartHeartbeat();
            }
        }
        finally { IsBusy = false; }
    }

    public void AddFiles(IEnumerable<string> paths)
    {
        // Drops are ignored while busy, so the queue cannot change during an archive build or
        // send.
        if (IsBusy)
        {
            return;
        }

        var added = 0;
        foreach (var path in paths)
        {
            // File.Exists is false for directories, so dropped folders and missing paths are
            // skipped without a message.
            if (!File.Exists(path)) continue;
            if (QueuedFiles.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
            var info = new FileInfo(path);
            QueuedFiles.Add(new QueuedFileItem { Path = path, Name = info.Name, SizeBytes = info.Length });
            added++;
        }

        // The computed queue properties do not observe QueuedFiles, so they and the Send command
        // are raised by hand after a change.
        if (added > 0)
        {
            StatusText = added == 1 ? "File added." : $"{added} files added.";
            OnPropertyChanged(nameof(HasFiles));
            OnPropertyChanged(nameof(QueueText));
            OnPropertyChanged(nameof(SelectedTransferName));
            OnPropertyChanged(nameof(SelectedTransferSizeText));
            SendCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanPair))]
    private async Task PairAsync()
    {
        IsBusy = true;
        try
        {
            // The server's display name replaces whatever name was typed, and the device token it
            // returns is what later calls authenticate with.
            var result = await _api.PairAsync(PairingToken, SenderName);
            _settings.SenderId = result.SenderId;
            _settings.DeviceToken = result.DeviceToken;
            _settings.SenderName = result.DisplayName;
            _settings.SenderEmail = result.Email;
            _settings.LastTargetMode = "Email";
            // Credentials are written to disk before the UI switches to the paired workspace.
            await _settingsStore.SaveAsync(_settings);

            SenderName = result.DisplayName;
            PairingToken = string.Empty;
            IsPaired = true;
            TargetMode = "Email";
            IsOnline = true;
            StatusText = "Sender paired.";
            // Groups are loaded before the heartbeat starts, so the first tick finds a filled
            // list.
            await RefreshOptionsInternalAsync(updateStatus: true);
            StartHeartbeat();
        }
        catch (Exception ex) { StatusText = ShortStatus("Pairing failed.", ex); }
        finally { IsBusy = false; }
    }

    private bool CanPair() => !IsBusy && !string.IsNullOrWhiteSpace(SenderName) && !string.IsNullOrWhiteSpace(PairingToken);

    [RelayCommand]
    private async Task RefreshOptionsAsync() => await RefreshOptionsInternalAsync(updateStatus: true);

    private async Task RefreshOptionsInternalAsync(bool updateStatus)
    {
        if (!IsPaired)
        {
            return;
        }

        if (_isRefreshingOptions)
        {
            return;
        }

        _isRefreshingOptions = true;
        try
        {
            // The previous group id is kept so the same group stays selected after the list is
            // rebuilt; if it is gone, the first group is used, or null when the list is empty.
            var previousGroupId = SelectedGroup?.Id;
            var options = await _api.GetOptionsAsync(CreateAuth());
            // A successful fetch marks the sender online and a failed one marks it offline;
            // heartbeat calls pass updateStatus false so they change no status text.
            IsOnline = true;
            Groups.Clear();
            foreach (var group in options.Groups) Groups.Add(GroupOptionItem.FromDto(group));
            SelectedGroup = previousGroupId.HasValue
                ? Groups.FirstOrDefault(group => group.Id == previousGroupId.Value) ?? Groups.FirstOrDefault()
                : Groups.FirstOrDefault();
            if (updateStatus) StatusText = Groups.Count == 1 ? "1 contact group loaded." : $"{Groups.Count} contact groups loaded.";
            SendCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            IsOnline = false;
            if (updateStatus) StatusText = ShortStatus("Options could not be loaded.", ex);
        }
        finally
        {
            _isRefreshingOptions = false;
        }
    }

    [RelayCommand]
    private void ClearForm()
    {
        // Target mode and the encryption switch are left as they were.
        if (IsBusy) return;
        QueuedFiles.Clear();
        // A later options refresh selects the first group again, because no previous id remains to
        // restore.
        SelectedGroup = null;
        EmailAddresses = string.Empty;
        AccessCode = string.Empty;
        Message = string.Empty;
        StatusText = "Form cleared.";
        OnPropertyChanged(nameof(HasFiles));
        OnPropertyChanged(nameof(QueueText));
        OnPropertyChanged(nameof(SelectedTransferName));
        OnPropertyChanged(nameof(SelectedTransferSizeText));
        SendCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanSaveGroup))]
    private async Task SaveGroupAsync()
    {
        IsBusy = true;
        try
        {
            // Members are split and de-duplicated but not checked with LooksLikeEmail;
            // CanSaveGroup only needs at least one token.
            var members = SplitEmails(NewGroupMembers);
            var group = await _api.SaveGroupAsync(new SaveSenderGroupRequest
            {
                SenderId = _settings.SenderId,
                DeviceToken = _settings.DeviceToken,
                Name = NewGroupName.Trim(),
                Members = members
            });
            // The new group is appended without changing SelectedGroup.
            Groups.Add(GroupOptionItem.FromDto(group));
            NewGroupName = string.Empty;
            NewGroupMembers = string.Empty;
            StatusText = "Group saved.";
        }
        catch (Exception ex) { StatusText = ShortStatus("Group could not be saved.", ex); }
        finally { IsBusy = false; }
    }

    private bool CanSaveGroup() => IsPaired && !IsBusy && !IsForceUpdate && !string.IsNullOrWhiteSpace(NewGroupName) && SplitEmails(NewGroupMembers).Count > 0;

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // Rechecks the CanExecute rules, so a direct call with an incomplete form does nothing.
        if (!CanSend()) return;
        TransferFile? transfer = null;
        // The form values are captured before the first await, so the send uses what was shown
        // when it started.
        var mode = TargetMode;
        var emails = EmailAddresses;
        var groupId = SelectedGroup?.Id;
        var code = AccessCode;
        var encrypted = EndToEndEncrypted;
        var note = Message;
        var recipients = GetRecipientEmails();

        IsBusy = true;
        try
        {
            _settings.LastTargetMode = TargetMode;
            await _settingsStore.SaveAsync(_settings);

            transfer = await CreateTransferFileAsync();
            // The email text is passed only in Email mode and the group id only in Group mode,
            // while the filtered recipient list goes in both; progress text is posted to the UI
            // thread because the service may report from another thread.
            await _sendService.SendAsync(CreateAuth(), transfer.Path, mode,
                mode == "Email" ? emails : null,
                mode == "Group" ? groupId : null,
                recipients, code, encrypted, note,
                value => Dispatcher.UIThread.Post(() => StatusText = value));

            StatusText = "Download link sent. Recipient download is not yet confirmed.";
            // Only the access code and the queue are cleared; recipients and message stay for the
            // next send.
            AccessCode = string.Empty;
            QueuedFiles.Clear();
            OnPropertyChanged(nameof(HasFiles));
            OnPropertyChanged(nameof(QueueText));
            OnPropertyChanged(nameof(SelectedTransferName));
            OnPropertyChanged(nameof(SelectedTransferSizeText));
            SendCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex) { StatusText = ShortStatus("Send failed.", ex); }
        finally
        {
            // A generated archive is removed whether the send succeeded or failed; a single queued
            // file has DeleteAfterSend false and is never touched.
            if (transfer?.DeleteAfterSend == true) TryDeleteFile(transfer.Path);
            IsBusy = false;
        }
    }

    private bool CanSend()
    {
        if (!IsPaired || IsBusy || IsForceUpdate || QueuedFiles.Count == 0) return false;
        // With encryption on, a blank access code blocks sending; with encryption off, only files
        // and at least one valid recipient are needed.
        if (EndToEndEncrypted && string.IsNullOrWhiteSpace(AccessCode)) return false;
        return GetRecipientEmails().Count > 0;
    }

    [RelayCommand]
    private void DownloadUpdate()
    {
        if (string.IsNullOrWhiteSpace(UpdateDownloadUrl))
        {
            return;
        }

        // Shell execution hands the URL to the system's default handler instead of running it as a
        // program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = UpdateDownloadUrl,
            UseShellExecute = true
        });
    }

    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var update = await _updateService.CheckAsync(GetVersion());
            // A null result means no newer version is offered, and the update fields keep their
            // empty values.
            if (update is null)
            {
                return;
            }

            IsUpdateAvailable = true;
            // A forced update disables Send and SaveGroup through their CanExecute checks.
            IsForceUpdate = update.IsForceUpdate;
            UpdateDownloadUrl = update.SetupUrl;
            UpdateTitle = update.IsForceUpdate
                ? "Update required: version " + update.LatestVersion
                : "Update available: version " + update.LatestVersion;
            UpdateMessage = string.IsNullOrWhiteSpace(update.ReleaseNotes)
                ? "Download and install the newest Drasarix Sender."
                : update.ReleaseNotes;

            if (update.IsForceUpdate)
            {
                StatusText = "Update required.";
            }
        }
        catch
        {
            // Updates must not block sending tracked transfers.
        }
    }

    /// <summary>
    /// A single file is sent from where it lies; several are zipped into a fresh folder under the
    /// temp path named by a new GUID, so parallel or repeated sends never share a folder.
    /// </summary>
    private async Task<TransferFile> CreateTransferFileAsync()
    {
        var files = QueuedFiles.ToList();
        if (files.Count == 0)
        {
            throw new InvalidOperationException("Please select a file first.");
        }

        if (files.Count == 1)
        {
            return new TransferFile(files[0].Path, 1, false);
        }

        var archiveName = BuildArchiveFileName(DateTime.Now);
        var tempDirectory = Path.Combine(Path.GetTempPath(), "Drasarix Sender", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDirectory);
        var archivePath = Path.Combine(tempDirectory, archiveName);

        StatusText = "Creating archive " + archiveName + "...";
        try
        {
            // The zip is written on the thread pool so the UI thread stays responsive during
            // compression.
            await Task.Run(() => CreateZipArchive(files, archivePath));
        }
        catch
        {
            // A partly written archive and its folder are removed before the error reaches
            // SendAsync.
            TryDeleteFile(archivePath);
            throw;
        }

        return new TransferFile(archivePath, files.Count, true);
    }

    private static void CreateZipArchive(IReadOnlyList<QueuedFileItem> files, string archivePath)
    {
        // The archive is opened in Create mode, and the fresh GUID folder means this existing file
        // is not expected.
        if (File.Exists(archivePath))
        {
            throw new IOException("The temporary archive already exists.");
        }

        using var archive = System.IO.Compression.ZipFile.Open(archivePath, System.IO.Compression.ZipArchiveMode.Create);
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            // Entries use only the file name, so files with the same name from different folders
            // would clash without the unique-name step.
            var entryName = MakeUniqueArchiveEntryName(Path.GetFileName(file.Name), usedNames);
            System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(
                archive,
                file.Path,
                entryName,
                System.IO.Compression.CompressionLevel.SmallestSize);
        }
    }

    /// <summary>
    /// Given "a.txt" three times this returns "a.txt", "a (2).txt" and "a (3).txt"; the set ignores
    /// case, so "A.TXT" also counts as taken, and a blank name becomes "file".
    /// </summary>
    private static string MakeUniqueArchiveEntryName(string fileName, HashSet<string> usedNames)
    {
        var safeName = string.IsNullOrWhiteSpace(fileName) ? "file" : fileName;
        if (usedNames.Add(safeName))
        {
            return safeName;
        }

        var baseName = Path.GetFileNameWithoutExtension(safeName);
        var extension = Path.GetExtension(safeName);
        var suffix = 2;
        while (true)
        {
            var candidate = $"{baseName} ({suffix}){extension}";
            if (usedNames.Add(candidate))
            {
                return candidate;
            }

            suffix++;
        }
    }

    private static string BuildArchiveFileName(DateTime value)
    {
        // The timestamp runs from year to seconds, so two archives built in the same second get
        // the same name; their separate GUID folders keep them apart.
        return $"jaldevio-files-{value:yyyyMMdd-HHmmss}.zip";
    }

    private static void TryDeleteFile(string path)
    {
        // An archive sits alone in its per-send folder, so the emptied folder goes with it.
        try { File.Delete(path); Directory.Delete(Path.GetDirectoryName(path)!); }
        catch { }
    }

    /// <summary>
    /// Group members are filtered and de-duplicated ignoring case; with no selected group the list
    /// is empty, which disables Send.
    /// </summary>
    private List<string> GetRecipientEmails() => IsGroupMode
        ? SelectedGroup?.Members.Where(LooksLikeEmail).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>()
        : SplitEmails(EmailAddresses).Where(LooksLikeEmail).ToList();

    private IntakeSenderAuth CreateAuth() => new() { SenderId = _settings.SenderId, DeviceToken = _settings.DeviceToken };

    private void StartHeartbeat()
    {
        if (_heartbeatTimer is not null)
        {
            return;
        }

        // DispatcherTimer ticks on the UI thread, so the refresh can touch Groups and status
        // properties directly.
        _heartbeatTimer = new DispatcherTimer { Interval = HeartbeatInterval };
        _heartbeatTimer.Tick += async (_, _) =>
        {
            // Ticks are skipped while busy so a background refresh cannot rebuild Groups during a
            // pair, save or send.
            if (!IsBusy)
            {
                await RefreshOptionsInternalAsync(updateStatus: false);
            }
        };
        _heartbeatTimer.Start();
        OnPropertyChanged(nameof(SenderStatusTitle));
    }

    private static List<string> SplitEmails(string text) => text.Split(new[] { ',', ';', '\n', '\r', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    private static bool LooksLikeEmail(string text)
    {
        var trimmed = text.Trim();
        var at = trimmed.IndexOf('@');
        return trimmed.Length >= 6 && trimmed.Length <= 320 && at > 0 && trimmed.LastIndexOf('.') > at + 1 && !trimmed.Contains(' ');
    }

    /// <summary>
    /// 1536 bytes divides once to 1.5, giving "1.5 KB"; values under 1024 print the raw byte count,
    /// and division stops at TB.
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        var value = (double)Math.Max(0, bytes);
        var index = 0;
        while (value >= 1024 && index < suffixes.Length - 1) { value /= 1024; index++; }
        return index == 0 ? $"{bytes} B" : $"{value:0.##} {suffixes[index]}";
    }

    /// <summary>
    /// The informational version comes first, then a three-part assembly version, then "0.1.0";
    /// anything after '+' is cut, so "1.2.3+abc" becomes "1.2.3".
    /// </summary>
    private static string GetVersion() => (System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false).OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion
        ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
        ?? "0.1.0").Split('+')[0];
    /// <summary>
    /// Takes the first non-empty line of the message; a blank line or one containing "System."
    /// yields the fallback, and lines longer than 120 keep 117 characters plus "..." to stay at
    /// 120.
    /// </summary>
    private static string ShortStatus(string fallback, Exception exception) { var line = exception.Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(); return string.IsNullOrWhiteSpace(line) || line.Contains("System.", StringComparison.OrdinalIgnoreCase) ? fallback : line.Length > 120 ? line[..117] + "..." : line; }
    /// <summary>
    /// The name matches ignoring case and the first match wins; a bare name as the last argument
    /// has no value and is skipped.
    /// </summary>
    private static string? ReadArgument(IReadOnlyList<string> args, string name) { for (var i = 0; i < args.Count; i++) { var arg = args[i]; if (arg.Equals(name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Count) return args[i + 1]; if (arg.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)) return arg[(name.Length + 1)..]; } return null; }

    /// <summary>
    /// DeleteAfterSend is true only for archives this class generates, which is what lets SendAsync
    /// remove them afterwards.
    /// </summary>
    private sealed record TransferFile(string Path, int SourceFileCount, bool DeleteAfterSend);
}
