using System.Collections.Generic;
using System.Linq;
using Godot;
using ButlersMansion.Game.Audio;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.Actions;
using ButlersMansion.Match.Modes;
using ButlersMansion.Match.Items;
using ButlersMansion.Match.Loot;
using ButlersMansion.Match.Maps;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.ServerInfo;
using ButlersMansion.Match.Audio;
using ButlersMansion.Match.Bodies;
using ButlersMansion.Match.Chat;
using ButlersMansion.Match.Chores;
using ButlersMansion.Match.Evidence;
using ButlersMansion.Match.Replication;
using ButlersMansion.Match.Rules;
using ButlersMansion.Match.Scenes;
using ButlersMansion.Match.Wardrobe;
using ButlersMansion.Match.World;
using ButlersMansion.Match.Ui;
using ButlersMansion.Core.Logging;

namespace ButlersMansion.Match;

/// <summary>
/// The central game state container. Per-match. Owns the Players manager and the
/// per-match systems.
/// </summary>
public partial class Match : Node, IAudioRuntimeProvider, IClientInteractionRuntimeProvider, ButlersMansion.Game.World.IClientWorldRuntimeProvider
{
    [Export] public PackedScene? WorldSceneOverride { get; set; }

    /// <summary>
    /// Read in _Ready for the log line, so it must be set before the node enters the tree.
    /// </summary>
    public IGameMode Mode { get; set; } = ModeRegistry.Default;

    // The system properties are set by MatchComposition.Install, in install order.
    public MatchPlayers Players { get; internal set; } = null!;
    public MatchChat Chat { get; internal set; } = null!;
    public ServerInfoSystem ServerInfo { get; internal set; } = null!;
    public GameplayActionFeedback ActionFeedback { get; internal set; } = null!;
    public TransformReplication Transforms { get; internal set; } = null!;
    public EvidenceLedger Evidence { get; internal set; } = null!;
    public FootstepReplication Footsteps { get; internal set; } = null!;
    public MatchAudioPropagation AudioPropagation { get; internal set; } = null!;
    public VoiceReplication Voice { get; internal set; } = null!;
    public InventorySystem Inventory { get; internal set; } = null!;
    public WardrobeSystem Wardrobe { get; internal set; } = null!;
    public WorldObjects WorldObjects { get; internal set; } = null!;
    public ChoreSystem Chores { get; internal set; } = null!;
    public LootSpawnSystem LootSpawns { get; internal set; } = null!;
    public MurderRoundRules Rules { get; internal set; } = null!;
    public RoundAnnouncementAudio Announcements { get; internal set; } = null!;
    public MapSelectionSystem MapSelection { get; internal set; } = null!;
    public MatchSceneDirector SceneDirector { get; internal set; } = null!;
    public BodyPresentationSystem BodyPresentation { get; internal set; } = null!;
    public MatchPhaseMachine PhaseMachine { get; internal set; } = null!;
    public MatchUiRoot Ui { get; internal set; } = null!;
    public Node? World { get; private set; }

    private readonly List<Node> _systems = new();
    private MatchAudioRuntime? _audioRuntime;
    private MatchClientInteractionRuntime? _clientInteractionRuntime;

    /// <summary>
    /// The declared-system registry: every installed system, in install order.
    /// </summary>
    public IReadOnlyList<Node> Systems => _systems;

    /// <summary>
    /// Server-side publish queue that groups state broadcasts made inside one rule transaction.
    /// </summary>
    internal ServerStatePublishQueue ServerStatePublisher { get; } = new();

    /// <summary>
    /// Audio lookups from nodes under the match (the level's emitters, voice) resolve here.
    /// </summary>
    public IAudioRuntime? AudioRuntime => _audioRuntime ??= new MatchAudioRuntime(this);

    /// <summary>
    /// Client interaction lookups from nodes under the match (bell, map slots, ready button,
    /// wardrobe) resolve here.
    /// </summary>
    public IClientInteractionRuntime ClientInteractionRuntime =>
        _clientInteractionRuntime ??= new MatchClientInteractionRuntime(this);

    /// <summary>
    /// World-state lookups from the level's objects (doors, lamps, spots, gramophones) resolve to
    /// the world-object hub.
    /// </summary>
    public ButlersMansion.Game.World.IClientWorldRuntime ClientWorldRuntime => WorldObjects;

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
        MatchComposition.Default.Install(this);
    }

    /// <summary>
    /// Registers a system and adds it as a named child. Called by <see cref="MatchComposition"/>;
    /// the system's _Ready runs here when the match is already in the tree.
    /// </summary>
    internal void InstallSystem(Node system)
    {
        _systems.Add(system);
        AddChild(system);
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
