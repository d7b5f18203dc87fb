/*
 * Immutable value records describing a portal that links two named zones, with two anchor points,
 * a maximum link distance, and open and closed acoustic profiles.
 */
using Godot;

namespace ButlersMansion.Game.Audio;

/// <summary>
/// Both cutoff frequencies are ushort, so each is limited to 0 to 65535 Hz.
/// </summary>
public readonly record struct AudioPortalAcousticProfile(float DbLoss, ushort LowPassCutoffHz, ushort HighPassCutoffHz);

public readonly record struct AudioPortalDescriptor(
    string Id,
    string DisplayName,
    string DoorObjectId,
    string ZoneA,
    string ZoneB,
    Vector3 FrontAnchor,
    Vector3 BackAnchor,
    float MaxLinkDistance,
    AudioPortalAcousticProfile OpenProfile,
    AudioPortalAcousticProfile ClosedProfile,
    AudioPortalClosedMode ClosedMode);
