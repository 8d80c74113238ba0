using System.Collections.Generic;

namespace Jalsanix
{
    /// <summary>
    /// Prefix index over the vocabulary words: every prefix at least minCharsRequired long maps to
    /// the words that start with it. Shorter prefixes find nothing.
    /// </summary>
    internal class Index
    {
        Dictionary<string, List<string>> wordsByPrefix = new Dictionary<string, List<string>>();

        public Index(string[] words, int minCharsRequired)
        {
            // A word listed twice in the table is indexed once.
            HashSet<string> indexed = new HashSet<string>();
            foreach (string word in words)
            {
                if (!indexed.Add(word))
                {
                    continue;
                }
                for (int length = minCharsRequired; length <= word.Length; length++)
                {
                    string prefix = word.Substring(0, length);
                    List<string> list;
                    if (!wordsByPrefix.TryGetValue(prefix, out list))
                    {
                        list = new List<string>();
                        wordsByPrefix.Add(prefix, list);
                    }
                    list.Add(word);
                }
            }
        }

        /// <summary>
        /// Appends the words starting with prefix (case-insensitively, as the words are lower
        /// case) to results, without clearing it.
        /// </summary>
        public void GetResultsFromPrefix(string prefix, List<string> results)
        {
            List<string> list;
            if (wordsByPrefix.TryGetValue(prefix.ToLowerInvariant(), out list))
            {
                results.AddRange(list);
            }
        }
    }
}
