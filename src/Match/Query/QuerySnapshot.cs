using System;
using System.Collections.Immutable;

namespace ButlersMansion.Match.Query;

/// <summary>
/// Immutable, lock-free snapshot of the live match state used by the
/// query provider to construct an A2S response. <br/>
///
/// One instance of this record describes the world at a single moment-
/// the Match layer builds a fresh snapshot on each opt-in publish call
/// (<see cref="QueryStateSink.UpdateState"/>) and atomically swaps it
/// into the sink. Consumers (the query provider, on its polling
/// thread; the dedicated bootstrap, on hot-reload events) read the
/// latest reference without taking any lock-the property is a single
/// reference load and the underlying record is frozen.
/// <br/>
///
/// Why no Godot interop:
/// This record is the testing-friendly half of the seam. The
/// <c>LobbySnapshot</c> → record conversion lives in the bootstrap,
/// which already has the live counts in front of it; the Match layer
/// just hands over a few Godot-free primitives. Record equality makes
/// it trivial to assert "build a snapshot from a known lobby state"
/// without standing up the full Match stack-no Steam, no LiteNetLib,
/// no Godot SceneTree-and a snapshot constructed in a unit test
/// compares equal to one the production publish path produced from
/// the same inputs.
///
/// <br/>
///
/// Schema versioning:
/// <see cref="SchemaVersion"/> carries the same value as
/// <c>SnapshotSchema.CurrentVersion</c> at the time the snapshot was
/// constructed. Future schema bumps add fields with safe defaults;
/// removing or renaming a field requires incrementing the schema
/// version and will surface as a compile break in the reader. The
/// current version is 1; don't change without consulting the provider
/// README first.
/// </summary>
/// <param name="SchemaVersion">
/// Schema version. Always 1 today; the Match layer constructs
/// snapshots tagged with the current <c>SnapshotSchema.CurrentVersion</c>
/// constant.
/// </param>
/// <param name="ServerId">
/// Stable per-instance GUID; matches <c>DedicatedServerPinState.ServerId</c>.
/// Constructed by the bootstrap from the loaded pin record.
/// </param>
/// <param name="Name">
/// Natural-language server name from the launch request. May
/// contain UTF-8 multi-byte characters; the provider's encoding
/// path is responsible for in-band byte-budget trimming.
/// </param>
/// <param name="Description">
/// Free-form description from the launch request. Empty string
/// when the launch request omits the <c>description</c> field;
/// non-null so the provider can encode without a null check.
/// </param>
/// <param name="BindAddress">
/// Configured bind address. Forward-compatible scaffold;
/// currently the bootstrap publishes the empty string because the
/// game does not yet support cross-machine LAN binding. Reserved
/// for when LAN binding lands.
/// </param>
/// <param name="GamePort">UDP port the game transport is listening on.</param>
/// <param name="QueryPort">
/// Configured query port. Forward-compatible scaffold; today this
/// equals <paramref name="GamePort"/> because the provider shares
/// the game socket.
/// </param>
/// <param name="MaxPlayers">
/// Maximum player slots accepted. Equals
/// <c>CoopLobby.MAX_PLAYERS</c>.
/// </param>
/// <param name="PlayerCount">
/// Current connected-and-named player count, including the host.
/// Includes any Joined-connected slots that have not yet reached
/// Ready-the player list is the broader per-row
/// enumeration.
/// </param>
/// <param name="TickRateHz">
/// Configured sim tick rate. Equals <c>CoopLobby.TickRateHz</c>.
/// The launch-request validator clamps to 30-120.
/// </param>
/// <param name="BuildVersion">
/// Game build version. Plumbed from the launch request (which
/// the launcher composes from the app manifest); falls back to
/// <c>ProjectSettings config/version</c> on the bootstrap when
/// the launch request omitted the field. Non-empty in real
/// operation; empty in test fixtures.
/// </param>
/// <param name="GameId">
/// Steam game id. Plumbed from the launch request; falls back to
/// the <c>application/shortname</c> project setting on the
/// bootstrap.
/// </param>
/// <param name="SteamAppId">Steam app id.</param>
/// <param name="UptimeSeconds">
/// Seconds since the bootstrap captured its start timestamp at
/// the top of <c>StartAsDedicated</c>. Updated on each publish;
/// the provider does not compute it (so a hypothetical clock
/// skew between the provider's polling thread and the bootstrap's
/// SceneTree thread does not silently regress).
/// </param>
/// <param name="StartedAtUtc">
/// Wall-clock instant the dedicated bootstrap captured at the
/// top of <c>StartAsDedicated</c>. Used by the
/// <c>/api/health</c> for the basic uptime axis. Defaults to
/// <see cref="DateTimeOffset.UnixEpoch"/> on test fixtures or
/// peer-build snapshots that don't need it.
/// </param>
/// <param name="PhaseId">
/// Phase id-<c>"lobby"</c> in the lobby, <c>"game"</c> after match
/// start, or <c>"between_games"</c> during the post-match cool-
/// down. Plumbed from <c>MatchRoot.PhaseId</c> via the instance
/// converter; reserved on the bootstrap path where
/// the bootstrap doesn't carry a <c>MatchRoot</c> reference yet.
/// </param>
/// <param name="MapName">
/// Forthcoming selected map for the README marker
/// "<c>dev_match_scene.tscn</c>." Null in the empty sentinel.
/// </param>
/// <param name="Players">
/// List of currently-connected players for the player-list
/// provider tag. Defaults to an empty immutable
/// array. The bootstrap snapshot path leaves this
/// empty because the launch-request server-info shape only
/// covers player count, not names; the instance snapshot path
/// populates it by walking
/// <see cref="Lifecycle.LobbySnapshot.Players"/>.
/// </param>
/// <param name="PublicPlayerNames">
/// Privacy flag. <c>true</c>: name/alive/ready/id
/// field flags may be set (when the player count is non-zero).
/// <c>false</c>: the provider suppresses those flags regardless
/// of <paramref name="Players"/>' contents-only the count flag
/// can leak.
/// </param>
/// <param name="A2sEnabled">
/// Whether the provider is currently enabled. Always true when
/// the provider is running; included for diagnostic export so a
/// consuming server can see the configured-or-not state without
/// inferring it from packet receipts.
/// </param>
/// <param name="IncomingBytesTotal">
/// Process-wide diagnostic counter: total bytes received across
/// all offset UDP transports (game + query) since process start.
/// The <c>/api/health</c> surface exports this.
/// </param>
/// <param name="OutgoingBytesTotal">
/// Process-wide diagnostic counter: total bytes sent across all
/// offset UDP transports (game + query) since process start.
/// The <c>/api/health</c> surface exports this.
/// </param>
/// <param name="PingMs">
/// Optional advisory ping in milliseconds. <c>null</c> means
/// "ping is unavailable today"-the game's transport does not
/// expose per-peer ping; the provider omits the ping tag when
/// this is null.
/// </param>
/// <param name="PacketLossPercent">
/// Optional advisory packet-loss percentage. <c>null</c> means
/// "packet-loss rate is unavailable today." Same role as
/// <paramref name="PingMs"/>.
/// </param>
/// <param name="Pid">
/// The dedicated process's own PID (the <c>/api/health</c>
/// surface exports this for diagnostics). Captured at bootstrap
/// via <c>System.Diagnostics.Process.GetCurrentProcess().Id</c>;
/// the Match layer works with a plain integer to stay Godot-free.
/// </param>
public sealed record QuerySnapshot(
    int SchemaVersion,
    string ServerId,
    string Name,
    string Description,
    string BindAddress,
    int GamePort,
    int QueryPort,
    int MaxPlayers,
    int PlayerCount,
    int TickRateHz,
    string BuildVersion,
    string GameId,
    uint SteamAppId,
    long UptimeSeconds,
    DateTimeOffset StartedAtUtc,
    string PhaseId,
    string MapName,
    ImmutableArray<QuerySnapshotPlayer> Players,
    bool PublicPlayerNames,
    bool A2sEnabled,
    long IncomingBytesTotal,
    long OutgoingBytesTotal,
    int? PingMs,
    double? PacketLossPercent,
    int Pid)
{
    /// <summary>
    /// A canonical empty snapshot-used before the bootstrap has
    /// published its first state, and as the test-fixture default.
    /// The Match-layer constructor accepts any record instance; this
    /// constant is offered for callers that haven't yet built a real
    /// snapshot. String fields are <see cref="string.Empty"/> except
    /// PhaseId and MapName, which are null; PingMs and
    /// PacketLossPercent are null; PlayerCount and MaxPlayers are
    /// zero; QueryPort matches GamePort (currently 0 in the empty
    /// sentinel).
    /// </summary>
    public static QuerySnapshot Empty { get; } = new(
        SchemaVersion: 1,
        ServerId: string.Empty,
        Name: string.Empty,
        Description: string.Empty,
        BindAddress: string.Empty,
        GamePort: 0,
        QueryPort: 0,
        MaxPlayers: 0,
        PlayerCount: 0,
        TickRateHz: 0,
        BuildVersion: string.Empty,
        GameId: string.Empty,
        SteamAppId: 0u,
        UptimeSeconds: 0,
        StartedAtUtc: DateTimeOffset.UnixEpoch,
        PhaseId: null,
        MapName: null,
        Players: ImmutableArray<QuerySnapshotPlayer>.Empty,
        PublicPlayerNames: false,
        A2sEnabled: false,
        IncomingBytesTotal: 0,
        OutgoingBytesTotal: 0,
        PingMs: null,
        PacketLossPercent: null,
        Pid: 0);
}
