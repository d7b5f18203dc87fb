/*
 * Describes a humanoid ragdoll as a flat table of per-bone physics specs and checks a skeleton's
 * bone names against a core subset. Each spec names its bone and its parent, gives a collision
 * shape with size, offset and rotation, and sets a mass and a joint type. The default table lists
 * every parent before its children. The root pelvis has an empty parent and no joint.
 * MissingRequiredBones checks only the core list, so optional bones such as the neck, hands and
 * feet are never reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ButlersMansion.Game.World.Bodies;

/// <summary>
/// One bone's physics setup. In the default table, capsule entries leave ShapeSize.Z at zero, and
/// limb offsets put Y at minus half the Y size; for example, a thigh size of 0.42 gives an offset
/// of -0.21.
/// </summary>
public readonly record struct RagdollBoneSpec(
    string BoneName,
    string ParentBoneName,
    RagdollShapeKind Shape,
    Godot.Vector3 ShapeSize,
    Godot.Vector3 ShapeOffset,
    Godot.Vector3 ShapeRotationRadians,
    float Mass,
    Godot.PhysicalBone3D.JointTypeEnum JointType);

public static class HumanoidRagdollProfile
{
    /// <summary>
    /// Masses sum to 19.35: the torso and head take 10.75, each arm 1.75 and each leg 2.55. Elbows
    /// and knees use Hinge joints, every other non-root bone uses Cone, and arm shapes are turned a
    /// quarter turn about Z.
    /// </summary>
    public static readonly RagdollBoneSpec[] Default =
    [
        new("pelvis", string.Empty, RagdollShapeKind.Box, new Godot.Vector3(0.42f, 0.30f, 0.32f), Godot.Vector3.Zero, Godot.Vector3.Zero, 3.2f, Godot.PhysicalBone3D.JointTypeEnum.None),

        new("spine_01", "pelvis", RagdollShapeKind.Capsule, new Godot.Vector3(0.26f, 0.34f, 0f), new Godot.Vector3(0f, 0.12f, 0f), Godot.Vector3.Zero, 2.4f, Godot.PhysicalBone3D.JointTypeEnum.Cone),
        new("spine_02", "spine_01", RagdollShapeKind.Capsule, new Godot.Vector3(0.30f, 0.34f, 0f), new Godot.Vector3(0f, 0.12f, 0f), Godot.Vector3.Zero, 2.2f, Godot.PhysicalBone3D.JointTypeEnum.Cone),
        new("spine_03", "spine_02", RagdollShapeKind.Capsule, new Godot.Vector3(0.28f, 0.28f, 0f), new Godot.Vector3(0f, 0.08f, 0f), Godot.Vector3.Zero, 1.5f, Godot.PhysicalBone3D.JointTypeEnum.Cone),
        new("neck_01", "spine_03", RagdollShapeKind.Capsule, new Godot.Vector3(0.11f, 0.14f, 0f), new Godot.Vector3(0f, 0.06f, 0f), Godot.Vector3.Zero, 0.35f, Godot.PhysicalBone3D.JointTypeEnum.Cone),
        new("Head", "neck_01", RagdollShapeKind.Sphere, new Godot.Vector3(0.22f, 0.22f, 0.22f), new Godot.Vector3(0f, 0.12f, 0f), Godot.Vector3.Zero, 1.1f, Godot.PhysicalBone3D.JointTypeEnum.Cone),

        new("upperarm_l", "spine_03", RagdollShapeKind.Capsule, new Godot.Vector3(0.09f, 0.32f, 0f), new Godot.Vector3(0f, -0.16f, 0f), new Godot.Vector3(0f, 0f, Godot.Mathf.Pi * 0.5f), 0.85f, Godot.PhysicalBone3D.JointTypeEnum.Cone),
        new("lowerarm_l", "upperarm_l", RagdollShapeKind.Capsule, new Godot.Vector3(0.075f, 0.30f, 0f), new Godot.Vector3(0f, -0.15f, 0f), new Godot.Vector3(0f, 0f, Godot.Mathf.Pi * 0.5f), 0.65f, Godot.PhysicalBone3D.JointTypeEnum.Hinge),
        new("hand_l", "lowerarm_l", RagdollShapeKind.Box, new Godot.Vector3(0.12f, 0.16f, 0.06f), new Godot.Vector3(0f, -0.08f, 0f), Godot.Vector3.Zero, 0.25f, Godot.PhysicalBone3D.JointTypeEnum.Cone),

        new("upperarm_r", "spine_03", RagdollShapeKind.Capsule, new Godot.Vector3(0.09f, 0.32f, 0f), new Godot.Vector3(0f, -0.16f, 0f), new Godot.Vector3(0f, 0f, Godot.Mathf.Pi * 0.5f), 0.85f, Godot.PhysicalBone3D.JointTypeEnum.Cone),
        new("lowerarm_r", "upperarm_r", RagdollShapeKind.Capsule, new Godot.Vector3(0.075f, 0.30f, 0f), new Godot.Vector3(0f, -0.15f, 0f), new Godot.Vector3(0f, 0f, Godot.Mathf.Pi * 0.5f), 0.65f, Godot.PhysicalBone3D.JointTypeEnum.Hinge),
        new("hand_r", "lowerarm_r", RagdollShapeKind.Box, new Godot.Vector3(0.12f, 0.16f, 0.06f), new Godot.Vector3(0f, -0.08f, 0f), Godot.Vector3.Zero, 0.25f, Godot.PhysicalBone3D.JointTypeEnum.Cone),

        new("thigh_l", "pelvis", RagdollShapeKind.Capsule, new Godot.Vector3(0.11f, 0.42f, 0f), new Godot.Vector3(0f, -0.21f, 0f), Godot.Vector3.Zero, 1.25f, Godot.PhysicalBone3D.JointTypeEnum.Cone),
        new("calf_l", "thigh_l", RagdollShapeKind.Capsule, new Godot.Vector3(0.09f, 0.40f, 0f), new Godot.Vector3(0f, -0.20f, 0f), Godot.Vector3.Zero, 0.95f, Godot.PhysicalBone3D.JointTypeEnum.Hinge),
        new("foot_l", "calf_l", RagdollShapeKind.Box, new Godot.Vector3(0.16f, 0.09f, 0.28f), new Godot.Vector3(0f, -0.05f, 0.12f), Godot.Vector3.Zero, 0.35f, Godot.PhysicalBone3D.JointTypeEnum.Cone),

        new("thigh_r", "pelvis", RagdollShapeKind.Capsule, new Godot.Vector3(0.11f, 0.42f, 0f), new Godot.Vector3(0f, -0.21f, 0f), Godot.Vector3.Zero, 1.25f, Godot.PhysicalBone3D.JointTypeEnum.Cone),
        new("calf_r", "thigh_r", RagdollShapeKind.Capsule, new Godot.Vector3(0.09f, 0.40f, 0f), new Godot.Vector3(0f, -0.20f, 0f), Godot.Vector3.Zero, 0.95f, Godot.PhysicalBone3D.JointTypeEnum.Hinge),
        new("foot_r", "calf_r", RagdollShapeKind.Box, new Godot.Vector3(0.16f, 0.09f, 0.28f), new Godot.Vector3(0f, -0.05f, 0.12f), Godot.Vector3.Zero, 0.35f, Godot.PhysicalBone3D.JointTypeEnum.Cone),
    ];

    /// <summary>
    /// Thirteen names that must be present; neck_01, both hands and both feet are left out.
    /// </summary>
    public static readonly string[] RequiredCoreBones =
    [
        "pelvis", "spine_01", "spine_02", "spine_03", "Head",
        "upperarm_l", "lowerarm_l", "upperarm_r", "lowerarm_r",
        "thigh_l", "calf_l", "thigh_r", "calf_r",
    ];

    /// <summary>
    /// Returns the missing names in RequiredCoreBones order, or an empty array when all are
    /// present. Matching follows the comparer of the given set, so the capitalised "Head" must
    /// match under that comparer.
    /// </summary>
    public static string[] MissingRequiredBones(IReadOnlySet<string> availableBoneNames) =>
        RequiredCoreBones.Where(bone => !availableBoneNames.Contains(bone)).ToArray();
}
