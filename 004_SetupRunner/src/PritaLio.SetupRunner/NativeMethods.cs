/*
 * Declares the kernel32 calls used to open files as SafeFileHandle, read a handle's file
 * information, create a directory with explicit security attributes and expand short path names.
 * Every import sets SetLastError so that LastError can wrap the saved Win32 code in a
 * Win32Exception.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace PritaLio.SetupRunner;

internal static class NativeMethods
{
    /// <summary>
    /// Mirrors the native SECURITY_ATTRIBUTES layout field for field; callers must set Length to
    /// the struct's size, and InheritHandle is marshaled as a 4-byte BOOL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SecurityAttributes
    {
        public uint Length;
        public IntPtr SecurityDescriptor;
        [MarshalAs(UnmanagedType.Bool)]
        public bool InheritHandle;
    }

    /// <summary>
    /// Mirrors BY_HANDLE_FILE_INFORMATION; the full size is (FileSizeHigh &lt;&lt; 32) |
    /// FileSizeLow, and the volume serial plus both index halves identify one file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    /// <summary>
    /// Failure yields an invalid handle rather than an exception, so callers check IsInvalid and
    /// then LastError.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

    [DllImport("kernel32.dll", EntryPoint = "CreateDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CreateDirectoryWithSecurity(string pathName, ref SecurityAttributes securityAttributes);

    /// <summary>
    /// Returns the characters written, or the buffer size needed including the terminator when the
    /// buffer is too small, or zero on failure.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetLongPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint bufferLength);

    /// <summary>The error saved by the runtime after the last failed call above.</summary>
    internal static Win32Exception LastError(string message) => new(Marshal.GetLastPInvokeError(), message);
}
