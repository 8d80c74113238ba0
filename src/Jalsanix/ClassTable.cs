/*
 * Keeps per-species class information. The script number for each species is read once from vocab
 * resource 996. Two caches are filled at run time: each species' property selector list and its
 * heap address. FindScriptFileForSpecies gives the script and the class's position among that
 * script's classes. Addresses are added and removed one at a time, and Save and Load copy the
 * address map to and from a list.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Jalsanix
{
    internal class ClassTable
    {
        List<ushort> scriptNumbers = new List<ushort>();
        Dictionary<ushort, ushort[]> speciesToPropSelectors = new Dictionary<ushort, ushort[]>();
        Dictionary<ushort, Reg> speciesToAddress = new Dictionary<ushort, Reg>();

        public ClassTable(ResourceLoader loader)
        {
            var data = loader.GetResource(ResourceType.Vocab, 996);
            Stream stream = new MemoryStream(data.DecompressedData);
            // Each record is four bytes: two skipped, then the script number. A species number is
            // its record's position in scriptNumbers.
            while (stream.Position < stream.Length)
            {
                stream.Seek(2, SeekOrigin.Current);
                scriptNumbers.Add(SCIHelper.ReadWord(stream));
            }
        }

        /// <summary>
        /// Species 0xFFFF and out-of-range numbers give -1. Otherwise it counts the directly
        /// preceding species that share the same script. For example, with scripts [0,0,5,5,5],
        /// species 4 gives script 5 and index 2.
        /// </summary>
        public int FindScriptFileForSpecies(ushort species, out ushort classIndexInScript)
        {
            if(species == 0xFFFF)
            {
                classIndexInScript = 0;
                return -1;
            }

            if(species >= scriptNumbers.Count)
            {
                UnityEngine.Debug.Log("Asking for invalid species " + species);
                classIndexInScript = 0;
                return -1;
            }

            var scriptNumber = scriptNumbers[species];

            classIndexInScript = 0;
            for (int i = species - 1; i >= 0 && scriptNumbers[i] == scriptNumber; i--)
            {
                classIndexInScript++;
            }

            return scriptNumber;
        }

        /// <summary>
        /// The first registration for a species wins; later calls with other offsets change
        /// nothing.
        /// </summary>
        public void MaybeRegisterSpeciesPropertySelectors(ushort speciesNumber, ScriptHeap scriptHeap, ushort propertyCount, ushort propSelectorOffset)
        {
            if (speciesToPropSelectors.ContainsKey(speciesNumber) == false)
            {
                var selectors = new ushort[propertyCount];
                for (ushort i = 0; i < propertyCount; i++)
                {
                    selectors[i] = scriptHeap.ReadWord((ushort)(propSelectorOffset + i * 2)).GetImmediate();
                }
                speciesToPropSelectors[speciesNumber] = selectors;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a species never registered.
        /// </summary>
        public ushort[] GetSpeciesPropertySelectors(ushort speciesNumber)
        {
            return speciesToPropSelectors[speciesNumber];
        }

        public void RegisterSpeciesAddress(ushort species, Reg address)
        {
            speciesToAddress[species] = address;
        }

        public void UnregisterSpeciesAddress(ushort species)
        {
            speciesToAddress.Remove(species);
        }

        /// <summary>
        /// 0xFFFF gives Reg.Null; any other unregistered species throws KeyNotFoundException.
        /// </summary>
        public Reg GetSpeciesAddress(ushort species)
        {
            if (species == 0xFFFF)
            {
                return Reg.Null;
            }
            return speciesToAddress[species];
        }

        /// <summary>
        /// Replaces the whole map, dropping entries not in the list.
        /// </summary>
        public void Load(List<KeyValuePair<ushort,Reg>> speciesAddresses)
        {
            speciesToAddress.Clear();
            foreach (var pair in speciesAddresses)
            {
                speciesToAddress[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Appends to the given list without clearing it first.
        /// </summary>
        public void Save(List<KeyValuePair<ushort, Reg>> speciesAddresses)
        {
            foreach(var pair in speciesToAddress)
            {
                speciesAddresses.Add(new KeyValuePair<ushort, Reg>(pair.Key, pair.Value));
            }
        }
    }
}
