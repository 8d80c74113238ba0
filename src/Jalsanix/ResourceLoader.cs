/*
 * Loads packed game resources. The constructor gathers every TextAsset in Resources into a
 * dictionary keyed by upper-case name, then reads RESOURCE.MAP as 6-byte entries until one marks
 * the end. GetResource scans those entries in map order for the first match of type and number,
 * opens that volume from the dictionary and seeks to the entry's offset. ResourceData then reads
 * the 8-byte header and decompresses the body. The CRC32 of the first volume opened this way is
 * kept in ResourceFileHash.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;

using System.Linq;


namespace Jalsanix {
    class ResourceData {
        public ResourceType type;
        public int number;
        int compressionMethod,
        cbCompressed, cbDecompressed;
        byte[] decompressedData;

        /// <summary>
        /// Header fields are little-endian 16-bit values: bytes 0x05, 0x88 give ID 0x8805, which is
        /// type 17 and number 5. A short header read leaves decompressedData null. A short body
        /// read or an unknown method leaves it allocated but all zeros.
        /// </summary>
        public ResourceData(Stream stream) {
            // Dump raw data to memory
            byte[] data = new byte[8];
            int len = stream.Read(data, 0, data.Length);
            if (len == data.Length) {
                // decode resource header
                ushort resourceID = (ushort)(data[0] + (data[1] << 8));
                type = (ResourceType)(resourceID >> 11 & 0x1f);
                number = resourceID & 0x7ff;
                cbCompressed = (ushort)(data[2] + (data[3] << 8));
                cbDecompressed = (ushort)(data[4] + (data[5] << 8));
                compressionMethod = (ushort)(data[6] + (data[7] << 8));

                // Kill the 4-byte resource header from this packed size
                cbCompressed -= 4;

                // Read up the rest of the data
                byte[] compressedData = new byte[cbCompressed];
                decompressedData = new byte[cbDecompressed];
                len = stream.Read(compressedData, 0, compressedData.Length);
                if (len == compressedData.Length) {
                    if (compressionMethod == 2) {
                        Compression.decrypt2(decompressedData, compressedData, decompressedData.Length, compressedData.Length);
                    } else if (compressionMethod == 1) {
                        Compression.decrypt1(decompressedData, compressedData, decompressedData.Length, compressedData.Length);
                    } else if (compressionMethod == 0) {
                        // For whatever reason, sometimes the code thinks that it should be decompressing
                        // but the type flag says otherwise. If that's the case, silently eat it.
                        compressedData.CopyTo(decompressedData, 0);
                    }
                }
            }
        }

        public byte[] DecompressedData {
            get { return decompressedData; }
        }
    }

    class ResourceLoader {
        List<ResourceMapEntry> resources;
        /// <summary>
        /// uint.MaxValue means no hash has been computed yet.
        /// </summary>
        public uint ResourceFileHash = uint.MaxValue;
        /// <summary>
        /// Keys are stored upper case so that StreamFromResource lookups ignore case.
        /// </summary>
        Dictionary<string, byte[]> jalsanixResources = new Dictionary<string, byte[]>();

        public ResourceLoader() {
            TextAsset[] assets = Resources.LoadAll<TextAsset>(string.Empty);
            foreach (TextAsset asset in assets) {
                Debug.Log("Found resource " + asset.name);
                jalsanixResources[asset.name.ToUpperInvariant()] = asset.bytes;
            }

            // A missing map yields an empty stream, so the loop below ends at once with no
            // entries.
            Stream mapStream = StreamFromResource("RESOURCE.MAP");

            resources = new List<ResourceMapEntry>();
            while (true) {
                ResourceMapEntry entry = new ResourceMapEntry(mapStream);
                if (entry.Type != ResourceType.Invalid) {
                    resources.Add(entry);
                } else {
                    break;
                }
            }

            mapStream.Close();
        }

        /// <summary>
        /// Unknown names return an empty stream rather than null, so callers read zero bytes
        /// instead of failing.
        /// </summary>
        Stream StreamFromResource(string resource, bool calcHash = false) {
            resource = resource.ToUpperInvariant();
            byte [] rawBytes;
            if (!jalsanixResources.TryGetValue(resource, out rawBytes)) {
                Debug.Log("could not find " + resource);
                return new MemoryStream();
            }
            // Hashes only the first volume requested with calcHash; later volumes leave the value
            // unchanged.
            if (calcHash && ResourceFileHash == uint.MaxValue) {
                ResourceFileHash = Crc32.Compute(rawBytes);
            }
            return new MemoryStream(rawBytes);
        }

        /// <summary>
        /// The first matching entry wins. Resources of 65535 bytes or more are only logged and
        /// still returned.
        /// </summary>
        public ResourceData GetResource(ResourceType type, int number) {
            ResourceData data = null;
            foreach (ResourceMapEntry entry in resources) {
                if (entry.Type == type && entry.Number == number) {
                    // The file name is "resource." plus the number in three digits, e.g. resource.010.
                    Stream stream = StreamFromResource("resource." + entry.FileNumber.ToString("D3"), true);
                    stream.Seek(entry.Offset, SeekOrigin.Begin);
                    data = new ResourceData(stream);
                    stream.Close();
                    break;
                }
            }
            // A volume too short for the header (missing, or the offset past its end) gives no data.
            if (data == null || data.DecompressedData == null) {
                Debug.Log("Unable to find " + type + " " + number);
                data = null;
            }
            else if (data.DecompressedData.Length >= 65535) {
                Debug.Log("Corrupt resource of type " + type + " " + number);
            }

            return data;
        }
    }


    struct ResourceMapEntry {
        public ResourceType Type;
        public int Number;
        public int FileNumber;
        public int Offset;

        /// <summary>
        /// Six bytes: a 16-bit ID split as in ResourceData, then a 32-bit word with the volume
        /// number in its top 6 bits and the offset in the low 26 bits. For example, 0x0C001234
        /// gives volume 3, offset 0x1234. All six bytes 0xFF, or a short read, marks the end.
        /// </summary>
        public ResourceMapEntry(Stream stream) {
            // A struct constructor must assign every field before use, so this zeroes them all
            // first.
            this = new ResourceMapEntry();
            // Dump raw data to memory
            byte[] data = new byte[6];
            int len = stream.Read(data, 0, 6);
            if (len == 6) {
                // decode resource header
                short resourceID = (short)(data[0] + (data[1] << 8));
                Type = (ResourceType)(resourceID >> 11 & 0x1f);
                Number = resourceID & 0x7FF;
                int resourceOffset = (data[2] + (data[3] << 8) + (data[4] << 16) + (data[5] << 24));
                FileNumber = resourceOffset >> 26 & 0x3F; // 6 bits;
                Offset = resourceOffset & 0x3FFFFFF;
                if (resourceID == -1 && resourceOffset == -1) {
                    this.Type = ResourceType.Invalid;
                }
            } else {
                this.Type = ResourceType.Invalid;
            }
        }
    }
}
