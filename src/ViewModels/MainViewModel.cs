/*
 * Connects a kiosk TCP client to the classroom display. The client's status, connection and
 * message events are posted onto the Avalonia UI thread, where the access assignment in each
 * message decides whether the display is cleared, the computer name is synced, card pictures are
 * replaced and the attendance lists are rebuilt. Start-up loads saved settings, applies them and
 * only then starts the client; preference properties save themselves only after that load sets a
 * flag. Announcement sounds for new card scans go into a single-reader channel that the background
 * task started in the constructor consumes. Rename requests wait on a completion source that the
 * message handler fulfils.
 */
using System.Collections.ObjectModel;
using System.Threading.Channels;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenroFen.Services;

namespace ZenroFen.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Optional; when null, no shutdown status is shown and access changes are not forwarded.
    /// </summary>
    private readonly ScheduledShutdownService? _shutdown;
    [ObservableProperty] private string _shutdownStatus = "";
    [ObservableProperty] private string _updateStatus = $"Sürüm {ApplicationIdentity.Version}";
    [ObservableProperty] private string _computerName = string.Empty;
    [ObservableProperty] private string _computerNameStatus = string.Empty;
    [ObservableProperty] private bool _computerNameReady;
    [ObservableProperty] private bool _startAtLogin = true;
    [ObservableProperty] private bool _showOnNewCard = false;
    [ObservableProperty] private bool _fullScreen;
    /// <summary>
    /// The generated change handlers at the end check this flag. It stays false while stored
    /// settings are copied in, so loading does not write them back or raise FullScreenRequested.
    /// </summary>
    private bool _preferencesLoaded;
    [ObservableProperty] private string _preferencesStatus = "";
    [ObservableProperty] private string _accessLabel = "Panelden görev ataması bekleniyor";
    /// <summary>
    /// Revision that came with the last panel name adopted into the field. It is sent back with
    /// each rename request.
    /// </summary>
    private long _nameRevision;
    /// <summary>
    /// Last display name received from the kiosk, or empty before the first one. ApplyComputerName
    /// compares the field with it to tell whether the user has edited the name since then.
    /// </summary>
    private string _syncedName = "";
    /// <summary>
    /// Non-null only while SaveComputerNameAsync is waiting for the kiosk's rename reply.
    /// </summary>
    private TaskCompletionSource<ComputerAccess>? _renameReply;

    /// <summary>
    /// Unbounded, so writing never waits. Jobs can pile up until the worker reads them or
    /// ClearDisplay drains them.
    /// </summary>
    private readonly Channel<AnnouncementJob> _announcementQueue = Channel.CreateUnbounded<AnnouncementJob>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = false
    });

    /// <summary>
    /// Cancelled only by Dispose; it governs the announcement worker's whole lifetime.
    /// </summary>
    private readonly CancellationTokenSource _announcementCancellation = new();
    /// <summary>
    /// Replaced on every ClearDisplay. Each job copies the token when it is queued, so jobs queued
    /// before an access change see it cancelled while later jobs get the fresh one.
    /// </summary>
    private CancellationTokenSource _accessCancellation = new();
    private readonly ITcpClientService _tcpClientService;
    private readonly ISettingsService _settingsService;
    private readonly UpdateActivity _updateActivity;
    private readonly IStartupService _startupService;
    private readonly IAudioPlayerService _audioPlayerService;
    private readonly Task _announcementWorker;
    private School? _school;
    private ComputerAccess? _access;

    private bool _disposed;
    [ObservableProperty] private string _statusText = "Kiosk bağlantısı bekleniyor";

    [ObservableProperty] private string _connectedIpAddress = string.Empty;
    [ObservableProperty] private string _lastMessage = "Henüz mesaj alınmadı.";
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private Bitmap? _studentImage;
    [ObservableProperty] private Bitmap? _parentImage;
    [ObservableProperty] private Bitmap? _cameraImage;
    [ObservableProperty] private ClassRoom? _selectedClass;
    [ObservableProperty] private bool _showOnlySelectedClass;
    public ObservableCollection<ClassRoom> Classes { get; } = new();
    public ObservableCollection<StudentListItem> StudentsInClass { get; } = new();
    public ObservableCollection<StudentListItem> StudentsLeftToday { get; } = new();
    public IAsyncRelayCommand SaveComputerNameCommand { get; }
    public event EventHandler? CardWindowRequested;
    public event EventHandler<bool>? FullScreenRequested;

    public MainViewModel(ITcpClientService tcpClientService, ISettingsService settingsService,
        IAudioPlayerService audioPlayerService, UpdateActivity? updateActivity = null,
        IStartupService? startupService = null, ScheduledShutdownService? shutdown = null)
    {
        _tcpClientService = tcpClientService;
        _settingsService = settingsService;
        _updateActivity = updateActivity ?? new UpdateActivity();
        _startupService = startupService ?? new StartupService();
        _shutdown = shutdown;
        if (_shutdown != null) _shutdown.StatusChanged += OnShutdownStatusChanged;
        SaveComputerNameCommand = new AsyncRelayCommand(SaveComputerNameAsync);
        _audioPlayerService = audioPlayerService;
        // Starts the announcement worker with the lifetime token; the task is kept but never
        // awaited here.
        _announcementWorker = ProcessAnnouncementsAsync(_announcementCancellation.Token);

        _tcpClientService.StatusChanged += OnStatusChanged;
        _tcpClientService.ConnectionStateChanged += OnConnectionStateChanged;
        _tcpClientService.MessageReceived += OnMessageReceived;
        // Fire-and-forget: StartTcpClientAsync catches its own failures and reports them in
        // StatusText.
        _ = StartTcpClientAsync();
    }

    private async Task SaveComputerNameAsync()
    {
        // BeginWork is held by the using for the whole request, including the wait for the kiosk
        // reply.
        if (_updateActivity.IsRestarting) return;
        using var activity = _updateActivity.BeginWork();
        var name = ComputerName.Trim();
        // Checks the trimmed name. For example, "   " trims to empty and fails, a 121-character
        // name fails, and a name containing a tab fails as a control character.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 120 || name.Any(char.IsControl))
        {
            ComputerNameStatus = "1–120 karakterlik bir bilgisayar adı girin.";
            return;
        }
        // Kept false while the request is pending; the finally block always sets it back to true.
        ComputerNameReady = false;
        try
        {
            if (!IsConnected) throw new InvalidOperationException("İsim eşitlemek için kiosk bağlantısı gerekli.");
            // A null DisplayName on the current access is taken to mean the kiosk cannot sync
            // names.
            if (_access?.DisplayName == null) throw new InvalidOperationException("İsim eşitleme için kiosk güncellemesi gerekli.");
            // RunContinuationsAsynchronously stops TrySetResult in OnMessageReceived from running
            // the rest of this method inline inside that UI-thread callback.
            var reply = new TaskCompletionSource<ComputerAccess>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Published before sending, so a reply that arrives quickly still finds a source to
            // complete.
            _renameReply = reply;
            if (!await _tcpClientService.SendCommandAsync(new TcpCommand { Message = "ComputerRename", DisplayName = name, Revision = _nameRevision })) throw new IOException("İstek kioska gönderilemedi.");
            // WaitAsync throws TimeoutException after 10 seconds; the catch below turns it into
            // status text like any other failure.
            var access = await reply.Task.WaitAsync(TimeSpan.FromSeconds(10));
            if (access.RenameError != null) throw new InvalidOperationException(access.RenameError);
            ComputerNameStatus = "Ad kaydedildi ve panelle eşitlendi.";
        }
        catch (Exception exception) { ComputerNameStatus = "Ad kaydedilemedi: " + exception.Message; }
        finally { _renameReply = null; ComputerNameReady = true; }
    }

    private async Task StartTcpClientAsync()
    {
        try
        {
            var settings = await _settingsService.LoadAsync();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A blank stored name falls back to the machine name.
                ComputerName = string.IsNullOrWhiteSpace(settings.ComputerName) ? Environment.MachineName : settings.ComputerName;
                ComputerNameReady = true;
                StartAtLogin = settings.StartAtLogin;
                ShowOnNewCard = settings.ShowOnNewCard;
                FullScreen = settings.WindowMode == "FullScreen";
                // Set last, so none of the assignments above triggers a save or
                // FullScreenRequested.
                _preferencesLoaded = true;
            });
            // Applies the loaded StartAtLogin value once, because its change handler was
            // suppressed during loading. A failure only sets PreferencesStatus and does not stop
            // the client from starting.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try { await _startupService.ApplyAsync(StartAtLogin); }
                catch (Exception exception) { PreferencesStatus = "Otomatik başlangıç ayarlanamadı: " + exception.Message; }
            });
            // The client starts only after settings are loaded and applied, so the first messages
            // meet the stored name and preferences.
            await _tcpClientService.StartAsync();
        }
        catch (Exception exception)
        {
            // Posted because this catch may run off the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                IsConnected = false;
                StatusText = $"Bağlantı başlatılamadı: {exception.Message}";
            });
        }
    }

    public async Task SaveWindowModeAsync(string mode)
    {
        // Any other mode string is ignored without saving.
        if (mode is not ("Normal" or "Maximized" or "FullScreen")) return;
        // Dropping the flag keeps OnFullScreenChanged from raising FullScreenRequested, so the
        // mode is recorded and saved without the window being asked to change.
        _preferencesLoaded = false;
        FullScreen = mode == "FullScreen";
        _preferencesLoaded = true;
        await SavePreferenceAsync(settings => settings.WindowMode = mode);
    }

    /// <summary>
    /// Only StartAtLogin passes startup, which also reapplies the start-up registration. Success
    /// clears any earlier PreferencesStatus error.
    /// </summary>
    private async Task SavePreferenceAsync(Action<AppSettings> change, bool? startup = null)
    {
        try
        {
            await _settingsService.UpdateAsync(change);
            if (startup.HasValue) await _startupService.ApplyAsync(startup.Value);
            PreferencesStatus = "";
        }
        catch (Exception exception) { PreferencesStatus = "Tercih uygulanamadı: " + exception.Message; }
    }

    private void OnStatusChanged(object? sender, string status)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // While connected, client status text is ignored so that the "ready" text stays in
            // place.
            if (!IsConnected)
                StatusText = string.IsNullOrWhiteSpace(status) ? "Kiosk bağlantısı bekleniyor" : status;
        });
    }

    private void OnConnectionStateChanged(object? sender, bool connected)
    {
        Dispatcher.UIThread.Post(() =>
        {
            IsConnected = connected;
            if (!connected)
            {
                // With _access null, AccessScopeChanged treats the next message as a scope change
                // and clears again.
                _access = null;
                ClearDisplay();
                AccessLabel = "Kiosk bağlantısı bekleniyor";
            }

            ConnectedIpAddress = connected ? _tcpClientService.ConnectedIpAddress ?? string.Empty : string.Empty;
            StatusText = connected ? "Kiosk ile bağlantı hazır" : "Kiosk bağlantısı bekleniyor";
        });
    }

    private void OnMessageReceived(object? sender, TcpMessage message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Messages without access data, and anything received while restarting or
            // disconnected, are dropped.
            if (_updateActivity.IsRestarting || !IsConnected || message.Access is null) return;
            // Clears before adopting the new access, so lists, pictures and queued announcements
            // from the old scope do not survive.
            if (AccessScopeChanged(_access, message.Access)) ClearDisplay();
            _shutdown?.SetAccess(message.Access);
            // Rename replies force the kiosk's name into the field even if the user has edited it.
            ApplyComputerName(message.Access, message.Message == "computer.rename");
            _access = message.Access;
            // A rename reply only completes the pending request; lists and labels stay as they
            // were.
            if (message.Message == "computer.rename") { _renameReply?.TrySetResult(_access); return; }
            AccessLabel = _access.Enabled ? (_access.Role == "Manager" ? "Yönetici — tüm okul" : (_access.ClassroomName ?? "Sınıf")) : "Panelden etkin görev ataması bekleniyor";
            // Disabled access clears the display every time, not only when the scope first
            // changes.
            if (!_access.Enabled) { ClearDisplay(); return; }
            // Access-only messages update the assignment and label but leave the lists untouched.
            if (message.Message == "computer.access") return;
            if (IsNewCardMessage(message, _access))
            {
                _updateActivity.Touch();
                if (ShowOnNewCard) CardWindowRequested?.Invoke(this, EventArgs.Empty);
                LastMessage = message.Message ?? "Yeni bilgi alındı.";
                // The new bitmap is assigned before the old one is disposed, so the binding never
                // holds a disposed image. Missing or undecodable bytes give null.
                var oldStudentImage = StudentImage; StudentImage = CreateBitmap(message.StudentImage); oldStudentImage?.Dispose();
                var oldParentImage = ParentImage; ParentImage = CreateBitmap(message.ParentImage); oldParentImage?.Dispose();
                var oldCameraImage = CameraImage; CameraImage = CreateBitmap(message.CameraImage); oldCameraImage?.Dispose();
            }
            // Fire-and-forget; it runs on the UI thread up to its first real await.
            _ = HandleTcpMessageAsync(message);
        });
    }

    /// <summary>
    /// A manager accepts a card from any classroom. A classroom computer assigned to classroom 7
    /// accepts only when LastAbsences.ClassroomId is also 7.
    /// </summary>
    internal static bool IsNewCardMessage(TcpMessage message, ComputerAccess access) =>
        access.Enabled && message.Message == "NewAbsences" && message.LastAbsences is not null &&
        (access.Role == "Manager" || (access.Role == "Classroom" && access.ClassroomId == message.LastAbsences.ClassroomId));

    /// <summary>
    /// Name and revision changes do not count, so a rename never clears the display.
    /// </summary>
    internal static bool AccessScopeChanged(ComputerAccess? previous, ComputerAccess next) =>
        previous is null || previous.Enabled != next.Enabled || previous.Role != next.Role ||
        previous.ClassroomId != next.ClassroomId || previous.AnnouncementsEnabled != next.AnnouncementsEnabled;

    private void ApplyComputerName(ComputerAccess access, bool force)
    {
        if (string.IsNullOrWhiteSpace(access.DisplayName)) return;
        // Adopts the kiosk name when forced, on the first sync, or when the field still equals the
        // last synced name. Example: synced "Lab-1", field "Lab-1", kiosk sends "Lab-2", so the
        // field becomes "Lab-2". If the user had typed "Lab-X", the field and revision stay as
        // they are.
        if (force || _syncedName == "" || ComputerName == _syncedName)
        {
            ComputerName = access.DisplayName;
            _nameRevision = access.Revision;
        }
        // The synced name is recorded and saved locally even when the field keeps the user's edit.
        if (_syncedName != access.DisplayName)
        {
            _syncedName = access.DisplayName;
            _ = PersistComputerNameAsync(access.DisplayName);
        }
    }

    private void OnShutdownStatusChanged(object? sender, string status) =>
        Dispatcher.UIThread.Post(() => ShutdownStatus = status);

    private async Task PersistComputerNameAsync(string name)
    {
        try { await _settingsService.UpdateAsync(settings => settings.ComputerName = name); }
        catch (Exception) { ComputerNameStatus = "Kiosk adı alındı ancak yerel ayara kaydedilemedi."; }
    }

    /// <summary>
    /// Cancels and replaces the access token before emptying the queue. Jobs already taken by the
    /// worker see cancellation, and new jobs get a live token.
    /// </summary>
    private void ClearDisplay()
    {
        _accessCancellation.Cancel();
        _accessCancellation.Dispose();
        _accessCancellation = new CancellationTokenSource();
        StudentsInClass.Clear(); StudentsLeftToday.Clear(); Classes.Clear(); _school = null;
        StudentImage?.Dispose(); StudentImage = null;
        ParentImage?.Dispose(); ParentImage = null;
        CameraImage?.Dispose(); CameraImage = null;
        LastMessage = "";
        // Drains jobs that have not yet been read, without running them.
        while (_announcementQueue.Reader.TryRead(out _)) { }
    }

    /// <summary>
    /// Classes load first because SetAllAbsences uses _school and SelectedClass.
    /// </summary>
    private async Task HandleTcpMessageAsync(TcpMessage message)
    {
        if (message.School != null)
        {
            _school = message.School;
            await LoadClassesAsync();
        }

        // Announcements are queued only when enabled and only for cards in this computer's scope.
        if (_access?.AnnouncementsEnabled == true && IsNewCardMessage(message, _access))
        {
            await HandleNewAbsencesAsync(message);
        }

        SetAllAbsences(message);
    }

    private async Task LoadClassesAsync()
    {
        Classes.Clear();

        if (_school?.ClassRoom is null)
        {
            SelectedClass = null;
            return;
        }

        foreach (var classRoom in _school.ClassRoom)
            Classes.Add(classRoom);

        // Selects the assigned classroom, or null when no class matches, for example for a manager
        // without a classroom id.
        SelectedClass = Classes.FirstOrDefault(c => c.Id == _access?.ClassroomId);

        await Task.CompletedTask;
    }

    private async Task HandleNewAbsencesAsync(TcpMessage tcpMessage, CancellationToken cancellationToken = default)
    {
        // TryWrite succeeds on an unbounded channel until Dispose completes the writer; after that
        // the job is silently dropped.
        _announcementQueue.Writer.TryWrite(new AnnouncementJob(
            tcpMessage.NameSound,
            tcpMessage.SurnameSound,
            _accessCancellation.Token));

        await Task.CompletedTask;
    }

    /// <summary>
    /// Rebuilds both lists from scratch. Without a school class list or absence data they stay
    /// empty.
    /// </summary>
    private void SetAllAbsences(TcpMessage message)
    {
        StudentsInClass.Clear();
        StudentsLeftToday.Clear();

        if (_school?.ClassRoom is null || message.AllAbsences is null)
            return;

        var allAbsences = message.AllAbsences
            .OrderByDescending(x => x.CreatedDate)
            .ToList();

        // A non-manager with a selected class whose Id is positive sees only that class's rows.
        if (_access?.Role != "Manager" && SelectedClass is not null && SelectedClass.Id > 0)
            allAbsences = message.AllAbsences.Where(x => x.ClassroomId == SelectedClass.Id)
                .OrderByDescending(x => x.CreatedDate)
                .ToList();

        if (_access?.Role != "Manager" && ShowOnlySelectedClass && SelectedClass is not null)
            allAbsences = allAbsences
                .Where(x => x.ClassroomId == SelectedClass.Id)
                .ToList();

        // Each student appears once, in the state chosen by SelectLatestAttendanceState. Action
        // true puts them in the in-class list, false in the left list.
        foreach (var item in allAbsences
                     .GroupBy(item => item.StudentId)
                     .Select(SelectLatestAttendanceState)
                     .OrderByDescending(item => item.CreatedDate)
                     .ToList())
        {
            var classRoom = _school.ClassRoom.FirstOrDefault(x => x.Id == item.ClassroomId);
            // Rows whose classroom is not in the school's class list are skipped.
            if (classRoom is null) continue;
            var student = new StudentListItem
            {
                FullName = (item.Name + " " + item.Surname).Trim(),
                ClassName = classRoom.Name ?? string.Empty,
                TimeText = item.CreatedDate.ToString("HH:mm"),
                StatusText = item.Action ? "Sınıfta" : "Ayrıldı"
            };
            if (item.Action) StudentsInClass.Add(student); else StudentsLeftToday.Add(student);
        }
        // Managers also see staff, one row per PersonnelId; ties on CreatedDate go to the higher
        // Id. Staff who are present join the in-class list.
        if (_access?.Role == "Manager" && message.AllPersonnel != null)
        {
            foreach (var p in message.AllPersonnel
                         .GroupBy(p => p.PersonnelId)
                         .Select(g => g.OrderByDescending(p => p.CreatedDate).ThenByDescending(p => p.Id).First()))
            {
                var person = new StudentListItem
                {
                    FullName = (p.Name + " " + p.Surname).Trim(),
                    ClassName = "Personel",
                    TimeText = p.CreatedDate.ToString("HH:mm"),
                    StatusText = p.Action ? "Okulda" : "Ayrıldı"
                };
                if (p.Action) StudentsInClass.Add(person); else StudentsLeftToday.Add(person);
            }
        }
    }

    /// <summary>
    /// Example: a synchronized row at 09:00 and a pending row at 09:30 return the pending row. A
    /// synchronized row at 09:30 beats a pending row at 09:30, because pending must be strictly
    /// newer. Rows with any other status are used only when neither kind exists.
    /// </summary>
    private static AbsencesStudent SelectLatestAttendanceState(IGrouping<long, AbsencesStudent> group)
    {
        // Blank status counts as synchronized; server rows rank by Id first and CreatedDate
        // second.
        var latestServer = group
            .Where(item => string.IsNullOrWhiteSpace(item.SyncStatus) ||
                           string.Equals(item.SyncStatus, "Synchronized", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.Id)
            .ThenByDescending(item => item.CreatedDate)
            .FirstOrDefault();
        var newestPending = group
            .Where(item => string.Equals(item.SyncStatus, "Pending", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.CreatedDate)
            .FirstOrDefault();
        if (newestPending is not null && (latestServer is null || newestPending.CreatedDate > latestServer.CreatedDate))
            return newestPending;

        // Pending rows remain useful only until the server has an
        // equal or newer state for the same student.
        return latestServer ?? newestPending ?? group.OrderByDescending(item => item.CreatedDate).First();
    }

    private async Task ProcessAnnouncementsAsync(CancellationToken cancellationToken)
    {
        // Lets the constructor finish before the worker starts reading.
        await Task.Yield();
        try
        {
            await foreach (var job in _announcementQueue.Reader.ReadAllAsync(cancellationToken))
            {
                // The access changed after this job was queued.
                if (job.AccessToken.IsCancellationRequested) continue;
                try
                {
                    await _audioPlayerService.PlayAsync(job.NameSound, job.AccessToken);
                    await _audioPlayerService.PlayAsync(job.SurnameSound, job.AccessToken);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Console.WriteLine("Anons çalınamadı: " + ex.Message);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private static Bitmap? CreateBitmap(byte[]? imageBytes)
    {
        // Null or empty bytes give null without attempting to decode.
        if (imageBytes is null || imageBytes.Length == 0) return null;
        try
        {
            using var stream = new MemoryStream(imageBytes);
            return new Bitmap(stream);
        }
        catch (Exception ex)
        {
            // Decode failures are logged and shown as no image rather than thrown into the UI
            // callback.
            Console.WriteLine("Resim oluşturulamadı: " + ex.Message);
            return null;
        }
    }

    public void Dispose()
    {
        // Repeated calls return here, so disposal runs once.
        if (_disposed) return;
        _disposed = true;
        // Unsubscribes first, so no further events post work onto the UI thread.
        if (_shutdown != null) _shutdown.StatusChanged -= OnShutdownStatusChanged;
        _tcpClientService.StatusChanged -= OnStatusChanged;
        _tcpClientService.ConnectionStateChanged -= OnConnectionStateChanged;
        _tcpClientService.MessageReceived -= OnMessageReceived;

        // Completing the writer lets the reader finish; later TryWrite calls fail.
        _announcementQueue.Writer.TryComplete();
        _accessCancellation.Cancel();
        _accessCancellation.Dispose();
        _announcementCancellation.Cancel();
        _announcementCancellation.Dispose();

        StudentImage?.Dispose();
        ParentImage?.Dispose();
        CameraImage?.Dispose();
        StudentImage = null;
        ParentImage = null;
        CameraImage = null;

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// StartAtLogin passes its value as startup, so the start-up registration is applied along with
    /// the saved setting.
    /// </summary>
    partial void OnStartAtLoginChanged(bool value) { if (_preferencesLoaded) _ = SavePreferenceAsync(settings => settings.StartAtLogin = value, value); }
    partial void OnShowOnNewCardChanged(bool value) { if (_preferencesLoaded) _ = SavePreferenceAsync(settings => settings.ShowOnNewCard = value); }
    /// <summary>
    /// Only raises the request; the window mode itself is saved through SaveWindowModeAsync.
    /// </summary>
    partial void OnFullScreenChanged(bool value) { if (_preferencesLoaded) FullScreenRequested?.Invoke(this, value); }

    /// <summary>
    /// Sound bytes for one announcement, plus the access token that was current when it was queued.
    /// </summary>
    private sealed record AnnouncementJob(
        byte[] NameSound,
        byte[] SurnameSound,
        CancellationToken AccessToken);
}
