/*
 * Emulates a C-style file API over Unity PlayerPrefs, where each file's bytes are kept as a Base64
 * string under a key equal to the filename. FOpen loads the stored bytes into an in-memory stream,
 * decompressing them if asked, and binds that stream to a numeric handle. FPuts and FGets then
 * work on the stream. FClose writes dirty contents back, compressed if the file was opened that
 * way, and saves PlayerPrefs. Three sentinel names never touch storage: one yields a start room
 * number when debugging is on, and the other two open empty, with text written to the output one
 * sent to the Unity log on close.
 */
using System.Collections.Generic;

using UnityEngine;
using System.IO;
using System;

/// <summary>
/// Per-open state for one handle. IsDirty decides whether FClose writes the stream back, and
/// IsCompressed decides whether it is compressed before storing.
/// </summary>
class FileInfo
{
    public string Filename;
    public ushort Handle;
    public bool IsDirty;
    public MemoryStream Stream;
    public bool IsCompressed;
}

class FileSystem
{
    const string StartDebugSentinelFile = "sdebug.txt";
    const string DebugResponseSentinelFile = "ndebug.log";
    const string DebugOutputSentinelFile = "debug.log";
    DebugSettings debugSettings;
    Dictionary<ushort, FileInfo> handles = new Dictionary<ushort, FileInfo>();

    public FileSystem(DebugSettings debugSettings)
    {
        this.debugSettings = debugSettings;
    }

    /// <summary>
    /// Builds the stream for a new handle. A null buffer means the file has no stored contents yet,
    /// and that file starts empty.
    /// </summary>
    ushort OpenFileHelper(string filename, byte[] buffer, bool isCompressed)
    {
        FileInfo info = new FileInfo();
        info.Filename = filename;
        // A file opened without contents is marked dirty, so closing it stores an empty entry even
        // if nothing was written.
        info.IsDirty = buffer == null;
        if (isCompressed && buffer != null)
        {
            buffer = CompressionHelper.DecompressBytes(buffer);
        }
        info.Stream = buffer == null ? new MemoryStream() : new MemoryStream(buffer);
        info.IsCompressed = isCompressed;
        // Picks the lowest unused handle from 1 upward, so 0 is never handed out and FOpen can use
        // it for failure; with handles 1 and 3 open, the new handle is 2.
        ushort newHandle = 1;
        for (; handles.ContainsKey(newHandle); ++newHandle)
        {

        }
        info.Handle = newHandle;
        handles[newHandle] = info;
        return newHandle;
    }

    //All data is stored in player prefs
    public ushort FOpen(string filename, ushort mode, bool isCompressed = false)
    {
        // Stays 0 when the open fails: debug sentinels while debug is off, a missing file in
        // read-only mode, or any mode other than 0, 1 or 2.
        ushort handle = 0;

        //Uses the existence of these files to determine if this is a debug build
        if (filename == StartDebugSentinelFile)
        {
            if (debugSettings.EnabledDebug)
            {
                List<byte> startRoom = new List<byte>();
                if (debugSettings.StartInRoom)
                {
                    string roomNum = debugSettings.RoomNumber.ToString();
                    foreach (char c in roomNum)
                    {
                        startRoom.Add((byte)c);
                    }
                }
                handle = OpenFileHelper(filename, startRoom.ToArray(), false);
            }
        }
        else if (filename == DebugResponseSentinelFile || filename == DebugOutputSentinelFile)
        {
            if (debugSettings.EnabledDebug)
            {
                handle = OpenFileHelper(filename, null, false);
            }
        }
        else if (mode == 1 /*Read Only*/|| mode == 0/*Read+Write*/)
        {
            if (UnityEngine.PlayerPrefs.HasKey(filename))
            {
                string contentsInBase64 = UnityEngine.PlayerPrefs.GetString(filename);
                handle = OpenFileHelper(filename, Convert.FromBase64String(contentsInBase64), isCompressed);
            }
            else
            {
                if (mode == 0)
                {
                    handle = OpenFileHelper(filename, null, isCompressed);
                }
            }
        }
        else if (mode == 2/*Write Only*/)
        {
            // Write-only ignores any stored contents, so closing the handle replaces them with
            // whatever was written.
            handle = OpenFileHelper(filename, null, isCompressed);
        }
        return handle;
    }

    /// <summary>
    /// Writes the low byte of each character and then a zero byte, so strings are stored
    /// zero-terminated; characters above 255 lose their high byte. An unknown handle is ignored.
    /// </summary>
    public void FPuts(ushort handle, string textToWrite)
    {
        FileInfo fileInfo;
        if (handles.TryGetValue(handle, out fileInfo))
        {
            fileInfo.IsDirty = true;
            foreach (char c in textToWrite)
            {
                fileInfo.Stream.WriteByte((byte)c);
            }
            fileInfo.Stream.WriteByte((byte)0);
        }
    }

    /// <summary>
    /// Reads until a zero byte, the end of the stream, or maxBytesToRead bytes. The returned count
    /// includes the terminator byte consumed: for "ab\0" and a limit of 10 the result is "ab" and
    /// the return value is 3. An unknown handle returns 0 with an empty result.
    /// </summary>
    public ushort FGets(out string result, ushort maxBytesToRead, ushort handle)
    {
        result = string.Empty;
        ushort bytesRead = 0;
        FileInfo fileInfo;
        if (handles.TryGetValue(handle, out fileInfo))
        {
            while (bytesRead < maxBytesToRead)
            {
                ++bytesRead;
                int c = fileInfo.Stream.ReadByte();
                if (c == 0 /*null char*/ || c == -1 /*end of file*/)
                {
                    break;
                }
                result += (char)c;
            }
            // If the limit is reached without a terminator, the last character is dropped but
            // stays consumed: for "abcd" with a limit of 3, the loop reads "abc", the result
            // becomes "ab", and 3 is returned.
            if (result.Length == maxBytesToRead)
            {
                result = result.Substring(0, result.Length - 1);
            }
        }
        return bytesRead;
    }

    /// <summary>
    /// The debug output file is sent to the Unity log, and the other two sentinels are dropped.
    /// Every other dirty file is compressed if flagged, Base64-encoded and stored under its name.
    /// </summary>
    public void FClose(ushort handle)
    {
        FileInfo fileInfo;
        if (handles.TryGetValue(handle, out fileInfo))
        {
            if (fileInfo.IsDirty)
            {
                byte[] data = fileInfo.Stream.ToArray();
                if (fileInfo.Filename == DebugOutputSentinelFile)
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    foreach (var b in data)
                    {
                        sb.Append((char)b);
                    }
                    if (sb.Length > 0)
                    {
                        Debug.Log(sb.ToString());
                    }
                }
                else if (fileInfo.Filename != StartDebugSentinelFile && fileInfo.Filename != DebugResponseSentinelFile)
                {

                    if (fileInfo.IsCompressed)
                    {
                        data = CompressionHelper.CompressBytes(data);
                    }
                    string contentsInBase64 = Convert.ToBase64String(data);
                    PlayerPrefs.SetString(fileInfo.Filename, contentsInBase64);
                }
            }
            // The handle is released and PlayerPrefs saved even when nothing was dirty.
            handles.Remove(handle);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Checks only for a stored key, so a file that is open but not yet closed is not found.
    /// </summary>
    public bool DoesFileExist(string filename)
    {
        return UnityEngine.PlayerPrefs.HasKey(filename);
    }

    /// <summary>
    /// Returns the live stream of an open handle, or null for an unknown one. Writes made through
    /// it do not set IsDirty.
    /// </summary>
    public MemoryStream GetStream(ushort handle)
    {
        MemoryStream result = null;
        FileInfo fileInfo;
        if (handles.TryGetValue(handle, out fileInfo))
        {
            result = fileInfo.Stream;
        }
        return result;
    }
}
