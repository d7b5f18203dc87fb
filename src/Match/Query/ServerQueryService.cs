/*
 * Runs the server's HTTP status, metrics and admin endpoints, plus an optional A2S UDP query
 * listener on the same port number. Both read an immutable snapshot that is rebuilt on the game
 * thread. _Ready hooks transport and tick events, builds the first snapshot, loads admin auth and
 * the discovery file, then starts the listeners. _started is set only once those steps have run,
 * so _Process and _ExitTree do nothing otherwise. Listener threads read only the volatile snapshot
 * reference and the metric objects. They hand admin actions to a queue that _Process drains each
 * frame, while the request thread waits up to two seconds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Net;
using System.Text.Json;
using ButlersMansion.Core.Logging;
using ButlersMansion.Match.Phases;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Match.Players;
using ButlersMansion.Network.Transport;
using Godot;

namespace ButlersMansion.Match.Query
{
    /// <summary>
    /// Server-only node that stands up the query and admin endpoints alongside
    /// the game transport. Periodically snapshots immutable state on the network
    /// tick so the background HTTP listener never touches Godot Nodes; admin
    /// actions are marshalled back via <see cref="AdminCommandQueue"/>.
    /// </summary>
    public partial class ServerQueryService : MatchSystem
    {
        /// <summary>
        /// This is how long a request thread blocks while waiting for the game thread to run an
        /// admin action; after that the endpoint answers 504.
        /// </summary>
        private static readonly TimeSpan AdminActionTimeout = TimeSpan.FromSeconds(2);

        // Snapshot is rebuilt at a lower rate than the network tick — status
        // is polled by humans/orchestrators, not by the game loop.
        private const int SnapshotRebuildEveryNTicks = 30;

        /// <summary>
        /// Each listener field stays null when its setup was skipped or threw, which is why
        /// shutdown uses null-conditional calls.
        /// </summary>
        private HttpServer? _httpServer;
        private A2sUdpServer? _a2sServer;
        private DiscoveryFile? _discoveryFile;

        /// <summary>
        /// RebuildSnapshot swaps this reference as a whole; volatile makes each new reference
        /// visible to listener threads that read it without locks, and Empty serves any read before
        /// the first rebuild.
        /// </summary>
        private volatile QuerySnapshot _snapshot = QuerySnapshot.Empty;
        /// <summary>
        /// It starts as the disabled sentinel with no token file, so admin endpoints answer 403
        /// unless _Ready loads a token.
        /// </summary>
        private AdminAuth _adminAuth = new(null);
        private readonly AdminCommandQueue _adminQueue = new();
        /// <summary>
        /// RebuildSnapshot reads join times keyed by peer ID; a player with no entry is reported as
        /// joining when the service started.
        /// </summary>
        private readonly Dictionary<int, DateTimeOffset> _peerJoinTimes = new();
        /// <summary>
        /// Used as the uptime origin and as the fallback join time.
        /// </summary>
        private DateTimeOffset _startedAtUtc;
        /// <summary>
        /// This flag is set only at the end of _Ready, so on a client, or with no query port,
        /// nothing drains the queue and nothing is unsubscribed.
        /// </summary>
        private bool _started;

        /// <summary>
        /// The game thread updates these metric objects in RebuildSnapshot and OnTickCompleted, and
        /// HandleMetrics reads them from the HTTP side.
        /// </summary>
        private readonly PromGauge _gaugeUp = new(
            "bm_up",
            "1 if the server is up");

        private readonly PromGauge _gaugePlayers = new(
            "bm_players",
            "Currently connected players");

        private readonly PromGauge _gaugeMaxPlayers = new(
            "bm_max_players",
            "Configured maximum players");

        private readonly PromGauge _gaugeUptimeSeconds = new(
            "bm_uptime_seconds",
            "Server uptime in seconds");

        /// <summary>
        /// Both counters are overwritten with the transport's cumulative totals on each rebuild;
        /// they are not incremented.
        /// </summary>
        private readonly PromCounter _counterIncoming = new(
            "bm_net_bytes_incoming_total",
            "Total bytes received from clients");

        private readonly PromCounter _counterOutgoing = new(
            "bm_net_bytes_outgoing_total",
            "Total bytes sent to clients");

        /// <summary>
        /// Bucket upper bounds are in seconds, from 1 ms to 250 ms; a 12 ms tick falls under the
        /// 0.015 bound.
        /// </summary>
        private readonly PromHistogram _histTickDuration = new(
            "bm_tick_duration_seconds",
            "Wall-clock duration of one network tick",
            new[] { 0.001, 0.002, 0.005, 0.010, 0.015, 0.020, 0.030, 0.050, 0.100, 0.250 });

        /// <summary>
        /// Events are hooked and the first snapshot is built before any listener starts, so the
        /// first request and the discovery file both see real data rather than the empty snapshot.
        /// </summary>
        public override void _Ready()
        {
            // A client returns here without setting _started, so it hosts no endpoints.
            if (!Services.Transport.IsServer) return;

            QueryConfig config = Services.Runtime.Query;
            // A zero or negative QueryPort turns off the whole service, including the admin
            // endpoints and metrics.
            if (config == null || config.QueryPort <= 0)
            {
                Log.Info("Query", "Query service disabled (no QueryPort configured)");
                return;
            }

            _startedAtUtc = DateTimeOffset.UtcNow;
            // Set once to 1; nothing in this class sets it back.
            _gaugeUp.Set(1);

            // Seed join times for peers already connected before we started
            // listening.
            foreach (int peerId in Services.Transport.ConnectedPeerIds)
                _peerJoinTimes[peerId] = _startedAtUtc;

            // The matching unsubscriptions are in _ExitTree.
            Services.Transport.PeerConnected += OnPeerConnected;
            Services.Transport.PeerDisconnected += OnPeerDisconnected;
            Services.NetworkTick.TickCompleted += OnTickCompleted;

            RebuildSnapshot();

            // A malformed token file must not crash the server — admin is an
            // optional feature; the process still serves queries. Falling back
            // to the disabled sentinel keeps the failure mode safe (no auth =>
            // no admin, not admin-with-wrong-answer).
            try
            {
                _adminAuth = new AdminAuth(config.AdminTokenFile);
            }
            catch (Exception ex)
            {
                Log.Error("Query", $"Failed to load admin token from {config.AdminTokenFile}: {ex.Message}");
                _adminAuth = new AdminAuth(null);
            }

            if (!_adminAuth.IsEnabled)
                Log.Info("Query", "Admin endpoints disabled (no token file configured)");

            // A blank or whitespace DiscoveryDir falls back to the default directory.
            string discoveryDir = !string.IsNullOrWhiteSpace(config.DiscoveryDir)
                ? config.DiscoveryDir
                : DiscoveryFile.ResolveDefaultDir();
            try
            {
                _discoveryFile = new DiscoveryFile(discoveryDir, config.ServerId);
                // The file is written only here, from the initial snapshot, and _ExitTree deletes
                // it.
                _discoveryFile.Write(_snapshot);
                Log.Info("Query", $"Discovery file at {_discoveryFile.Path}");
            }
            catch (Exception ex)
            {
                Log.Warn("Query", $"Discovery file setup failed: {ex.Message}");
            }

            if (!IPAddress.TryParse(config.QueryBind, out IPAddress? bind))
            {
                Log.Error("Query", $"Invalid --query-bind '{config.QueryBind}'; falling back to 0.0.0.0");
                bind = IPAddress.Any;
            }

            try
            {
                // HandleHttp becomes the request callback, so it may touch only the snapshot, the
                // metric objects and the admin queue, never Godot nodes.
                _httpServer = new HttpServer(bind, config.QueryPort, HandleHttp);
                _httpServer.Start();
                Log.Info("Query", $"HTTP listening on http://{bind}:{config.QueryPort}/");
            }
            catch (Exception ex)
            {
                // The failure is only logged; setup continues, so A2S can still start and _started
                // is still set.
                Log.Error("Query", $"HTTP server failed to start: {ex.Message}");
            }

            if (config.A2sEnabled)
            {
                try
                {
                    // A2S binds the same port number over UDP and reads the snapshot through a
                    // delegate, so each query sees the latest reference.
                    _a2sServer = new A2sUdpServer(bind, config.QueryPort, () => _snapshot);
                    _a2sServer.Start();
                    Log.Info("Query", $"A2S UDP listening on udp://{bind}:{config.QueryPort}");
                }
                catch (Exception ex)
                {
                    Log.Error("Query", $"A2S server failed to start: {ex.Message}");
                }
            }

            _started = true;
        }

        public override void _Process(double delta)
        {
            if (!_started) return;
            // Runs queued admin actions on the game thread once per frame; a request thread
            // waiting in TryRunOnMainThread is released when its action finishes here.
            _adminQueue.DrainOnMainThread();
        }

        public override void _ExitTree()
        {
            if (!_started) return;

            // The listeners stop first so no new requests arrive, then the discovery file is
            // removed; each step sits in its own try so one failure does not skip the others or
            // the unsubscribes.
            try { _httpServer?.Stop(); } catch { /* best-effort shutdown */ }
            try { _a2sServer?.Stop(); } catch { /* best-effort shutdown */ }
            try { _discoveryFile?.Delete(); } catch { /* best-effort shutdown */ }

            Services.Transport.PeerConnected -= OnPeerConnected;
            Services.Transport.PeerDisconnected -= OnPeerDisconnected;
            Services.NetworkTick.TickCompleted -= OnTickCompleted;
        }

        private void OnPeerConnected(int peerId)
        {
            // A peer ID that connects again gets a fresh join time, which overwrites any earlier
            // value.
            _peerJoinTimes[peerId] = DateTimeOffset.UtcNow;
        }

        private void OnPeerDisconnected(int peerId)
        {
            _peerJoinTimes.Remove(peerId);
        }

        private void OnTickCompleted(TimeSpan duration)
        {
            // Every tick's duration is recorded, but the snapshot is rebuilt only on tick numbers
            // that are multiples of 30, such as 0, 30 and 60; at a 30 Hz tick rate that is once a
            // second.
            _histTickDuration.Observe(duration.TotalSeconds);
            if (Services.NetworkTick.CurrentTick % SnapshotRebuildEveryNTicks == 0)
                RebuildSnapshot();
        }

        /// <summary>
        /// Captures the current match state into an immutable snapshot.
        /// Game-thread-only — reads Match.Players and the transport's
        /// diagnostics snapshot. The background HTTP/A2S threads just read the
        /// reference afterwards.
        /// </summary>
        private void RebuildSnapshot()
        {
            Match match = Match;
            ButlersMansion.Match.ServerInfo.ServerInfoState info = match.ServerInfo.Info;
            IReadOnlyList<MatchPlayer> players = match.Players.Players;
            QueryConfig config = Services.Runtime.Query;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // PhaseId stays null while there is no phase machine, and /status then reports phase
            // as null.
            string? phaseId = match.PhaseMachine?.Current.Id.ToString();

            // Reading diagnostics once keeps the rebuild self-consistent.
            NetworkDiagnosticsSnapshot diag = Services.Transport.GetDiagnosticsSnapshot();

            // Cumulative metrics: overwrite with the latest totals on each
            // rebuild.
            _counterIncoming.Set(diag.IncomingBytes);
            _counterOutgoing.Set(diag.OutgoingBytes);

            ImmutableArray<QuerySnapshotPlayer>.Builder playerBuilder =
                ImmutableArray.CreateBuilder<QuerySnapshotPlayer>(players.Count);
            foreach (MatchPlayer p in players)
            {
                // A player with no recorded join time is given the service start time.
                DateTimeOffset joinedAt = _peerJoinTimes.TryGetValue(p.PeerId, out DateTimeOffset t)
                    ? t
                    : _startedAtUtc;
                playerBuilder.Add(new QuerySnapshotPlayer(
                    p.PeerId,
                    p.DisplayName,
                    p.IsAlive,
                    p.IsReady,
                    p.IsLeader,
                    joinedAt));
            }

            // The snapshot is built in full before it is assigned, so a listener thread sees
            // either the old snapshot or the new one, never a mix.
            _snapshot = new QuerySnapshot(
                SchemaVersion: 1,
                ServerId: config.ServerId,
                Name: info.Name,
                Description: info.Description,
                BindAddress: info.BindAddress,
                GamePort: info.Port,
                QueryPort: config.QueryPort,
                MaxPlayers: info.MaxPlayers,
                PlayerCount: players.Count,
                TickRateHz: info.TickRateHz,
                BuildVersion: info.BuildVersion,
                GameId: config.GameId,
                SteamAppId: config.SteamAppId,
                UptimeSeconds: (long)(now - _startedAtUtc).TotalSeconds,
                StartedAtUtc: _startedAtUtc,
                PhaseId: phaseId,
                MapName: null,
                Players: playerBuilder.ToImmutable(),
                PublicPlayerNames: config.PublicPlayerNames,
                A2sEnabled: config.A2sEnabled,
                IncomingBytesTotal: diag.IncomingBytes,
                OutgoingBytesTotal: diag.OutgoingBytes,
                PingMs: diag.PingMs,
                PacketLossPercent: diag.PacketLossPercent,
                Pid: System.Environment.ProcessId);

            // Mirror a few derived values into gauges so /metrics reflects
            // the same snapshot the human-readable endpoints report.
            _gaugePlayers.Set(players.Count);
            _gaugeMaxPlayers.Set(info.MaxPlayers);
            // The uptime gauge copies the snapshot's whole-second value, so it moves only on
            // rebuilds, not on each scrape.
            _gaugeUptimeSeconds.Set(_snapshot.UptimeSeconds);
        }

        // ----- HTTP handler -----

        private HttpResponse HandleHttp(HttpRequest req)
        {
            // The query string is dropped before matching, so /status?x=1 routes like /status; the
            // matching is exact and case-sensitive.
            string path = StripQuery(req.Path);

            // Methods are also compared case-sensitively, so a lowercase "get" ends in 404.
            switch (req.Method)
            {
                case "GET":
                    switch (path)
                    {
                        case "/":
                        case "/status":
                            return HandleStatus();
                        case "/health":
                            return HandleHealth();
                        case "/metrics":
                            return HandleMetrics();
                        case "/admin/kick":
                        case "/admin/broadcast":
                        case "/admin/shutdown":
                            // GET on an admin path gets 405 rather than 404, so a caller can tell
                            // that the route exists but needs POST.
                            return HttpResponse.Empty(405, "Method Not Allowed");
                    }
                    break;

                case "POST":
                    switch (path)
                    {
                        case "/admin/kick":
                            return HandleAdminKick(req);
                        case "/admin/broadcast":
                            return HandleAdminBroadcast(req);
                        case "/admin/shutdown":
                            return HandleAdminShutdown(req);
                    }
                    break;
            }

            // Any other method or path, including POST on /status, ends here with 404.
            return HttpResponse.Empty(404, "Not Found");
        }

        private HttpResponse HandleStatus()
        {
            // The volatile field is read once, so the whole response comes from one snapshot even
            // if a rebuild swaps it in the meantime.
            QuerySnapshot snap = _snapshot;
            DateTimeOffset now = DateTimeOffset.UtcNow;

            var players = new List<object>(snap.Players.Length);
            foreach (QuerySnapshotPlayer p in snap.Players)
            {
                // Names are withheld as null unless PublicPlayerNames is set. session_s uses the
                // request time, so it grows between rebuilds while uptime_s does not; a player who
                // joined 90 s before the request shows session_s 90.
                players.Add(new
                {
                    peer_id = p.PeerId,
                    name = snap.PublicPlayerNames ? p.DisplayName : (string?)null,
                    alive = p.IsAlive,
                    ready = p.IsReady,
                    leader = p.IsLeader,
                    joined_at = p.JoinedAtUtc.ToString("O"),
                    session_s = (long)(now - p.JoinedAtUtc).TotalSeconds,
                });
            }

            var body = new
            {
                schema_version = snap.SchemaVersion,
                server_id = snap.ServerId,
                name = snap.Name,
                description = snap.Description,
                bind = snap.BindAddress,
                game_port = snap.GamePort,
                query_port = snap.QueryPort,
                max_players = snap.MaxPlayers,
                player_count = snap.PlayerCount,
                tick_rate_hz = snap.TickRateHz,
                build_version = snap.BuildVersion,
                game_id = snap.GameId,
                steam_app_id = snap.SteamAppId,
                uptime_s = snap.UptimeSeconds,
                started_at_utc = snap.StartedAtUtc.ToString("O"),
                phase = snap.PhaseId,
                map = snap.MapName,
                public_player_names = snap.PublicPlayerNames,
                a2s_enabled = snap.A2sEnabled,
                net = new
                {
                    bytes_in_total = snap.IncomingBytesTotal,
                    bytes_out_total = snap.OutgoingBytesTotal,
                    rtt_ms = snap.PingMs,
                    loss_pct = snap.PacketLossPercent,
                },
                pid = snap.Pid,
                players,
            };

            return HttpResponse.Json(body, 200);
        }

        private static HttpResponse HandleHealth()
        {
            // This answers ok whenever the listener responds; it does not look at match or
            // transport state.
            return HttpResponse.Json(new { status = "ok" }, 200);
        }

        private HttpResponse HandleMetrics()
        {
            var sb = new System.Text.StringBuilder(1024);
            // The output is written from the live metric objects, not from the snapshot, so the
            // histogram can include ticks after the last rebuild.
            PromWriter.WriteGauge(sb, _gaugeUp);
            PromWriter.WriteGauge(sb, _gaugePlayers);
            PromWriter.WriteGauge(sb, _gaugeMaxPlayers);
            PromWriter.WriteGauge(sb, _gaugeUptimeSeconds);
            PromWriter.WriteCounter(sb, _counterIncoming);
            PromWriter.WriteCounter(sb, _counterOutgoing);
            PromWriter.WriteHistogram(sb, _histTickDuration);
            // The content type names the Prometheus text exposition format, version 0.0.4.
            return HttpResponse.Text(
                sb.ToString(),
                200,
                "text/plain; version=0.0.4; charset=utf-8");
        }

        /// <summary>
        /// Lowercase property names mirror the JSON keys; binding is case-insensitive either way,
        /// and grace_seconds is nullable so an absent key differs from 0.
        /// </summary>
        private sealed class KickBody
        {
            // ReSharper disable once InconsistentNaming
            public int peer_id { get; set; }
        }

        private sealed class BroadcastBody
        {
            public string? message { get; set; }
        }

        private sealed class ShutdownBody
        {
            // ReSharper disable once InconsistentNaming
            public int? grace_seconds { get; set; }
        }

        private HttpResponse HandleAdminKick(HttpRequest req)
        {
            // The order is fixed: disabled admin gives 403 before any token check, a bad or
            // missing Authorization header gives 401, and only then is the body parsed.
            if (!_adminAuth.IsEnabled) return HttpResponse.Empty(403, "Admin disabled");
            if (!_adminAuth.Verify(GetHeader(req, "Authorization"))) return HttpResponse.Empty(401, "Unauthorized");

            if (!TryParseJsonBody<KickBody>(req, out KickBody body, out string? bodyError))
                return HttpResponse.Empty(400, bodyError!);

            // A body without peer_id binds to the int default, 0, and that value is passed to the
            // transport.
            int peerId = body.peer_id;
            // DisconnectPeer runs on the game thread, and its bool decides between 404
            // peer_not_found and 200.
            if (!TryRunOnMainThread<bool>(
                    () => Services.Transport.DisconnectPeer(peerId, true),
                    out bool found,
                    out HttpResponse? failure))
            {
                return failure!;
            }

            if (!found) return HttpResponse.Json(new { error = "peer_not_found", peer_id = peerId }, 404);
            return HttpResponse.Json(new { kicked = peerId }, 200);
        }

        private HttpResponse HandleAdminBroadcast(HttpRequest req)
        {
            if (!_adminAuth.IsEnabled) return HttpResponse.Empty(403, "Admin disabled");
            if (!_adminAuth.Verify(GetHeader(req, "Authorization"))) return HttpResponse.Empty(401, "Unauthorized");

            if (!TryParseJsonBody<BroadcastBody>(req, out BroadcastBody body, out string? bodyError))
                return HttpResponse.Empty(400, bodyError!);

            // A null message becomes empty, and surrounding whitespace is trimmed before the
            // length checks.
            string text = (body.message ?? string.Empty).Trim();
            if (text.Length == 0) return HttpResponse.Empty(400, "Empty message");
            // Text longer than 280 UTF-16 code units is cut to the first 280, and the response
            // echoes the text that was actually sent.
            if (text.Length > 280) text = text.Substring(0, 280);

            if (!TryRunOnMainThread(() =>
                {
                    ChatExtensions.BroadcastChatAnnouncement(Services.Transport, text);
                }, out HttpResponse? failure))
            {
                return failure!;
            }

            return HttpResponse.Json(new { broadcast = text }, 200);
        }

        private HttpResponse HandleAdminShutdown(HttpRequest req)
        {
            if (!_adminAuth.IsEnabled) return HttpResponse.Empty(403, "Admin disabled");
            if (!_adminAuth.Verify(GetHeader(req, "Authorization"))) return HttpResponse.Empty(401, "Unauthorized");

            int grace = 2;
            // The grace period defaults to 2 seconds and the body is optional; a missing, invalid
            // or out-of-range value keeps 2, so grace_seconds 90 gives a 2 s countdown.
            if (req.Body.Length > 0
                && TryParseJsonBody<ShutdownBody>(req, out ShutdownBody body, out _)
                && body?.grace_seconds is int g
                && g >= 0 && g <= 60)
            {
                grace = g;
            }

            if (!TryRunOnMainThread(() =>
                {
                    ChatExtensions.BroadcastChatAnnouncement(Services.Transport,
                        $"Server shutting down in {grace}s");
                    // processAlways keeps the timer running while the tree is paused, so a paused
                    // server still quits.
                    GetTree().CreateTimer(grace, processAlways: true)
                        .Timeout += () => GetTree().Quit();
                }, out HttpResponse? failure))
            {
                return failure!;
            }

            // The reply goes out once the timer is scheduled, before the quit happens.
            return HttpResponse.Json(new { shutdown_in_s = grace }, 200);
        }

        /// <summary>
        /// Enqueues <paramref name="action"/> for main-thread execution and
        /// waits (bounded) for the result. Centralises the pattern shared by
        /// every admin endpoint: timeout => 504, exception => 500.
        /// </summary>
        private bool TryRunOnMainThread(Action action, out HttpResponse? failure)
        {
            failure = null;

            // Task.Wait wraps any exception the action throws in an AggregateException, and that
            // is the only case mapped to 500.
            var task = _adminQueue.Submit(action);
            try
            {
                // A timeout reports 504, but nothing here cancels the queued action.
                if (!task.Wait(AdminActionTimeout))
                {
                    failure = HttpResponse.Empty(504, "Timeout");
                    return false;
                }
                return true;
            }
            catch (AggregateException ex)
            {
                // The inner exception carries the action's own error, so its message is logged
                // when there is one.
                Log.Warn("Query", $"Admin action threw: {ex.InnerException?.Message ?? ex.Message}");
                failure = HttpResponse.Empty(500, "Action failed");
                return false;
            }
        }

        private bool TryRunOnMainThread<T>(Func<T> action, out T result, out HttpResponse? failure)
        {
            failure = null;
            // result keeps its default value on every false return.
            result = default!;

            var task = _adminQueue.Submit(action);
            try
            {
                if (!task.Wait(AdminActionTimeout))
                {
                    failure = HttpResponse.Empty(504, "Timeout");
                    return false;
                }
                // Result is read only after Wait has succeeded, so it does not block again.
                result = task.Result;
                return true;
            }
            catch (AggregateException ex)
            {
                Log.Warn("Query", $"Admin action threw: {ex.InnerException?.Message ?? ex.Message}");
                failure = HttpResponse.Empty(500, "Action failed");
                return false;
            }
        }

        /// <summary>
        /// Parses a JSON request body into <typeparamref name="T"/> and
        /// surfaces malformed input as a 400 instead of letting the
        /// background handler thread see the exception.
        /// </summary>
        private static bool TryParseJsonBody<T>(HttpRequest req, out T value, out string? error)
            where T : class
        {
            value = null!;
            error = null;

            // An empty body is rejected before parsing; HandleAdminShutdown checks the length
            // itself first because its body is optional.
            if (req.Body.Length == 0)
            {
                error = "Missing body";
                return false;
            }

            try
            {
                // Names are matched case-insensitively, so PEER_ID or Peer_Id also bind to
                // peer_id.
                value = JsonSerializer.Deserialize<T>(req.Body, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                })!;
                // The JSON literal null deserialises to null instead of throwing, and this check
                // turns it into "Empty JSON".
                if (value == null)
                {
                    error = "Empty JSON";
                    return false;
                }
                return true;
            }
            catch (JsonException ex)
            {
                // Type mismatches, such as a string peer_id, also arrive as JsonException, and the
                // parser's message is returned as the 400 reason.
                error = "Invalid JSON: " + ex.Message;
                return false;
            }
        }

        private static string? GetHeader(HttpRequest req, string name)
        {
            // A missing header gives null, which is passed on to AdminAuth.Verify.
            return req.Headers.TryGetValue(name, out string? value) ? value : null;
        }

        private static string StripQuery(string path)
        {
            // Cuts at the first '?', so /metrics?x=1 becomes /metrics; a path without '?' is
            // returned unchanged.
            int q = path.IndexOf('?');
            return q < 0 ? path : path.Substring(0, q);
        }
    }
}
