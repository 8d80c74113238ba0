/*
 * Holds a said pattern as a list of 16-bit values. A byte of 0xF0 or above is a token, stored
 * shifted into the high byte; any other byte is joined with the next one into a big-endian
 * word-group number. The stream constructor reads one pattern from script data up to a 0xFF byte
 * and also records its word groups. ApplyFromCode rebuilds the sequence from execution-context
 * memory instead. Both end the sequence with a terminator, and GenerateString turns it back into
 * text through a WordTable.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Jalsanix {
    class Said {
        public int ScriptNumber { get; private set; } // debugging
        const int MaxSaidSize = 50;

        List<UInt16> sequence = new List<UInt16>();
        List<UInt16> wordGroups = new List<UInt16>();

        public string SaidString { get; private set; }

        public Said() {
        }

        /// <summary>
        /// Punctuation tokens map to single characters by their high byte; any other value is
        /// looked up as a word group. The result is also stored in SaidString.
        /// </summary>
        public string GenerateString(WordTable wordTable) {
            string ret = string.Empty;
            foreach (ushort word in sequence) {
                switch ((SaidTokenInternal)(word >> 8)) {
                    case SaidTokenInternal.Or:
                        ret += ",";
                        break;
                    case SaidTokenInternal.Separator:
                        ret += "/";
                        break;
                    case SaidTokenInternal.StartGroup:
                        ret += "(";
                        break;
                    case SaidTokenInternal.EndGroup:
                        ret += ")";
                        break;
                    case SaidTokenInternal.StartOptionalGroup:
                        ret += "[";
                        break;
                    case SaidTokenInternal.EndOptionalGroup:
                        ret += "]";
                        break;
                    case SaidTokenInternal.SemanticReference:
                        ret += "<";
                        break;
                    case SaidTokenInternal.NotDone:
                        ret += ">";
                        break;
                    case SaidTokenInternal.Terminator:
                        ret += string.Empty;
                        break;
                    default:
                        ret += wordTable.GetStringForGroup(word);
                        break;
                }
            }
            SaidString = ret;
            return ret;
        }

        public Said(Stream stream, Reg address, int scriptNumber) {
            ScriptNumber = scriptNumber;
            this.addresses.Add(address);
            bool term = false;
            do {
                // At end of stream ReadByte returns -1, which casts to 0xFF, so a truncated
                // pattern also ends here.
                byte b = (byte)stream.ReadByte();
                term = (b == 0xff);
                if (!term) {
                    if (b >= 0xf0) {
                        sequence.Add((ushort)(b << 8));
                    } else {
                        byte c = (byte)stream.ReadByte();
                        // Big-endian: bytes 0x01, 0x2C give word group 0x012C.
                        ushort wordVal = (ushort)(((b & 0xff) << 8) | (0xff & c));
                        sequence.Add(wordVal);
                        wordGroups.Add(wordVal);
                    }
                }
            } while (!term);

            sequence.Add((ushort)SaidToken.Terminator);
        }

        bool IsToken(ushort value) {
            return value >= 0xF0 && value <= 0xf9;
        }

        /// <summary>
        /// Replaces the sequence but leaves WordGroups and Addresses as they were. length counts
        /// the tokens and word groups read from memory, not the prepended separators or NotDone. At
        /// 50 or more it returns false, though the sequence is still filled.
        /// </summary>
        public bool ApplyFromCode(ExecutionContext context, Reg address, int prependSeparatorCount = 0, bool appendNotDone = false) {
            Sequence.Clear();
            byte c;

            int length = 0;
            for (int i = 0; i < prependSeparatorCount; i++) {
                sequence.Add((ushort)SaidToken.Separator);
            }
            // Reading stops at a 0xFF byte or when the address reaches 0xFFFF.
            while (address.Value < UInt16.MaxValue && (c = (byte)context.GetSingle(address++, true)) != 0xFF) {
                if (c >= 0xF0) {
                    sequence.Add((ushort)(c << 8));
                } else {
                    byte c1 = (byte)context.GetSingle(address++, true);
                    ushort word = (ushort)(((c & 0xff) << 8) | (0xff & c1));
                    sequence.Add(word);
                }
                length++;
            }
            if (appendNotDone) {
                sequence.Add((ushort)SaidToken.NotDone);
            }
            sequence.Add((ushort)SaidToken.Terminator);

            return length < MaxSaidSize;
        }

        public List<UInt16> Sequence {
            get { return sequence; }
        }

        public List<UInt16> WordGroups {
            get { return wordGroups; }
        }

        List<Reg> addresses = new List<Reg>();
        public List<Reg> Addresses { get { return addresses; } }
    }
}
