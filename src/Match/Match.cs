using System.Linq;
using Godot;
using ButlersMansion.Match.Modes;
using ButlersMansion.Match.Items;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.ServerInfo;
using ButlersMansion.Match.Audio;
using ButlersMansion.Match.Chores;
using ButlersMansion.Match.Replication;
using ButlersMansion.Match.Rules;
using ButlersMansion.Match.Scenes;
using ButlersMansion.Match.World;
using ButlersMansion.Match.Ui;
using ButlersMansion.Core.Logging;

namespace ButlersMansion.Match;

/// <summary>
/// The central game state container. Per-match. Owns the Players manager and the
/// per-match systems.
/// </summary>
public partial class Match : Node
{
    [Export] public PackedScene? WorldSceneOverride { get; set; }

    /// <summary>
    /// Read in _Ready for the log line, so it must be set before the node enters the tree.
    /// </summary>
    public IGameMode Mode { get; set; } = ModeRegistry.Default;

    public MatchPlayers Players { get; private set; } = null!;
    public ServerInfoSystem ServerInfo { get; private set; } = null!;
    public TransformReplication Transforms { get; private set; } = null!;
    public FootstepReplication Footsteps { get; private set; } = null!;
    public VoiceReplication Voice { get; private set; } = null!;
    public InventorySystem Inventory { get; private set; } = null!;
    public WorldObjects WorldObjects { get; private set; } = null!;
    public ChoreSystem Chores { get; private set; } = null!;
    public MurderRoundRules Rules { get; private set; } = null!;
    public RoundAnnouncementAudio Announcements { get; private set; } = null!;
    public MatchSceneDirector SceneDirector { get; private set; } = null!;
    public MatchPhaseMachine PhaseMachine { get; private set; } = null!;
    public MatchUiRoot Ui { get; private set; } = null!;
    public Node? World { get; private set; }

    public MatchServices Services { get; init; } = null!;

    /// <summary>RNG seed for this round. Generated on the server by <see cref="ServerBeginRoundRandom"/>.</summary>
    public int RoundSeed { get; private set; }

    /// <summary>
    /// Random source for this round's gameplay systems. Every client instantiates its own Random from the
    /// same seed, so any decision that uses this RNG is replayable across clients as long as they consume
    /// rolls in the same order.
    /// </summary>
    public System.Random RoundRandom { get; private set; } = new System.Random(0);

    /// <summary>Generate a fresh seed on the server and reseed RoundRandom. Call this once when a round is set up,
    /// before any gameplay systems might use the RNG.</summary>
    public void ServerBeginRoundRandom()
    {
        // Random.Shared.Next returns a value from 0 up to int.MaxValue - 1, so the seed is never
        // negative.
        RoundSeed = System.Random.Shared.Next();
        // The same seed gives the same rolls only while every client makes the same calls in the
        // same order; one extra roll on one peer puts all later rolls out of step.
        RoundRandom = new System.Random(RoundSeed);
        Log.Info("Match", $"Round RNG seed={RoundSeed}");
    }

    public override void _Ready()
    {
        // Services is an init-only property, so it can only be set in the object initializer;
        // failing here stops systems being created without transport or other services.
        if (Services is null)
        {
            throw new System.InvalidOperationException(
                $"{nameof(Match)}.{nameof(Services)} must be configured before the Match enters the scene tree.");
        }

        Log.Info("Match", $"Match node entered tree (mode={Mode.Id})");
        // Each system is added as a named child so GetChildren finds it for the prepare reset and
        // its node path is the same on every peer.
        Players = new MatchPlayers { Name = nameof(Players) };
        AddChild(Players);
        ServerInfo = new ServerInfoSystem { Name = nameof(ServerInfo) };
        AddChild(ServerInfo);
        Transforms = new TransformReplication { Name = nameof(Match.Transforms) };
        AddChild(Transforms);
        // These three take the type name rather than the property name, so their node names are
        // FootstepReplication and VoiceReplication, not Footsteps and Voice.
        Footsteps = new FootstepReplication { Name = nameof(FootstepReplication) };
        AddChild(Footsteps);
        Voice = new VoiceReplication { Name = nameof(VoiceReplication) };
        AddChild(Voice);
        Inventory = new InventorySystem { Name = nameof(Match.Inventory) };
        AddChild(Inventory);
        WorldObjects = new WorldObjects { Name = nameof(Match.WorldObjects) };
        AddChild(WorldObjects);
        Chores = new ChoreSystem { Name = nameof(Chores) };
        AddChild(Chores);
        Rules = new MurderRoundRules { Name = nameof(Rules) };
        AddChild(Rules);
        Announcements = new RoundAnnouncementAudio { Name = nameof(Match.Announcements) };
        AddChild(Announcements);
        SceneDirector = new MatchSceneDirector { Name = nameof(Match.SceneDirector) };
        AddChild(SceneDirector);
        PhaseMachine = new MatchPhaseMachine { Name = nameof(Match.PhaseMachine) };
        AddChild(PhaseMachine);
        Ui = new MatchUiRoot { Name = nameof(Match.Ui) };
        AddChild(Ui);
    }

    internal void SetActiveWorld(Node world)
    {
        World = world;
    }

    /// <summary>
    /// On the server, runs <c>ServerResetForPrepare</c> on all <see cref="IServerPrepareResettable"/> match systems. Order is
    /// deterministic (<see cref="IServerPrepareResettable.PrepareResetOrder"/>, then CLR type name).
    /// </summary>
    public void ServerResetForPrepare()
    {
        // Clients skip the reset, so any state these systems keep on clients must come from
        // replication.
        if (!Services.Transport.IsServer)
        {
            return;
        }

        // Only direct children implementing the interface are reset, so a system must be added in
        // _Ready to take part. Sorting by order then type name gives the same sequence on every
        // run, whatever the child order.
        foreach (IServerPrepareResettable? resettable in GetChildren().OfType<IServerPrepareResettable>()
                     .OrderBy(r => r.PrepareResetOrder).ThenBy(r => r.GetType().Name))
        {
            resettable.ServerResetForPrepare();
        }
    }

    public override void _ExitTree()
    {
        Log.Info("Match", "Match node exiting tree");
    }
}
