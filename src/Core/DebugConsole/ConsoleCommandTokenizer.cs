/*
 * Splits a console command line into tokens at whitespace outside quotes, in one pass over the
 * characters. FlushToken closes a token, and hasToken marks a token as started even before it
 * holds any characters. An open quote at the end gives false, no tokens and an error.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ButlersMansion.Core.DebugConsole;

public static class ConsoleCommandTokenizer
{
    public static bool TryTokenize(string input, out string[] tokens, out string error)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        var escaped = false;
        var hasToken = false;

        void FlushToken()
        {
            if (!hasToken)
            {
                return;
            }

            result.Add(current.ToString());
            current.Clear();
            hasToken = false;
        }

        foreach (var symbol in input)
        {
            if (escaped)
            {
                current.Append(symbol);
                hasToken = true;
                escaped = false;
                continue;
            }

            // A backslash escapes only inside quotes; outside them it is kept as an ordinary
            // character.
            if (inQuotes && symbol == '\\')
            {
                escaped = true;
                continue;
            }

            // The quote mark is dropped but still starts a token, so "" yields one empty token and
            // a"b c"d yields ab cd.
            if (symbol == '"')
            {
                inQuotes = !inQuotes;
                hasToken = true;
                continue;
            }

            if (char.IsWhiteSpace(symbol) && !inQuotes)
            {
                FlushToken();
                continue;
            }

            current.Append(symbol);
            hasToken = true;
        }

        if (escaped)
        {
            current.Append('\\');
        }

        if (inQuotes)
        {
            tokens = Array.Empty<string>();
            error = "Unterminated quote.";
            return false;
        }

        FlushToken();
        tokens = result.ToArray();
        error = string.Empty;
        return true;
    }
}
