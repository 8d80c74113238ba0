/*
 * Suggests vocabulary words that complete a typed prefix, ranked for their position in the input.
 * A prefix index built from the word table at construction supplies the candidates. Each candidate
 * longer than the prefix is scored from its room and load state, the preferred-word set and its
 * word class. Ties fall back to how recently the word appeared in a parsed input, as recorded by
 * MostRecentSuccessfulParse, and then to string order. The worker and orderedStrings lists are
 * reused across calls, so calls must not overlap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsanix
{
    internal class VocabularyAutocomplete
    {
        /// <summary>
        /// Also passed to the prefix index, and words shorter than this are never recorded for
        /// recency.
        /// </summary>
        int MinCharsRequired = 3;   // Incl interpretation as number

        static public string[] PreferredWords = new[]
        {
            "get", "look", "touch", "climb", "talk", "eat", "put", "use", "about",
            "wear", "off", "copy", "around", "man", "woman"
        };

        /// <summary>
        /// Scores add together. A class match outweighs a preferred word, which outweighs room or
        /// load state, so the top score is 2000 + 1000 + 50 = 3050.
        /// </summary>
        const int MatchWordClassBoost = 2000;
        const int PreferredWordRelevanceBoost = 1000;
        const int LoadedWordRelevance = 1;       // loaded but not in the room
        const int LoadedWordCurrentRoomRelevance = 50;  // in the room

        /// <summary>
        /// Maps each word to the counter value of the latest parse that contained it; a larger
        /// value means more recent, and a missing word counts as 0.
        /// </summary>
        Dictionary<string, int> wordRecencyRelevance = new Dictionary<string, int>();
        int recentCounter = 1;
        HashSet<string> preferredWords = new HashSet<string>();

        WordTable wordTable;
        System.Comparison<StringAndOrder> wordComparer;

        /// <summary>
        /// Word classes that earn the class boost for the first word of input, and for any later
        /// word.
        /// </summary>
        const WordClass FirstWordClasses = WordClass.ImperativeVerb | WordClass.IndicativeVerb;
        const WordClass SubsequentWordClasses = WordClass.Number | WordClass.Preposition | WordClass.QualifyingAdjective | WordClass.Noun | WordClass.Adverb;

        Index prefixLookupIndex;
        /// <summary>
        /// Scratch list for raw index matches, cleared at the start of each lookup.
        /// </summary>
        List<string> worker = new List<string>();

        public VocabularyAutocomplete(WordTable wordTable)
        {
            this.wordTable = wordTable;
            prefixLookupIndex = new Index(wordTable.AllWords, MinCharsRequired);
            // Creates the delegate once, so each sort does not build a new one.
            wordComparer = CompareWords;
            foreach (var word in PreferredWords)
            {
                preferredWords.Add(word);
            }
        }

        /// <summary>
        /// Room membership is checked first, so a word scores 50 or 1, never both. For example, a
        /// preferred verb loaded outside the room, as the first word, scores 1 + 1000 + 2000 =
        /// 3001.
        /// </summary>
        private int GetWordRelevance(Interpreter interpreter, string word, bool isFirst, ushort currentRoom)
        {
            int wordRelevance = 0;
            if (interpreter.IsWordLoadedAndInRoom(currentRoom, word))
            {
                wordRelevance = LoadedWordCurrentRoomRelevance;
            }
            else if (interpreter.IsWordLoaded(word))
            {
                wordRelevance = LoadedWordRelevance;
            }

            if (preferredWords.Contains(word))
            {
                wordRelevance += PreferredWordRelevanceBoost;
            }

            WordClass wordClass = wordTable.GetWordClass(word);
            // The class boost applies when any bit of the word's class overlaps the set for its
            // position.
            if (isFirst && (wordClass & FirstWordClasses) != 0
                || (!isFirst && (wordClass & SubsequentWordClasses) != 0))
            {
                wordRelevance += MatchWordClassBoost;
            }

            return wordRelevance;
        }

        /// <summary>
        /// Every qualifying word of one parse gets the same counter value, and then the counter
        /// advances. Words from one parse therefore tie with each other and outrank words from
        /// earlier parses.
        /// </summary>
        public void MostRecentSuccessfulParse(List<string> userInput)
        {
            // The current user input was parsed and may outline the users interests.
            foreach (var word in userInput)
            {
                if (word.Length >= MinCharsRequired)
                {
                    wordRecencyRelevance[word] = recentCounter;
                }
            }
            recentCounter++;
        }

        struct StringAndOrder
        {
            public string Word;
            public int Order;

            public StringAndOrder(string word, int order)
            {
                Word = word;
                Order = order;
            }
        }

        List<StringAndOrder> orderedStrings = new List<StringAndOrder>();

        /// <summary>
        /// Sorts by score, highest first, then by recency, highest first, then by string.CompareTo.
        /// For example, at equal scores a word last parsed at counter 3 against an unseen word
        /// gives 0 - 3 = -3, so the parsed word comes first.
        /// </summary>
        private int CompareWords(StringAndOrder a, StringAndOrder b)
        {
            int result = b.Order - a.Order;
            if (result == 0)
            {
                int aRecency = 0;
                int bRecency = 0;
                wordRecencyRelevance.TryGetValue(a.Word, out aRecency);
                wordRecencyRelevance.TryGetValue(b.Word, out bRecency);

                result = bRecency - aRecency;
                if (result == 0)
                {
                    result = a.Word.CompareTo(b.Word);
                }
            }

            return result;
        }

        /// <summary>
        /// Appends to results without clearing it, adding at most maxResults words. Any match no
        /// longer than the prefix is skipped.
        /// </summary>
        public void GetResultsFromPrefix(Interpreter interpreter, string prefix, List<string> results, int maxResults, bool isFirstWord, ushort currentRoom)
        {
            worker.Clear();
            orderedStrings.Clear();
            prefixLookupIndex.GetResultsFromPrefix(prefix, worker);
            foreach (var completion in worker)
            {
                if (completion.Length > prefix.Length)
                {
                    orderedStrings.Add(new StringAndOrder(completion, GetWordRelevance(interpreter, completion, isFirstWord, currentRoom)));
                }
            }

            orderedStrings.Sort(wordComparer);
            // A negative maxResults gives a negative count, so nothing is added.
            int resultCount = Mathf.Min(orderedStrings.Count, maxResults);
            for (var i = 0; i < resultCount; i++)
            {
                results.Add(orderedStrings[i].Word);
            }
        }
    }
}
