using System.Collections.Generic;
using Godot;

namespace ButlersMansion.Game.Chores;

/// <summary>
/// Editor configuration warnings shared by chore scene nodes.
/// </summary>
public static class ChoreNodeWarnings
{
    /// <summary>
    /// A blank id is fine (the scene path supplies one); a set id must be a stable id.
    /// </summary>
    public static void AddOptionalStableIdWarnings(ICollection<string> warnings, string fieldName, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;
        foreach (string error in ChoreAuthoringValidation.ValidateStableId(fieldName, value))
            warnings.Add(error);
    }

    /// <summary>
    /// Warns when the node has no MeshInstance3D child named "Mesh", which its visuals look up.
    /// </summary>
    public static void AddMeshWarning(Node node, ICollection<string> warnings)
    {
        if (node.GetNodeOrNull<MeshInstance3D>("Mesh") is null)
            warnings.Add("Needs a MeshInstance3D child named 'Mesh'.");
    }

    /// <summary>
    /// Warns when no CollisionShape3D sits under the node, since the interaction ray can then
    /// never hit it.
    /// </summary>
    public static void AddInteractionAreaWarning(Node node, ICollection<string> warnings)
    {
        if (!HasDescendant<CollisionShape3D>(node))
            warnings.Add("Needs a CollisionShape3D child so players can aim at it.");
    }

    /// <summary>
    /// Hides the inherited InteractionLabel, since the chore's interaction spec supplies the
    /// label, and refreshes the editor warnings.
    /// </summary>
    public static void HideInteractionLabelAndRefresh(Node node, Godot.Collections.Dictionary property)
    {
        if (property.TryGetValue("name", out var name) && name.AsString() == nameof(World.InteractableObject.InteractionLabel))
            property["usage"] = (int)PropertyUsageFlags.NoEditor;

        if (Engine.IsEditorHint())
            node.UpdateConfigurationWarnings();
    }

    private static bool HasDescendant<TNode>(Node node) where TNode : Node
    {
        foreach (Node child in node.GetChildren())
        {
            if (child is TNode || HasDescendant<TNode>(child))
                return true;
        }

        return false;
    }
}
