/*
 * Scores how well a search term matches a label. NormalizedContains is a plain substring test
 * after lowercasing and removing every non-letter, non-digit character. FuzzyScore tries three
 * stages in order: that compact containment, which scores 100; a word-by-word match, where each
 * term word pairs with its best label word and the result is capped at 96; and an edit-distance
 * search for the compact term inside the compact label, scoring 55 to 86. A score of 0 means no
 * match. The number of allowed edits grows with length through AllowedDistance, and both distance
 * routines stop early once that limit is passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Pure, UI-free search semantics.
    /// It deliberately returns no business rows and owns no database state.
    /// </summary>
    public static class SearchTextMatcher
    {
        /// <summary>
        /// An empty or punctuation-only term matches everything; "A-12" matches "xA 12y" because
        /// both compact to contain "a12".
        /// </summary>
        public static bool NormalizedContains(string source, string term)
        {
            string needle = Compact(term);
            if (needle.Length == 0) return true;
            return Compact(source).Contains(needle);
        }

        /// <summary>Weighted fuzzy score from 0 to 100; non-zero means a plausible match.</summary>
        public static long FuzzyScore(string source, string term)
        {
            if (string.IsNullOrWhiteSpace(term)) return 100;
            if (string.IsNullOrWhiteSpace(source)) return 0;

            string compactSource = Compact(source);
            string compactTerm = Compact(term);
            if (compactTerm.Length == 0) return 100;
            // "coca-cola" matches "Coca Cola 0.5", since both compact to contain "cocacola".
            if (compactSource.Contains(compactTerm)) return 100;

            var sourceTokens = Tokens(source);
            var termTokens = Tokens(term);
            if (termTokens.Count > 0 && sourceTokens.Count > 0)
            {
                var tokenScores = new List<int>();
                foreach (var token in termTokens)
                {
                    int bestToken = 0;
                    foreach (var sourceToken in sourceTokens)
                    {
                        int score = TokenScore(sourceToken, token);
                        if (score > bestToken) bestToken = score;
                        if (bestToken == 100) break;
                    }
                    // If any term word scores below 50 against every label word, the word stage is
                    // abandoned; clearing the list makes the count check below fail.
                    if (bestToken < 50)
                    {
                        tokenScores.Clear();
                        break;
                    }
                    tokenScores.Add(bestToken);
                }
                if (tokenScores.Count == termTokens.Count)
                {
                    int average = (int)Math.Round(tokenScores.Average());
                    // Capped at 96 so a word match never ties exact compact containment; an
                    // average below 55 falls through to the distance stage.
                    if (average >= 55) return Math.Min(96, average);
                }
            }

            // Compact terms shorter than three characters get no typo tolerance in this stage.
            if (compactTerm.Length < 3) return 0;
            int permittedDistance = AllowedDistance(compactTerm.Length);
            int bestDistance = BestSubstringDistance(compactSource, compactTerm, permittedDistance);
            if (bestDistance <= permittedDistance)
            {
                // Each edit costs 12 points: 0 edits score 86, 1 scores 74, 2 scores 62, and 3
                // would give 50, which is raised to 55.
                int fuzzyScore = 86 - bestDistance * 12;
                return Math.Max(55, fuzzyScore);
            }
            return 0;
        }

        /// <summary>
        /// Exact words score 100 and containment scores 92. A label word of four or more characters
        /// inside a query word at most two characters longer also scores 92, as "milk" does against
        /// "milky". Otherwise the score falls with the share of edits: "sugar" against "sugur" is 1
        /// edit over 5 characters, so 100 − 20 = 80, with a floor of 50.
        /// </summary>
        private static int TokenScore(string source, string query)
        {
            if (source == query) return 100;
            if (source.Contains(query)) return 92;
            if (source.Length >= 4 && query.Contains(source) && query.Length - source.Length <= 2) return 92;
            if (query.Length < 3) return 0;
            int permitted = AllowedDistance(Math.Max(source.Length, query.Length));
            int distance = Levenshtein(source, query, permitted);
            if (distance > permitted) return 0;
            int longest = Math.Max(source.Length, query.Length);
            return Math.Max(50, 100 - (int)Math.Round(distance * 100.0 / Math.Max(1, longest)));
        }

        /// <summary>Conservative typo tolerance: one edit for the shortest terms,
        /// then proportional Levenshtein distance up to five edits.</summary>
        private static int AllowedDistance(int length)
        {
            if (length <= 4) return 1;
            if (length <= 10) return 2;
            if (length <= 16) return 3;
            // For example, length 17 gives ceil(3.74) = 4, while length 23 gives ceil(5.06) = 6,
            // which is capped to 5.
            return Math.Min(5, Math.Max(3, (int)Math.Ceiling(length * 0.22)));
        }

        private static int BestSubstringDistance(string source, string term, int maxDistance)
        {
            if (source.Length == 0) return term.Length;
            // When the label is not much longer than the term, the whole-string distance is used
            // instead of a substring search.
            if (source.Length <= term.Length + maxDistance) return Levenshtein(source, term, maxDistance);

            var previous = new int[term.Length + 1];
            var current = new int[term.Length + 1];
            for (int i = 0; i <= term.Length; i++) previous[i] = i;

            // Starts one past the limit, so a result above maxDistance means no match was found.
            int best = maxDistance + 1;
            for (int sourceIndex = 1; sourceIndex <= source.Length; sourceIndex++)
            {
                current[0] = 0; // free start anywhere inside a longer label
                for (int termIndex = 1; termIndex <= term.Length; termIndex++)
                {
                    int cost = source[sourceIndex - 1] == term[termIndex - 1] ? 0 : 1;
                    current[termIndex] = Math.Min(Math.Min(current[termIndex - 1] + 1, previous[termIndex] + 1), previous[termIndex - 1] + cost);
                }
                // The last column is the cost of matching the whole term ending at this label
                // position, so a match may end anywhere.
                if (current[term.Length] < best) best = current[term.Length];
                if (best == 0) return 0;
                var swap = previous;
                previous = current;
                current = swap;
            }
            return best;
        }

        private static int Levenshtein(string a, string b, int cutoff)
        {
            // When the length gap alone exceeds the cutoff, returns cutoff + 1 without filling the
            // table.
            if (Math.Abs(a.Length - b.Length) > cutoff) return cutoff + 1;
            if (a.Length == 0) return b.Length;
            if (b.Length == 0) return a.Length;

            var previous = new int[b.Length + 1];
            var current = new int[b.Length + 1];
            for (int i = 0; i <= b.Length; i++) previous[i] = i;
            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                int rowMinimum = current[0];
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                    if (current[j] < rowMinimum) rowMinimum = current[j];
                }
                // Once every cell in a row is above the cutoff, later rows cannot be lower, so the
                // result is reported as cutoff + 1.
                if (rowMinimum > cutoff) return cutoff + 1;
                var swap = previous;
                previous = current;
                current = swap;
            }
            return previous[b.Length];
        }

        private static string Compact(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var result = new StringBuilder(value.Length);
            // Lowercased invariantly, then spaces and punctuation are removed: "Coca-Cola 0,5"
            // becomes "cocacola05".
            string lower = value.ToLowerInvariant();
            foreach (char ch in lower)
            {
                if (char.IsLetterOrDigit(ch)) result.Append(ch);
            }
            return result.ToString();
        }

        /// <summary>
        /// Splits at every run of non-letter, non-digit characters: "Milk 2.5%" gives "milk", "2"
        /// and "5".
        /// </summary>
        private static List<string> Tokens(string value)
        {
            var output = new List<string>();
            if (string.IsNullOrWhiteSpace(value)) return output;
            var token = new StringBuilder();
            string lower = value.ToLowerInvariant();
            foreach (char ch in lower)
            {
                if (char.IsLetterOrDigit(ch)) token.Append(ch);
                else if (token.Length > 0)
                {
                    output.Add(token.ToString());
                    token.Clear();
                }
            }
            if (token.Length > 0) output.Add(token.ToString());
            return output;
        }
    }
}
