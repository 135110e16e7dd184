using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ZenroFen.Services;
using ZenroFen.ViewModels;
using ZenroFen.Views;

namespace ZenroFen.Tests;

public class KioskJobTests
{
    /// <summary>
    /// The port must be stored before the client is built, which reads it from the settings; the
    /// identity file sits in identityFolder, so passing kiosk.Folder keeps the kiosk's state and
    /// the client's identity together.
    /// </summary>
    private static (MainViewModel Model, TcpClientService Client, RecordingPlayer Player) Connect(KioskProcess kiosk, string identityFolder, MemorySettings? settings = null)
    {
        settings ??= new MemorySettings();
        settings.Settings.KioskPort = kiosk.Port;
        var client = new TcpClientService(settings, Path.Combine(identityFolder, "identity.json"));
        var player = new RecordingPlayer();
        return (new MainViewModel(client, settings, player, startupService: new RecordingStartup()), client, player);
    }

    /// <summary>
    /// Access is sent only after the connection shows, and the helper returns once the label reads
    /// "3-A"; extra switches such as announce=on are appended to the access command.
    /// </summary>
    private static async Task AssignClassroomAsync(KioskProcess kiosk, MainViewModel model, string switches = "")
    {
        await Wait.Until(() => model.IsConnected, "connection");
        kiosk.Send("access role=Classroom class=1 enabled=on " + switches);
        await Wait.Until(() => model.AccessLabel == "3-A", "classroom access");
    }

    [AvaloniaFact]
    public async Task Connects_takes_access_and_reconnects_after_the_kiosk_restarts()
    {
        // ReconnectDelay is static, so this short delay also applies to later tests; it keeps
        // reconnects well inside Wait's 10 seconds.
        TcpClientService.ReconnectDelay = TimeSpan.FromMilliseconds(200);
        var kiosk = new KioskProcess();
        var (model, client, _) = Connect(kiosk, kiosk.Folder);
        await AssignClassroomAsync(kiosk, model);
        Assert.Equal("127.0.0.1", model.ConnectedIpAddress);
        kiosk.Send("access role=Manager");
        await Wait.Until(() => model.AccessLabel == "Yönetici — tüm okul", "manager access");

        kiosk.Dispose();
        await Wait.Until(() => !model.IsConnected, "waiting state");
        // Same state folder and port, so the same kiosk comes back and the client is expected to
        // reconnect to it.
        using var again = new KioskProcess(kiosk.Folder, kiosk.Port);
        await Wait.Until(() => model.IsConnected, "reconnection");
        await client.StopAsync(CancellationToken.None);
    }

    [AvaloniaFact]
    public async Task A_different_kiosk_key_is_refused_after_the_first_contact()
    {
        TcpClientService.ReconnectDelay = TimeSpan.FromMilliseconds(200);
        var identityFolder = Directory.CreateTempSubdirectory("zenrofen-device").FullName;
        var settings = new MemorySettings { Settings = { ClassroomAccessToken = "sınıf-1", SelectedClassroomId = 1 } };
        var wrongToken = new KioskProcess(token: "başka-okul");
        var (model, client, _) = Connect(wrongToken, identityFolder, settings);
        // The first kiosk holds a different token, so the client only gets as far as the refusal
        // status.
        await Wait.Until(() => model.StatusText.EndsWith("Kiosk sınıf anahtarını kanıtlayamadı."), "refused classroom proof");
        wrongToken.Dispose();
        // A matching token on the same port gives the first contact, which the client accepts.
        var kiosk = new KioskProcess(port: wrongToken.Port, token: "sınıf-1");
        await Wait.Until(() => model.IsConnected, "first contact");
        kiosk.Dispose();
        await Wait.Until(() => !model.IsConnected, "waiting state");
        // No folder is given, so this kiosk starts with a fresh state folder although the token
        // matches; after 1.5 s, several 200 ms reconnect rounds, the client must still be
        // disconnected.
        using var other = new KioskProcess(port: kiosk.Port, token: "sınıf-1");
        await Task.Delay(1500);
        Assert.False(model.IsConnected);
        await client.StopAsync(CancellationToken.None);
    }

    [AvaloniaFact]
    public async Task Scans_fill_the_lists_of_the_assigned_classroom_and_announce_name_then_surname()
    {
        using var kiosk = new KioskProcess();
        var (model, client, player) = Connect(kiosk, kiosk.Folder);
        await AssignClassroomAsync(kiosk, model, "announce=on");
        // The sound files hold plain names, which RecordingPlayer decodes, so the played list
        // shows announcement order.
        var sounds = $"name-sound={kiosk.File("n1", "Ayşe")} surname-sound={kiosk.File("s1", "Yılmaz")}";
        kiosk.Send($"scan student=101 in {sounds}");
        kiosk.Send($"scan student=102 out name-sound={kiosk.File("n2", "Mehmet")} surname-sound={kiosk.File("s2", "Kaya")}");
        // Student 201 ends up in neither list and adds no sound, per the assertions below, though
        // its scan carries a name sound.
        kiosk.Send("scan student=201 in name-sound=" + kiosk.File("n3", "Zeynep"));
        await Wait.Until(() => model.StudentsLeftToday.Count == 1 && player.Played.Count >= 4, "two scans");
        Assert.Equal(["Ayşe Yılmaz"], model.StudentsInClass.Select(s => s.FullName));
        Assert.Equal(["Mehmet Kaya"], model.StudentsLeftToday.Select(s => s.FullName));
        // Waits past the four expected sounds so a fifth, unwanted one would show in the
        // comparison.
        await Task.Delay(500);
        Assert.Equal(["Ayşe", "Yılmaz", "Mehmet", "Kaya"], player.Played);

        kiosk.Send("access announce=off");
        // Gives the announce=off access message time to arrive before the next scan.
        await Task.Delay(500);
        kiosk.Send($"scan student=101 out {sounds}");
        await Wait.Until(() => model.StudentsLeftToday.Count == 2, "third scan");
        // After the list shows the third scan, this pause leaves room for a sound that must not
        // come; the count stays 4.
        await Task.Delay(300);
        Assert.Equal(4, player.Played.Count);
        await client.StopAsync(CancellationToken.None);
    }

    [AvaloniaFact]
    public async Task A_new_card_shows_its_pictures_and_brings_the_hidden_window_back()
    {
        using var kiosk = new KioskProcess();
        var settings = new MemorySettings { Settings = { ShowOnNewCard = true } };
        var (model, client, _) = Connect(kiosk, kiosk.Folder, settings);
        var window = new MainWindow(model, settings);
        window.Show();
        await AssignClassroomAsync(kiosk, model);
        window.Hide();
        // Each blank PNG is 2 pixels high and as wide as given, so the student, parent and camera
        // images are told apart by widths 3, 4 and 5.
        string Png(string name, int width)
        {
            var path = Path.Combine(kiosk.Folder, name);
            using var bitmap = new WriteableBitmap(new PixelSize(width, 2), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            bitmap.Save(path);
            return path;
        }
        kiosk.Send($"scan student=101 in student-image={Png("a.png", 3)} parent-image={Png("b.png", 4)} camera-image={Png("c.png", 5)}");
        // The camera image is the last one awaited; the assertion then checks all three widths.
        await Wait.Until(() => model.CameraImage != null, "pictures");
        Assert.Equal([3, 4, 5], new[] { model.StudentImage, model.ParentImage, model.CameraImage }.Select(image => image?.PixelSize.Width));
        // ShowOnNewCard is on, so the scan must make the hidden window visible again.
        Assert.True(window.IsVisible);
        await client.StopAsync(CancellationToken.None);
    }

    [AvaloniaFact]
    public async Task A_rename_is_synced_with_the_kiosk_and_an_empty_name_is_refused()
    {
        using var kiosk = new KioskProcess();
        var (model, client, _) = Connect(kiosk, kiosk.Folder);
        await AssignClassroomAsync(kiosk, model);
        // Renaming is attempted only once the model reports the computer name ready.
        await Wait.Until(() => model.ComputerNameReady, "computer name");
        model.ComputerName = "Sınıf Tahtası";
        await model.SaveComputerNameCommand.ExecuteAsync(null);
        Assert.Equal("Ad kaydedildi ve panelle eşitlendi.", model.ComputerNameStatus);
        // Whitespace only counts as empty and must be refused with the 1–120 character rule.
        model.ComputerName = "  ";
        await model.SaveComputerNameCommand.ExecuteAsync(null);
        Assert.Equal("1–120 karakterlik bir bilgisayar adı girin.", model.ComputerNameStatus);
        await client.StopAsync(CancellationToken.None);
    }
}
