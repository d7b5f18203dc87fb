using System;
using System.Collections.Generic;
using System.Linq;

namespace ButlersMansion.Game.Chores;

/// <summary>
/// Outcome of a chore's scene validation. Errors keep the chore from being registered on the
/// server; warnings are only logged.
/// </summary>
public sealed class ChoreValidationResult
{
    private static readonly ChoreValidationResult ValidResult = new(Array.Empty<string>(), Array.Empty<string>());

    private ChoreValidationResult(IReadOnlyList<string> errors, IReadOnlyList<string> warnings)
    {
        Errors = errors;
        Warnings = warnings;
    }

    public IReadOnlyList<string> Errors { get; }
    public IReadOnlyList<string> Warnings { get; }

    /// <summary>
    /// True when there are no errors; warnings do not count.
    /// </summary>
    public bool IsValid => Errors.Count == 0;

    /// <summary>
    /// A result with no errors and no warnings.
    /// </summary>
    public static ChoreValidationResult Valid() => ValidResult;

    /// <summary>
    /// Copies both lists, so later changes to them do not change the result.
    /// </summary>
    public static ChoreValidationResult From(IEnumerable<string> errors, IEnumerable<string> warnings) =>
        new(errors.ToArray(), warnings.ToArray());
}
