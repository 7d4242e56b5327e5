/*
 * Drives the user's side of a support session. A nine-digit code is drawn and registered with a
 * relay over TCP, one JSON object per line, and renewed every ten minutes until a technician's
 * request arrives. ConnectAsync holds one connection until it is lost. NewCode starts that
 * connection when none exists, and otherwise re-registers on it. Incoming request, chat and end
 * messages change the observable state the window binds to, and Approve, Deny and EndSession
 * answer them. The code is also the chat key, so each new code changes the key both sides must
 * use.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RemoteSupport.Client.ViewModels;

/// <summary>The user's side: a one-time code at the relay, the technician's request, the session's chat.</summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The value must be host:port, because ConnectAsync splits it at the colon. It is read once,
    /// when the view model is built.
    /// </summary>
    private readonly string _relayAddress = Environment.GetEnvironmentVariable("RELAY_ADDRESS") ?? "localhost:5050";
    /// <summary>
    /// The timer ticks every second to move CodeProgress. NewCode starts it and Approve stops it.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly TopLevel _owner;
    private TcpClient? _relay;
    private StreamWriter? _writer;
    /// <summary>
    /// _code holds the nine digits without spaces and is what gets registered and used as the chat
    /// key. SessionCode is only the spaced form shown to the user.
    /// </summary>
    private string _code = "";
    private DateTime _issued;

    [ObservableProperty] private string _sessionCode = "";
    [ObservableProperty] private double _codeProgress;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _connectionInfo = "";
    [ObservableProperty] private bool _isSessionActive;
    [ObservableProperty] private bool _isApprovalPending;
    [ObservableProperty] private string _technicianName = "";
    [ObservableProperty] private string _requestReason = "";
    /// <summary>
    /// Only screen view is allowed until the user changes a box, and Approve sends the four flags
    /// as they stand at that moment.
    /// </summary>
    [ObservableProperty] private bool _allowScreenView = true;
    [ObservableProperty] private bool _allowInputControl;
    [ObservableProperty] private bool _allowFileTransfer;
    [ObservableProperty] private bool _allowAdminTerminal;
    [ObservableProperty] private string _chatInput = "";

    public ObservableCollection<string> ChatMessages { get; } = [];

    /// <summary>Only a Windows process that is not elevated can restart elevated.</summary>
    public bool IsAdminModeAvailable { get; } = OperatingSystem.IsWindows() && !Environment.IsPrivilegedProcess;

    public MainViewModel(TopLevel owner)
    {
        _owner = owner;
        // The handler is attached before NewCode starts the timer, so no tick is missed.
        _timer.Tick += (_, _) => Tick();
        NewCode();
    }

    [RelayCommand]
    private void NewCode()
    {
        // The upper bound is exclusive, giving 0 to 999,999,999. D9 pads with zeros, so 4,213
        // becomes 000004213 and every code has nine digits.
        _code = RandomNumberGenerator.GetInt32(1_000_000_000).ToString("D9");
        // For example, 000004213 is shown as 000 004 213.
        SessionCode = $"{_code[..3]} {_code[3..6]} {_code[6..]}";
        _issued = DateTime.UtcNow;
        CodeProgress = 100;
        _timer.Start();
        StatusText = "Read this code to your technician.";
        // With no connection, ConnectAsync sends the first register itself once connected. With a
        // connection, the new code is sent on it. The discarded task runs until the connection
        // ends.
        if (_relay == null)
            _ = ConnectAsync();
        else
            Send(new { type = "register", code = _code });
    }

    [RelayCommand]
    private async Task CopyCode()
    {
        // This copies the unspaced digits rather than the spaced SessionCode.
        await _owner.Clipboard!.SetTextAsync(_code);
        StatusText = "Code copied to the clipboard.";
    }

    [RelayCommand]
    private void Approve()
    {
        // The anonymous object's property order gives the JSON order: type, screen, input, files,
        // admin.
        Send(new { type = "approve", screen = AllowScreenView, input = AllowInputControl, files = AllowFileTransfer, admin = AllowAdminTerminal });
        // This freezes the countdown for the session. Tick would not renew the code anyway while a
        // session is active.
        _timer.Stop();
        IsApprovalPending = false;
        IsSessionActive = true;
        StatusText = $"{TechnicianName} is connected.";
    }

    [RelayCommand]
    private void Deny() => Leave("deny");

    [RelayCommand]
    private void SendChatMessage()
    {
        // Blank or whitespace input is dropped: nothing is sent and nothing is added to the chat.
        if (string.IsNullOrWhiteSpace(ChatInput))
            return;
        // Only ciphertext under the current code goes out. The plain text stays in the local list.
        Send(new { type = "chat", text = ChatCipher.Encrypt(ChatInput, _code) });
        ChatMessages.Add($"You: {ChatInput}");
        ChatInput = "";
    }

    [RelayCommand]
    private void EndSession() => Leave("end");

    [RelayCommand]
    private void OpenSharedFolder()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
        var folder = Path.Combine(documents, "CALRIVIO Shared");
        Directory.CreateDirectory(folder);
        // UseShellExecute hands the folder to the system shell, which opens it in the file
        // manager.
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>
    /// Restarts the same executable through the shell with the runas verb, which asks Windows for
    /// elevation. This instance shuts down only after that start succeeds.
    /// </summary>
    [RelayCommand]
    private void AdminMode()
    {
        // Declining the elevation prompt throws; this instance then stays
        try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" }); }
        catch (System.ComponentModel.Win32Exception) { return; }
        (Application.Current?.ApplicationLifetime as IControlledApplicationLifetime)?.Shutdown();
    }

    private void Tick()
    {
        // A code lives ten minutes
        var left = 1 - (DateTime.UtcNow - _issued) / TimeSpan.FromMinutes(10);
        // left is the fraction of time remaining. Two and a half minutes after issue it is 1 -
        // 0.25 = 0.75, shown as 75. After ten minutes it turns negative and is clamped to 0.
        CodeProgress = Math.Max(0, left * 100);
        // An expired code is kept while a request waits or a session runs, because a new code
        // would change the chat key partway through.
        if (left <= 0 && !IsApprovalPending && !IsSessionActive)
            NewCode();
    }

    /// <summary>Connects, registers the code and handles the relay's messages until the connection is lost.</summary>
    private async Task ConnectAsync()
    {
        // _relay points at the client while the loop runs, so NewCode re-registers instead of
        // connecting a second time. The using block disposes the client when the method ends.
        using var relay = _relay = new TcpClient();
        var hostAndPort = _relayAddress.Split(':');
        try
        {
            // A refused or failed connect throws a SocketException, which the catch below treats
            // as a lost relay.
            await relay.ConnectAsync(hostAndPort[0], int.Parse(hostAndPort[1]));
            // AutoFlush sends each line at once. Until _writer is set, Send does nothing.
            _writer = new StreamWriter(relay.GetStream()) { AutoFlush = true };
            ConnectionInfo = $"Relay {_relayAddress}: connected";
            Send(new { type = "register", code = _code });
            var reader = new StreamReader(relay.GetStream());
            // Each line is one JSON message. ReadLineAsync returns null when the relay closes the
            // stream, which ends the loop.
            while (await reader.ReadLineAsync() is { } line)
                Receive(JsonNode.Parse(line)!);
        }
        catch (Exception e) when (e is SocketException or IOException)
        {
        }
        // This is reached after a closed stream or a caught socket or IO error. Clearing _relay
        // lets the next NewCode connect again, and Close drops any pending request or session.
        _relay = null;
        _writer = null;
        Close();
        ConnectionInfo = $"Relay {_relayAddress}: disconnected";
        StatusText = "Relay unreachable. Press New Code to try again.";
    }

    private void Receive(JsonNode message)
    {
        // Unknown or missing types are ignored.
        switch ((string?)message["type"])
        {
            case "request":
                TechnicianName = (string)message["technician"]!;
                RequestReason = (string)message["reason"]!;
                IsApprovalPending = true;
                StatusText = "A technician asks for access.";
                break;
            case "chat":
                // The technician's lines are labelled with the name taken from the last request
                // and decrypted with the current code.
                ChatMessages.Add($"{TechnicianName}: {ChatCipher.Decrypt((string)message["text"]!, _code)}");
                break;
            case "end":
                Close();
                // Unlike Leave, nothing is sent back. The relay only receives the fresh register
                // from NewCode.
                NewCode();
                break;
        }
    }

    /// <summary>
    /// Anonymous-object property names become JSON keys as written. Without a connection, _writer
    /// is null and the message is dropped.
    /// </summary>
    private void Send(object message)
    {
        // The reading loop notices a lost relay
        try { _writer?.WriteLine(JsonSerializer.Serialize(message)); }
        catch (IOException) { }
    }

    /// <summary>Denies or ends, then starts over with a new code.</summary>
    private void Leave(string type)
    {
        // new { type } names its property type, so Leave("deny") sends {"type":"deny"}, followed
        // by NewCode's register line.
        Send(new { type });
        Close();
        NewCode();
    }

    /// <summary>Closes a pending request or an active session.</summary>
    private void Close()
    {
        // Clearing the chat makes the next session start with an empty history.
        IsApprovalPending = IsSessionActive = false;
        ChatMessages.Clear();
    }
}
