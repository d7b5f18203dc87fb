/*
 * Runs the match's phase state machine. The server owns every transition and broadcasts each new
 * phase together with its serialized state, while clients only mirror what arrives in packets or
 * snapshots. The four phases are built once in the constructor and looked up by id. Current starts
 * at Prepare but is entered only on the server in _Ready, or on a client when its first state is
 * applied, and _entered tracks this. Leader-only packets either advance along the mode's
 * PhaseSequence or reset to Prepare. Each network tick forwards to the current phase's OnTick once
 * that phase has been entered.
 */
using ButlersMansion.Core.Logging;
using ButlersMansion.Match.Scenes;
using ButlersMansion.Network;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Sessions;

namespace ButlersMansion.Match.Phases;

public partial class MatchPhaseMachine : MatchSystem, ISnapshotContributor
{
    public string SnapshotKey => "match_phase";
    public int    SnapshotOrder => 60;

    private readonly Dictionary<MatchPhase, IMatchPhase> _phases = new();

    public IMatchPhase Current { get; private set; } = null!;

    public event Action<MatchPhase>? PhaseChanged;

    public MatchPhaseMachine()
    {
        Register(new PreparePhase());
        Register(new RoleRevealPhase());
        Register(new ActionPhase());
        Register(new ResultPhase());

        // Current is non-null from construction on, yet nothing is entered here. Enter waits for
        // _Ready on the server, or for the first applied state on a client.
        Current = _phases[MatchPhase.Prepare];
    }


    private Match _match = null!;
    /// <summary>
    /// True while Current has had Enter called without a matching Exit. It gates ticking, the Exit
    /// on teardown and first-time entry on clients.
    /// </summary>
    private bool  _entered;


    public override void _Ready()
    {
        _match = Match;

        // A client leaves Current unentered here until ApplyPhase learns the real phase from the
        // server.
        if (Services.Transport.IsServer)
        {
            Current.Enter(_match);
            _entered = true;
            Log.Info("MatchPhase", $"Server entered {Current.Id}");
        }

        Services.PacketRouter.OnServer<AdvancePhaseRequestPacket>(this, (peerId, _) => HandleAdvanceRequest(peerId));
        Services.PacketRouter.OnServer<ResetToPrepareRequestPacket>(this, (peerId, _) => HandleResetToPrepareRequest(peerId));
        Services.PacketRouter.OnClient<MatchPhaseChangedPacket>(this, HandlePhaseChanged);

        Services.NetworkTick.Tick += OnTick;
    }

    public override void _ExitTree()
    {
        Services.PacketRouter.UnsubscribeOwner(this);
        Services.NetworkTick.Tick -= OnTick;

        if (_entered)
        {
            Current.Exit(_match);
            _entered = false;
        }
    }

    public bool TransitionTo(MatchPhase phaseId)
    {
        if (!Services.Transport.IsServer)
        {
            Log.Warn("MatchPhase", $"Client tried to TransitionTo({phaseId}); ignoring");
            return false;
        }

        if (!_phases.TryGetValue(phaseId, out var newPhase))
        {
            Log.Warn("MatchPhase", $"Unknown phase {phaseId}");
            return false;
        }

        // Asking for the phase already current returns false, so the same phase never runs Exit
        // then Enter back to back.
        if (Current.Id == phaseId)
        {
            return false;
        }

        Log.Info("MatchPhase", $"Transition {Current.Id} -> {phaseId}");

        Current.Exit(_match);
        Current = newPhase;

        // Going back to Prepare clears every player's ready flag and role before
        // PreparePhase.Enter does its own reset.
        if (phaseId == MatchPhase.Prepare)
        {
            _match.Players.ServerClearReadyAndRoles();
        }

        Current.Enter(_match);

        // Local listeners fire before the broadcast, and the packet carries the state the new
        // phase writes right after its Enter.
        PhaseChanged?.Invoke(phaseId);
        Services.Transport.BroadcastPacket(new MatchPhaseChangedPacket
        {
            Phase = (byte)phaseId,
            State = Current.WriteState(),
        });
        return true;
    }

    public void BroadcastCurrentState()
    {
        if (!Services.Transport.IsServer)
        {
            return;
        }

        Services.Transport.BroadcastPacket(new MatchPhaseChangedPacket
        {
            Phase = (byte)Current.Id,
            State = Current.WriteState(),
        });
    }

    /// <summary>
    /// The snapshot is one byte of phase id followed by the phase's raw state. A 12-byte Prepare
    /// state gives a 13-byte snapshot, and an empty state gives 1 byte.
    /// </summary>
    public byte[] WriteSnapshot()
    {
        var stateRaw = Current.WriteState();
        var combined = new byte[1 + stateRaw.Length];
        combined[0] = (byte)Current.Id;
        if (stateRaw.Length > 0)
        {
            System.Buffer.BlockCopy(stateRaw, 0, combined, 1, stateRaw.Length);
        }
        return combined;
    }

    public void ReadSnapshot(byte[] data)
    {
        if (data.Length < 1)
        {
            Log.Warn("MatchPhase", "Empty match_phase snapshot");
            return;
        }
        var phaseId = (MatchPhase)data[0];
        // The range copy hands the phase only the bytes after the id, so a 1-byte snapshot yields
        // an empty state.
        var state   = data.Length > 1 ? data[1..] : System.Array.Empty<byte>();

        ApplyPhase(phaseId, state);
    }

    private void Register(IMatchPhase phase) => _phases[phase.Id] = phase;

    private void ApplyPhase(MatchPhase phaseId, byte[] state)
    {
        if (!_phases.TryGetValue(phaseId, out var newPhase))
        {
            Log.Warn("MatchPhase", $"Cannot apply unknown phase {phaseId}");
            return;
        }

        // On a client's first apply the phase is entered directly, with no Exit for the
        // constructor-time Prepare, since that phase was never entered.
        if (!_entered)
        {
            Current = newPhase;
            Current.Enter(_match);
            _entered = true;
            Log.Info("MatchPhase", $"Client entered {Current.Id}");
        }
        else if (!ReferenceEquals(Current, newPhase))
        {
            Log.Info("MatchPhase", $"Client transition {Current.Id} -> {phaseId}");
            Current.Exit(_match);
            Current = newPhase;
            Current.Enter(_match);
        }

        // ReadState and PhaseChanged run even when the phase is unchanged. This lets repeated
        // broadcasts, such as Prepare's countdown updates, refresh state without re-entering the
        // phase.
        Current.ReadState(state);
        PhaseChanged?.Invoke(phaseId);
    }

    private void OnTick()
    {
        if (!_entered)
        {
            return;
        }
        Current.OnTick(_match);
    }

    private void HandlePhaseChanged(MatchPhaseChangedPacket changed)
    {
        // The server ignores this packet and changes phase only through TransitionTo.
        if (Services.Transport.IsServer)
        {
            return;
        }

        ApplyPhase((MatchPhase)changed.Phase, changed.State ?? Array.Empty<byte>());
    }

    private void HandleAdvanceRequest(int peerId)
    {
        if (peerId != _match.Players.LeaderPeerId)
        {
            Log.Warn("MatchPhase", $"Peer {peerId} requested advance but is not leader");
            return;
        }
        // Prepare leaves only through its countdown and mansion scene switch, which call
        // TransitionTo(RoleReveal) directly.
        if (Current.Id == MatchPhase.Prepare)
        {
            Log.Warn("MatchPhase", "Prepare advances through the ready countdown, not a manual advance request");
            return;
        }
        // In mafia the sequence ends at Action. An advance from Action, or from Result (which is
        // not in the sequence), therefore finds no target.
        var next = NextPhase(Current.Id);
        if (next is null)
        {
            Log.Warn("MatchPhase", $"No advance target from {Current.Id} in mode '{_match.Mode.Id}'");
            return;
        }
        TransitionTo(next.Value);
    }

    private void HandleResetToPrepareRequest(int peerId)
    {
        if (peerId != _match.Players.LeaderPeerId)
        {
            Log.Warn("MatchPhase", $"Peer {peerId} requested reset but is not leader");
            return;
        }

        if (Current.Id == MatchPhase.Prepare)
        {
            return;
        }

        TransitionTo(MatchPhase.Prepare);
    }

    private MatchPhase? NextPhase(MatchPhase current)
    {
        var seq = _match.Mode.PhaseSequence;
        var idx = Array.IndexOf(seq, current);
        // IndexOf gives -1 for a phase outside the sequence, and the last entry has no successor;
        // both cases return null. With Prepare, RoleReveal, Action, the phase RoleReveal maps to
        // Action.
        return idx >= 0 && idx < seq.Length - 1 ? seq[idx + 1] : null;
    }
}
