/*
 * Presents the body of a victim in the world as a tappable interactable. Once it holds a positive
 * body id, it dresses its slot meshes in the listed garments and runs a death presentation once.
 * The presentation first freezes the skeleton in an early frame of the death animation. It then
 * finds or builds a physical-bone ragdoll under the skeleton, and physics processing retries the
 * simulation start for up to four frames until bones map to skeleton bones. If preparation fails
 * or nothing maps, it logs the reason and plays the death animation, or else tips the visual root
 * to lie flat. Tapping sends an inspection request with the body id.
 */
using System;
using System.Collections.Generic;
using Godot;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.Wardrobe;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Game.World.Bodies;

public partial class BodyCorpseObject : Area3D, IClientTapInteractionPacketSource
{
	/// <summary>
	/// Prepended to a skeleton bone name to name generated physical-bone nodes;
	/// SkeletonBoneNameForPhysicalBone strips it again, so both depend on this exact string.
	/// </summary>
	private const string PhysicalBoneNamePrefix = "Physical Bone ";
	/// <summary>
	/// Child name looked up under the skeleton when RagdollSimulatorPath is empty or does not
	/// resolve.
	/// </summary>
	private const string PreferredRagdollSimulatorName = "Ragdoll";
	/// <summary>
	/// The runtime damping values are floors: ConfigurePhysicalBonesForRuntime keeps a bone's own
	/// damping when it is already higher.
	/// </summary>
	private const float RuntimeLinearDamp = 1.15f;
	private const float RuntimeAngularDamp = 2.25f;
	/// <summary>
	/// Head and neck bones get heavier damping because they have no gravity and no collision, so
	/// damping is what settles them.
	/// </summary>
	private const float HeadNeckLinearDamp = 3.0f;
	private const float HeadNeckAngularDamp = 5.0f;
	private const float RuntimePhysicalBoneFriction = 1.0f;
	private const float RuntimePhysicalBoneBounce = 0.0f;

	/// <summary>
	/// Cached result of ResolveVisualRoot, fetched again when the cached node has been freed.
	/// </summary>
	private Node3D? _visualRoot;
	/// <summary>
	/// Non-null only while a deferred ragdoll start is pending; _PhysicsProcess switches itself off
	/// once this is null.
	/// </summary>
	private PhysicalBoneSimulator3D? _pendingRagdollSimulator;
	/// <summary>
	/// Lets _Ready and ApplyState both call StartDeathPresentation while the presentation runs at
	/// most once.
	/// </summary>
	private bool _deathPresentationStarted;
	/// <summary>
	/// Empty means no failure recorded; WarnRagdollFallback logs only when this holds text.
	/// </summary>
	private string _ragdollFailureReason = string.Empty;
	/// <summary>
	/// Physics frames left for bones to map before the ragdoll is given up.
	/// </summary>
	private int _pendingRagdollAttempts;
	/// <summary>
	/// Keeps PhysicalBonesStartSimulation to one call across the retry frames.
	/// </summary>
	private bool _ragdollStartIssued;
	/// <summary>
	/// Keys are "shirt" and "pants", filled by ResolveGarmentSlots; slots whose node was not found
	/// are absent.
	/// </summary>
	private readonly Dictionary<string, MeshInstance3D> _garmentSlots = new();
	/// <summary>
	/// Never null, because ApplyState swaps a null garment list for an empty array.
	/// </summary>
	private WardrobeGarmentEntry[] _garments = Array.Empty<WardrobeGarmentEntry>();

	[Export] public string InspectVerb { get; set; } = "Inspect";
	[Export] public string CorpseDisplayName { get; set; } = "Body";
	[Export] public NodePath VisualRootPath { get; set; } = new("VisualRoot");
	/// <summary>
	/// An empty path makes ResolveRagdollSkeleton search this node's subtree for the first
	/// Skeleton3D.
	/// </summary>
	[Export] public NodePath RagdollSkeletonPath { get; set; } = new("VisualRoot/UAL1/Armature/GeneralSkeleton");
	/// <summary>
	/// Empty by default, so FindRagdollSimulator tries the "Ragdoll" child of the skeleton first
	/// and then searches the skeleton's subtree.
	/// </summary>
	[Export] public NodePath RagdollSimulatorPath { get; set; } = new();
	[Export] public NodePath ShirtSlotPath { get; set; } = new("VisualRoot/UAL1/Armature/GeneralSkeleton/ShirtSlot");
	[Export] public NodePath PantsSlotPath { get; set; } = new("VisualRoot/UAL1/Armature/GeneralSkeleton/PantsSlot");
	/// <summary>
	/// When true, a missing simulator is created, and one with no PhysicalBone3D children is filled
	/// from HumanoidRagdollProfile.Default.
	/// </summary>
	[Export] public bool AutoBuildRagdollPhysicalBones { get; set; } = true;
	/// <summary>
	/// Given in this node's local space and rotated by its basis before use; zero disables the
	/// impulse.
	/// </summary>
	[Export] public Vector3 DeathImpulseLocal { get; set; } = Vector3.Zero;

	[Export] public NodePath AnimationPlayerPath { get; set; } = new("VisualRoot/UAL1/AnimationPlayer");
	[Export] public string DeathAnimationName { get; set; } = "Death01";
	[Export] public bool PoseDeathAnimationBeforeRagdoll { get; set; } = true;
	/// <summary>
	/// Time into the death animation that is frozen before the ragdoll starts, so bones begin from
	/// that pose; negative values clamp to zero.
	/// </summary>
	[Export] public float RagdollPrePoseAnimationSeconds { get; set; } = 0.22f;
	[Export] public bool UseDeathAnimationFallback { get; set; } = true;
	[Export] public bool UseFallbackLyingPoseWhenNoRagdoll { get; set; } = true;
	/// <summary>
	/// Pi/2 about X tips the visual root 90 degrees so the model lies down.
	/// </summary>
	[Export] public Vector3 FallbackVisualRotationRadians { get; set; } = new(Mathf.Pi / 2f, 0f, 0f);

	public int GeneratedPhysicalBoneCount { get; private set; }
	/// <summary>
	/// Set on each start attempt to the number of physical bones whose bone_name resolved to a
	/// skeleton bone.
	/// </summary>
	public int MappedPhysicalBoneCount { get; private set; }
	public bool IsUsingPhysicalRagdoll { get; private set; }
	public int BodyId { get; private set; }
	public int VictimPeerId { get; private set; }
	public string EffectiveObjectId => BodyInteractionIds.ForBody(BodyId);

	/// <summary>
	/// Physics processing starts off and is switched on only by QueueDeferredRagdollStart.
	/// </summary>
	public override void _Ready()
	{
		AddToGroup("interactables");
		// The area sits on the layer with bit value 8, and its zero mask means it detects nothing
		// itself.
		CollisionLayer = 8;
		CollisionMask = 0;
		SetPhysicsProcess(false);
		var visualRoot = ResolveVisualRoot();
		if (visualRoot is not null)
			ForceVisualMeshesVisible(visualRoot);
		ResolveGarmentSlots();

		// A positive BodyId means ApplyState already ran, so garments are applied now that the
		// slots are resolved; the started flag keeps the presentation from running twice.
		if (BodyId > 0)
		{
			ApplyCurrentGarments();
			StartDeathPresentation();
		}
	}

	/// <summary>
	/// Each frame while a start is pending is one attempt in TryFinishDeferredRagdollStart.
	/// </summary>
	public override void _PhysicsProcess(double delta)
	{
		if (_pendingRagdollSimulator is null)
		{
			SetPhysicsProcess(false);
			return;
		}

		TryFinishDeferredRagdollStart();
	}

	public void ApplyState(BodyStateEntry body)
	{
		// True for a new id or when no valid id was held. Example: held 0, incoming 5 gives true;
		// held 5, incoming 5 gives false, so repeated states for one body only move it.
		bool firstState = BodyId != body.BodyId || BodyId <= 0;
		BodyId = body.BodyId;
		VictimPeerId = body.VictimPeerId;
		_garments = body.Garments ?? Array.Empty<WardrobeGarmentEntry>();
		Name = $"Body_{BodyId}";
		GlobalPosition = new Vector3(body.X, body.Y, body.Z);
		// Only yaw is taken from the state.
		GlobalRotation = new Vector3(0f, body.Yaw, 0f);
		if (firstState)
		{
			ApplyCurrentGarments();
			StartDeathPresentation();
		}
	}

	public InteractionDescriptor? GetClientDescriptor(in InteractionContext ctx)
	{
		// Offered only to living interactors, and only once a valid body id is set.
		if (!ctx.IsAlive || BodyId <= 0)
			return null;
		return InteractionDescriptor.Tap(InspectVerb, CorpseDisplayName);
	}

	public IPacket BuildClientTapInteractionPacket(PlayerActionTransform movement, string? actionId)
	{
		// actionId is not used; the request carries only the body id and the movement.
		return new BodyInspectionRequestPacket
		{
			BodyId = BodyId,
			Movement = movement,
		};
	}

	/// <summary>
	/// Meshes are made visible and the death pose is applied before ragdoll preparation, so the
	/// physical bones are created from that pose.
	/// </summary>
	private void StartDeathPresentation()
	{
		if (_deathPresentationStarted)
			return;

		_deathPresentationStarted = true;
		var visualRoot = ResolveVisualRoot();
		if (visualRoot is not null)
			ForceVisualMeshesVisible(visualRoot);
		TryApplyDeathAnimationPrePose();
		if (TryPreparePhysicalRagdoll(out var simulator) && simulator is not null)
			QueueDeferredRagdollStart(simulator);
		else
			StartNonPhysicalDeathFallback();
	}

	private void StartNonPhysicalDeathFallback()
	{
		// Logs only when a failure reason was recorded; the animation is tried first, and the
		// lying rotation is used only when it cannot play.
		WarnRagdollFallback();
		if (TryPlayDeathAnimationFallback())
			return;

		if (UseFallbackLyingPoseWhenNoRagdoll)
		{
			var visualRoot = ResolveVisualRoot();
			if (visualRoot is not null)
				visualRoot.Rotation = FallbackVisualRotationRadians;
		}
	}

	private Node3D? ResolveVisualRoot()
	{
		if (_visualRoot is not null && GodotObject.IsInstanceValid(_visualRoot))
			return _visualRoot;

		// An empty path gives null without any node lookup.
		_visualRoot = string.IsNullOrWhiteSpace(VisualRootPath.ToString())
			? null
			: GetNodeOrNull<Node3D>(VisualRootPath);
		return _visualRoot;
	}

	private void ResolveGarmentSlots()
	{
		// Cleared first so repeated resolution never keeps nodes from an earlier call.
		_garmentSlots.Clear();
		TryRegisterSlot("shirt", ShirtSlotPath);
		TryRegisterSlot("pants", PantsSlotPath);
	}

	private void TryRegisterSlot(string slot, NodePath path)
	{
		if (string.IsNullOrWhiteSpace(path.ToString()))
			return;
		var node = GetNodeOrNull<MeshInstance3D>(path);
		if (node is not null)
			_garmentSlots[slot] = node;
	}

	/// <summary>
	/// An unknown slot or a freed node is ignored, and each property is assigned only when the
	/// reference differs.
	/// </summary>
	public void SetSlotGarment(string slot, Mesh? mesh, Skin? skin)
	{
		if (!_garmentSlots.TryGetValue(slot, out var node) || !GodotObject.IsInstanceValid(node))
			return;
		if (!ReferenceEquals(node.Mesh, mesh))
			node.Mesh = mesh;
		if (!ReferenceEquals(node.Skin, skin))
			node.Skin = skin;
	}

	private void ApplyCurrentGarments()
	{
		// A slot whose garment id is not in the catalog is skipped and keeps its current mesh.
		foreach (string slot in WardrobeSlots.All)
		{
			string garmentId = ResolveGarmentId(slot);
			if (!WardrobeGarmentCatalog.TryGet(slot, garmentId, out var def))
				continue;
			var (mesh, skin) = WardrobeGarmentLoader.Load(def);
			SetSlotGarment(slot, mesh, skin);
		}
	}

	/// <summary>
	/// The first entry for the slot with a non-empty id wins; otherwise the catalog default for the
	/// slot is used.
	/// </summary>
	private string ResolveGarmentId(string slot)
	{
		for (int i = 0; i < _garments.Length; i++)
		{
			if (_garments[i].Slot == slot && !string.IsNullOrEmpty(_garments[i].GarmentId))
				return _garments[i].GarmentId;
		}
		return WardrobeGarmentCatalog.GetDefault(slot).Id;
	}

	/// <summary>
	/// Each failing exit sets _ragdollFailureReason, which WarnRagdollFallback later reports.
	/// </summary>
	private bool TryPreparePhysicalRagdoll(out PhysicalBoneSimulator3D? simulator)
	{
		_ragdollFailureReason = string.Empty;
		simulator = null;
		var skeleton = ResolveRagdollSkeleton();
		if (skeleton is null)
		{
			_ragdollFailureReason = "corpse skeleton was not found";
			return false;
		}

		simulator = FindRagdollSimulator(skeleton);
		if (simulator is null)
		{
			if (!AutoBuildRagdollPhysicalBones)
			{
				_ragdollFailureReason = "no PhysicalBoneSimulator3D was available";
				return false;
			}

			simulator = new PhysicalBoneSimulator3D { Name = "GeneratedRagdoll", Active = true };
			// Added under the skeleton so the generated simulator works on that skeleton.
			skeleton.AddChild(simulator);
		}

		// May fail without adding bones, leaving its own reason, such as missing required bones,
		// for the check below.
		if (AutoBuildRagdollPhysicalBones && CountPhysicalBoneChildren(simulator) == 0)
			PopulateRuntimeRagdoll(skeleton, simulator);

		if (simulator is null)
		{
			_ragdollFailureReason = "no PhysicalBoneSimulator3D was available or generated";
			return false;
		}

		int physicalBoneChildren = CountPhysicalBoneChildren(simulator);
		if (physicalBoneChildren <= 0)
		{
			// Keeps a more specific reason already set by PopulateRuntimeRagdoll.
			if (string.IsNullOrWhiteSpace(_ragdollFailureReason))
				_ragdollFailureReason = "the PhysicalBoneSimulator3D has no PhysicalBone3D children";
			return false;
		}

		ConfigurePhysicalBonesForRuntime(simulator);
		return true;
	}

	private void QueueDeferredRagdollStart(PhysicalBoneSimulator3D simulator)
	{
		_pendingRagdollSimulator = simulator;
		// With 4 attempts, frames run at 4, 3 and 2 and decrement; the frame at 1 ends the wait
		// either way, so at most four frames pass.
		_pendingRagdollAttempts = 4;
		_ragdollStartIssued = false;
		SetPhysicsProcess(true);
	}

	/// <summary>
	/// Bones may not resolve to skeleton bones on the frame the simulation starts, so the count is
	/// repeated each frame until one maps or attempts run out.
	/// </summary>
	private void TryFinishDeferredRagdollStart()
	{
		var simulator = _pendingRagdollSimulator;
		if (simulator is null || !GodotObject.IsInstanceValid(simulator))
		{
			_pendingRagdollSimulator = null;
			_ragdollFailureReason = "ragdoll simulator became invalid before simulation could start";
			StartNonPhysicalDeathFallback();
			return;
		}

		// Set every frame so the simulator stays active while waiting.
		simulator.Active = true;
		if (!_ragdollStartIssued)
		{
			simulator.PhysicalBonesStartSimulation(new Godot.Collections.Array<StringName>());
			_ragdollStartIssued = true;
		}
		MappedPhysicalBoneCount = CountMappedPhysicalBones(simulator);

		// Ends on the first mapped bone, or on the last attempt with none mapped.
		if (MappedPhysicalBoneCount > 0 || _pendingRagdollAttempts <= 1)
		{
			_pendingRagdollSimulator = null;
			SetPhysicsProcess(false);
			if (MappedPhysicalBoneCount > 0)
			{
				ApplyDeathImpulse(simulator);
				IsUsingPhysicalRagdoll = true;
			}
			else
			{
				// Stopped before falling back so unmapped physical bones do not keep simulating.
				StopRagdollSimulation(simulator);
				_ragdollFailureReason = $"created {CountPhysicalBoneChildren(simulator)} physical bones but none mapped to skeleton bones";
				StartNonPhysicalDeathFallback();
			}
			return;
		}

		_pendingRagdollAttempts--;
	}

	/// <summary>
	/// A set path is used alone; only an empty path falls back to a subtree search.
	/// </summary>
	private Skeleton3D? ResolveRagdollSkeleton()
	{
		if (!string.IsNullOrWhiteSpace(RagdollSkeletonPath.ToString()))
			return GetNodeOrNull<Skeleton3D>(RagdollSkeletonPath);

		return FindFirstNodeOfType<Skeleton3D>(this);
	}

	private PhysicalBoneSimulator3D? FindRagdollSimulator(Skeleton3D skeleton)
	{
		if (!string.IsNullOrWhiteSpace(RagdollSimulatorPath.ToString()))
		{
			var configured = GetNodeOrNull<PhysicalBoneSimulator3D>(RagdollSimulatorPath);
			if (configured is not null)
				return configured;
			// A configured path that does not resolve is logged, then the preferred name and a
			// subtree search are tried.
			Log.Warn("Bodies", $"Configured ragdoll simulator path '{RagdollSimulatorPath}' was not found; trying '{PreferredRagdollSimulatorName}' under the skeleton.");
		}

		var preferred = skeleton.GetNodeOrNull<PhysicalBoneSimulator3D>(PreferredRagdollSimulatorName);
		if (preferred is not null)
			return preferred;

		return FindFirstNodeOfType<PhysicalBoneSimulator3D>(skeleton);
	}

	private static void ConfigurePhysicalBonesForRuntime(PhysicalBoneSimulator3D simulator)
	{
		// Children that are not PhysicalBone3D are skipped.
		foreach (var child in simulator.GetChildren())
		{
			if (child is not PhysicalBone3D bone)
				continue;

			string skeletonBoneName = SkeletonBoneNameForPhysicalBone(bone);
			bool isHeadOrNeck = IsHeadOrNeckBone(skeletonBoneName);
			// Head and neck bones get layer 0 and mask 0, so they neither collide nor are hit;
			// other bones sit on the layer with bit value 4 and collide with bit value 1.
			bone.CollisionLayer = isHeadOrNeck ? 0u : 4u;
			bone.CollisionMask = isHeadOrNeck ? 0u : 1u;
			bone.Friction = RuntimePhysicalBoneFriction;
			bone.Bounce = RuntimePhysicalBoneBounce;
			bone.GravityScale = isHeadOrNeck ? 0f : 1f;
			bone.LinearDamp = Mathf.Max(bone.LinearDamp, isHeadOrNeck ? HeadNeckLinearDamp : RuntimeLinearDamp);
			bone.AngularDamp = Mathf.Max(bone.AngularDamp, isHeadOrNeck ? HeadNeckAngularDamp : RuntimeAngularDamp);
			// Velocities are zeroed so every bone starts at rest before any death impulse.
			bone.LinearVelocity = Vector3.Zero;
			bone.AngularVelocity = Vector3.Zero;
			bone.CanSleep = true;
			ConfigurePhysicalBoneShapeForRuntime(skeletonBoneName, bone);
		}
	}

	/// <summary>
	/// Replaces collision shapes for torso and arm bones by name, covering both naming schemes;
	/// other bones keep their shape, and a bone without a CollisionShape3D is left alone.
	/// </summary>
	private static void ConfigurePhysicalBoneShapeForRuntime(string boneName, PhysicalBone3D bone)
	{
		var collisionShape = FindFirstNodeOfType<CollisionShape3D>(bone);
		if (collisionShape is null)
			return;

		switch (boneName)
		{
			case "Hips":
			case "pelvis":
				SetBoxShape(collisionShape, new Vector3(0.30f, 0.22f, 0.18f));
				break;
			case "Spine":
			case "spine_01":
				SetBoxShape(collisionShape, new Vector3(0.28f, 0.20f, 0.18f));
				break;
			case "Chest":
			case "spine_02":
				SetBoxShape(collisionShape, new Vector3(0.38f, 0.24f, 0.20f));
				break;
			case "spine_03":
			case "UpperChest":
				SetBoxShape(collisionShape, new Vector3(0.46f, 0.23f, 0.20f));
				break;
			case "LeftShoulder":
			case "RightShoulder":
				SetCapsuleShape(collisionShape, 0.055f, 0.14f);
				break;
			case "LeftUpperArm":
			case "RightUpperArm":
				SetCapsuleShape(collisionShape, 0.065f, 0.275f);
				break;
			case "LeftLowerArm":
			case "RightLowerArm":
				SetCapsuleShape(collisionShape, 0.055f, 0.255f);
				break;
		}
	}

	private static void SetBoxShape(CollisionShape3D collisionShape, Vector3 size)
	{
		collisionShape.Shape = new BoxShape3D { Size = size };
	}

	private static void SetCapsuleShape(CollisionShape3D collisionShape, float radius, float height)
	{
		// An existing capsule resource is edited in place rather than replaced.
		if (collisionShape.Shape is CapsuleShape3D capsule)
		{
			capsule.Radius = radius;
			capsule.Height = height;
			return;
		}

		collisionShape.Shape = new CapsuleShape3D { Radius = radius, Height = height };
	}

	/// <summary>
	/// Walks the whole subtree and makes every GeometryInstance3D visible; other node types are
	/// left unchanged.
	/// </summary>
	private static void ForceVisualMeshesVisible(Node node)
	{
		if (node is GeometryInstance3D geometry)
			geometry.Visible = true;
		foreach (var child in node.GetChildren())
		{
			if (child is not null)
				ForceVisualMeshesVisible(child);
		}
	}

	private void PopulateRuntimeRagdoll(Skeleton3D skeleton, PhysicalBoneSimulator3D simulator)
	{
		var skeletonBones = new HashSet<string>();
		for (int i = 0; i < skeleton.GetBoneCount(); i++)
			skeletonBones.Add(skeleton.GetBoneName(i));

		string[] missingRequired = HumanoidRagdollProfile.MissingRequiredBones(skeletonBones);
		// Aborts before creating any bone, so the simulator stays empty and preparation fails with
		// this reason.
		if (missingRequired.Length > 0)
		{
			_ragdollFailureReason = "skeleton is missing required ragdoll bones: " + string.Join(", ", missingRequired);
			return;
		}

		GeneratedPhysicalBoneCount = 0;
		// One physical bone is created for each profile entry whose bone exists in the skeleton;
		// other entries are skipped.
		foreach (var spec in HumanoidRagdollProfile.Default)
		{
			if (!skeletonBones.Contains(spec.BoneName))
				continue;

			var physicalBone = CreatePhysicalBone(skeleton, spec);
			simulator.AddChild(physicalBone);
			GeneratedPhysicalBoneCount++;
		}
	}

	private void WarnRagdollFallback()
	{
		if (string.IsNullOrWhiteSpace(_ragdollFailureReason))
			return;
		Log.Warn("Bodies", $"Body {BodyId} is using non-physical death fallback because ragdoll setup failed: {_ragdollFailureReason}.");
	}

	private static PhysicalBone3D CreatePhysicalBone(Skeleton3D skeleton, RagdollBoneSpec spec)
	{
		int boneIndex = skeleton.FindBone(spec.BoneName);
		// Uses the bone's pose relative to the skeleton, or identity when the bone name is not
		// found.
		var boneTransform = boneIndex >= 0 ? skeleton.GetBoneGlobalPose(boneIndex) : Transform3D.Identity;
		var physicalBone = new PhysicalBone3D
		{
			Name = PhysicalBoneNodeName(spec.BoneName),
			Transform = boneTransform,
			JointType = spec.JointType,
			Mass = Mathf.Max(0.05f, spec.Mass),
			Friction = RuntimePhysicalBoneFriction,
			Bounce = RuntimePhysicalBoneBounce,
			GravityScale = 1f,
			LinearDamp = 0.45f,
			AngularDamp = 0.65f,
			CanSleep = true,
			CollisionLayer = 4,
			CollisionMask = 1,
		};
		// bone_name is no C# property of PhysicalBone3D; it is set by name, as a scene sets it.
		physicalBone.Set("bone_name", spec.BoneName);
		// The damping here sits below the runtime floors, so ConfigurePhysicalBonesForRuntime
		// later raises it to those floors.
		physicalBone.AddChild(new CollisionShape3D
		{
			Name = "Shape",
			Shape = CreateShape(spec),
			Position = spec.ShapeOffset,
			Rotation = spec.ShapeRotationRadians,
		});
		return physicalBone;
	}

	private static string PhysicalBoneNodeName(string skeletonBoneName)
	{
		return PhysicalBoneNamePrefix + skeletonBoneName;
	}

	private static Shape3D CreateShape(RagdollBoneSpec spec)
	{
		// Capsule height is at least twice X. Example: X 0.08, Y 0.1 gives radius 0.08 and height
		// 0.16.
		return spec.Shape switch
		{
			RagdollShapeKind.Box => new BoxShape3D { Size = PositiveSize(spec.ShapeSize, new Vector3(0.20f, 0.20f, 0.20f)) },
			RagdollShapeKind.Sphere => new SphereShape3D { Radius = Mathf.Max(0.03f, spec.ShapeSize.X) },
			_ => new CapsuleShape3D
			{
				Radius = Mathf.Max(0.03f, spec.ShapeSize.X),
				Height = Mathf.Max(spec.ShapeSize.X * 2f, spec.ShapeSize.Y),
			},
		};
	}

	/// <summary>
	/// Non-positive components take the fallback, and all are floored at 0.03. Example: (0, 0.5,
	/// 0.01) with fallback 0.2 gives (0.2, 0.5, 0.03).
	/// </summary>
	private static Vector3 PositiveSize(Vector3 value, Vector3 fallback)
	{
		return new Vector3(
			Mathf.Max(0.03f, value.X > 0f ? value.X : fallback.X),
			Mathf.Max(0.03f, value.Y > 0f ? value.Y : fallback.Y),
			Mathf.Max(0.03f, value.Z > 0f ? value.Z : fallback.Z));
	}

	private static int CountMappedPhysicalBones(PhysicalBoneSimulator3D simulator)
	{
		int count = 0;
		foreach (var child in simulator.GetChildren())
		{
			// A bone id of zero or more means bone_name resolved to a skeleton bone.
			if (child is PhysicalBone3D bone && bone.GetBoneId() >= 0)
				count++;
		}
		return count;
	}

	private static int CountPhysicalBoneChildren(PhysicalBoneSimulator3D simulator)
	{
		int count = 0;
		foreach (var child in simulator.GetChildren())
		{
			if (child is PhysicalBone3D)
				count++;
		}
		return count;
	}

	private void ApplyDeathImpulse(PhysicalBoneSimulator3D simulator)
	{
		if (DeathImpulseLocal == Vector3.Zero)
			return;

		Vector3 globalImpulse = GlobalTransform.Basis * DeathImpulseLocal;
		foreach (var child in simulator.GetChildren())
		{
			if (child is PhysicalBone3D bone && ShouldReceiveDeathImpulse(SkeletonBoneNameForPhysicalBone(bone)))
				bone.ApplyCentralImpulse(globalImpulse * Mathf.Max(0.25f, bone.Mass));
		}
	}

	private static bool ShouldReceiveDeathImpulse(string boneName)
	{
		// Only torso, neck and head bones under either naming scheme receive the impulse.
		return boneName switch
		{
			"spine_01" or "spine_02" or "spine_03" or "Head" or "Neck" or "Spine" or "Chest" or "UpperChest" => true,
			_ => false,
		};
	}

	private static bool IsHeadOrNeckBone(string boneName)
	{
		return boneName == "Head" || boneName == "Neck" || boneName == "neck_01";
	}

	private bool TryApplyDeathAnimationPrePose()
	{
		if (!PoseDeathAnimationBeforeRagdoll || string.IsNullOrWhiteSpace(DeathAnimationName))
			return false;

		var animationPlayer = ResolveAnimationPlayer();
		if (animationPlayer is null || !animationPlayer.HasAnimation(DeathAnimationName))
			return false;

		// Play, seek with update, then stop while keeping state, so the skeleton holds that single
		// frame.
		animationPlayer.Play(DeathAnimationName);
		animationPlayer.Seek(Mathf.Max(0f, RagdollPrePoseAnimationSeconds), update: true);
		animationPlayer.Stop(keepState: true);
		return true;
	}

	/// <summary>
	/// Reverses PhysicalBoneNodeName; a bone named without the prefix keeps its node name as the
	/// bone name.
	/// </summary>
	private static string SkeletonBoneNameForPhysicalBone(PhysicalBone3D bone)
	{
		string name = bone.Name.ToString();
		return name.StartsWith(PhysicalBoneNamePrefix, StringComparison.Ordinal)
			? name[PhysicalBoneNamePrefix.Length..]
			: name;
	}

	private static void StopRagdollSimulation(PhysicalBoneSimulator3D simulator)
	{
		simulator.PhysicalBonesStopSimulation();
		simulator.Active = false;
	}

	private bool TryPlayDeathAnimationFallback()
	{
		// Plays the whole animation, unlike the pre-pose, which holds a single frame.
		if (!UseDeathAnimationFallback || string.IsNullOrWhiteSpace(DeathAnimationName))
			return false;

		var animationPlayer = ResolveAnimationPlayer();
		if (animationPlayer is null || !animationPlayer.HasAnimation(DeathAnimationName))
			return false;

		animationPlayer.Play(DeathAnimationName);
		return true;
	}

	private AnimationPlayer? ResolveAnimationPlayer()
	{
		if (!string.IsNullOrWhiteSpace(AnimationPlayerPath.ToString()))
			return GetNodeOrNull<AnimationPlayer>(AnimationPlayerPath);

		return FindFirstNodeOfType<AnimationPlayer>(this);
	}

	/// <summary>
	/// Depth-first search that checks the node itself first and follows child order, returning the
	/// first match.
	/// </summary>
	private static T? FindFirstNodeOfType<T>(Node node) where T : Node
	{
		if (node is T typed)
			return typed;

		foreach (var child in node.GetChildren())
		{
			if (child is not null)
			{
				var found = FindFirstNodeOfType<T>(child);
				if (found is not null)
					return found;
			}
		}

		return null;
	}
}
