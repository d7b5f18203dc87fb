using System;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Game.Pawn;

/// <summary>
/// Drives the pawn's AnimationPlayer (found through <see cref="PlayerPawn.AnimationPlayerPath"/>).
/// A preview outranks an occupancy animation (the wardrobe's preview panel plays clips on the
/// seated pawn), and both outrank locomotion; a preview lasts until the pawn moves or is placed.
/// Local pawns feed locomotion from their movement, remote pawns from the replicated transform.
/// </summary>
public partial class PawnAnimationController : Node
{
    /// <summary>Animation names played for each locomotion state.</summary>
    [Export] public string IdleAnimation { get; set; } = "Idle";
    [Export] public string WalkAnimation { get; set; } = "Walk";
    [Export] public string RunAnimation { get; set; } = "Run";
    [Export] public string CrouchIdleAnimation { get; set; } = "Crouch_Idle";
    [Export] public string CrouchWalkAnimation { get; set; } = "Crouch_Walk";

    /// <summary>Cross-fade time in seconds when the played animation changes.</summary>
    [Export] public float BlendSeconds { get; set; } = 0.15f;

    /// <summary>Horizontal speed below which a pawn on the floor counts as standing still.</summary>
    [Export] public float MovingSpeedThreshold { get; set; } = 0.05f;

    private PlayerPawn? _pawn;
    private AnimationPlayer? _player;
    private Vector2 _blendPosition;
    private PawnMovementMode _movementMode = PawnMovementMode.Walk;
    private bool _isMovingOnFloor;
    private float _horizontalSpeed;
    private string _occupiedAnimation = string.Empty;
    private string _previewAnimation = string.Empty;

    /// <summary>The locomotion blend position last set (x strafe, y forward, each -1..1).</summary>
    public Vector2 BlendPosition => _blendPosition;

    /// <summary>The animation asked for by the current occupancy; empty when not occupied.</summary>
    public string OccupiedAnimation => _occupiedAnimation;

    /// <summary>
    /// Finds the pawn's AnimationPlayer. An empty or unresolved path leaves the controller without
    /// a player, so every call below only records state.
    /// </summary>
    public void Initialize(PlayerPawn pawn)
    {
        _pawn = pawn;
        _player = string.IsNullOrWhiteSpace(pawn.AnimationPlayerPath.ToString())
            ? null
            : pawn.GetNodeOrNull<AnimationPlayer>(pawn.AnimationPlayerPath);
    }

    /// <summary>
    /// Records the locomotion state; the animation follows on the next
    /// <see cref="ProcessAnimation"/>.
    /// </summary>
    public void SetLocomotion(Vector2 blendPosition, PawnMovementMode movementMode, bool isMovingOnFloor, float horizontalSpeed)
    {
        _blendPosition = blendPosition;
        _movementMode = movementMode;
        _isMovingOnFloor = isMovingOnFloor;
        _horizontalSpeed = float.IsFinite(horizontalSpeed) ? horizontalSpeed : 0f;
    }

    /// <summary>Plays the animation the current occupancy, preview or locomotion asks for.</summary>
    public void ProcessAnimation(double delta)
    {
        bool moving = _isMovingOnFloor && _horizontalSpeed > MovingSpeedThreshold;
        // Walking away ends a preview, so a previewed clip never slides along with the pawn.
        if (moving && _previewAnimation.Length > 0)
        {
            _previewAnimation = string.Empty;
        }

        Play(ResolveAnimation(moving));
    }

    /// <summary>
    /// Holds the occupancy's animation (e.g. "Idle" in the wardrobe) until
    /// <see cref="ClearOccupied"/>; an empty name keeps locomotion playing.
    /// </summary>
    public void SetOccupied(string animationName)
    {
        _occupiedAnimation = animationName?.Trim() ?? string.Empty;
        _previewAnimation = string.Empty;
        Play(ResolveAnimation(false));
    }

    /// <summary>Returns the pawn to locomotion after an occupancy ends.</summary>
    public void ClearOccupied()
    {
        _occupiedAnimation = string.Empty;
    }

    /// <summary>Every animation the pawn's AnimationPlayer holds, as "name" or "library/name".</summary>
    public string[] GetAvailableAnimations()
    {
        return _player is not null && GodotObject.IsInstanceValid(_player)
            ? _player.GetAnimationList()
            : Array.Empty<string>();
    }

    /// <summary>
    /// Plays one of <see cref="GetAvailableAnimations"/> until the pawn moves or is placed; an
    /// unknown name is ignored.
    /// </summary>
    public void PlayPreviewAnimation(string animationName)
    {
        if (_player is null || string.IsNullOrWhiteSpace(animationName) || !_player.HasAnimation(animationName))
        {
            return;
        }

        _previewAnimation = animationName;
        Play(ResolveAnimation(false));
    }

    private string ResolveAnimation(bool moving)
    {
        if (_previewAnimation.Length > 0)
        {
            return _previewAnimation;
        }

        if (_occupiedAnimation.Length > 0)
        {
            return _occupiedAnimation;
        }

        return _movementMode switch
        {
            PawnMovementMode.Crouch => moving ? CrouchWalkAnimation : CrouchIdleAnimation,
            PawnMovementMode.Run when moving => RunAnimation,
            _ => moving ? WalkAnimation : IdleAnimation,
        };
    }

    private void Play(string animationName)
    {
        if (_player is null || !GodotObject.IsInstanceValid(_player) || string.IsNullOrEmpty(animationName))
        {
            return;
        }

        // A name the player lacks is skipped rather than stopping what already plays, and the
        // animation playing now is not restarted.
        if (_player.CurrentAnimation == animationName || !_player.HasAnimation(animationName))
        {
            return;
        }

        _player.Play(animationName, BlendSeconds);
    }
}
