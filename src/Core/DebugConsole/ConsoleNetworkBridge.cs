/*
 * Relays debug console commands between client and server: a client's "server" command is quoted,
 * checked and sent with a sequence number, and the server validates, rate-limits, runs and answers
 * it under that number. Handlers are registered with the packet router and the console when the
 * node is ready, and all are removed by owner when it leaves the tree. The server can also push
 * log messages to every client, which add them to their own console.
 */
using Godot;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Transport;
using System;
using System.Collections.Generic;

namespace ButlersMansion.Core.DebugConsole;

/// <summary>
/// Optional bridge that routes console commands to the server.
///
/// The built-in command system is local-only. With this bridge installed:
/// - a client can type: server <command>
/// - the server executes it and returns the result as a response
/// - the server can broadcast lifecycle/warning messages to clients
/// </summary>
public partial class ConsoleNetworkBridge : Node
{
    /// <summary>
    /// Commands sent to the server, keyed by sequence; an entry is removed once its response
    /// arrives.
    /// </summary>
    private readonly Dictionary<uint, string> _pending = new();
    /// <summary>
    /// Time of each peer's last accepted remote command, used by the rate limit and cleared when
    /// the peer disconnects.
    /// </summary>
    private readonly Dictionary<int, ulong> _lastRemoteCommandAtMs = new();
    private const int MaxRemoteCommandLength = 512;
    private const ulong RemoteCommandThrottleMs = 250;
    private uint _nextSequence = 1;

    public static ConsoleNetworkBridge? Instance { get; private set; }

    public override void _EnterTree() => Instance = this;

    public override void _Ready()
    {
        PacketRouter.Instance.OnServer<ConsoleCommandRequestPacket>(this, HandleServerCommandRequest);
        PacketRouter.Instance.OnClient<ConsoleCommandResponsePacket>(this, HandleClientCommandResponse);
        PacketRouter.Instance.OnClient<ServerConsoleMessagePacket>(this, HandleServerConsoleMessage);

        NetTransport.Instance.PeerDisconnected += OnPeerDisconnected;

        ConsoleService.Instance?.Commands.Register(this, new DelegateConsoleCommand(
            "server",
            "Runs a command on the connected server.",
            SendServerCommand,
            ConsoleCommandFlags.LocalOnly));
    }

    public override void _ExitTree()
    {
        ConsoleService.Instance?.Commands.UnregisterOwner(this);
        PacketRouter.Instance.UnsubscribeOwner(this);
        NetTransport.Instance.PeerDisconnected -= OnPeerDisconnected;
        // Cleared only if this node is still the instance, so a bridge that entered the tree later
        // is left in place.
        if (Instance == this) Instance = null;
    }

    /// <summary>Broadcasts a console/log message to all clients. Server only.</summary>
    public void BroadcastServerMessage(ConsoleEntrySeverity severity, string source, string message)
    {
        if (!NetTransport.Instance.IsServer) return;
        NetTransport.Instance.BroadcastPacket(new ServerConsoleMessagePacket
        {
            Severity = (byte)severity,
            Source   = source,
            Message  = message
        });
    }

    // ── Client -> server ─────────────────────────────────────────

    private ConsoleCommandResult SendServerCommand(ConsoleCommandContext context, string[] args)
    {
        if (args.Length == 0)
            return ConsoleCommandResult.Fail("usage: server <command>");

        // Each argument is quoted where needed so the server splits the text back into the same
        // arguments, e.g. args [say, hello world] give: say "hello world".
        string commandText = string.Join(' ', Array.ConvertAll(args, QuoteArgument)).Trim();
        if (commandText.Length == 0)
            return ConsoleCommandResult.Fail("usage: server <command>");

        // The limit is checked after quoting, so added quotes and escapes count toward the 512
        // characters.
        if (commandText.Length > MaxRemoteCommandLength)
            return ConsoleCommandResult.Fail($"server: command exceeds {MaxRemoteCommandLength} characters.");

        NetTransport transport = NetTransport.Instance;
        // Offline/listen-server host can execute directly. There is still a server authority. A
        // listen host serves its lobby over loopback, so the ENet transport is idle there.
        bool listenHost = !transport.IsActive && App.AppBootstrap.Instance?.Mode == App.AppMode.ListenHost;
        // A server or listen host runs the text through its own console as a local command with
        // peer -1.
        if (transport.IsServer || listenHost)
            return context.Console.ExecuteCommand(commandText, ConsoleCommandOrigin.Local, -1, true);

        if (!transport.IsActive)
            return ConsoleCommandResult.Fail("server: not connected.");

        // The post-increment hands out the current value; if the counter wraps from uint.MaxValue
        // to 0 it restarts at 1, so 0 is never issued.
        uint sequence = _nextSequence++;
        if (_nextSequence == 0) _nextSequence = 1;
        _pending[sequence] = commandText;

        transport.SendPacketToServer(new ConsoleCommandRequestPacket
        {
            Sequence = sequence,
            Command  = commandText
        });

        return ConsoleCommandResult.Ok($"sent server command #{sequence}: {commandText}");
    }

    /// <summary>Server receives a client command, executes it, and replies.</summary>
    private void HandleServerCommandRequest(int peerId, ConsoleCommandRequestPacket packet)
    {
        if (!NetTransport.Instance.IsServer) return;

        // A null command is treated as empty, so it fails validation instead of throwing.
        string commandText = (packet.Command ?? string.Empty).Trim();
        string? validationError = ValidateRemoteCommand(peerId, commandText);
        if (validationError is not null)
        {
            SendResponse(peerId, packet.Sequence, ConsoleCommandResult.Fail(validationError));
            return;
        }

        ConsoleService.Instance?.AddEntry(
            ConsoleEntrySeverity.System,
            "Remote",
            $"peer {peerId}> {commandText}",
            peerId);

        ConsoleCommandResult result = ConsoleService.Instance?.ExecuteCommand(commandText, ConsoleCommandOrigin.RemoteClient, peerId, true)
            ?? ConsoleCommandResult.Fail("Console service is unavailable.");

        SendResponse(peerId, packet.Sequence, result);
    }

    private string? ValidateRemoteCommand(int peerId, string commandText)
    {
        // The empty and length checks come before the rate limit, so a rejected text does not
        // update the peer's timestamp.
        if (commandText.Length == 0) return "server: empty command.";
        if (commandText.Length > MaxRemoteCommandLength) return $"server: command exceeds {MaxRemoteCommandLength} characters.";

        ulong now = Time.GetTicksMsec();
        // Only accepted commands record a time, e.g. commands at 0, 100 and 300 ms: the one at 100
        // is rejected (100 < 250) and the one at 300 is accepted (300 - 0 >= 250).
        if (_lastRemoteCommandAtMs.TryGetValue(peerId, out ulong last) && now - last < RemoteCommandThrottleMs)
            return "server: command rate limit exceeded.";
        _lastRemoteCommandAtMs[peerId] = now;

        return null;
    }

    private static void SendResponse(int peerId, uint sequence, ConsoleCommandResult result)
    {
        // A result with no lines still sends one, "OK" or "Command failed.", so the client always
        // shows something.
        string[] lines = result.Lines.Length == 0
            ? new[] { result.Success ? "OK" : "Command failed." } : result.Lines;

        NetTransport.Instance.SendPacket(peerId, new ConsoleCommandResponsePacket
        {
            Sequence = sequence,
            Success  = result.Success,
            Lines    = lines
        });
    }

    // ── Server -> client ─────────────────────────────────────────

    private void HandleClientCommandResponse(ConsoleCommandResponsePacket packet)
    {
        if (NetTransport.Instance.IsServer) return;

        // The response is shown whether or not its sequence was still pending.
        _pending.Remove(packet.Sequence);

        var result = new ConsoleCommandResult(packet.Success, packet.Lines ?? Array.Empty<string>());
        ConsoleService.Instance?.AppendResult(result, $"Server #{packet.Sequence}");
    }

    private void HandleServerConsoleMessage(ServerConsoleMessagePacket packet)
    {
        if (NetTransport.Instance.IsServer) return;

        // The byte is cast straight back to the severity enum the server sent.
        var severity = (ConsoleEntrySeverity)packet.Severity;
        ConsoleService.Instance?.AddEntry(severity, packet.Source, packet.Message, -1);
    }

    // The server tokenizes the text again: an argument that is empty or holds whitespace or a
    // quote is quoted, with its quotes and backslashes escaped, so it comes back as one token.
    private static string QuoteArgument(string arg)
        => arg.Length > 0 && !arg.Any(c => char.IsWhiteSpace(c) || c == '"')
            ? arg
            : $"\"{arg.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"";

    private void OnPeerDisconnected(int peerId)
    {
        // Dropping the entry lets a peer that reconnects with the same id start without a wait.
        _lastRemoteCommandAtMs.Remove(peerId);
    }
}
