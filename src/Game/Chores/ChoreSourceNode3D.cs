/*
 * Abstract base for chore nodes placed in a Godot scene. Exported fields hold identity and
 * assignment settings, and Definition copies them into a new ChoreDefinition on every read.
 * Subclasses supply DefinitionId and build the server chore. At runtime, _Ready fixes the chore id
 * and creates an event relay bound to the owning match; _ExitTree unbinds it and _EnterTree binds
 * it again on re-entry, while editor runs skip all of this. The part registry starts as Empty, so
 * part and server lookups fail until SetChorePartRegistry supplies a real one.
 */
using System;
using System.Collections.Generic;
using ButlersMansion.Game.World;
using ButlersMansion.Match.Chores;
using ButlersMansion.Match.World;
using Godot;

namespace ButlersMansion.Game.Chores;

public abstract partial class ChoreSourceNode3D : Node3D, IChoreSource, IWorldObjectEventEmitter {
    /// <summary>
    /// Godot derives the EventFired signal from this delegate's name, and the relay raises it with
    /// each event key.
    /// </summary>
    [Signal]
    public delegate void EventFiredEventHandler(string eventKey);

    [ExportGroup("Chore Identity")]
    [Export]
    public string ChoreId { get; set; } = string.Empty;

    [Export]
    public string DisplayName { get; set; } = string.Empty;

    [ExportGroup("Assignment")]
    [Export]
    public int Difficulty { get; set; } = 1;

    [Export]
    public float EstimatedSeconds { get; set; } = 30.0f;

    private WorldObjectEventRelay? _eventRelay;
    private ChorePartRegistry _partRegistry = ChorePartRegistry.Empty;
    /// <summary>
    /// This stays null until the id is first resolved; after that, the cached value is kept even if
    /// ChoreId changes.
    /// </summary>
    private string? _effectiveChoreId;

    protected abstract string DefinitionId { get; }
    protected ChorePartRegistry ChoreParts => _partRegistry;
    protected virtual ChoreCategory Category => ChoreCategory.General;
    protected virtual string[] RequiredCapabilities => Array.Empty<string>();
    protected virtual ChoreAssignmentPolicy AssignmentPolicy => ChoreAssignmentPolicy.Exclusive;
    protected virtual ChoreCreditPolicy CreditPolicy => ChoreCreditPolicy.AssignedActorOnly;
    protected virtual bool IsAssignable => true;
    public string EffectiveChoreId => _effectiveChoreId ??= SceneIdentity.Resolve(this, ChoreId, "chore");
    /// <summary>
    /// Both interfaces expose the resolved id, so ChoreSceneIdentity hands it to parts beneath this
    /// node, and relay events carry the same id.
    /// </summary>
    string IChoreSource.ChoreId => EffectiveChoreId;
    string IWorldObjectEventEmitter.ObjectId => EffectiveChoreId;

    public ChoreDefinition Definition => new() {
        InstanceId = EffectiveChoreId,
        DefinitionId = DefinitionId,
        DisplayName = DisplayName,
        Category = Category,
        Difficulty = Difficulty,
        EstimatedSeconds = EstimatedSeconds,
        RequiredCapabilities = RequiredCapabilities,
        AssignmentPolicy = AssignmentPolicy,
        CreditPolicy = CreditPolicy,
        IsAssignable = IsAssignable
    };

    public abstract IServerChore CreateServerChore(WorldObjects worldObjects, ChoreSystem chores);

    public virtual ChoreValidationResult ValidateChore(WorldObjects worldObjects) => ChoreValidationResult.Valid();

    public override string[] _GetConfigurationWarnings() {
        List<string> warnings = [];
        ChoreNodeWarnings.AddOptionalStableIdWarnings(warnings, nameof(ChoreId), ChoreId);
        ChoreAuthoringValidation.AddDisplayNameFallbackWarning(DisplayName, warnings);
        // For example, a Difficulty of 0 or -1 adds this warning, while 1 and above pass.
        if (Difficulty <= 0) {
            warnings.Add("Difficulty should be greater than zero for assignment weighting.");
        }

        if (EstimatedSeconds <= 0.0f) {
            warnings.Add("EstimatedSeconds should be greater than zero for assignment planning.");
        }

        return warnings.ToArray();
    }

    internal void SetChorePartRegistry(ChorePartRegistry registry) {
        _partRegistry = registry;
    }

    public override void _Ready() {
        if (Engine.IsEditorHint()) {
            return;
        }

        // The id is resolved again here, replacing any value cached by an earlier read of
        // EffectiveChoreId.
        _effectiveChoreId = SceneIdentity.Resolve(this, ChoreId, "chore");
        // The id is read through a lambda, so the relay sees the cached effective id each time it
        // uses it.
        _eventRelay = new WorldObjectEventRelay(this, () => EffectiveChoreId, eventKey => EmitSignal(SignalName.EventFired, eventKey));
        _eventRelay.BindFromOwningMatch();
    }

    public override void _EnterTree() {
        // The relay is created in _Ready; on later entries into the tree it is bound again here.
        if (Engine.IsEditorHint()) {
            return;
        }

        // On the first entry this runs before _Ready, when no relay exists yet, so nothing is
        // bound.
        _eventRelay?.BindFromOwningMatch();
    }

    public override void _ExitTree() {
        if (Engine.IsEditorHint()) {
            return;
        }

        // The relay itself is kept, so a later _EnterTree can bind it again.
        _eventRelay?.Unbind();
    }

    public void ConnectEventFired(Callable handler) {
        WorldObjectEventRelay.Connect(this, SignalName.EventFired, handler);
    }

    public void DisconnectEventFired(Callable handler) {
        WorldObjectEventRelay.Disconnect(this, SignalName.EventFired, handler);
    }
}
