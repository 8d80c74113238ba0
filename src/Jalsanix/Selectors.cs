/*
 * Selector names loaded from a vocabulary stream and looked up by number, with a placeholder for
 * out-of-range numbers.
 */
using System.IO;

namespace Jalsanix {
    internal class Selectors : VocabWithNames {
        public Selectors(Stream stream) {
            Load(stream, true);
        }

        public string GetName(ushort selector) {
            if (selector < Strings.Count) {
                return Strings[selector];
            }
            return "--invalid selector--";
        }
    }
}
