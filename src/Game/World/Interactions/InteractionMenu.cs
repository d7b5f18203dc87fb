/*
 * Immutable value records for a titled menu whose entries each pair an action id with its
 * descriptor.
 */
using System.Collections.Generic;

namespace ButlersMansion.Game.World.Interactions;

public readonly record struct InteractionMenu(string Title, IReadOnlyList<InteractionMenuEntry> Entries);

public readonly record struct InteractionMenuEntry(string ActionId, InteractionDescriptor Descriptor);
