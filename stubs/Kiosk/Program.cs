/*
 * Stand-in for the school's kiosk (the card reader host that the classroom computers connect to).
 * It listens on 127.0.0.1 only, does the kiosk's half of the session handshake with the app's own
 * ComputerIdentity and ClassroomSessionSecurity, keeps its school, each computer's access and the
 * day's attendance, and is driven by typed commands on its console (type "help").
 * Usage: dotnet run --project stubs/Kiosk -- [--port 5050] [--data stubs/Kiosk/data] [--state folder] [--token T]
 * --data holds school.json (classrooms, students, parents, staff); --state receives the kiosk's key
 * and the computers' access (devices.json), and defaults to --data.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenroFen;
using ZenroFen.Services;

var options = ParseOptions(args);
var port = int.Parse(options.GetValueOrDefault("port", "5050"));
var dataFolder = options.GetValueOrDefault("data", Path.Combine(AppContext.BaseDirectory, "data"));
var stateFolder = options.GetValueOrDefault("state", dataFolder);
var token = options.GetValueOrDefault("token");
var kiosk = new KioskState(dataFolder, stateFolder, token, await ComputerIdentity.LoadAsync(Path.Combine(stateFolder, "kiosk-identity.json")));

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Kiosk stand-in listening on 127.0.0.1:{port}; type \"help\" for commands.");
_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = kiosk.ServeAsync(client);
    }
});

while (Console.ReadLine() is { } line)
{
    if (line.Trim() is "quit" or "exit") break;
    try { Console.WriteLine(await kiosk.RunCommandAsync(line)); }
    catch (Exception exception) { Console.WriteLine("error: " + exception.Message); }
}
listener.Stop();

static Dictionary<string, string> ParseOptions(string[] args)
{
    var result = new Dictionary<string, string>();
    for (var i = 0; i + 1 < args.Length; i += 2) result[args[i].TrimStart('-')] = args[i + 1];
    return result;
}

sealed class KioskState
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    private readonly string _statePath;
    private readonly string? _token;
    private readonly ComputerIdentity _identity;
    private readonly SchoolData _data;
    private readonly Dictionary<string, Device> _devices;
    private readonly List<Connection> _connections = new();
    private readonly List<AbsencesStudent> _absences = new();
    private readonly List<PersonnelAttendance> _personnel = new();
    private readonly object _sync = new();

    public KioskState(string dataFolder, string stateFolder, string? token, ComputerIdentity identity)
    {
        _statePath = Path.Combine(stateFolder, "devices.json");
        _token = token;
        _identity = identity;
        _data = JsonSerializer.Deserialize<SchoolData>(File.ReadAllText(Path.Combine(dataFolder, "school.json")), Json)!;
        _devices = File.Exists(_statePath)
            ? JsonSerializer.Deserialize<Dictionary<string, Device>>(File.ReadAllText(_statePath), Json)!
            : new Dictionary<string, Device>();
    }

    public async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        Connection? connection = null;
        try
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.UTF8);
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            connection = await HandshakeAsync(reader, writer);
            if (connection is null) return;
            lock (_sync) _connections.Add(connection);
            Console.WriteLine($"computer connected: {connection.Device.Access.DisplayName} ({connection.Device.Access.DeviceId})");
            await connection.SendAsync(new TcpMessage { Message = "computer.access", Access = connection.Device.Access, School = _data.School });
            while (await reader.ReadLineAsync() is { } line)
            {
                if (!line.StartsWith("enc:", StringComparison.Ordinal)) { Console.WriteLine("refused an unsealed command"); break; }
                var command = JsonSerializer.Deserialize<TcpCommand>(
                    ClassroomSessionSecurity.Decrypt(Convert.FromBase64String(line[4..]), connection.Key), Json);
                if (command?.Message == "ComputerRename") await RenameAsync(connection, command);
                else Console.WriteLine("unknown command: " + command?.Message);
            }
        }
        catch (Exception exception) { Console.WriteLine("connection ended: " + exception.Message); }
        finally
        {
            if (connection is not null)
            {
                lock (_sync) _connections.Remove(connection);
                Console.WriteLine("computer disconnected: " + connection.Device.Access.DisplayName);
            }
        }
    }

    private async Task<Connection?> HandshakeAsync(StreamReader reader, StreamWriter writer)
    {
        var hello = JsonSerializer.Deserialize<SessionHandshake>(await reader.ReadLineAsync() ?? "", Json)!;
        if (hello.DeviceId is null || hello.PublicKey is null || hello.Nonce is null) return await RefuseAsync(writer, "Eksik tanıtım.");
        var challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var withToken = hello.ClassroomId is not null;
        if (withToken && _token is null) return await RefuseAsync(writer, "Bu kioskta sınıf anahtarı tanımlı değil.");
        await writer.WriteLineAsync(JsonSerializer.Serialize(new SessionHandshake
        {
            Challenge = challenge,
            ServerKey = _identity.PublicKey,
            Signature = _identity.Sign(hello.Nonce),
            Proof = withToken ? ClassroomSessionSecurity.CreateProof(_token!, "kiosk", hello.Nonce) : null
        }));
        var answer = JsonSerializer.Deserialize<SessionHandshake>(await reader.ReadLineAsync() ?? "", Json)!;
        if (!ComputerIdentity.Verify(hello.PublicKey, challenge, answer.Signature ?? ""))
            return await RefuseAsync(writer, "Bilgisayar imzası doğrulanamadı.");
        if (withToken && !ClassroomSessionSecurity.VerifyProof(_token!, "computer", challenge, answer.Proof ?? ""))
            return await RefuseAsync(writer, "Sınıf anahtarı doğrulanamadı.");

        Device device;
        lock (_sync)
        {
            if (_devices.TryGetValue(hello.DeviceId, out var known) && known.PublicKey != hello.PublicKey) device = null!;
            else
            {
                device = known ?? new Device
                {
                    PublicKey = hello.PublicKey,
                    Access = new ComputerAccess { DeviceId = hello.DeviceId, DisplayName = hello.Name ?? hello.DeviceId }
                };
                _devices[hello.DeviceId] = device;
                SaveDevices();
            }
        }
        if (device is null) return await RefuseAsync(writer, "Bu cihaz kimliği başka bir anahtarla kayıtlı.");

        byte[] key;
        if (withToken)
        {
            key = ClassroomSessionSecurity.DeriveSessionKey(_token!, challenge);
            await writer.WriteLineAsync(JsonSerializer.Serialize(new SessionHandshake()));
        }
        else
        {
            key = RandomNumberGenerator.GetBytes(32);
            await writer.WriteLineAsync(JsonSerializer.Serialize(new SessionHandshake { Key = ComputerIdentity.EncryptKey(hello.PublicKey, key) }));
        }
        return new Connection(device, writer, key);
    }

    private static async Task<Connection?> RefuseAsync(StreamWriter writer, string error)
    {
        Console.WriteLine("handshake refused: " + error);
        await writer.WriteLineAsync(JsonSerializer.Serialize(new SessionHandshake { Error = error }));
        return null;
    }

    private async Task RenameAsync(Connection connection, TcpCommand command)
    {
        var access = connection.Device.Access;
        var name = command.DisplayName?.Trim() ?? "";
        string? error = null;
        lock (_sync)
        {
            if (name.Length is 0 or > 120 || name.Any(char.IsControl)) error = "Ad 1–120 karakter olmalı.";
            else if (command.Revision != access.Revision) error = "Ad bu arada değişti; güncel adla yeniden deneyin.";
            else
            {
                access.DisplayName = name;
                access.Revision++;
                SaveDevices();
            }
        }
        Console.WriteLine(error is null ? $"renamed to \"{name}\" (revision {access.Revision})" : "rename refused: " + error);
        var reply = JsonSerializer.Deserialize<ComputerAccess>(JsonSerializer.Serialize(access))!;
        reply.RenameError = error;
        await connection.SendAsync(new TcpMessage { Message = "computer.rename", Access = reply });
    }

    public async Task<string> RunCommandAsync(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        var values = words.Skip(1).Select(word => word.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "");
        switch (words[0])
        {
            case "access": return await ChangeAccessAsync(values);
            case "scan": return await ScanAsync(values);
            case "list":
                lock (_sync)
                    return string.Join(Environment.NewLine, _connections.Select(c => Describe(c.Device.Access))
                        .DefaultIfEmpty("no computer connected")
                        .Concat(_data.School.ClassRoom.Select(room => $"class {room.Id}: {room.Name}, students " +
                            string.Join(", ", (room.Students ?? new()).Select(s => $"{s.Id} {s.Name} {s.Surname}"))))
                        .Append("staff: " + string.Join(", ", _data.Personnel.Select(p => $"{p.Id} {p.Name} {p.Surname}"))));
            default:
                return "commands:" + Environment.NewLine +
                    "  access [role=Pending|Classroom|Manager] [class=<id>] [enabled=on|off] [announce=on|off] [shutdown=on|off] [at=HH:mm]" + Environment.NewLine +
                    "  scan student=<id>|staff=<id> [in|out] [class=<id>] [student-image=file] [parent-image=file] [camera-image=file] [name-sound=file] [surname-sound=file]" + Environment.NewLine +
                    "  list | help | quit   (access and scan go to every connected computer)";
        }
    }

    private async Task<string> ChangeAccessAsync(Dictionary<string, string> values)
    {
        List<Connection> targets;
        lock (_sync)
        {
            targets = _connections.ToList();
            foreach (var access in targets.Select(c => c.Device.Access))
            {
                if (values.TryGetValue("role", out var role)) access.Role = role;
                if (values.TryGetValue("class", out var classText))
                {
                    access.ClassroomId = long.Parse(classText);
                    access.ClassroomName = _data.School.ClassRoom.FirstOrDefault(c => c.Id == access.ClassroomId)?.Name
                        ?? throw new ArgumentException("no class " + classText);
                }
                if (values.TryGetValue("enabled", out var enabled)) access.Enabled = enabled == "on";
                if (values.TryGetValue("announce", out var announce)) access.AnnouncementsEnabled = announce == "on";
                if (values.TryGetValue("shutdown", out var shutdown)) access.AutoShutdownEnabled = shutdown == "on";
                if (values.TryGetValue("at", out var at)) access.AutoShutdownTime = at;
            }
            SaveDevices();
        }
        foreach (var connection in targets)
            await connection.SendAsync(new TcpMessage { Message = "computer.access", Access = connection.Device.Access, School = _data.School });
        return string.Join(Environment.NewLine, targets.Select(c => "sent " + Describe(c.Device.Access)).DefaultIfEmpty("no computer connected"));
    }

    private async Task<string> ScanAsync(Dictionary<string, string> values)
    {
        var action = !values.ContainsKey("out");
        AbsencesStudent? last = null;
        List<Connection> targets;
        lock (_sync)
        {
            if (values.TryGetValue("staff", out var staffText))
            {
                var person = _data.Personnel.First(p => p.Id == long.Parse(staffText));
                _personnel.Add(new PersonnelAttendance
                {
                    Id = _personnel.Count + 1, PersonnelId = person.Id, Name = person.Name, Surname = person.Surname,
                    CreatedDate = DateTime.Now, Action = action, SyncStatus = "Synchronized"
                });
            }
            else
            {
                var studentId = long.Parse(values.GetValueOrDefault("student") ?? throw new ArgumentException("student=<id> or staff=<id> is needed"));
                var student = _data.School.ClassRoom.SelectMany(room => room.Students ?? new()).FirstOrDefault(s => s.Id == studentId)
                    ?? throw new ArgumentException("no student " + studentId);
                var parent = _data.Parents.FirstOrDefault(p => p.Surname == student.Surname);
                last = new AbsencesStudent
                {
                    Id = _absences.Count + 1, CreatedDate = DateTime.Now, SchoolId = _data.School.Id, StudentId = student.Id,
                    ClassroomId = values.TryGetValue("class", out var classText) ? long.Parse(classText) : student.ClassroomId,
                    Name = student.Name, Surname = student.Surname, ParentId = parent?.Id ?? 0, ParentName = parent?.Name ?? "",
                    ParentSurname = parent?.Surname ?? "", ParentType = "Veli", Action = action, Explanation = action ? "Giriş" : "Çıkış"
                };
                _absences.Add(last);
            }
            targets = _connections.ToList();
        }
        TcpMessage MessageFor(Connection connection) => new()
        {
            Message = "NewAbsences",
            Access = connection.Device.Access,
            LastAbsences = last!,
            AllAbsences = _absences.Where(a => a.CreatedDate.Date == DateTime.Today).ToList(),
            AllPersonnel = _personnel.Where(p => p.CreatedDate.Date == DateTime.Today).ToList(),
            School = _data.School,
            StudentImage = ReadFile(values, "student-image"), ParentImage = ReadFile(values, "parent-image"),
            CameraImage = ReadFile(values, "camera-image"), NameSound = ReadFile(values, "name-sound"),
            SurnameSound = ReadFile(values, "surname-sound")
        };
        foreach (var connection in targets) await connection.SendAsync(MessageFor(connection));
        return $"scan sent to {targets.Count} computer(s): " + (last is null ? "staff " + values["staff"] : $"{last.Name} {last.Surname}, class {last.ClassroomId}") + (action ? " in" : " out");
    }

    private static byte[] ReadFile(Dictionary<string, string> values, string key) =>
        values.TryGetValue(key, out var path) ? File.ReadAllBytes(path) : null!;

    private static string Describe(ComputerAccess a) =>
        $"{a.DisplayName} [{a.DeviceId}] role={a.Role} enabled={a.Enabled} class={a.ClassroomId} ({a.ClassroomName}) announce={a.AnnouncementsEnabled} shutdown={a.AutoShutdownEnabled} at={a.AutoShutdownTime} revision={a.Revision}";

    private void SaveDevices() => File.WriteAllText(_statePath, JsonSerializer.Serialize(_devices, Json));

    private sealed class Device
    {
        public string PublicKey { get; set; } = "";
        public ComputerAccess Access { get; set; } = new();
    }

    private sealed record Connection(Device Device, StreamWriter Writer, byte[] Key)
    {
        private readonly SemaphoreSlim _gate = new(1, 1);

        public async Task SendAsync(TcpMessage message)
        {
            await _gate.WaitAsync();
            try { await Writer.WriteLineAsync(ClassroomSessionSecurity.EncryptCommand(JsonSerializer.Serialize(message), Key)); }
            finally { _gate.Release(); }
        }
    }

    private sealed class SchoolData
    {
        public School School { get; set; } = new();
        public List<Parent> Parents { get; set; } = new();
        public List<Parent> Personnel { get; set; } = new();
    }
}
