/*
 * Declares kernel32 entry points, with their structures and constants, and wraps the file,
 * directory and memory calls in managed helpers. Most wrappers first reject a null argument, then
 * call a private import declared with SetLastError, and on a false or sentinel result call
 * ThrowLastWin32Error. That method reads the saved Win32 code, adds the system text and throws an
 * IOException. GetFileSize, SetFilePointer and the array overloads of ReadFile and WriteFile
 * instead report failure as -1 or false. The rest converts between split FILETIME halves and
 * DateTime, and lets SafeFindHandle close search handles.
 */
using System;
using System.IO;
using System.Text;
using System.Security;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32.SafeHandles;

namespace Teltavan.File {
    [SuppressUnmanagedCodeSecurity]
    public static partial class API {
        /// <summary>
        /// Handle type that FindFirstFileW returns; both zero and -1 count as invalid, so a failed
        /// search shows up through IsInvalid rather than as a usable handle.
        /// </summary>
        public class SafeFindHandle : SafeHandleZeroOrMinusOneIsInvalid {
            /// <summary>
            /// The parameterless constructor passes true so the handle owns the native search and
            /// releases it once; the interop marshaller creates instances, so no public constructor
            /// is needed.
            /// </summary>
            SafeFindHandle() : base(true) {}
            /// <summary>
            /// Returns FindClose's result so the runtime can tell whether the release succeeded; it
            /// runs only for a handle that is not invalid.
            /// </summary>
            protected override bool ReleaseHandle() {return FindClose(handle);}
        } // public class SafeFindHandle: SafeHandleZeroOrMinusOneIsInvalid

        /// <summary>
        /// Sequential Unicode layout lets FindFirstFileW and FindNextFileW fill this struct
        /// directly; each 64-bit time and the size arrive as two uint halves.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        [BestFitMapping(false)]
        public struct WIN32_FIND_DATA {
            /// <summary>
            /// Attribute bits of the found entry, castable to FileAttributes the same way
            /// GetFileAttrib does.
            /// </summary>
            public uint      dwFileAttributes;
            /// <summary>
            /// Pass each Low/High pair to DateTimeFromWin32FileTime to get a UTC DateTime.
            /// </summary>
            public uint      ftCreationTimeLow;
            public uint      ftCreationTimeHigh;
            public uint      ftLastAccessTimeLow;
            public uint      ftLastAccessTimeHigh;
            public uint      ftLastWriteTimeLow;
            public uint      ftLastWriteTimeHigh;
            /// <summary>
            /// The size comes as two halves: high then low, the reverse of the time fields; combine
            /// as ((long)high &lt;&lt; 32) | low.
            /// </summary>
            public uint      nFileSizeHigh;
            public uint      nFileSizeLow;
            public uint      dwReserved0;
            public uint      dwReserved1;
            /// <summary>
            /// Marshalled as inline fixed-length character buffers of 260 and 14 chars; the string
            /// ends at the first null character.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst =  14)] public string cAlternateFileName;
        } // public struct WIN32_FIND_DATA

        /// <summary>
        /// Two-uint time value passed by pointer to SetFileTime and GetFileTime;
        /// Win32FileTimeFromDateTime fills one from a DateTime.
        /// </summary>
        [Serializable] public struct WIN32_FILETIME { // Win32 FILETIME Structure
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        } // public struct WIN32_FILETIME

        /// <summary>
        /// Field order mirrors the native overlapped record; the imports here that take one use an
        /// IntPtr instead of this struct.
        /// </summary>
        [Serializable] public struct WIN32_OVERLAPPED {
            public IntPtr InternalLow;
            public IntPtr InternalHigh;
            public uint OffsetLow;
            public uint OffsetHigh;
            public IntPtr EventHandle;
        } // public struct WIN32_OVERLAPPED

        private const string kernel32dll = "kernel32.dll";

        /// <summary>
        /// Win32 error codes for callers to compare against Marshal.GetLastWin32Error or the low 16
        /// bits of a thrown IOException's HResult.
        /// </summary>
        public const int ERROR_FILE_NOT_FOUND      =   2;
        public const int ERROR_PATH_NOT_FOUND      =   3;
        public const int ERROR_ACCESS_DENIED       =   5;
        public const int ERROR_NOT_READY           =  21;
        public const int ERROR_NO_MORE_FILES       =  18;
        public const int ERROR_SHARING_VIOLATION   =  32;
        public const int ERROR_LOCK_VIOLATION      =  33;
        public const int ERROR_BAD_NETPATH         =  53;
        public const int ERROR_NETWORK_BUSY        =  54;
        public const int ERROR_NETNAME_DELETED     =  64;
        public const int ERROR_NETWORK_ACCESS_DENIED = 65;
        public const int ERROR_COUNTER_TIMEOUT     = 1121;
        public const int ERROR_IO_PENDING          = 997;

        /// <summary>
        /// Flags combined only inside ThrowLastWin32Error: system message table, no insert
        /// expansion, arguments treated as an array.
        /// </summary>
        private const int FORMAT_MESSAGE_IGNORE_INSERTS  = 0x00000200;
        private const int FORMAT_MESSAGE_FROM_SYSTEM     = 0x00001000;
        private const int FORMAT_MESSAGE_ARGUMENT_ARRAY  = 0x00002000;

        /// <summary>
        /// Access masks for the dwDesiredAccess parameter of CreateFileW.
        /// </summary>
        public const uint GENERIC_READ    = 0x80000000;  // winbase.h
        public const uint GENERIC_WRITE   = 0x40000000;  // winbase.h
        public const uint GENERIC_EXECUTE = 0x20000000;  // winbase.h
        public const uint GENERIC_ALL     = 0x10000000;  // winbase.h
         
        public const uint SECURITY_SQOS_PRESENT   = 0x00100000; // winbase.h
        public const uint SECURITY_ANONYMOUS      = (0x00000000<<16); // winbase.h

        /// <summary>
        /// Allocation and protection flags used by the VirtualAlloc and VirtualFree wrappers below.
        /// </summary>
        public const uint MEM_COMMIT    = 0x00001000;
        public const uint MEM_RESERVE   = 0x00002000;
        public const uint PAGE_READWRITE = 0x00000004;
        public const uint MEM_RELEASE = 0x00008000;


        /// <summary>
        /// Private; ThrowLastWin32Error uses it to turn a numeric error into system text, and a
        /// zero return means no text was produced.
        /// </summary>
        [DllImport(kernel32dll, ExactSpelling = true, CharSet = CharSet.Unicode, BestFitMapping = true)]
        private static extern int FormatMessageW(int dwFlags, IntPtr lpSource, int dwMessageId, 
                                                 int dwLanguageId, 
                                                 [Out] StringBuilder lpBuffer, 
                                                 int nSize, IntPtr Arguments);

        /// <summary>
        /// Called from SafeFindHandle.ReleaseHandle; the reliability contract marks it callable
        /// during handle finalization.
        /// </summary>
        [DllImport(kernel32dll, ExactSpelling = true, SetLastError = true)]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        private static extern bool FindClose(IntPtr hFindFile);

        // Win32 APIs:

        [DllImport(kernel32dll, CharSet = CharSet.Unicode, BestFitMapping = false, ExactSpelling = true, SetLastError = true)]
        public static extern SafeFindHandle FindFirstFileW(string lpFileName, out WIN32_FIND_DATA lpFindFileData);
        // FindFirstFileW(LPCWSTR lpFileName, LPWIN32_FIND_DATAW lpFindFileData);

        [DllImport(kernel32dll, CharSet = CharSet.Unicode, BestFitMapping = false, ExactSpelling = true, SetLastError = true)]
        public static extern bool FindNextFileW(SafeFindHandle hFindFile, out WIN32_FIND_DATA lpFindFileData);

        /// <summary>
        /// This import and those below it are private and reached only through the throwing
        /// wrappers further down.
        /// </summary>
        [DllImport(kernel32dll, CharSet = CharSet.Unicode, BestFitMapping = false, ExactSpelling = true, SetLastError = true)]
        private static extern bool DeleteFileW(string lpFileName); // BOOL DeleteFileW(LPCWSTR lpFileName);

        [DllImport(kernel32dll, CharSet = CharSet.Unicode, BestFitMapping = false, ExactSpelling = true, SetLastError = true)]
        private static extern bool RemoveDirectoryW(string lpPathName); // BOOL RemoveDirectoryW(LPCWSTR lpPathName);

        [DllImport(kernel32dll, CharSet = CharSet.Unicode, BestFitMapping = false, SetLastError = true)]
        private static extern bool SetCurrentDirectoryW(string lpPathName); // BOOL SetCurrentDirectoryW(LPCWSTR lpPathName);

        [DllImport(kernel32dll, CharSet = CharSet.Unicode, BestFitMapping = false, SetLastError = true)]
        private static extern int GetCurrentDirectoryW(int nBufferLength, [Out] StringBuilder lpBuffer); 
                                                                            // DWORD GetCurrentDirectoryW(DWORD nBufferLength, LPWSTR lpBuffer);

        [DllImport(kernel32dll, CharSet = CharSet.Unicode, BestFitMapping = false, ExactSpelling = true, SetLastError = true)]
        private static extern bool SetFileAttributesW(string lpFileName, int dwFileAttributes);
                                                                         // BOOL SetFileAttributesW(LPCWSTR lpFileName, DWORD dwFileAttributes);
        [DllImport(kernel32dll, CharSet = CharSet.Unicode, BestFitMapping = false, ExactSpelling = true, SetLastError = true)]
        private static extern int GetFileAttributesW(string lpFileName);
                                                     // DWORD GetFileAttributesW(LPCWSTR lpFileName);

        [DllImport(kernel32dll, CharSet = CharSet.Unicode, BestFitMapping = false, ExactSpelling = true, SetLastError = true)]
        private static extern bool MoveFileW(string lpExistingFileName, string lpNewFileName);
                                             // BOOL MoveFileW(LPCWSTR lpExistingFileName, LPCWSTR lpNewFileName);
        [DllImport(kernel32dll, CharSet = CharSet.Unicode, BestFitMapping = false, ExactSpelling = true, SetLastError = true)]
        private static extern bool MoveFileExW(string lpExistingFileName, string lpNewFileName, int dwFlags);
                                               // BOOL MoveFileExW(LPCTSTR lpExistingFileName, LPCTSTR lpNewFileName, DWORD dwFlags);

        [DllImport(kernel32dll, CharSet = CharSet.Unicode, BestFitMapping = false, ExactSpelling = true, SetLastError = true)]
        private static extern bool CreateDirectoryW(string lpPathName, IntPtr lpSecurityAttributes);
                                                    // BOOL CreateDirectoryW(LPCWSTR lpPathName, LPSECURITY_ATTRIBUTES lpSecurityAttributes);


        [DllImport(kernel32dll, CharSet = CharSet.Unicode, BestFitMapping = false, ExactSpelling = true, SetLastError = true)]
        public static extern SafeFileHandle CreateFileW(
            string lpFileName,
            uint dwDesiredAccess,
            FileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            FileMode dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile
        );

        /// <summary>
        /// Reports the size of an open file through an out long; GetFileSize wraps it with -1 on
        /// failure.
        /// </summary>
        [DllImport(kernel32dll, SetLastError = true, ExactSpelling = true)]
        public static extern bool GetFileSizeEx(SafeFileHandle hFile, out long lpFileSize);

        /// <summary>
        /// Raw pointer form; the array overload below pins a managed buffer and passes a pointer at
        /// the requested offset.
        /// </summary>
        [DllImport(kernel32dll, SetLastError = true, ExactSpelling = true)]
        public static extern bool ReadFile(SafeFileHandle hFile, IntPtr lpBuffer, int nNumberOfBytesToRead, out int lpNumberOfBytesRead, IntPtr lpOverlapped);

        /// <summary>
        /// Raw pointer form of the write call, mirrored by the pinned-array overload below.
        /// </summary>
        [DllImport(kernel32dll, SetLastError = true, ExactSpelling = true)]
        public static extern bool WriteFile(SafeFileHandle hFile, IntPtr lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, IntPtr lpOverlapped);
        // BOOL WriteFile(HANDLE hFile, LPCVOID lpBuffer, DWORD nNumberOfBytesToWrite, LPDWORD lpNumberOfBytesWritten, LPOVERLAPPED lpOverlapped);

        [DllImport(kernel32dll, SetLastError = true, ExactSpelling = true)]
        public static extern unsafe bool SetFileTime(SafeFileHandle hFile, WIN32_FILETIME* lpCreationTime, WIN32_FILETIME* lpLastAccessTime, WIN32_FILETIME* lpLastWriteTime); 
                                                     // BOOL SetFileTime(HANDLE,const FILETIME*,const FILETIME*,const FILETIME*);

        [DllImport(kernel32dll, SetLastError = true, ExactSpelling = true)]
        public static extern unsafe bool GetFileTime(SafeFileHandle hFile, WIN32_FILETIME* lpCreationTime, WIN32_FILETIME* lpLastAccessTime, WIN32_FILETIME* lpLastWriteTime); 
                                                     // BOOL GetFileTime(HANDLE,FILETIME*,FILETIME*,FILETIME*);

        [DllImport(kernel32dll, ExactSpelling = true)]
        public static extern int GetConsoleCP();

        /// <summary>
        /// Returns the console output code page as an int, without setting the last error.
        /// </summary>
        [DllImport(kernel32dll, ExactSpelling = true)]
        public static extern int GetConsoleOutputCP();

        /// <summary>
        /// SeekOrigin values line up with the native move methods, so SetFilePointer below passes
        /// them by plain cast.
        /// </summary>
        [DllImport(kernel32dll, SetLastError = true,ExactSpelling = true)]
        public static extern bool SetFilePointerEx(SafeFileHandle hFile, long liDistanceToMove, out long lpNewFilePointer, int dwMoveMethod);
                                                                   // BOOL SetFilePointerEx(HANDLE,LARGE_INTEGER,PLARGE_INTEGER,DWORD);

        [DllImport(kernel32dll, SetLastError = true, ExactSpelling = true)]
        public static extern bool SetEndOfFile(SafeFileHandle hFile);

        /// <summary>
        /// Sets the valid data length of an open file; the caller handles the bool result.
        /// </summary>
        [DllImport(kernel32dll, SetLastError = true, ExactSpelling = true)]
        public static extern bool SetFileValidData(SafeFileHandle hFile, long ValidDataLength);

        /// <summary>
        /// Raw allocation import; the int overload below chooses reserve+commit, read/write pages,
        /// and throws on a zero pointer.
        /// </summary>
        [DllImport(kernel32dll, SetLastError = true, ExactSpelling = true)]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        public static extern IntPtr VirtualAlloc(IntPtr lpAddress, UIntPtr dwSize, uint flAllocationType, uint flProtect); 
                                                 // LPVOID VirtualAlloc(LPVOID lpAddress, SIZE_T dwSize, DWORD flAllocationType, DWORD flProtect);

        [DllImport(kernel32dll, SetLastError = true, ExactSpelling = true)]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        public static extern bool VirtualFree(IntPtr lpAddress, UIntPtr dwSize, uint dwFreeType); // BOOL VirtualFree(LPVOID lpAddress, SIZE_T dwSize, DWORD dwFreeType);

        /// <summary>
        /// Cancels I/O that the calling thread issued on the handle; the result is returned to the
        /// caller as is.
        /// </summary>
        [DllImport(kernel32dll, SetLastError = true, ExactSpelling = true)]
        public static extern bool CancelIo(SafeFileHandle hFile);

        /// <summary>
        /// Returns an owned SafeWaitHandle, so the event closes when the wrapper is disposed; its
        /// raw value goes to SetEvent, ResetEvent and the wait calls.
        /// </summary>
        [DllImport(kernel32dll, CharSet = CharSet.Unicode, BestFitMapping = false, ExactSpelling = true, SetLastError = true)]
        public static extern SafeWaitHandle CreateEventW(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);
                                                         // HANDLE CreateEventW(LPSECURITY_ATTRIBUTES lpEventAttributes, BOOL bManualReset, BOOL bInitialState, LPCWSTR lpName);

        [DllImport(kernel32dll, SetLastError = true,ExactSpelling = true)]
        public static extern bool ResetEvent(IntPtr hEvent); // BOOL ResetEvent(HANDLE); 

        /// <summary>
        /// Takes a raw IntPtr, so the caller must keep the owning SafeWaitHandle alive while
        /// signalling.
        /// </summary>
        [DllImport(kernel32dll, SetLastError = true,ExactSpelling = true)]
        public static extern bool SetEvent(IntPtr hEvent); // BOOL SetEvent(HANDLE);

        /// <summary>
        /// nCount must match the number of handles in lpHandles; the result is the native wait code
        /// as an int.
        /// </summary>
        [DllImport(kernel32dll, SetLastError = true,ExactSpelling = true)]
        public static extern int WaitForMultipleObjects(int nCount, IntPtr[] lpHandles, bool bWaitAll, int dwMilliseconds);
                                                        // DWORD WaitForMultipleObjects(DWORD nCount, const HANDLE* lpHandles, BOOL bWaitAll, DWORD dwMilliseconds);

        [DllImport(kernel32dll, SetLastError = true,ExactSpelling = true)]
        public static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);
                                                     // DWORD WaitForSingleObject(HANDLE hHandle, DWORD dwMilliseconds);

        [DllImport(kernel32dll, SetLastError = true, ExactSpelling = true)]
        public static extern void SetLastError(int dwErrCode); // void SetLastError(DWORD dwErrCode);

        /// <summary>
        /// With bWait true it blocks until the overlapped operation completes, then reports the
        /// transferred byte count.
        /// </summary>
        [DllImport(kernel32dll, SetLastError = true, ExactSpelling = true)]
        public static extern bool GetOverlappedResult(SafeFileHandle hFile, IntPtr lpOverlapped, out int lpNumberOfBytesTransferred, bool bWait);
                                                      // BOOL GetOverlappedResult(HANDLE hFile, LPOVERLAPPED lpOverlapped, LPDWORD lpNumberOfBytesTransferred, BOOL bWait);

        public static void ThrowLastWin32Error(string ErrMsg)
        {
            // Read first, before any other interop call can overwrite the thread's saved error
            // code.
            int LastError = Marshal.GetLastWin32Error();
            // Appends the code in hex padded to four digits, e.g. 5 becomes "Error code 0x0005."
            // between line breaks.
            ErrMsg += "\r\n"+String.Format("Error code 0x{0:X4}.",LastError)+"\r\n";;
            // The FORMAT_MESSAGE_FROM_SYSTEM constant doubles as the capacity here, 0x1000 = 4096
            // characters, and that capacity is passed as nSize.
            StringBuilder sb = new StringBuilder(FORMAT_MESSAGE_FROM_SYSTEM); 
            // Language 0 lets the system choose the language; a non-zero return is the number of
            // characters written into sb.
            if (FormatMessageW(FORMAT_MESSAGE_FROM_SYSTEM|FORMAT_MESSAGE_IGNORE_INSERTS|FORMAT_MESSAGE_ARGUMENT_ARRAY,
                               IntPtr.Zero, LastError, 0, sb, sb.Capacity, IntPtr.Zero) != 0)    
            {
                // The system text usually ends with its own line break, so the message needs no
                // extra terminator.
                ErrMsg += sb.ToString();
            } else {
                // Used when the system has no message for the code, so the exception still carries
                // a readable reason.
                ErrMsg += "Unknown error code.";
            }
            // Builds an HRESULT from the Win32 code, e.g. code 5 gives 0x80070005, so callers can
            // recover the code from IOException.HResult.
            throw new IOException(ErrMsg, unchecked((int)0x80070000) | LastError); 
        } // void ThrowLastWin32Error(string ErrMsg)

        /// <summary>
        /// Inverse of Win32FileTimeFromDateTime for values in range; the inputs are the split
        /// halves found in WIN32_FIND_DATA.
        /// </summary>
        public static DateTime DateTimeFromWin32FileTime(uint FileTimeLow, uint FileTimeHigh)
        {
            // Joins the halves into one 64-bit count, e.g. low 0 and high 1 give 4294967296, adds
            // the fixed constant, and treats the sum as UTC ticks; the result is always
            // DateTimeKind.Utc.
            return new DateTime(504911232000000000L+((long)FileTimeLow|(((long)FileTimeHigh)<<32)), DateTimeKind.Utc);
        } // DateTime DateTimeFromWin32FileTime(uint FileTimeLow, uint FileTimeHigh)

        /// <summary>
        /// ToFileTimeUtc turns a Local-kind value to UTC first and throws
        /// ArgumentOutOfRangeException for a time before the FILETIME range.
        /// </summary>
        public static void Win32FileTimeFromDateTime(DateTime dt, out WIN32_FILETIME ft)
        {
            // Cast to ulong so the right shift fills with zeros when splitting.
            ulong t = (ulong)dt.ToFileTimeUtc();
            // The truncating cast keeps just the low 32 bits, and the shift by 32 below supplies
            // the high half.
            ft.dwLowDateTime = (uint)t;
            ft.dwHighDateTime = (uint)(t>>32);
        } // void Win32FileTimeFromDateTime(DateTime dt, out WIN32_FILETIME ft)

        /// <summary>
        /// Throws IOException with the path in the message when the delete fails, for example when
        /// the file is missing or read-only.
        /// </summary>
        public static void DelFile(string PathName)
        {
            if (PathName == null) 
                throw new ArgumentNullException("PathName");
            if (!DeleteFileW(PathName)) 
                ThrowLastWin32Error(String.Format("Delete file error of \"{0}\".",PathName));
        } // public static void DelFile(string PathName) 

        /// <summary>
        /// Same null check as DelFile, but the delete result is discarded, so a missing or locked
        /// file is silently ignored.
        /// </summary>
        public static void DelFileSilent(string PathName)
        {
            if (PathName == null) 
                throw new ArgumentNullException("PathName");
            DeleteFileW(PathName);
        } // public static void DelFileSilent(string PathName) 

        /// <summary>
        /// Removes one directory; the native call fails on a non-empty directory and that failure
        /// becomes an IOException here.
        /// </summary>
        public static void RemoveDir(string PathName)
        {
            if (PathName == null) 
                throw new ArgumentNullException("PathName");
            if (!RemoveDirectoryW(PathName)) 
                ThrowLastWin32Error(String.Format("Remove directory error of \"{0}\".",PathName));
        } // void RemoveDir(string PathName)

        /// <summary>
        /// Changes the current directory for the whole process, so relative paths used later by any
        /// thread resolve against the new one.
        /// </summary>
        public static void SetCurrentDir(string PathName)
        {
            if (PathName == null) 
                throw new ArgumentNullException("PathName");                    
            if (!SetCurrentDirectoryW(PathName)) 
                ThrowLastWin32Error(String.Format("Set current directory error of \"{0}\".",PathName));
        } // public static void SetCurrentDir(string PathName)

        /// <summary>
        /// Fills a 512-character buffer; a zero return from the native call signals failure and
        /// throws.
        /// </summary>
        public static string GetCurrentDir()
        {
            StringBuilder sb = new StringBuilder(512);
            if (GetCurrentDirectoryW(sb.Capacity, sb) == 0)
                ThrowLastWin32Error("Get current directory error.");
            return sb.ToString();
        } // public static string GetCurrentDir()

        /// <summary>
        /// The enum is cast straight to the native attribute mask, so only bits the platform
        /// accepts should be set.
        /// </summary>
        public static void SetFileAttrib(string PathName, FileAttributes Attributes)
        {
            if (PathName == null) 
                throw new ArgumentNullException("PathName");                    
            if (!SetFileAttributesW(PathName,(int)Attributes)) 
                ThrowLastWin32Error(String.Format("File set attributes error of \"{0}\".",PathName));
        } // void SetFileAttrib(string PathName, FileAttributes Attributes)

        /// <summary>
        /// Throws instead of returning the native -1 sentinel, so any value returned is a real
        /// attribute mask.
        /// </summary>
        public static FileAttributes GetFileAttrib(string PathName)
        {
            if (PathName == null) 
                throw new ArgumentNullException("PathName");                    
            int Attributes = GetFileAttributesW(PathName);
            // -1 is the native invalid-attributes result seen as a signed int, e.g. for a path
            // that does not exist.
            if (Attributes == -1) 
                ThrowLastWin32Error(String.Format("File get attributes error of \"{0}\".",PathName));
            return (FileAttributes)Attributes;
        } // FileAttributes GetFileAttrib(string PathName)

        /// <summary>
        /// Checks both names before calling; the native move fails if NewName already exists, and
        /// that failure is thrown.
        /// </summary>
        public static void MoveFile(string OldName, string NewName)
        {
            if (OldName == null) 
                throw new ArgumentNullException("OldName");                    
            if (NewName == null) 
                throw new ArgumentNullException("NewName");                    
            if (!MoveFileW(OldName,NewName)) 
                ThrowLastWin32Error(String.Format("File move/rename error of \"{0}\" to \"{1}\".",OldName,NewName));
        } // void MoveFile(string OldName, string NewName)

        /// <summary>
        /// Calls MoveFileExW with a null destination and flag value 4; failure, such as lacking
        /// rights, throws.
        /// </summary>
        public static void RemoveDelayUntilReboot(string PathName)
        {
            if (PathName == null) 
                throw new ArgumentNullException("PathName");                    
            if (!MoveFileExW(PathName,null,4)) 
                ThrowLastWin32Error(String.Format("Remove delay until reboot error of \"{0}\".",PathName));
        } // void RemoveDelayUntilReboot(string PathName)

        /// <summary>
        /// Creates only the last path component with default security; a missing parent or an
        /// existing target throws.
        /// </summary>
        public static void CreateDirectory(string PathName)
        {
            if (PathName == null) 
                throw new ArgumentNullException("PathName");                    
            if (!CreateDirectoryW(PathName,IntPtr.Zero))
                ThrowLastWin32Error(String.Format("Create directory error of \"{0}\".",PathName));
        } // void CreateDirectory(string PathName)

        /// <summary>
        /// Returns -1 rather than throwing, so callers must test for a negative size before using
        /// it.
        /// </summary>
        public static long GetFileSize(SafeFileHandle hFile)
        {
            long FileSize;
            if (!GetFileSizeEx(hFile, out FileSize)) return -1;
            return FileSize; 
        } // long GetFileSize(SafeFileHandle hFile)

        /// <summary>
        /// Synchronous read into a managed array; offset and count go to the native call unchecked,
        /// so offset+count must lie within the buffer.
        /// </summary>
        public static unsafe bool ReadFile(SafeFileHandle handle, [In,Out] byte[] buffer, int offset, int count, out int num)
        {
            num = 0;
            // An empty array would pin to a null pointer, so it returns success with zero bytes
            // read before pinning.
            if (buffer.Length == 0) return true;
            // Pinning keeps the array from moving while the native call writes into it; the pin
            // ends when the call returns.
            fixed (byte* pBuf = buffer) {
                return ReadFile(handle, new IntPtr(pBuf+offset), count, out num, IntPtr.Zero);
            }
        } // public static unsafe bool ReadFile(SafeFileHandle handle, [In,Out] byte[] buffer, int offset, int count, out int num)

        /// <summary>
        /// Write counterpart of the array ReadFile overload, with the same empty-buffer shortcut
        /// and the same offset+count bound.
        /// </summary>
        public static unsafe bool WriteFile(SafeFileHandle handle, [In,Out] byte[] buffer, int offset, int count, out int num)
        {
            num = 0;
            if (buffer.Length == 0) return true; 
            fixed (byte* pBuf = buffer) {
                return WriteFile(handle, new IntPtr(pBuf+offset), count, out num, IntPtr.Zero);
            }
        } // public static unsafe bool WriteFile(SafeFileHandle handle, [In,Out] byte[] buffer, int offset, int count, out int num)

        /// <summary>
        /// Returns the new absolute position, e.g. offset 0 with SeekOrigin.End gives the file
        /// length; failure returns -1 rather than throwing.
        /// </summary>
        public static long SetFilePointer(SafeFileHandle hFile, long offset, SeekOrigin origin)
        {
            long NewFilePointer;
            if (!SetFilePointerEx(hFile, offset, out NewFilePointer, (int)origin)) 
                return -1;
            return NewFilePointer;
        } // long SetFilePointer(SafeFileHandle hFile, long offset, SeekOrigin origin)

        /// <summary>
        /// Rejects zero or negative sizes, then reserves and commits read/write pages in one call;
        /// the block must later go to VirtualFree.
        /// </summary>
        public static IntPtr VirtualAlloc(int NumBytes)
        {
            if (NumBytes <= 0) throw new ArgumentOutOfRangeException("NumBytes");
            // The int widens to ulong before the UIntPtr conversion, and the null first argument
            // lets the system choose the address.
            IntPtr p = VirtualAlloc((IntPtr)0, (UIntPtr)(ulong)NumBytes, MEM_RESERVE|MEM_COMMIT, PAGE_READWRITE);
            if (p == (IntPtr)0) ThrowLastWin32Error("Memory allocation error.");
            return p;
        } // IntPtr VirtualAlloc(int NumBytes)

        /// <summary>
        /// Zero size with MEM_RELEASE frees the whole region, so pBuf must be the exact address
        /// VirtualAlloc returned.
        /// </summary>
        public static void VirtualFree(IntPtr pBuf) 
        {
            if (!VirtualFree(pBuf, UIntPtr.Zero, MEM_RELEASE)) 
                ThrowLastWin32Error("Memory release error.");
        } // void VirtualFree(IntPtr pBuf)

    } // public static class API 
} // namespace Teltavan.File 
