/*
 * Places a file at a destination as a hard link that shares the source's data, and makes a full
 * copy when linking fails.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace BelraRex.Core;

public static class SharedFiles
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(
        string fileName,
        string existingFileName,
        nint securityAttributes);

    public static void LinkOrCopy(string source, string destination)
    {
        if (CreateHardLink(destination, source, IntPtr.Zero)) return;
        File.Copy(source, destination);
    }
}
