/*
 * Shows one player in a server tab list as a row of three labels: peer number, display name and
 * status tags. Render may be called before the node enters the scene tree, so the latest item is
 * stored and applied once _Ready has bound the labels; after that, Render applies it at once.
 */
using System;
using ButlersMansion.Core.Logging;

using Godot;

namespace ButlersMansion.UI.Connected;

public sealed record ServerTabPlayerItem(
    int PeerId,
    string DisplayName,
    bool IsLeader,
    bool IsReady,
    bool IsAlive,
    bool IsSelf);

public partial class ServerTabPlayerRow : PanelContainer
{
    private Label _peerLabel = null!;
    private Label _nameLabel = null!;
    private Label _tagsLabel = null!;
    /// <summary>
    /// Latest item passed to Render, kept so _Ready can apply it if Render came first.
    /// </summary>
    private ServerTabPlayerItem? _pendingState;
    private bool _sceneReady;

    public override void _Ready()
    {
        // The row itself takes no mouse input.
        MouseFilter = MouseFilterEnum.Ignore;
        _sceneReady = BindSceneNodes();

        if (_sceneReady && _pendingState is not null)
        {
            Apply(_pendingState);
        }
    }

    public void Render(ServerTabPlayerItem player)
    {
        _pendingState = player;
        if (_sceneReady)
        {
            Apply(player);
        }
    }

    private void Apply(ServerTabPlayerItem player)
    {
        if (_peerLabel is null || _nameLabel is null || _tagsLabel is null)
        {
            return;
        }

        _peerLabel.Text = $"#{player.PeerId}";
        _nameLabel.Text = player.DisplayName;
        _tagsLabel.Text = BuildTags(player);
        // Hides the tags label when no tag applies.
        _tagsLabel.Visible = !string.IsNullOrWhiteSpace(_tagsLabel.Text);
    }

    private bool BindSceneNodes()
    {
        _peerLabel = GetNodeOrNull<Label>("%PeerLabel");
        _nameLabel = GetNodeOrNull<Label>("%NameLabel");
        _tagsLabel = GetNodeOrNull<Label>("%TagsLabel");

        if (_peerLabel is not null && _nameLabel is not null && _tagsLabel is not null)
        {
            return true;
        }

        Log.Error("UI", "Server tab player row scene is missing one or more required unique nodes: PeerLabel, NameLabel, TagsLabel.");
        return false;
    }

    private static string BuildTags(ServerTabPlayerItem player)
    {
        string tags = string.Empty;

        if (player.IsSelf)
        {
            tags += "YOU ";
        }

        if (player.IsLeader)
        {
            tags += "LEADER ";
        }

        if (player.IsReady)
        {
            tags += "READY ";
        }

        if (!player.IsAlive)
        {
            tags += "DEAD ";
        }

        // Drops the trailing space, so a ready player who is self gives "YOU READY", and a player
        // with no tags gives an empty string.
        return tags.TrimEnd();
    }
}
