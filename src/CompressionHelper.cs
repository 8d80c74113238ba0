/*
 * Compresses and decompresses whole byte arrays with GZip entirely in memory, each call returning
 * a new array.
 */
using System.IO;
using System.IO.Compression;

/// <summary>
/// GZip for save files opened with isCompressed set (FileSystem).
/// </summary>
static class CompressionHelper
{
    public static byte[] CompressBytes(byte[] data)
    {
        using (MemoryStream output = new MemoryStream())
        {
            using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
            {
                gzip.Write(data, 0, data.Length);
            }
            // ToArray is read only after the gzip stream is disposed, because disposing writes its
            // final block and trailer, and ToArray still works on the closed MemoryStream.
            return output.ToArray();
        }
    }

    public static byte[] DecompressBytes(byte[] data)
    {
        using (GZipStream gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
        using (MemoryStream output = new MemoryStream())
        {
            gzip.CopyTo(output);
            return output.ToArray();
        }
    }
}
