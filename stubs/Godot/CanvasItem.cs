// Stand-in for the Godot engine's C# API: 2D canvas items (CanvasItem, Node2D, Camera2D) and
// CanvasLayer. Visibility is real (visibility_changed, IsVisibleInTree); drawing is a no-op, but a
// queued redraw still calls _Draw once at the end of the frame while the item is visible.
namespace Godot;

public partial class CanvasItem : Node {
	private bool _visible = true;
	private bool _redrawQueued;
	private bool _topLevel;

	public const int NotificationTransformChanged = 2000;
	public const int NotificationDraw = 30;
	public const int NotificationVisibilityChanged = 31;
	public const int NotificationEnterCanvas = 32;
	public const int NotificationExitCanvas = 33;
	public const int NotificationLocalTransformChanged = 35;

	public event Action VisibilityChanged { add => AddHandler("visibility_changed", value); remove => RemoveHandler("visibility_changed", value); }
	public event Action Hidden { add => AddHandler("hidden", value); remove => RemoveHandler("hidden", value); }
	public event Action Draw { add => AddHandler("draw", value); remove => RemoveHandler("draw", value); }
	public event Action ItemRectChanged { add => AddHandler("item_rect_changed", value); remove => RemoveHandler("item_rect_changed", value); }

	public bool Visible {
		get => _visible;
		set {
			if (_visible == value) return;
			_visible = value;
			OwnVisibilityChanged();
			OnVisibilityToggled();
			if (!value) EmitSignal("hidden");
		}
	}

	public Color Modulate { get; set; } = Colors.White;
	public Color SelfModulate { get; set; } = Colors.White;
	public int ZIndex { get; set; }
	public bool ZAsRelative { get; set; } = true;

	public bool TopLevel {
		get => _topLevel;
		set {
			if (_topLevel == value) return;
			_topLevel = value;
			OnTopLevelChanged();
		}
	}

	public void Show() => Visible = true;
	public void Hide() => Visible = false;

	/// <summary>Visible, inside the tree, and every canvas ancestor (and its canvas layer) visible too.</summary>
	public bool IsVisibleInTree() {
		if (!_visible || !IsInsideTree()) return false;
		for (var p = GetParent(); p is not null; p = p.GetParent()) {
			if (p is CanvasItem ci) return ci.IsVisibleInTree();
			if (p is CanvasLayer layer) return layer.Visible;
			if (p is Viewport) return true;
		}
		return true;
	}

	public virtual void _Draw() { }

	/// <summary>Asks for a redraw: _Draw runs once at the end of the frame if the item is visible.</summary>
	public void QueueRedraw() {
		if (_redrawQueued) return;
		_redrawQueued = true;
		SceneTree.Deferred(() => {
			_redrawQueued = false;
			if (IsFreed || !IsVisibleInTree()) return;
			_Notification(NotificationDraw);
			_Draw();
			EmitSignal("draw");
		});
	}

	public CanvasItem() {
		AddHandler("tree_entered", (Action)OnCanvasEnteredTree);
	}

	// Enter work rides on the node's own tree signal, so a script's _Notification override
	// without a base call cannot skip it.
	private void OnCanvasEnteredTree() => QueueRedraw();

	// Drawing: the stand-in renders nothing, so these only accept their arguments.
	public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
	public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
	public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
	public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
	public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[]? uvs = null, Texture2D? texture = null) { }
	public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
	public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null,
		TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
		TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }

	public Rect2 GetViewportRect() => IsInsideTree() ? GetViewport().GetVisibleRect() : new Rect2();
	public Vector2 GetGlobalMousePosition() => IsInsideTree() ? GetViewport().GetMousePosition() : Vector2.Zero;
	public Vector2 GetLocalMousePosition() => ToLocal(GetGlobalMousePosition());

	/// <summary>The item's origin in viewport coordinates, with the scale of its ancestors.</summary>
	internal virtual (Vector2 Origin, Vector2 Scale) GlobalFrame() => ParentFrame();

	private protected (Vector2 Origin, Vector2 Scale) ParentFrame() {
		if (_topLevel) return (Vector2.Zero, Vector2.One);
		for (var p = GetParent(); p is not null; p = p.GetParent()) {
			if (p is CanvasItem ci) return ci.GlobalFrame();
			if (p is CanvasLayer layer) return (layer.Offset, layer.Scale);
			if (p is Viewport) break;
		}
		return (Vector2.Zero, Vector2.One);
	}

	private Vector2 ToLocal(Vector2 global) {
		var (origin, scale) = GlobalFrame();
		return new Vector2(scale.X == 0 ? 0 : (global.X - origin.X) / scale.X, scale.Y == 0 ? 0 : (global.Y - origin.Y) / scale.Y);
	}

	private protected virtual void OnTopLevelChanged() { }

	/// <summary>The item's own Visible changed: tell it and every descendant whose visibility follows it.</summary>
	private protected void OnVisibilityToggled() {
		PropagateVisibility(this);
		if (_visible) QueueRedraw();
	}

	internal static void PropagateVisibility(Node node) {
		if (node is CanvasItem item) {
			item._Notification(NotificationVisibilityChanged);
			item.VisibilityNotified();
			item.EmitSignal("visibility_changed");
		}
		foreach (var child in node.GetChildren()) {
			if (child is CanvasItem ci && ci._visible && !ci._topLevel) PropagateVisibility(ci);
			else if (child is not CanvasItem and not CanvasLayer and not Viewport) PropagateVisibilityBelow(child);
		}
	}

	private static void PropagateVisibilityBelow(Node node) {
		foreach (var child in node.GetChildren()) if (child is CanvasItem ci && ci._visible) PropagateVisibility(ci);
	}

	private protected virtual void VisibilityNotified() { }
	private protected virtual void OwnVisibilityChanged() { }
}

/// <summary>A 2D node with a position, rotation and scale.</summary>
public partial class Node2D : CanvasItem {
	public Vector2 Position { get; set; }
	public float Rotation { get; set; }
	public float RotationDegrees { get => Mathf.RadToDeg(Rotation); set => Rotation = Mathf.DegToRad(value); }
	public Vector2 Scale { get; set; } = Vector2.One;

	public Vector2 GlobalPosition {
		get { var (o, s) = ParentFrame(); return o + Position * s; }
		set { var (o, s) = ParentFrame(); Position = new Vector2(s.X == 0 ? 0 : (value.X - o.X) / s.X, s.Y == 0 ? 0 : (value.Y - o.Y) / s.Y); }
	}

	internal override (Vector2 Origin, Vector2 Scale) GlobalFrame() {
		var (o, s) = ParentFrame();
		return (o + Position * s, s * Scale);
	}
}

/// <summary>A 2D camera; kept state only (the stand-in renders nothing).</summary>
public partial class Camera2D : Node2D {
	private bool _current;

	public bool Enabled { get; set; } = true;
	public Vector2 Offset { get; set; }
	public Vector2 Zoom { get; set; } = Vector2.One;

	/// <summary>Makes this the current camera of its viewport (the others of the tree stop being current).</summary>
	public void MakeCurrent() {
		if (IsInsideTree()) foreach (var n in GetTree().AllNodes()) if (n is Camera2D c && c.GetViewport() == GetViewport()) c._current = false;
		_current = true;
	}

	public bool IsCurrent() => _current && Enabled;
}

/// <summary>A layer of 2D drawing above (or below) the world; hides everything under it when not visible.</summary>
public partial class CanvasLayer : Node {
	private bool _visible = true;

	public int Layer { get; set; } = 1;
	public Vector2 Offset { get; set; }
	public float Rotation { get; set; }
	public Vector2 Scale { get; set; } = Vector2.One;

	public event Action VisibilityChanged { add => AddHandler("visibility_changed", value); remove => RemoveHandler("visibility_changed", value); }

	public bool Visible {
		get => _visible;
		set {
			if (_visible == value) return;
			_visible = value;
			EmitSignal("visibility_changed");
			foreach (var child in GetChildren()) {
				if (child is CanvasItem ci) { if (ci.Visible) CanvasItem.PropagateVisibility(ci); }
				else if (child is not CanvasLayer and not Viewport) CanvasItem.PropagateVisibility(child);
			}
		}
	}

	public void Show() => Visible = true;
	public void Hide() => Visible = false;
}
