/*
 * Keeps a chat history and, on displays that are not headless, shows it in a chat view with a
 * notification sound. Messages come from local system and player posts or from chat packets routed
 * by a packet router, and every one goes through a single append step that stores it, shows it and
 * may play a ping. The handshake packet supplies the local peer id, which silences pings for the
 * player's own messages. Messages appended before the view exists are replayed when the UI is
 * built.
 */
using System;
using Godot;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.UI.Audio;
using ButlersMansion.UI.Scaling;

namespace ButlersMansion.UI.Chat;

public partial class ChatService : CanvasLayer
{
    public static ChatService Instance { get; private set; }
    /// <summary>
    /// False while no view exists, such as on headless displays or before _Ready.
    /// </summary>
    public bool IsTyping => _view?.IsTyping == true;

    Control _root;
    ChatView _view;
    UiSoundDeck _sounds;
    IUiScaleService _uiScale;
    PacketRouter _router;
    readonly ChatHistory _history = new(ChatHistory.DefaultCapacity);
    Action<string> _sendCallback;
    /// <summary>
    /// Stays 0 until a handshake is accepted.
    /// </summary>
    int _localPeerId;

    public override void _EnterTree()
    {
        Instance = this;
        Visible = false;
    }

    public override void _Ready()
    {
        Layer = 70;

        if (IsHeadlessDisplay())
            return; // No UI tree on headless displays.

        BuildUi();
    }

    public override void _ExitTree()
    {
        // Instance is cleared only if it still points here, so a newer instance that has already
        // entered the tree keeps its registration.
        UnbindRouter();
        UnbindUiScale();
        _sounds?.Dispose();
        _sounds = null;
        if (Instance == this)
            Instance = null;
    }

    /// <summary>Plugs in scaling and packet transport.</summary>
    public void Configure(IUiScaleService uiScale, PacketRouter router)
    {
        // Reference comparison: passing the same objects again does nothing, so handlers are not
        // registered twice, and passing null just unbinds.
        if (_uiScale != uiScale)
        {
            UnbindUiScale();
            _uiScale = uiScale;
            // Does nothing until BuildUi has created the root, which then registers itself.
            BindUiScale();
        }

        if (_router != router)
        {
            UnbindRouter();
            _router = router;
            BindRouter();
        }
    }

    public void SetSendCallback(Action<string> sendCallback)
    {
        _sendCallback = sendCallback;
        // Stored as well, so a view created later by BuildUi receives it.
        _view?.SetSendCallback(sendCallback);
    }

    public void PostSystem(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return;
        Append(new ChatMessage(ChatMessageKind.System, 0, string.Empty, body, DateTimeOffset.Now, ChatChannel.All));
    }

    public void PostPlayer(int senderPeerId, string senderName, string body, DateTimeOffset serverTimestamp)
    {
        if (string.IsNullOrWhiteSpace(body)) return;
        // The timestamp is used as given, whereas packet timestamps are converted to local time.
        Append(new ChatMessage(ChatMessageKind.Player, senderPeerId, senderName ?? string.Empty, body, serverTimestamp, ChatChannel.All));
    }

    void Append(ChatMessage message)
    {
        _history.Add(message);
        _view?.AppendMessage(message);
        PlayPingIfAppropriate(message);
    }

    /// <summary>Pings on every message except the local player's own, and not while typing.</summary>
    void PlayPingIfAppropriate(ChatMessage message)
    {
        if (_sounds == null)
            return;
        if (IsTyping)
            return;
        // With local peer 5, a Player message from peer 5 is silent but one from peer 7 pings.
        if (message.Kind == ChatMessageKind.Player && message.SenderPeerId == _localPeerId)
            return;
        _sounds.Play(UiSoundKind.ChatMessage);
    }

    void BuildUi()
    {
        // Prevents a second build from adding duplicate roots and views.
        if (_root != null) return;

        _root = new Control { Name = "ChatRoot", MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);
        BindUiScale();

        _view = new ChatView { Name = "ChatView" };
        _root.AddChild(_view);
        _view.SetSendCallback(_sendCallback);
        _sounds = new UiSoundDeck(this);

        // Replays messages posted or received before the view existed.
        foreach (ChatMessage msg in _history.Messages)
            _view.AppendMessage(msg);
    }

    void BindUiScale()
    {
        if (_root != null && _uiScale != null)
            _uiScale.RegisterRoot(_root);
    }

    void UnbindUiScale()
    {
        if (_uiScale != null && _root != null)
            _uiScale.UnregisterRoot(_root);
        // Cleared even when no root was registered, so Configure can assign a new service cleanly.
        _uiScale = null;
    }

    void BindRouter()
    {
        if (_router == null) return;
        _router.OnClient<ChatMessagePacket>(this, OnChatMessage);
        _router.OnClient<HandshakeAcceptedPacket>(this, OnHandshakeAccepted);
    }

    void UnbindRouter()
    {
        _router?.UnsubscribeOwner(this);
        _router = null;
    }

    void OnHandshakeAccepted(HandshakeAcceptedPacket packet)
    {
        _localPeerId = packet.AssignedPeerId;
    }

    void OnChatMessage(ChatMessagePacket packet)
    {
        // Kinds other than player and announcement, including system or unknown values, fall back to System.
        ChatMessageKind kind = packet.Kind switch
        {
            ChatMessagePacket.KindPlayer => ChatMessageKind.Player,
            ChatMessagePacket.KindAnnouncement => ChatMessageKind.Announcement,
            _ => ChatMessageKind.System,
        };
        // Any channel value other than the dead channel is treated as All.
        ChatChannel channel = packet.Channel == ChatMessagePacket.ChannelDead ? ChatChannel.Dead : ChatChannel.All;
        // The packet carries milliseconds since the Unix epoch, which are shown in the local time
        // zone.
        DateTimeOffset ts = DateTimeOffset.FromUnixTimeMilliseconds(packet.ServerTimestampUnixMs).ToLocalTime();
        if (kind == ChatMessageKind.Player)
        {
            Append(new ChatMessage(ChatMessageKind.Player, packet.SenderPeerId, packet.SenderName ?? string.Empty, packet.Body ?? string.Empty, ts, channel));
        }
        else
        {
            Append(new ChatMessage(kind, 0, string.Empty, packet.Body ?? string.Empty, ts, channel));
        }
    }

    static bool IsHeadlessDisplay() => DisplayServer.GetName() == "headless";
}
