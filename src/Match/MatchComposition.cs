/*
 * Builds the match's fixed set of system nodes, gives each a fixed node name, and hands each one
 * to the match in the order of the calls below. Most systems are first stored on their typed
 * property on the match through a small setter lambda. Each system is then passed to the match's
 * InstallSystem. The install order is exactly the source order, from Players first to Ui last.
 * Only the outcome-audio system skips the property step.
 */
using System;
using ButlersMansion.Match.Actions;
using ButlersMansion.Match.Audio;
using ButlersMansion.Match.Bodies;
using ButlersMansion.Match.Chat;
using ButlersMansion.Match.Chores;
using ButlersMansion.Match.Evidence;
using ButlersMansion.Match.Items;
using ButlersMansion.Match.Loot;
using ButlersMansion.Match.Maps;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.Replication;
using ButlersMansion.Match.Rules;
using ButlersMansion.Match.Scenes;
using ButlersMansion.Match.ServerInfo;
using ButlersMansion.Match.Ui;
using ButlersMansion.Match.Wardrobe;
using ButlersMansion.Match.World;
using Godot;

namespace ButlersMansion.Match;

/// <summary>
/// Installs the match-owned systems onto a <c>Match</c>. Each system is created and named,
/// assigned to its typed property on the match when it has one, and registered with the
/// match's declared-system registry in a single install pass.
/// </summary>
internal sealed class MatchComposition
{
    /// <summary>
    /// Shared instance; the class holds no fields, so one instance can install onto any number of
    /// matches.
    /// </summary>
    public static MatchComposition Default { get; } = new();

    public void Install(global::ButlersMansion.Match.Match match)
    {
        // A null match throws before any system is created, so a failed call leaves no
        // half-installed systems.
        ArgumentNullException.ThrowIfNull(match);

        // Assigned systems: typed convenience properties plus the declared-system registry.
        InstallAssigned(match, new MatchPlayers { Name = "Players" }, assign: system => match.Players = system);
        InstallAssigned(match, new MatchChat { Name = "Chat" }, assign: system => match.Chat = system);
        InstallAssigned(match, new ServerInfoSystem { Name = "ServerInfo" }, assign: system => match.ServerInfo = system);
        InstallAssigned(match, new GameplayActionFeedback { Name = "ActionFeedback" }, assign: system => match.ActionFeedback = system);
        InstallAssigned(match, new TransformReplication { Name = "Transforms" }, assign: system => match.Transforms = system);
        InstallAssigned(match, new EvidenceLedger { Name = "Evidence" }, assign: system => match.Evidence = system);
        InstallAssigned(match, new FootstepReplication { Name = "FootstepReplication" }, assign: system => match.Footsteps = system);
        InstallAssigned(match, new MatchAudioPropagation { Name = "AudioPropagation" }, assign: system => match.AudioPropagation = system);
        InstallAssigned(match, new VoiceReplication { Name = "VoiceReplication" }, assign: system => match.Voice = system);
        InstallAssigned(match, new InventorySystem { Name = "Inventory" }, assign: system => match.Inventory = system);
        InstallAssigned(match, new WardrobeSystem { Name = "Wardrobe" }, assign: system => match.Wardrobe = system);
        InstallAssigned(match, new WorldObjects { Name = "WorldObjects" }, assign: system => match.WorldObjects = system);
        InstallAssigned(match, new ChoreSystem { Name = "Chores" }, assign: system => match.Chores = system);
        InstallAssigned(match, new LootSpawnSystem { Name = "LootSpawns" }, assign: system => match.LootSpawns = system);
        InstallAssigned(match, new MurderRoundRules { Name = "Rules" }, assign: system => match.Rules = system);
        InstallAssigned(match, new RoundAnnouncementAudio { Name = "Announcements" }, assign: system => match.Announcements = system);
        // Registry-only (no typed property), installed at this point so it keeps its place in the
        // install order.
        InstallUnassigned(match, new RoundOutcomeAudio { Name = "OutcomeAudio" });
        InstallAssigned(match, new MapSelectionSystem { Name = "MapSelection" }, assign: system => match.MapSelection = system);
        InstallAssigned(match, new MatchSceneDirector { Name = "SceneDirector" }, assign: system => match.SceneDirector = system);
        InstallAssigned(match, new BodyPresentationSystem { Name = "BodyPresentation" }, assign: system => match.BodyPresentation = system);
        // The phase machine and UI root come last, after every system they may reach through the
        // match's properties has already been assigned and installed.
        InstallAssigned(match, new MatchPhaseMachine { Name = "PhaseMachine" }, assign: system => match.PhaseMachine = system);
        InstallAssigned(match, new MatchUiRoot { Name = "Ui" }, assign: system => match.Ui = system);
    }

    /// <summary>
    /// The generic parameter keeps the lambda typed to the concrete system, so each property is set
    /// without a cast. The Node constraint matches what InstallSystem accepts.
    /// </summary>
    private static void InstallAssigned<T>(global::ButlersMansion.Match.Match match, T system, Action<T> assign)
        where T : Node
    {
        // The property is set before InstallSystem runs, so the match's typed property already
        // points at the system when installation happens.
        assign(system);
        match.InstallSystem(system);
    }

    /// <summary>
    /// Used only for the outcome-audio system, which has no typed property and is kept solely in
    /// the registry.
    /// </summary>
    private static void InstallUnassigned(global::ButlersMansion.Match.Match match, Node system)
    {
        match.InstallSystem(system);
    }
}
