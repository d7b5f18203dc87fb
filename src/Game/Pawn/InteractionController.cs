/*
 * Drives the local player's interactions on the client. Each frame it picks a target: the object
 * the world hub reports the pawn's owner as occupying, or else whatever the physics ray hits. It
 * asks that target for a descriptor and an optional action menu, and moves between Idle, Hovering,
 * Holding and MenuOpen. Presses send begin packets to the server, and Hold interactions time
 * themselves locally until release, loss of focus or a server cancellation. While the menu is
 * open, pointer angle and number keys pick radial entries. Initialize must run first, and _Process
 * does nothing unless the pawn has local authority.
 */
using System.Collections.Generic;
using ButlersMansion.Game.Controls;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Transport;
using Godot;
using ButlersMansion.Game.Physics;

namespace ButlersMansion.Game.Pawn;

public partial class InteractionController : Node
{
    /// <summary>
    /// Emitted on state transitions and also on hover, highlight and cursor-centering changes and
    /// on every frame of a hold, so listeners should treat it as a general refresh.
    /// </summary>
    [Signal]
    public delegate void StateChangedEventHandler();

    public enum State
    {
        Idle,
        Hovering,
        Holding,
        MenuOpen,
    }

    [Export] public string InteractAction { get; set; } = "player_interact";
    [Export] public NodePath InteractionRayPath { get; set; } = new("Camera3D/InteractionRay");

    // Screen-space cursor offset (in pixels) from the menu center below which no item is
    // highlighted, so a release/click there closes the menu instead of firing an action.
    [Export] public float MenuCenterCancelRadius { get; set; } = 72f;

    /// <summary>
    /// Changed only through SetStateIfChanged, which emits StateChanged only when the value
    /// actually differs.
    /// </summary>
    public State CurrentState { get; private set; } = State.Idle;

    /// <summary>
    /// UpdateHover sets these three together. HoveredTarget stays null unless the target yields a
    /// descriptor or a menu with at least one entry.
    /// </summary>
    public IClientInteractable? HoveredTarget { get; private set; }
    public InteractionDescriptor? HoveredDescriptor { get; private set; }
    public InteractionMenu? HoveredMenu { get; private set; }

    /// <summary>
    /// Set by OnInteractPress for Hold descriptors and reset by ClearHold. HoldElapsed is summed
    /// from frame deltas in _Process, not from server time.
    /// </summary>
    public string? HoldTargetId { get; private set; }
    public InteractionDescriptor? HoldDescriptor { get; private set; }
    public float HoldElapsed { get; private set; }

    public string? OpenMenuTargetId { get; private set; }
    public InteractionMenu? OpenMenu { get; private set; }
    /// <summary>
    /// -1 means no entry is highlighted, as happens inside the center deadzone and right after the
    /// cursor is centered.
    /// </summary>
    public int MenuHighlightedIndex { get; private set; } = -1;
    public Vector2 MenuPointerOffset { get; private set; } = Vector2.Zero;
    public bool IsMenuOpen => CurrentState == State.MenuOpen;
    /// <summary>
    /// Each counter goes up by one per sound event, so a reader that remembers the last value can
    /// see that new events happened.
    /// </summary>
    public ulong MenuOpenSoundVersion { get; private set; }
    public ulong MenuMoveSoundVersion { get; private set; }
    public ulong MenuSelectSoundVersion { get; private set; }
    public ulong MenuCancelSoundVersion { get; private set; }

    public float HoldProgress01
    {
        get
        {
            // A missing descriptor or a non-positive duration yields 0, which also avoids dividing
            // by zero.
            if (HoldDescriptor is not { } d || d.HoldDuration <= 0f)
            {
                return 0f;
            }

            // With a 1.5 s duration and 0.75 s elapsed this gives 0.5, and any time past 1.5 s
            // clamps to 1.
            return Mathf.Clamp(HoldElapsed / d.HoldDuration, 0f, 1f);
        }
    }

    /// <summary>
    /// Set only by OnServerCancel, with the engine tick in milliseconds, and cleared when a new
    /// hold begins.
    /// </summary>
    public HoldCancelReason? LastCancelReason { get; private set; }
    public ulong LastCancelTimeMs { get; private set; }

    /// <summary>
    /// Passes E as the fallback key for FirstPhysicalKey.
    /// </summary>
    public Key InteractKey => GameInputActions.FirstPhysicalKey(InteractAction, Key.E);

    private PlayerPawn? _pawn;
    private WorldObjects? _hub;
    private MatchPlayers? _players;
    private INetTransport? _transport;
    private RayCast3D? _interactionRay;
    /// <summary>
    /// Number of further _Process frames in which the cursor is re-centered after the menu opens.
    /// OpenActionMenu sets it to 2 and CloseMenu zeroes it.
    /// </summary>
    private int _pendingMenuCursorCenterFrames;

    public void Initialize(PlayerPawn pawn, WorldObjects worldObjects, MatchPlayers players, INetTransport transport)
    {
        _pawn = pawn;
        _hub = worldObjects;
        _players = players;
        _transport = transport;
        // A blank path leaves the ray null, so InteractionRay falls back to the camera's forward
        // direction.
        _interactionRay = string.IsNullOrWhiteSpace(InteractionRayPath.ToString())
            ? null
            : _pawn.GetNodeOrNull<RayCast3D>(InteractionRayPath);

        // Only the locally controlled pawn subscribes to server hold cancellations.
        if (!_pawn.IsLocalAuthority) return;
        _hub.InteractionCancelled += OnServerCancel;
    }

    public override void _ExitTree()
    {
        // Guards against unsubscribing from a hub that has already been freed.
        if (_hub is not null && GodotObject.IsInstanceValid(_hub))
        {
            _hub.InteractionCancelled -= OnServerCancel;
        }
    }

    public override void _Process(double delta)
    {
        if (_pawn is null || !_pawn.IsLocalAuthority) return;

        // While the menu is open, hover handling is bypassed.
        if (CurrentState == State.MenuOpen)
        {
            // Centering is repeated on later frames as well as at open time.
            if (_pendingMenuCursorCenterFrames > 0)
            {
                CenterMenuCursor();
                _pendingMenuCursorCenterFrames--;
            }

            // Closes silently when the pawn can no longer interact or the menu has lost its
            // entries.
            if (!_pawn.CanInteract() || OpenMenu is not { Entries.Count: > 0 })
            {
                CloseMenu(playSound: false);
            }

            return;
        }

        // Hover runs before the hold timer, so a hold ended by losing focus does not accumulate
        // time this frame.
        UpdateHover();

        if (CurrentState == State.Holding)
        {
            HoldElapsed += (float)delta;
            EmitSignal(SignalName.StateChanged);
        }
    }

    public void HandleInput(InputEvent @event)
    {
        // Key repeats are dropped so a held key does not register as new presses.
        if (@event is InputEventKey { Echo: true })
        {
            return;
        }

        // While the menu is open it takes all input, and normal press and release handling is
        // skipped.
        if (CurrentState == State.MenuOpen)
        {
            HandleMenuInput(@event);
            return;
        }

        if (@event.IsActionPressed(InteractAction))
        {
            OnInteractPress();
        }
        else if (@event.IsActionReleased(InteractAction))
        {
            OnInteractRelease();
        }
    }

    public IClientInteractable? GetFocusedInteractable()
    {
        (Vector3 from, Vector3 to) = InteractionRay();

        var query = PhysicsRayQueryParameters3D.Create(from, to);
        query.CollideWithAreas = true;
        query.CollideWithBodies = true;
        query.CollisionMask = uint.MaxValue;
        // Rays see every layer except PhysicsLayers.MurderTargets.
        query.CollisionMask &= ~PhysicsLayers.MurderTargets;
        // Excludes the pawn's own body so the ray does not hit the pawn itself.
        query.Exclude = new Godot.Collections.Array<Rid> { _pawn!.GetRid() };

        Godot.Collections.Dictionary result = _pawn.GetWorld3D().DirectSpaceState.IntersectRay(query);
        if (result.Count == 0) return null;

        // The collider may be a child node, so FindInteractable climbs to the nearest interactable
        // ancestor.
        var collider = result["collider"].AsGodotObject() as Node;
        return FindInteractable(collider);
    }

    private (Vector3 From, Vector3 To) InteractionRay()
    {
        if (_interactionRay is not null && GodotObject.IsInstanceValid(_interactionRay))
        {
            // Uses the configured ray node's origin and its target point, both converted to global
            // space.
            return (
                _interactionRay.GlobalPosition,
                _interactionRay.ToGlobal(_interactionRay.TargetPosition)
            );
        }

        const float InteractionDistance = 2.25f;
        Vector3 from = _pawn!.Camera.GlobalPosition;
        // The fallback casts 2.25 units along the camera's -Z axis, which is Godot's forward.
        Vector3 to = from + -_pawn.Camera.GlobalTransform.Basis.Z.Normalized() * InteractionDistance;
        return (from, to);
    }

    private void UpdateHover()
    {
        // Previous values are kept so StateChanged fires only when the hover actually changes.
        IClientInteractable? previousTarget = HoveredTarget;
        InteractionDescriptor? previousDescriptor = HoveredDescriptor;
        InteractionMenu? previousMenu = HoveredMenu;

        // When the pawn cannot interact, hover is cleared and any active hold is ended with an end
        // packet.
        if (!_pawn!.CanInteract())
        {
            HoveredTarget = null;
            HoveredDescriptor = null;
            HoveredMenu = null;
            if (CurrentState == State.Holding)
            {
                SendEndAndClearHold();
            }
            else if (previousTarget is not null || previousDescriptor is not null || HasMenuEntries(previousMenu))
            {
                SetStateIfChanged(State.Idle);
            }

            return;
        }

        // An occupied object takes priority over the ray, so it stays the target no matter where
        // the camera points.
        if (_hub is not null && _hub.TryGetClientOccupiedObjectId(_pawn.OwnerPeerId, out string occupiedObjectId)
            && _hub.TryGetClientInteractable(occupiedObjectId, out IClientInteractable? occupied))
        {
            InteractionContext ctx = BuildContext();
            InteractionDescriptor? descriptor = occupied.GetClientDescriptor(ctx);
            InteractionMenu? menu = GetActionMenu(occupied, ctx);

            HoveredTarget = descriptor is not null || HasMenuEntries(menu) ? occupied : null;
            HoveredDescriptor = descriptor;
            HoveredMenu = menu;

            if (CurrentState == State.Holding)
            {
                if (HoveredTarget is null)
                {
                    SendEndAndClearHold();
                }
            }
            else
            {
                SetStateIfChanged(HoveredTarget is null ? State.Idle : State.Hovering);
            }

            // Targets are compared by reference, descriptors by value and menus entry by entry.
            if (!ReferenceEquals(previousTarget, HoveredTarget)
                || !DescriptorsEqual(previousDescriptor, HoveredDescriptor)
                || !MenusEqual(previousMenu, HoveredMenu))
            {
                EmitSignal(SignalName.StateChanged);
            }

            return;
        }

        IClientInteractable? newTarget = GetFocusedInteractable();

        // Targets with a blank EffectiveObjectId are treated as nothing, because packets identify
        // objects by that id.
        if (newTarget is null || string.IsNullOrWhiteSpace(newTarget.EffectiveObjectId))
        {
            HoveredTarget = null;
            HoveredDescriptor = null;
            HoveredMenu = null;

            if (CurrentState == State.Holding)
            {
                SendEndAndClearHold();
            }
            else
            {
                SetStateIfChanged(State.Idle);
            }

            return;
        }

        InteractionContext ctxNew = BuildContext();
        InteractionDescriptor? newDescriptor = newTarget.GetClientDescriptor(ctxNew);
        InteractionMenu? newMenu = GetActionMenu(newTarget, ctxNew);

        if (newDescriptor is null && !HasMenuEntries(newMenu))
        {
            HoveredTarget = null;
            HoveredDescriptor = null;
            HoveredMenu = null;

            if (CurrentState == State.Holding)
            {
                SendEndAndClearHold();
            }
            else
            {
                SetStateIfChanged(State.Idle);
            }

            return;
        }

        HoveredTarget = newTarget;
        HoveredDescriptor = newDescriptor;
        HoveredMenu = newMenu;

        if (CurrentState == State.Holding)
        {
            // A hold ends once the focused target is no longer the held one.
            if (HoldTargetId != newTarget.EffectiveObjectId)
            {
                SendEndAndClearHold();
            }
        }
        else
        {
            SetStateIfChanged(State.Hovering);
        }

        if (!ReferenceEquals(previousTarget, newTarget)
            || !DescriptorsEqual(previousDescriptor, newDescriptor)
            || !MenusEqual(previousMenu, newMenu))
        {
            EmitSignal(SignalName.StateChanged);
        }
    }

    private void OnInteractPress()
    {
        // Presses count only from Hovering, so pressing again during a hold does nothing.
        if (CurrentState != State.Hovering || HoveredTarget is null)
        {
            return;
        }

        // A non-empty menu takes precedence: a target offering both a menu and a descriptor opens
        // the menu.
        if (HasMenuEntries(HoveredMenu))
        {
            OpenActionMenu();
            return;
        }

        if (HoveredDescriptor is not { } descriptor)
        {
            return;
        }

        // A target with a tap request of its own (a corpse's inspection) sends that instead of a
        // begin. No movement sample is attached, so the server judges it from the latest transform.
        if (descriptor.Kind == InteractionKind.Tap && HoveredTarget is IClientTapInteractionPacketSource tapSource)
        {
            _transport!.SendPacketToServer(tapSource.BuildClientTapInteractionPacket(new PlayerActionTransform(), string.Empty));
            return;
        }

        // A begin packet is sent for every non-tap-source kind, but only Hold enters Holding, so
        // other kinds are fire-and-forget.
        _transport!.SendPacketToServer(new InteractBeginPacket
        {
            ObjectId = HoveredTarget.EffectiveObjectId,
            Kind = (byte)descriptor.Kind,
        });

        if (descriptor.Kind == InteractionKind.Hold)
        {
            HoldTargetId = HoveredTarget.EffectiveObjectId;
            HoldDescriptor = descriptor;
            HoldElapsed = 0f;
            // A fresh hold clears the previous cancel reason.
            LastCancelReason = null;
            SetStateIfChanged(State.Holding);
        }
    }

    private void OnInteractRelease()
    {
        if (CurrentState != State.Holding)
        {
            return;
        }

        SendEndAndClearHold();
    }

    private void HandleMenuInput(InputEvent @event)
    {
        if (@event is InputEventMouseMotion motion)
        {
            UpdateMenuHighlightFromPosition(motion.Position);
            return;
        }

        if (@event is InputEventMouseButton mouseButton && mouseButton.Pressed)
        {
            // Highlight is recomputed from the click position first, so a click picks the entry
            // under the pointer even without prior motion.
            UpdateMenuHighlightFromPosition(mouseButton.Position);

            if (mouseButton.ButtonIndex == MouseButton.Left)
            {
                FireHighlightedOrClose();
                GetViewport().SetInputAsHandled();
            }
            else if (mouseButton.ButtonIndex == MouseButton.Right)
            {
                CloseMenu();
                GetViewport().SetInputAsHandled();
            }

            return;
        }

        // Releasing the interact key chooses the highlighted entry. This lets the press that
        // opened the menu be held while pointing and then released to select.
        if (@event.IsActionReleased(InteractAction))
        {
            FireHighlightedOrClose();
            GetViewport().SetInputAsHandled();
            return;
        }

        if (@event is not InputEventKey key || !key.Pressed)
        {
            return;
        }

        // Escape is checked by both physical and logical keycode, as well as through the ui_cancel
        // action.
        if (key.PhysicalKeycode == Key.Escape || key.Keycode == Key.Escape || @event.IsActionPressed("ui_cancel"))
        {
            CloseMenu();
            GetViewport().SetInputAsHandled();
            return;
        }

        // Number-key hotkeys (1-9) fire the entry at that index if present.
        int hotkeyIndex = NumberKeyToIndex(key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode);
        if (hotkeyIndex >= 0)
        {
            // FireMenuEntry checks bounds, so pressing 9 on a three-entry menu does nothing.
            FireMenuEntry(hotkeyIndex);
            GetViewport().SetInputAsHandled();
        }
    }

    private void OpenActionMenu()
    {
        if (HoveredTarget is null || HoveredMenu is not { Entries.Count: > 0 } menu)
        {
            return;
        }

        OpenMenuTargetId = HoveredTarget.EffectiveObjectId;
        OpenMenu = menu;
        MenuHighlightedIndex = -1;
        MenuPointerOffset = Vector2.Zero;
        // The cursor is made visible so the pointer can aim at radial entries.
        Input.MouseMode = Input.MouseModeEnum.Visible;
        MenuOpenSoundVersion++;
        SetStateIfChanged(State.MenuOpen);
        // The cursor is centered now, again in a deferred call, and in the next two _Process
        // frames, and each pass resets the highlight.
        _pendingMenuCursorCenterFrames = 2;
        CenterMenuCursor();
        Callable.From(CenterMenuCursor).CallDeferred();
    }

    public void CloseMenu()
    {
        CloseMenu(playSound: true);
    }

    private void CloseMenu(bool playSound)
    {
        // Captured before the reset so the cancel sound counts only when an open menu is closed.
        bool wasOpen = CurrentState == State.MenuOpen;
        OpenMenuTargetId = null;
        OpenMenu = null;
        MenuHighlightedIndex = -1;
        MenuPointerOffset = Vector2.Zero;
        _pendingMenuCursorCenterFrames = 0;

        if (wasOpen && playSound)
        {
            MenuCancelSoundVersion++;
        }

        // Returns to Hovering if the current hover is still usable, otherwise to Idle.
        SetStateIfChanged(HoveredTarget is not null && (HoveredDescriptor is not null || HasMenuEntries(HoveredMenu))
            ? State.Hovering
            : State.Idle);
    }

    private void FireHighlightedOrClose()
    {
        if (MenuHighlightedIndex < 0)
        {
            // A selection inside the center deadzone cancels.
            CloseMenu();
            return;
        }

        FireMenuEntry(MenuHighlightedIndex);
    }

    private void FireMenuEntry(int index)
    {
        if (OpenMenuTargetId is not { } objectId || OpenMenu is not { Entries.Count: > 0 } menu)
        {
            return;
        }

        if (index < 0 || index >= menu.Entries.Count)
        {
            return;
        }

        // Indexes the same list that the radial layout and hotkeys use.
        InteractionMenuEntry entry = menu.Entries[index];
        // Only Tap entries can be fired from the menu, and other kinds are ignored without
        // closing it.
        if (entry.Descriptor.Kind != InteractionKind.Tap)
        {
            return;
        }

        _transport!.SendPacketToServer(new InteractBeginPacket
        {
            ObjectId = objectId,
            Kind = (byte)entry.Descriptor.Kind,
            ActionId = entry.ActionId,
        });

        MenuSelectSoundVersion++;
        // Closes without the cancel sound, since the select sound has already been counted.
        CloseMenu(playSound: false);
    }

    private void UpdateMenuHighlightFromPosition(Vector2 viewportPosition)
    {
        if (OpenMenu is not { Entries.Count: > 0 } menu)
        {
            return;
        }

        // The menu is treated as centered on the visible viewport, matching where CenterMenuCursor
        // warps the mouse.
        Vector2 center = GetViewport().GetVisibleRect().Size * 0.5f;
        MenuPointerOffset = viewportPosition - center;

        // With a radius of 72, an offset of (50, 50) has length of about 70.7 and highlights
        // nothing.
        if (MenuPointerOffset.Length() <= MenuCenterCancelRadius)
        {
            if (MenuHighlightedIndex != -1)
            {
                MenuHighlightedIndex = -1;
                MenuMoveSoundVersion++;
                EmitSignal(SignalName.StateChanged);
            }

            return;
        }

        // Convert pointer angle (0 = right/east, going clockwise on screen) into the index of the
        // circular segment that points the closest to it. Entry 0 is at angle 12 o'clock.
        float angle = Mathf.PosMod(Mathf.Atan2(MenuPointerOffset.Y, MenuPointerOffset.X) + Mathf.Pi * 0.5f, Mathf.Tau);
        float segment = Mathf.Tau / menu.Entries.Count;
        // For 4 entries the segment is π/2. Pointing up gives angle 0, and (0 + π/4) / (π/2)
        // floors to 0. Pointing right gives π/2, and (3π/4) / (π/2) floors to 1. Pointing left
        // gives 3π/2, which yields 3. The final modulo keeps a value that rounds up to Count in
        // range.
        int newIndex = Mathf.FloorToInt(Mathf.PosMod(angle + segment * 0.5f, Mathf.Tau) / segment) % menu.Entries.Count;

        if (newIndex == MenuHighlightedIndex)
        {
            return;
        }

        MenuHighlightedIndex = newIndex;
        MenuMoveSoundVersion++;
        EmitSignal(SignalName.StateChanged);
    }

    private void CenterMenuCursor()
    {
        // Guards deferred or queued calls that arrive after the menu has closed.
        if (CurrentState != State.MenuOpen)
        {
            return;
        }

        MenuHighlightedIndex = -1;
        MenuPointerOffset = Vector2.Zero;
        Viewport viewport = GetViewport();
        viewport.WarpMouse(viewport.GetVisibleRect().Size * 0.5f);
        EmitSignal(SignalName.StateChanged);
    }

    private void SendEndAndClearHold()
    {
        // An end packet goes out only when a hold id exists. OnServerCancel calls ClearHold
        // directly instead, so it sends nothing.
        if (HoldTargetId is not null)
        {
            _transport!.SendPacketToServer(new InteractEndPacket { ObjectId = HoldTargetId });
        }

        ClearHold();
    }

    private void ClearHold()
    {
        HoldTargetId = null;
        HoldDescriptor = null;
        HoldElapsed = 0f;
        SetStateIfChanged(HoveredTarget is not null && (HoveredDescriptor is not null || HasMenuEntries(HoveredMenu))
            ? State.Hovering
            : State.Idle);
    }

    private void OnServerCancel(string objectId, HoldCancelReason reason)
    {
        // Ignores cancellations for other objects or for a hold that has already ended.
        if (CurrentState != State.Holding || HoldTargetId != objectId)
        {
            return;
        }

        LastCancelReason = reason;
        LastCancelTimeMs = Time.GetTicksMsec();
        ClearHold();
    }

    private InteractionContext BuildContext()
    {
        // A missing player record counts as not alive, and a missing hub gives an empty capability
        // list.
        bool alive = _players!.Find(_pawn!.OwnerPeerId)?.IsAlive ?? false;
        string[] caps = _hub?.Match.Inventory.GetEquippedCapabilities(_pawn.OwnerPeerId) ?? System.Array.Empty<string>();
        return new InteractionContext(_pawn.OwnerPeerId, alive, caps);
    }

    private void SetStateIfChanged(State next)
    {
        if (CurrentState == next)
        {
            return;
        }

        CurrentState = next;
        EmitSignal(SignalName.StateChanged);
    }

    private static bool DescriptorsEqual(InteractionDescriptor? a, InteractionDescriptor? b)
    {
        if (a is null && b is null)
        {
            return true;
        }

        if (a is null || b is null)
        {
            return false;
        }

        // Compares by value through the nullable's Value.
        return a.Value == b.Value;
    }

    private static InteractionMenu? GetActionMenu(IClientInteractable target, InteractionContext ctx)
    {
        return target is IClientInteractableActionMenu menuTarget ? menuTarget.GetClientActionMenu(ctx) : null;
    }

    private static bool HasMenuEntries(InteractionMenu? menu)
    {
        return menu is { Entries.Count: > 0 };
    }

    private static bool MenusEqual(InteractionMenu? a, InteractionMenu? b)
    {
        if (a is null && b is null)
        {
            return true;
        }

        if (a is null || b is null)
        {
            return false;
        }

        // Titles and entries are compared in order, so a reordered menu counts as changed.
        if (a.Value.Title != b.Value.Title || a.Value.Entries.Count != b.Value.Entries.Count)
        {
            return false;
        }

        for (int i = 0; i < a.Value.Entries.Count; i++)
        {
            if (a.Value.Entries[i] != b.Value.Entries[i])
            {
                return false;
            }
        }

        return true;
    }

    private static int NumberKeyToIndex(Key key)
    {
        // Keys 1..9 map to indices 0..8.
        return key is >= Key.Key1 and <= Key.Key9 ? (int)(key - Key.Key1) : -1;
    }

    private static IClientInteractable? FindInteractable(Node? node)
    {
        // Walks up the parent chain and returns the first interactable found, or null once it
        // passes the root.
        while (node is not null)
        {
            if (node is IClientInteractable target) return target;
            node = node.GetParent();
        }

        return null;
    }
}
