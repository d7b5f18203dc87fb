/*
 * Lists three primitive shape kinds for ragdoll bodies.
 */
namespace ButlersMansion.Game.World.Bodies;

public enum RagdollShapeKind
{
    Capsule,
    Box,
    Sphere,
}
