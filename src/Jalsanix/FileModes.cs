namespace Jalsanix
{
    /// <summary>
    /// Modes for FileSystem.FOpen, which takes a bare ushort.
    /// </summary>
    static class FileModes
    {
        public const ushort Open = SCIHelper.FileOpenFail;
    }
}
