// Stand-in for the Godot engine's C# API: Node, the scene tree's building block.
using System.Reflection;

namespace Godot;

public partial class Node : GodotObject {
	private static int _autoNameCounter;
	private readonly List<Node> _children = new();
	private HashSet<string>? _groups;
	private StringName _name = new();
	private bool _processEnabled = true;
	private bool _physicsProcessEnabled = true;
	private bool _inputEnabled = true;
	private bool _unhandledInputEnabled = true;
	private bool _readyCalled;
	private bool _queuedForDeletion;

	public enum InternalMode { Disabled, Front, Back }
	public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }

	public const int NotificationEnterTree = 10;
	public const int NotificationExitTree = 11;
	public const int NotificationReady = 13;
	public const int NotificationPaused = 14;
	public const int NotificationUnpaused = 15;
	public const int NotificationParented = 18;
	public const int NotificationUnparented = 19;
	public const int NotificationWMCloseRequest = 1006;

	public StringName Name {
		get => _name;
		set {
			string wanted = SanitizeName(value?.ToString() ?? string.Empty);
			_name = Parent is null ? wanted : Parent.UniqueChildName(wanted, this);
		}
	}

	public Node? Owner { get; set; }
	public bool UniqueNameInOwner { get; set; }
	public ProcessModeEnum ProcessMode { get; set; }
	public int ProcessPriority { get; set; }
	public string SceneFilePath { get; set; } = string.Empty;
	public string EditorDescription { get; set; } = string.Empty;

	internal Node? Parent { get; private set; }
	internal SceneTree? Tree { get; private set; }

	public event Action Ready { add => AddHandler("ready", value); remove => RemoveHandler("ready", value); }
	public event Action TreeEntered { add => AddHandler("tree_entered", value); remove => RemoveHandler("tree_entered", value); }
	public event Action TreeExiting { add => AddHandler("tree_exiting", value); remove => RemoveHandler("tree_exiting", value); }
	public event Action TreeExited { add => AddHandler("tree_exited", value); remove => RemoveHandler("tree_exited", value); }
	public event Action<Node> ChildEnteredTree { add => AddHandler("child_entered_tree", value); remove => RemoveHandler("child_entered_tree", value); }
	public event Action<Node> ChildExitingTree { add => AddHandler("child_exiting_tree", value); remove => RemoveHandler("child_exiting_tree", value); }

	// Overridable callbacks

	public virtual void _EnterTree() { }
	public virtual void _ExitTree() { }
	public virtual void _Ready() { }
	public virtual void _Process(double delta) { }
	public virtual void _PhysicsProcess(double delta) { }
	public virtual void _Input(InputEvent @event) { }
	public virtual void _ShortcutInput(InputEvent @event) { }
	public virtual void _UnhandledInput(InputEvent @event) { }
	public virtual void _UnhandledKeyInput(InputEvent @event) { }
	public virtual string[] _GetConfigurationWarnings() => System.Array.Empty<string>();
	public void UpdateConfigurationWarnings() { }

	// Children

	public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled) {
		ArgumentNullException.ThrowIfNull(node);
		// Throws when the node already has a parent. Godot instead prints an error and the call
		// has no effect.
		if (node.Parent is not null) throw new InvalidOperationException($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node.Parent.Name}'.");
		if (node == this || node.IsAncestorOf(this)) throw new InvalidOperationException("Can't add a node as a child of itself or of its descendants.");
		// The forceReadableName and internal arguments are ignored. Every child is appended at the
		// end and counts as a regular child in GetChild, GetChildCount and GetChildren, whereas
		// Godot places internal children at the front or back and leaves them out by default.
		node._name = UniqueChildName(node._name.IsEmpty ? $"@{node.GetType().Name}@{++_autoNameCounter}" : node._name.ToString(), node);
		_children.Add(node);
		node.Parent = this;
		node._Notification(NotificationParented);
		if (Tree is not null) node.EnterTree(Tree);
	}

	public void AddSibling(Node sibling, bool forceReadableName = false) {
		var parent = Parent ?? throw new InvalidOperationException("Node has no parent.");
		parent.AddChild(sibling, forceReadableName);
		parent.MoveChild(sibling, GetIndex() + 1);
	}

	public void RemoveChild(Node node) {
		if (node.Parent != this) throw new InvalidOperationException($"Cannot remove child '{node.Name}' as it is not a child of '{Name}'.");
		if (Tree is not null) node.ExitTree();
		_children.Remove(node);
		node.Parent = null;
		node._Notification(NotificationUnparented);
	}

	/// <summary>
	/// keepGlobalTransform is ignored, so the node keeps its local transform. By default, Godot
	/// instead keeps the global transform of a Node3D or Node2D.
	/// </summary>
	public void Reparent(Node newParent, bool keepGlobalTransform = true) {
		Parent?.RemoveChild(this);
		newParent.AddChild(this);
	}

	public void MoveChild(Node childNode, int toIndex) {
		if (!_children.Remove(childNode)) return;
		if (toIndex < 0) toIndex += _children.Count + 1;
		_children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
	}

	public int GetChildCount(bool includeInternal = false) => _children.Count;

	/// <summary>
	/// An index out of range throws here, while Godot prints an error and returns null.
	/// </summary>
	public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? _children.Count + idx : idx];
	public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);

	public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);

	public int GetIndex(bool includeInternal = false) => Parent?._children.IndexOf(this) ?? -1;

	public Node? GetParent() => Parent;
	public T? GetParent<T>() where T : class => Parent as T;

	public bool IsAncestorOf(Node node) {
		for (var p = node.Parent; p is not null; p = p.Parent) if (p == this) return true;
		return false;
	}

	/// <summary>The first descendant whose name matches the pattern ("*" and "?" wildcards).</summary>
	public Node? FindChild(string pattern, bool recursive = true, bool owned = true) {
		foreach (var child in _children) {
			if (NameMatches(child._name.ToString(), pattern) && (!owned || child.Owner is not null)) return child;
			if (recursive && child.FindChild(pattern, true, owned) is { } found) return found;
		}
		return null;
	}

	public Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true) {
		var result = new Collections.Array<Node>();
		foreach (var node in Descendants(this, recursive)) {
			if (!NameMatches(node._name.ToString(), pattern) || (owned && node.Owner is null)) continue;
			if (type.Length > 0 && !IsOfClass(node.GetType(), type)) continue;
			result.Add(node);
		}
		return result;
	}

	private static IEnumerable<Node> Descendants(Node node, bool recursive) {
		foreach (var child in node._children) {
			yield return child;
			if (recursive) foreach (var d in Descendants(child, true)) yield return d;
		}
	}

	private static bool IsOfClass(Type t, string name) {
		for (; t is not null; t = t.BaseType!) if (t.Name == name) return true;
		return false;
	}

	private static bool NameMatches(string name, string pattern) =>
		System.Text.RegularExpressions.Regex.IsMatch(name, "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");

	// Paths

	public Node GetNode(NodePath path) => GetNodeOrNull(path)
		?? throw new InvalidOperationException($"Node not found: \"{path}\" (relative to \"{GetPath()}\").");

	public T GetNode<T>(NodePath path) where T : class => GetNode(path) as T
		?? throw new InvalidCastException($"Node \"{path}\" is not a {typeof(T).Name}.");

	public T? GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;

	public bool HasNode(NodePath path) => GetNodeOrNull(path) is not null;

	public Node? GetNodeOrNull(NodePath path) {
		string text = path?.ToString() ?? string.Empty;
		if (text.Length == 0) return null;
		Node? current = this;
		if (text.StartsWith('/')) {
			current = Tree?.Root;
			if (current is null) return null;
			var parts = text.Split('/', StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 0 || parts[0] != current.Name.ToString()) return null;
			text = string.Join('/', parts.Skip(1));
			if (text.Length == 0) return current;
		}
		foreach (var part in text.Split('/', StringSplitOptions.RemoveEmptyEntries)) {
			if (current is null) return null;
			if (part == ".") continue;
			if (part == "..") { current = current.Parent; continue; }
			if (part.StartsWith('%')) { current = current.FindUnique(part[1..]); continue; }
			current = current._children.FirstOrDefault(c => c._name.ToString() == part);
		}
		return current;
	}

	private Node? FindUnique(string name) =>
		FindOwnedUnique(this, this, name) ?? (Owner is not null ? FindOwnedUnique(Owner, Owner, name) : null);

	private static Node? FindOwnedUnique(Node root, Node owner, string name) {
		foreach (var node in Descendants(root, true))
			if (node.UniqueNameInOwner && node.Owner == owner && node._name.ToString() == name) return node;
		return null;
	}

	public NodePath GetPath() {
		var names = new List<string>();
		for (var n = this; n is not null; n = n.Parent) names.Add(n._name.ToString());
		names.Reverse();
		// Outside a tree this returns a relative path of names. Godot reports an error and returns
		// an empty path.
		return (Tree is not null ? "/" : string.Empty) + string.Join('/', names);
	}

	public NodePath GetPathTo(Node node, bool useUniquePath = false) {
		var mine = new List<Node>();
		for (var n = this; n is not null; n = n.Parent) mine.Add(n);
		var theirs = new List<Node>();
		for (var n = node; n is not null; n = n.Parent) theirs.Add(n);
		var common = mine.FirstOrDefault(theirs.Contains);
		if (common is null) return new NodePath();
		var parts = new List<string>();
		parts.AddRange(Enumerable.Repeat("..", mine.IndexOf(common)));
		parts.AddRange(theirs.Take(theirs.IndexOf(common)).Reverse().Select(n => n._name.ToString()));
		return parts.Count == 0 ? "." : string.Join('/', parts);
	}

	// Tree

	public SceneTree GetTree() => Tree ?? throw new InvalidOperationException($"Node '{Name}' is not inside a tree.");
	public bool IsInsideTree() => Tree is not null;
	public bool IsNodeReady() => _readyCalled;
	public bool IsQueuedForDeletion() => _queuedForDeletion;

	public Viewport GetViewport() {
		for (var n = Parent; n is not null; n = n.Parent) if (n is Viewport v) return v;
		// Outside a tree this throws, where Godot returns null.
		return this as Viewport ?? Tree?.Root ?? throw new InvalidOperationException("Node is not inside a tree.");
	}

	public Window GetWindow() {
		for (var n = Parent; n is not null; n = n.Parent) if (n is Window w) return w;
		return this as Window ?? Tree?.Root ?? throw new InvalidOperationException("Node is not inside a tree.");
	}

	public Tween CreateTween() => GetTree().CreateTween(this);

	public void QueueFree() {
		if (_queuedForDeletion || IsFreed) return;
		_queuedForDeletion = true;
		SceneTree.QueueDelete(this);
	}

	private protected override void OnFree() {
		if (Tree is not null) ExitTree();
		Parent?._children.Remove(this);
		Parent = null;
		foreach (var child in _children.ToArray()) child.Free();
		_children.Clear();
	}

	internal void EnterTree(SceneTree tree) {
		Tree = tree;
		_Notification(NotificationEnterTree);
		_EnterTree();
		EmitSignal("tree_entered");
		Parent?.EmitSignal("child_entered_tree", this);
		foreach (var child in _children.ToArray()) if (child.Parent == this && child.Tree is null) child.EnterTree(tree);
		if (!_readyCalled && Tree is not null) {
			_readyCalled = true;
			_Notification(NotificationReady);
			_Ready();
			EmitSignal("ready");
		}
	}

	internal void ExitTree() {
		EmitSignal("tree_exiting");
		Parent?.EmitSignal("child_exiting_tree", this);
		for (int i = _children.Count - 1; i >= 0; i--) if (i < _children.Count && _children[i].Tree is not null) _children[i].ExitTree();
		_Notification(NotificationExitTree);
		_ExitTree();
		Tree?.OnNodeExited(this);
		Tree = null;
		EmitSignal("tree_exited");
	}

	/// <summary>Nodes of this subtree in tree order (parent before children).</summary>
	internal void CollectTreeOrder(List<Node> into) {
		into.Add(this);
		foreach (var child in _children) child.CollectTreeOrder(into);
	}

	internal string UniqueChildName(string wanted, Node node) {
		string name = wanted;
		int n = 2;
		while (_children.Any(c => c != node && c._name.ToString() == name)) name = $"{wanted}{n++}";
		return name;
	}

	private static string SanitizeName(string name) {
		foreach (char c in ".:@/\"%") name = name.Replace(c, '_');
		return name;
	}

	// Groups

	public void AddToGroup(StringName group, bool persistent = false) => (_groups ??= new()).Add(group.ToString());
	public void RemoveFromGroup(StringName group) => _groups?.Remove(group.ToString());
	public bool IsInGroup(StringName group) => _groups?.Contains(group.ToString()) ?? false;
	public Collections.Array<StringName> GetGroups() => new((_groups ?? new()).Select(g => new StringName(g)));

	// Processing flags

	public void SetProcess(bool enable) => _processEnabled = enable;
	public void SetPhysicsProcess(bool enable) => _physicsProcessEnabled = enable;
	public void SetProcessInput(bool enable) => _inputEnabled = enable;
	public void SetProcessUnhandledInput(bool enable) => _unhandledInputEnabled = enable;
	/// <summary>
	/// Both setters are empty, so these two input callbacks cannot be switched on or off, unlike in
	/// Godot.
	/// </summary>
	public void SetProcessUnhandledKeyInput(bool enable) { }
	public void SetProcessShortcutInput(bool enable) { }
	/// <summary>
	/// These report true only when the flag is set and the callback is declared by a class outside
	/// this assembly. Godot returns the flag alone.
	/// </summary>
	public bool IsProcessing() => _processEnabled && Overrides(nameof(_Process));
	public bool IsPhysicsProcessing() => _physicsProcessEnabled && Overrides(nameof(_PhysicsProcess));
	public bool IsProcessingInput() => _inputEnabled && Overrides(nameof(_Input));
	public bool IsProcessingUnhandledInput() => _unhandledInputEnabled && Overrides(nameof(_UnhandledInput));

	/// <summary>Whether the node may run now: disabled nodes and pausable nodes of a paused tree do not.</summary>
	internal bool CanProcess() {
		var mode = ProcessMode;
		for (var n = this; mode == ProcessModeEnum.Inherit && n.Parent is not null; n = n.Parent) mode = n.Parent.ProcessMode;
		return mode switch {
			ProcessModeEnum.Disabled => false,
			ProcessModeEnum.Always => true,
			ProcessModeEnum.WhenPaused => Tree?.Paused == true,
			_ => Tree?.Paused != true,
		};
	}

	private static readonly Dictionary<(Type, string), bool> OverrideCache = new();

	internal bool Overrides(string method) {
		var key = (GetType(), method);
		lock (OverrideCache) {
			if (!OverrideCache.TryGetValue(key, out bool result)) {
				var m = GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance);
				OverrideCache[key] = result = m is not null && m.DeclaringType != typeof(Node) && m.DeclaringType?.Assembly != typeof(Node).Assembly;
			}
			return result;
		}
	}

	public void PropagateNotification(int what) {
		_Notification(what);
		foreach (var child in _children.ToArray()) child.PropagateNotification(what);
	}

	/// <summary>
	/// Prints the absolute path of each descendant and leaves out the node itself. Godot prints an
	/// indented tree of names that starts with the node.
	/// </summary>
	public void PrintTreePretty() => Console.WriteLine(string.Join('\n', Descendants(this, true).Select(n => n.GetPath().ToString())));
}

/// <summary>Engine nodes that tick every frame on their own (timers, players).</summary>
internal interface IInternalProcess {
	void InternalProcess(double delta);
}
