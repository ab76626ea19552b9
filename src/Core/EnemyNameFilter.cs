using System;
using System.Collections.Generic;

namespace JalvoRia.Core
{
    internal static class EnemyNameFilter
    {
        // `match` is a case-insensitive substring, several terms separated by '|'; empty = no filter.
        // isFallback additionally rejects enemies claimed by another module, so that a character with an
        // empty filter (APM) covers every other enemy without also playing on Huntsman, Cleanup or
        // Headman. claimedNames are normalized (lowercase) internal names.
        public static bool Matches(string name, string match, IReadOnlyList<string> claimedNames, bool isFallback)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // This check runs before the empty-match shortcut, so a fallback with an empty filter
            // still skips claimed enemies.
            if (isFallback && ContainsAny(name, claimedNames)) return false;
            if (string.IsNullOrEmpty(match)) return true;
            return ContainsAny(name, SplitTerms(match));
        }

        public static string[] SplitTerms(string match)
        {
            if (string.IsNullOrEmpty(match)) return Array.Empty<string>();
            // "a | | b" yields two terms. A filter made only of separators gives no terms, so no
            // enemy matches.
            string[] parts = match.Split(new[] { '|' }, StringSplitOptions.None);
            var terms = new List<string>(parts.Length);
            foreach (string raw in parts)
            {
                string term = raw.Trim();
                if (term.Length > 0) terms.Add(term);
            }
            return terms.ToArray();
        }

        public static bool ContainsAny(string name, IReadOnlyList<string> terms)
        {
            for (int i = 0; i < terms.Count; i++)
            {
                string term = terms[i];
                if (string.IsNullOrEmpty(term)) continue;
                // OrdinalIgnoreCase avoids culture-specific casing rules when comparing internal
                // names.
                if (name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        public static string Describe(string match, bool isFallback)
        {
            if (!string.IsNullOrEmpty(match)) return match;
            return isFallback ? "everything unclaimed" : "no filter";
        }
    }
}
