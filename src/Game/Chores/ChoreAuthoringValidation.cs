using System.Collections.Generic;

namespace ButlersMansion.Game.Chores;

/// <summary>
/// Checks shared by chore scene validation (errors that stop a chore from registering) and the
/// editor warnings.
/// </summary>
public static class ChoreAuthoringValidation
{
    /// <summary>
    /// A stable id is non-blank and uses only lowercase letters, digits, '_' and '-', so it stays
    /// the same on every peer and reads the same in logs and packets. Returns one message per
    /// broken rule; empty when the id is fine.
    /// </summary>
    public static IReadOnlyList<string> ValidateStableId(string fieldName, string value)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(value))
        {
            errors.Add($"{fieldName} is empty.");
            return errors;
        }

        if (value != value.Trim())
            errors.Add($"{fieldName} '{value}' has leading or trailing whitespace.");

        foreach (char ch in value.Trim())
        {
            if (ch is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-')
                continue;
            errors.Add($"{fieldName} '{value}' may only use lowercase letters, digits, '_' and '-'.");
            break;
        }

        return errors;
    }

    /// <summary>
    /// Warns when the display name is blank, since players then see the chore id instead.
    /// </summary>
    public static void AddDisplayNameFallbackWarning(string displayName, ICollection<string> warnings)
    {
        if (string.IsNullOrWhiteSpace(displayName))
            warnings.Add("DisplayName is empty; players will see the ChoreId instead.");
    }

    /// <summary>
    /// Adds an error unless exactly one part was found.
    /// </summary>
    public static void AddSinglePartCountErrors(string choreLabel, string partLabel, int count, ICollection<string> errors)
    {
        if (count == 0)
            errors.Add($"{choreLabel} has no {partLabel}.");
        else if (count > 1)
            errors.Add($"{choreLabel} has {count} of {partLabel}; it needs exactly one.");
    }

    /// <summary>
    /// Adds an error and returns false when the key is blank or already used; otherwise records
    /// the key and returns true. Keys compare exactly (case-sensitive, untrimmed).
    /// </summary>
    public static bool TryAddRequiredUniqueKey(
        string ownerLabel,
        string fieldName,
        string value,
        ISet<string> usedKeys,
        ICollection<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            errors.Add($"{ownerLabel} has no {fieldName}.");
            return false;
        }

        if (!usedKeys.Add(value))
        {
            errors.Add($"{ownerLabel} has duplicate {fieldName} '{value}'.");
            return false;
        }

        return true;
    }
}
