/*
 * Checks an incoming player transform packet against server-side rules and turns the accepted ones
 * into a sanitized TransformEntry. Validate runs the peer and sequence checks first, then position
 * finiteness, coordinate bounds, rotation finiteness and a tick-scaled movement budget measured
 * from the state's last accepted position. It stops at the first failure. Validate reads the state
 * but never writes it, so the caller must call MarkAccepted on success. The public helpers clamp,
 * normalize or replace fields that are out of range instead of rejecting them.
 */
using System;
using Godot;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Tick;

namespace ButlersMansion.Match.Replication;

public static class PlayerTransformValidator
{
    public const float MaxAbsCoordinate = 512.0f;
    public const float MaxHorizontalSpeedMetersPerSecond = 12.0f;
    public const float MaxVerticalSpeedMetersPerSecond = 30.0f;
    public const float HorizontalSlackMeters = 1.5f;
    public const float VerticalSlackMeters = 3.0f;
    public const ulong MaxMovementBudgetTicks = 60UL;
    public const float MinViewOriginDistanceFromPawn = 0.05f;
    public const float MaxViewOriginDistanceFromPawn = 3.0f;
    public static readonly float MaxPitchRadians = Mathf.Pi * 0.5f - 0.01f;

    public static PlayerTransformValidationResult Validate(
        int peerId,
        PlayerTransformPacket packet,
        PlayerTransformValidationState state,
        PlayerTransformValidationContext context)
    {
        PlayerTransformRejectionReason metadataReason = ValidateMetadata(
            packet.Sequence,
            state,
            context);

        if (metadataReason != PlayerTransformRejectionReason.None)
        {
            // Metadata failures pass false as the second argument. Every content failure below
            // passes true.
            return PlayerTransformValidationResult.Reject(metadataReason, false);
        }

        Vector3 position = new Vector3(packet.X, packet.Y, packet.Z);

        if (!IsFinite(position))
        {
            return PlayerTransformValidationResult.Reject(
                PlayerTransformRejectionReason.NonFinitePosition,
                true);
        }

        if (IsOutsideCoordinateEnvelope(position))
        {
            return PlayerTransformValidationResult.Reject(
                PlayerTransformRejectionReason.PositionOutOfBounds,
                true);
        }

        if (!float.IsFinite(packet.Yaw) || !float.IsFinite(packet.Pitch))
        {
            return PlayerTransformValidationResult.Reject(
                PlayerTransformRejectionReason.NonFiniteRotation,
                true);
        }

        // The movement check runs only after an earlier accepted or forced transform, so the first
        // packet may be anywhere inside the bounds.
        if (state.HasAcceptedTransform && !IsMovementWithinBudget(position, state, context.ServerTick))
        {
            return PlayerTransformValidationResult.Reject(
                PlayerTransformRejectionReason.MovementTooLarge,
                true);
        }

        return PlayerTransformValidationResult.Accept(BuildEntry(peerId, packet, position));
    }

    /// <summary>
    /// Order matters: unknown peer wins over dead peer, which wins over a scene transition, which
    /// wins over a stale sequence. No sequence has been accepted yet, so any value passes.
    /// </summary>
    public static PlayerTransformRejectionReason ValidateMetadata(
        uint sequence,
        PlayerTransformValidationState state,
        PlayerTransformValidationContext context)
    {
        if (!context.PeerKnown)
        {
            return PlayerTransformRejectionReason.UnknownPeer;
        }

        if (!context.PeerAlive)
        {
            return PlayerTransformRejectionReason.DeadPeer;
        }

        if (context.SceneTransitionInProgress)
        {
            return PlayerTransformRejectionReason.SceneTransition;
        }

        if (state.HasAcceptedSequence && !IsNewerSequence(sequence, state.LastAcceptedSequence))
        {
            return PlayerTransformRejectionReason.StaleSequence;
        }

        return PlayerTransformRejectionReason.None;
    }

    public static TransformEntry BuildEntry(
        int peerId,
        PlayerTransformPacket packet,
        Vector3 position)
    {
        float yaw = NormalizeYaw(packet.Yaw);
        float pitch = ClampPitch(packet.Pitch);
        bool isCrouching = packet.IsCrouching;
        // Crouching forces Crouch mode even if the packet names Run.
        PawnMovementMode movementMode = NormalizeMovementMode(packet.MovementMode, isCrouching);

        // If the client's view origin is unusable, the fallback is the pawn position raised by the
        // default camera height for the current crouch state.
        Vector3 fallbackViewOrigin = position + new Vector3(
            0.0f,
            PawnDimensions.Default.CameraY(isCrouching),
            0.0f);

        Vector3 fallbackForward = ForwardFromYawPitch(yaw, pitch);
        Vector3 viewOrigin = SanitizeViewOrigin(
            new Vector3(packet.ViewOriginX, packet.ViewOriginY, packet.ViewOriginZ),
            position,
            fallbackViewOrigin);

        Vector3 viewForward = NormalizeOrFallback(
            new Vector3(packet.ViewForwardX, packet.ViewForwardY, packet.ViewForwardZ),
            fallbackForward);

        return new TransformEntry
        {
            PeerId = peerId,
            X = position.X,
            Y = position.Y,
            Z = position.Z,
            Yaw = yaw,
            Pitch = pitch,
            IsCrouching = isCrouching,
            MovementMode = movementMode,
            IsMovingOnFloor = packet.IsMovingOnFloor,
            LocomotionBlendX = ClampBlendAxis(packet.LocomotionBlendX),
            LocomotionBlendY = ClampBlendAxis(packet.LocomotionBlendY),
            ViewOriginX = viewOrigin.X,
            ViewOriginY = viewOrigin.Y,
            ViewOriginZ = viewOrigin.Z,
            ViewForwardX = viewForward.X,
            ViewForwardY = viewForward.Y,
            ViewForwardZ = viewForward.Z
        };
    }

    /// <summary>
    /// Builds a new TransformEntry field by field. The state stores this result rather than the
    /// argument it was given.
    /// </summary>
    public static TransformEntry CloneEntry(TransformEntry entry)
    {
        return new TransformEntry
        {
            PeerId = entry.PeerId,
            X = entry.X,
            Y = entry.Y,
            Z = entry.Z,
            Yaw = entry.Yaw,
            Pitch = entry.Pitch,
            IsCrouching = entry.IsCrouching,
            MovementMode = entry.MovementMode,
            IsMovingOnFloor = entry.IsMovingOnFloor,
            LocomotionBlendX = entry.LocomotionBlendX,
            LocomotionBlendY = entry.LocomotionBlendY,
            ViewOriginX = entry.ViewOriginX,
            ViewOriginY = entry.ViewOriginY,
            ViewOriginZ = entry.ViewOriginZ,
            ViewForwardX = entry.ViewForwardX,
            ViewForwardY = entry.ViewForwardY,
            ViewForwardZ = entry.ViewForwardZ
        };
    }

    public static PawnMovementMode NormalizeMovementMode(
        PawnMovementMode mode,
        bool isCrouching = false)
    {
        if (isCrouching)
        {
            return PawnMovementMode.Crouch;
        }

        // Any value other than Run or Crouch, including undefined enum values, becomes Walk.
        return mode switch
        {
            PawnMovementMode.Run => PawnMovementMode.Run,
            PawnMovementMode.Crouch => PawnMovementMode.Crouch,
            _ => PawnMovementMode.Walk
        };
    }

    public static Vector2 ClampBlendPosition(Vector2 position)
    {
        // Vectors longer than 1 are scaled onto the unit circle first. For example, (2, 0) becomes
        // (1, 0). NaN components fail this test and are zeroed by ClampBlendAxis.
        if (position.LengthSquared() > 1.0f)
        {
            position = position.Normalized();
        }

        return new Vector2(
            ClampBlendAxis(position.X),
            ClampBlendAxis(position.Y));
    }

    public static float ClampBlendAxis(float value)
    {
        // Non-finite input becomes 0 before clamping to [-1, 1].
        return Mathf.Clamp(
            float.IsFinite(value)
                ? value
                : 0.0f,
            -1.0f,
            1.0f);
    }

    public static float ClampPitch(float pitch)
    {
        // The limit stays 0.01 rad short of straight up or down.
        return Mathf.Clamp(pitch, -MaxPitchRadians, MaxPitchRadians);
    }

    public static float NormalizeYaw(float yaw)
    {
        // IEEERemainder leaves the value in [-π, π]. For example, 7 becomes about 0.717. The
        // branches below map -π to π, so the result lies in (-π, π].
        yaw = MathF.IEEERemainder(yaw, MathF.Tau);

        if (yaw <= -MathF.PI)
        {
            yaw += MathF.Tau;
        }
        else if (yaw > MathF.PI)
        {
            yaw -= MathF.Tau;
        }

        return yaw;
    }

    public static Vector3 SanitizeViewOrigin(
        Vector3 viewOrigin,
        Vector3 pawnPosition,
        Vector3 fallback)
    {
        if (!IsFinite(viewOrigin))
        {
            return fallback;
        }

        float distanceSquared = viewOrigin.DistanceSquaredTo(pawnPosition);

        // Distances are compared squared to avoid a square root. The origin is kept only when it
        // is between 0.05 and 3.0 m from the pawn, inclusive.
        if (distanceSquared < MinViewOriginDistanceFromPawn * MinViewOriginDistanceFromPawn)
        {
            return fallback;
        }

        if (distanceSquared > MaxViewOriginDistanceFromPawn * MaxViewOriginDistanceFromPawn)
        {
            return fallback;
        }

        return viewOrigin;
    }

    public static Vector3 NormalizeOrFallback(Vector3 value, Vector3 fallback)
    {
        // A squared length of at most 0.0001 means a length of at most 0.01, which is too short to
        // give a reliable direction.
        if (!IsFinite(value) || value.LengthSquared() <= 0.0001f)
        {
            return fallback.Normalized();
        }

        return value.Normalized();
    }

    public static Vector3 ForwardFromYawPitch(float yaw, float pitch)
    {
        // Yaw turns about the up axis and pitch about the right axis, and both are applied to
        // Godot's forward (0, 0, -1). Yaw 0 and pitch 0 give (0, 0, -1).
        Basis basis = new Basis(Vector3.Up, yaw) * new Basis(Vector3.Right, pitch);
        return (basis * Vector3.Forward).Normalized();
    }

    public static bool IsFinite(Vector3 value)
    {
        return float.IsFinite(value.X) &&
               float.IsFinite(value.Y) &&
               float.IsFinite(value.Z);
    }

    private static bool IsOutsideCoordinateEnvelope(Vector3 position)
    {
        return MathF.Abs(position.X) > MaxAbsCoordinate ||
               MathF.Abs(position.Y) > MaxAbsCoordinate ||
               MathF.Abs(position.Z) > MaxAbsCoordinate;
    }

    private static bool IsMovementWithinBudget(
        Vector3 position,
        PlayerTransformValidationState state,
        ulong serverTick)
    {
        // If the server tick has not advanced past the last accepted tick, one tick is assumed.
        // The allowance is then capped at 60 ticks, so long gaps don't grant unlimited travel.
        ulong tickDelta = serverTick > state.LastAcceptedServerTick
            ? serverTick - state.LastAcceptedServerTick
            : 1UL;

        tickDelta = Math.Max(tickDelta, 1UL);
        tickDelta = Math.Min(tickDelta, MaxMovementBudgetTicks);

        // Seconds is the tick count divided by the tick rate.
        float seconds = tickDelta / NetworkTickService.TickRate;
        Vector3 lastPosition = state.LastAcceptedPosition;
        Vector2 horizontalDelta = new Vector2(
            position.X - lastPosition.X,
            position.Z - lastPosition.Z);

        float horizontalDistance = horizontalDelta.Length();
        float verticalDistance = MathF.Abs(position.Y - lastPosition.Y);

        // For example, at 0.5 s the horizontal limit is 12 × 0.5 + 1.5 = 7.5 m, measured on X/Z
        // only. The vertical limit is 30 × 0.5 + 3 = 18 m.
        float maxHorizontalDistance =
            MaxHorizontalSpeedMetersPerSecond * seconds +
            HorizontalSlackMeters;

        float maxVerticalDistance =
            MaxVerticalSpeedMetersPerSecond * seconds +
            VerticalSlackMeters;

        return horizontalDistance <= maxHorizontalDistance &&
               verticalDistance <= maxVerticalDistance;
    }

    private static bool IsNewerSequence(uint candidate, uint previous)
    {
        if (candidate == previous)
        {
            return false;
        }

        // The wrapped difference is read as signed, so sequence counters survive wraparound. For
        // example, candidate 2 after previous 0xFFFFFFFE gives a difference of 4, which counts as
        // newer. A forward gap of 2^31 or more reads as negative and is treated as stale.
        return unchecked((int)(candidate - previous)) > 0;
    }
}
