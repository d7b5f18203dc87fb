/*
 * Immutable value records for a dropped item's position, rotation and motion, and for a peer
 * picking up an item.
 */
using Godot;

namespace ButlersMansion.Match.Items;

internal readonly record struct InventoryDropPlacement(
	Vector3 Position,
	Vector3 Rotation,
	Vector3 Velocity,
	Vector3 AngularVelocity,
	bool Simulate);

public readonly record struct InventoryPickupEvent(
	int PeerId,
	string ItemInstanceId);
