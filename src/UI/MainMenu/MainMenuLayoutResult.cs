/*
 * Holds one computed main menu layout as an immutable value: region rectangles, panel sizes and
 * right rail visibility.
 */
namespace ButlersMansion.UI.MainMenu;

using Godot;

/// <summary>
/// As a record struct, two results with identical fields compare equal.
/// </summary>
internal readonly record struct MainMenuLayoutResult(
	Rect2 LeftRegion,
	Rect2 ContentRegion,
	Rect2 RightRegion,
	Vector2 LeftPanelSize,
	Vector2 ContentPanelSize,
	Vector2 RightPanelSize,
	Vector2 SettingsPanelSize,
	Vector2 FriendLobbiesSize,
	bool ShowRightRail);
