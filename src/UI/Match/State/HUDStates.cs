/*
 * Immutable record snapshots of what each match HUD panel shows: the meeting, voice activity, the
 * pre-match lobby with its roster rows, and the role reveal. Each panel record has one static
 * default instance (Hidden or Empty) that is created once and shared, so other states can be built
 * from it with `with` expressions instead of by mutation. Records compare by value, but array
 * members such as Roster compare by reference.
 */
using ButlersMansion.Game.Voice;
using ButlersMansion.Match.Roles;
using ButlersMansion.Match.Rules.State;

namespace ButlersMansion.UI.Match.State
{
    public sealed record MeetingHudState(
        bool IsVisible,
        MeetingState State,
        string Title,
        string Message,
        int RemainingSeconds)
    {
        /// <summary>
        /// Single shared instance with IsVisible false, empty strings and zero seconds, so a view
        /// can render it without null checks.
        /// </summary>
        public static MeetingHudState Hidden { get; } = new(
            IsVisible: false,
            State: MeetingState.None,
            Title: string.Empty,
            Message: string.Empty,
            RemainingSeconds: 0);
    }

    public sealed record VoiceHudState(
        bool IsVisible,
        string Text)
    {
        /// <summary>
        /// The init-only transmit properties keep their defaults here: not transmitting, level 0,
        /// Normal mode.
        /// </summary>
        public static VoiceHudState Hidden { get; } = new(false, string.Empty);

        /// <summary>
        /// True while the tracked (local) player is sending voice; false by default.
        /// </summary>
        public bool IsTrackedTransmitting { get; init; }

        /// <summary>
        /// Loudness of the tracked player's outgoing voice, 0 to 1.
        /// </summary>
        public float TransmitLevel01 { get; init; }

        /// <summary>
        /// The mode the tracked player transmits in; Normal unless whispering.
        /// </summary>
        public VoiceSpeechMode TransmitMode { get; init; } = VoiceSpeechMode.Normal;
    }

    public sealed record PrepareHudState(
    bool IsConnected,
    RosterHudItem[] Roster,
    string StatusText,
    string ReadyButtonText,
    bool ReadyButtonDisabled,
    bool ShowBeginMatchButton,
    bool BeginMatchButtonDisabled,
    bool NextReadyValue,
    bool CountdownVisible,
    int CountdownSeconds,
    bool IsStarting)
    {
        /// <summary>
        /// The collection expression gives Roster an empty array rather than null. The ready and
        /// begin-match buttons are both disabled, and begin-match is also hidden.
        /// </summary>
        public static PrepareHudState Empty { get; } =
            new PrepareHudState(
                IsConnected: false,
                Roster: [],
                StatusText: "Disconnected",
                ReadyButtonText: "Ready up",
                ReadyButtonDisabled: true,
                ShowBeginMatchButton: false,
                BeginMatchButtonDisabled: true,
                NextReadyValue: true,
                CountdownVisible: false,
                CountdownSeconds: 0,
                IsStarting: false);
    }

    /// <summary>
    /// One lobby roster row; IsSelf and IsLeader are independent flags, so one row can set both.
    /// </summary>
    public sealed record RosterHudItem(
        int PeerId,
        string DisplayName,
        bool IsLeader,
        bool IsReady,
        bool IsSelf,
        string Label);

    /// <summary>
    /// In Empty, BeginActionButtonDisabled is false while ShowBeginActionButton is false, so only
    /// the Show flag hides the button.
    /// </summary>
    public sealed record RoleRevealHudState(
        Role Role,
        string RoleText,
        string HintText,
        bool ShowBeginActionButton,
        bool BeginActionButtonDisabled)
    {
        /// <summary>
        /// Role is Unassigned until the grant arrives; RoleText carries the still-assigning
        /// message.
        /// </summary>
        public static RoleRevealHudState Empty { get; } = new(
            Role: Role.Unassigned,
            RoleText: "Assigning role...",
            HintText: "Waiting for the leader to begin action...",
            ShowBeginActionButton: false,
            BeginActionButtonDisabled: false);
    }
}
