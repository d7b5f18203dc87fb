using System;

namespace ButlersMansion.UI.Chat;

/// <summary>
/// A single row in the chat feed. Kind discriminates how UI should render
/// it (normal player line vs system notice vs action description).
/// </summary>
public sealed record ChatMessage(
    ChatMessageKind Kind,
    int SenderPeerId,
    string SenderName,
    string Body,
    DateTimeOffset Timestamp,
    // Which conversation the line belongs to.
    // `All` means "delivered to every peer".
    ChatChannel Channel = ChatChannel.All);
