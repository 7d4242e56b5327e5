/*
 * Tests the main window and its view model end to end on Avalonia's headless platform. Each test's
 * constructor starts a TcpListener on a free loopback port and points RELAY_ADDRESS at it before
 * any window exists, so the view model connects to the test. Open accepts that connection and
 * returns the register line. Read and Write then exchange one JSON line at a time, and Request and
 * Session drive the view model to a pending request or an approved session. Until polls, because
 * the view model handles relay messages asynchronously.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using RemoteSupport.Client.ViewModels;
using RemoteSupport.Client.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(RemoteSupport.Client.Tests.MainViewModelTests))]

namespace RemoteSupport.Client.Tests;

/// <summary>The window's jobs, with the test's own TcpListener on loopback playing the relay.</summary>
public sealed class MainViewModelTests
{
    /// <summary>
    /// Port 0 lets the system choose a free port, which LocalEndpoint then reports.
    /// </summary>
    private TcpListener _listener = new(IPAddress.Loopback, 0);
    private MainWindow? _window;
    private TcpClient? _client;
    private StreamReader? _reader;

    /// <summary>
    /// The assembly attribute names this class, so this method configures App for headless runs.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public MainViewModelTests()
    {
        _listener.Start();
        // This must come before CreateMainWindow, because the view model reads the variable in a
        // field initializer.
        Environment.SetEnvironmentVariable("RELAY_ADDRESS", _listener.LocalEndpoint.ToString());
    }

    private MainViewModel Vm => (MainViewModel)_window!.DataContext!;

    /// <summary>
    /// Gives the nine digits the view model registers and uses as its chat key.
    /// </summary>
    private string Code => Vm.SessionCode.Replace(" ", "");

    /// <summary>
    /// The expected line is rebuilt on each use, so it always follows the current code.
    /// </summary>
    private string Register => $$"""{"type":"register","code":"{{Code}}"}""";

    [AvaloniaFact]
    public async Task StartRegistersAFreshCodeThatCopyCodeCopies()
    {
        var register = await Open();
        Assert.Equal(Register, register);
        Assert.Matches(@"^\d{3} \d{3} \d{3}$", Vm.SessionCode);
        Assert.Equal($"Relay {_listener.LocalEndpoint}: connected", Vm.ConnectionInfo);
        await Vm.CopyCodeCommand.ExecuteAsync(null);
        Assert.Equal(Code, await _window!.Clipboard!.TryGetTextAsync());
    }

    [AvaloniaFact]
    public async Task CodeCountsDownAndNewCodeRegistersAnother()
    {
        var first = await Open();
        // Waits for the first timer tick to move the countdown below 100.
        await Until(() => Vm.CodeProgress < 100);
        Vm.NewCodeCommand.Execute(null);
        // first holds the old code's line, so inequality shows that NewCode drew a different code.
        Assert.NotEqual(first, Register);
        Assert.Equal(Register, await Read());
        Assert.Equal(100, Vm.CodeProgress);
    }

    [AvaloniaFact]
    public async Task UnreachableOrLostRelayShowsAndNewCodeConnectsAgain()
    {
        var relay = (IPEndPoint)_listener.LocalEndpoint;
        // With the listener stopped, the window's first connect is refused.
        _listener.Stop();
        _window = App.CreateMainWindow();
        await Until(() => Vm.ConnectionInfo.EndsWith("disconnected"));
        // Listening again on the same endpoint keeps the address the view model read still valid.
        _listener = new TcpListener(relay);
        _listener.Start();
        Vm.NewCodeCommand.Execute(null);
        Assert.Equal(Register, await Open());
        await Request();
        // Closing the test's end ends the client's read loop, and Close then drops the pending
        // request.
        _client!.Dispose();
        await Until(() => Vm.ConnectionInfo.EndsWith("disconnected"));
        Assert.False(Vm.IsApprovalPending);
    }

    [AvaloniaFact]
    public async Task RequestCanBeDeniedOrApprovedWithTheChosenPermissions()
    {
        await Open();
        await Request();
        Assert.Equal("Alex Printer will not print", $"{Vm.TechnicianName} {Vm.RequestReason}");
        Vm.DenyCommand.Execute(null);
        // Deny sends its line first, then NewCode registers a fresh code.
        Assert.Equal(["""{"type":"deny"}""", Register], [await Read(), await Read()]);
        Assert.False(Vm.IsApprovalPending);
        await Request();
        Assert.Equal([true, false, false, false], [Vm.AllowScreenView, Vm.AllowInputControl, Vm.AllowFileTransfer, Vm.AllowAdminTerminal]);
        Vm.AllowFileTransfer = true;
        Vm.ApproveCommand.Execute(null);
        // The flags arrive in the order of Approve's anonymous object, with files now true.
        Assert.Equal("""{"type":"approve","screen":true,"input":false,"files":true,"admin":false}""", await Read());
        Assert.True(Vm.IsSessionActive && !Vm.IsApprovalPending);
    }

    [AvaloniaFact]
    public async Task ChatGoesBothWaysEncryptedAndBlankInputIsNotSent()
    {
        await Open();
        await Session();
        // The text box gets focus so that the Enter presses reach it. The blank input sends no
        // line, so the first line read carries the second message.
        _window!.FindDescendantOfType<TextBox>()!.Focus();
        foreach (var input in new[] { " ", "It is on" })
        {
            Vm.ChatInput = input;
            _window!.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        }
        Assert.Equal("It is on", ChatCipher.Decrypt((string)JsonNode.Parse(await Read())!["text"]!, Code));
        Assert.Equal("", Vm.ChatInput);
        // Encrypting with Code, the same key the view model holds, stands in for the technician's
        // side.
        await Write($$"""{"type":"chat","text":"{{ChatCipher.Encrypt("Thanks", Code)}}"}""");
        await Until(() => Vm.ChatMessages.Count == 2);
        // Alex is the technician name that Request sent.
        Assert.Equal(["You: It is on", "Alex: Thanks"], Vm.ChatMessages);
    }

    [AvaloniaFact]
    public async Task EndSessionOrTheTechniciansEndClosesTheSessionAndRegistersANewCode()
    {
        await Open();
        await Session();
        // A message added by hand shows that EndSession clears the chat.
        Vm.ChatMessages.Add("You: Bye");
        Vm.EndSessionCommand.Execute(null);
        Assert.Equal(["""{"type":"end"}""", Register], [await Read(), await Read()]);
        Assert.Empty(Vm.ChatMessages);
        Assert.False(Vm.IsSessionActive);
        await Session();
        // The technician's end makes the view model close the session and register a new code,
        // without replying with an end of its own.
        await Write("""{"type":"end"}""");
        var register = await Read();
        Assert.Equal(Register, register);
        Assert.False(Vm.IsSessionActive);
    }

    /// <summary>
    /// Each use makes a fresh five-second token, so a stuck accept or read fails the test instead
    /// of hanging it.
    /// </summary>
    private static CancellationToken Soon => new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token;

    /// <summary>Opens the main window the way App does, unless open, and returns the client's first line.</summary>
    private async Task<string> Open()
    {
        // A window that a test already created is reused, as the unreachable-relay test does.
        _window ??= App.CreateMainWindow();
        _window.Show();
        _client = await _listener.AcceptTcpClientAsync(Soon);
        _reader = new StreamReader(_client.GetStream());
        return await Read();
    }

    /// <summary>
    /// The result is null only if the client closed the stream.
    /// </summary>
    private async Task<string> Read() => (await _reader!.ReadLineAsync(Soon))!;

    /// <summary>
    /// The newline ends the line for the client's ReadLineAsync.
    /// </summary>
    private ValueTask Write(string line) => _client!.GetStream().WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));

    private async Task Request()
    {
        await Write("""{"type":"request","technician":"Alex","reason":"Printer will not print"}""");
        await Until(() => Vm.IsApprovalPending);
    }

    private async Task Session()
    {
        await Request();
        Vm.ApproveCommand.Execute(null);
        // Consumes the approve line, so the next Read returns whatever follows it.
        await Read();
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 100 times at 50 ms, about five seconds in all. The final assert reports a
        // condition that never became true.
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }
}
