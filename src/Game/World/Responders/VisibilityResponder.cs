/*
 * Sets the Visible flag of one target node when a world-object event arrives, choosing show, hide
 * or toggle by Mode. _Ready resolves TargetPath once into _target and connects a
 * WorldObjectEventListener to EventKey across EmitterPaths, and _ExitTree disconnects it. In the
 * editor, configuration warnings combine the listener's checks with checks that the target exists
 * and is a Node3D or CanvasItem.
 */
using Godot;
using Godot.Collections;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ButlersMansion.Game.World.Responders;

/// <summary>
/// Responds to ANY emitter firing EventKey by Show/Hide/Toggle on TargetPath.
/// Does nothing in the editor, like <see cref="SoundResponder"/>.
/// </summary>
[Tool]
[GlobalClass]
public partial class VisibilityResponder : Node
{
    public enum VisibilityMode
    {
        Show = 0,
        Hide = 1,
        Toggle = 2,
    }

    [Export(PropertyHint.Enum,
        "door.opened,door.closed,lightswitch.click,lamp.startup,lamp.shutdown,chore.sweep.started,chore.sweep.cancelled,chore.sweep.zone_started,chore.sweep.zone_cancelled,chore.sweep.zone_swept,chore.sweep.completed,chore.laundry.placed,chore.laundry.completed,chore.fix_leakage.started,chore.fix_leakage.cancelled,chore.fix_leakage.completed"
    )]
    public string EventKey { get; set; } = string.Empty;

    [Export] public Array<NodePath> EmitterPaths { get; set; } = new Array<NodePath>();
    [Export] public NodePath TargetPath { get; set; } = new NodePath();
    [Export] public VisibilityMode Mode { get; set; } = VisibilityMode.Toggle;

    private WorldObjectEventListener _listener = null!;
    /// <summary>
    /// Resolved once in _Ready; if the path doesn't resolve then, events are ignored for the node's
    /// lifetime even if the target appears later.
    /// </summary>
    private Node? _target;

    public override void _Ready()
    {
        if (Engine.IsEditorHint())
        {
            return;
        }

        _target = GetNodeOrNull<Node>(TargetPath);
        _listener = new WorldObjectEventListener(this, OnEventFired);
        _listener.ConnectAll(EventKey, EmitterPaths);
    }

    public override void _ExitTree()
    {
        if (Engine.IsEditorHint())
        {
            return;
        }

        _listener?.DisconnectAll();
    }

    public override string[] _GetConfigurationWarnings()
    {
        var warnings = new List<string>(WorldObjectEventListener.ComputeWarnings(this, EventKey, EmitterPaths));

        // An empty NodePath converts to an empty string, so an unset path is reported before any
        // attempt to resolve it.
        if (string.IsNullOrWhiteSpace(TargetPath.ToString()))
        {
            warnings.Add("TargetPath is empty.");
        }
        else
        {
            var resolved = GetNodeOrNull<Node>(TargetPath);
            if (resolved is null)
            {
                warnings.Add($"TargetPath '{TargetPath}' could not be resolved.");
            }
            else if (resolved is not Node3D && resolved is not CanvasItem)
            {
                // Mirrors the type switch in GetVisible and SetVisible, where any other node type
                // has no visibility to read or write.
                warnings.Add(
                    $"TargetPath '{TargetPath}' has no Visible property (must be Node3D or CanvasItem; got {resolved.GetType().Name})."
                );
            }
        }

        return warnings.ToArray();
    }

    public override void _ValidateProperty(Dictionary property)
    {
        if (Engine.IsEditorHint())
        {
            UpdateConfigurationWarnings();
        }
    }

    private void OnEventFired(string eventKey)
    {
        if (eventKey != EventKey)
        {
            return;
        }

        if (_target is null)
        {
            return;
        }

        var current = GetVisible(_target);
        // With Toggle and a hidden target, current is false, so next is true; Show and Hide ignore
        // current. The default arm keeps the current state for a Mode value outside the three
        // named members.
        var next = Mode switch
        {
            VisibilityMode.Show => true,
            VisibilityMode.Hide => false,
            VisibilityMode.Toggle => !current,
            _ => current,
        };

        SetVisible(_target, next);
    }

    /// <summary>
    /// Node3D is matched first; any other node type reads as visible, and SetVisible leaves it
    /// untouched, so an event on such a target changes nothing.
    /// </summary>
    private static bool GetVisible(Node node) =>
        node switch
        {
            Node3D n => n.Visible,
            CanvasItem c => c.Visible,
            _ => true,
        };

    private static void SetVisible(Node node, bool value)
    {
        switch (node)
        {
            case Node3D n:
                n.Visible = value;
                break;
            case CanvasItem c:
                c.Visible = value;
                break;
        }
    }
}
