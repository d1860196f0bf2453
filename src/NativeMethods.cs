/*
 * Declares the Win32 functions, enums and structures used to find the console session, read its
 * state and user name, get a user token or this process's own token, move a token into a session
 * and switch on a privilege, and start a process there with its own environment block. It also
 * covers creating a named event under a security descriptor, setting it, waiting on a handle and
 * ending a process. The handles these calls return have to be closed with CloseHandle. Each buffer
 * has to be given back to the function paired with its allocator.
 */
using System.Runtime.InteropServices;

namespace ZalnoNo.HostService;

/// <summary>
/// The Win32 calls the service makes, at Windows' own values and layouts.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Returns 0xFFFFFFFF when no session is attached to the physical console.
    /// </summary>
    [DllImport("kernel32.dll")]
    internal static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Returns 0 once the handle is signaled; any other value means a timeout or a failure.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint WaitForSingleObject(nint handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool SetEvent(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool TerminateProcess(nint process, uint exitCode);

    /// <summary>
    /// Returns 0 on failure. If the name already exists, the existing event's handle comes back and
    /// the last error is set to ERROR_ALREADY_EXISTS.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern nint CreateEventW(ref SECURITY_ATTRIBUTES attributes, bool manualReset, bool initialState, string name);

    /// <summary>
    /// Frees the descriptor from ConvertStringSecurityDescriptorToSecurityDescriptorW and returns 0
    /// on success.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern nint LocalFree(nint memory);

    /// <summary>
    /// Returns a pseudo-handle that needn't be closed.
    /// </summary>
    [DllImport("kernel32.dll")]
    internal static extern nint GetCurrentProcess();

    /// <summary>
    /// Succeeds only for a caller holding SeTcbPrivilege, and fails when no user is signed in to
    /// that session.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    internal static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    /// <summary>
    /// The buffer is allocated by the call and must be freed with WTSFreeMemory, not LocalFree.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool WTSQuerySessionInformationW(nint server, uint sessionId, WTS_INFO_CLASS infoClass, out nint buffer, out uint bytesReturned);

    [DllImport("wtsapi32.dll")]
    internal static extern void WTSFreeMemory(nint memory);

    /// <summary>
    /// The size is taken as nint so that 0 can be passed when it isn't needed.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(string descriptor, uint revision, out nint securityDescriptor, nint securityDescriptorSize);

    /// <summary>
    /// CreateProcessAsUserW needs a primary token, so TOKEN_TYPE only offers TokenPrimary.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool DuplicateTokenEx(nint token, uint desiredAccess, nint tokenAttributes, SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, out nint newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool OpenProcessToken(nint process, uint desiredAccess, out nint token);

    /// <summary>
    /// Setting TokenSessionId retargets the token to another session; the length is 4, the size of
    /// a uint.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool SetTokenInformation(nint token, TOKEN_INFORMATION_CLASS informationClass, ref uint information, uint length);

    /// <summary>
    /// A null system name looks the privilege up on the local machine.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool LookupPrivilegeValueW(string? systemName, string name, out LUID luid);

    /// <summary>
    /// The call can return true without enabling the privilege, so GetLastError has to be checked
    /// for ERROR_NOT_ALL_ASSIGNED.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool AdjustTokenPrivileges(nint token, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, uint bufferLength, nint previousState, nint returnLength);

    /// <summary>
    /// The command line is a pointer because the function may write into that buffer. A block from
    /// CreateEnvironmentBlock is Unicode, so the flags must include CREATE_UNICODE_ENVIRONMENT.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool CreateProcessAsUserW(
        nint token,
        string? applicationName,
        nint commandLine,
        nint processAttributes,
        nint threadAttributes,
        bool inheritHandles,
        uint creationFlags,
        nint environment,
        string? currentDirectory,
        ref STARTUPINFO startupInfo,
        out PROCESS_INFORMATION processInformation);

    [DllImport("userenv.dll", SetLastError = true)]
    internal static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    internal static extern bool DestroyEnvironmentBlock(nint environment);

    internal enum WTS_INFO_CLASS
    {
        /// <summary>
        /// The numbers are Windows' own, so the gaps must stay.
        /// </summary>
        WTSUserName = 5,
        WTSConnectState = 8,
        WTSSessionInfoEx = 25,
    }

    /// <summary>
    /// These start at 0 and their order must match Windows', because the WTSConnectState query
    /// returns the number.
    /// </summary>
    internal enum WTS_CONNECTSTATE_CLASS
    {
        WTSActive,
        WTSConnected,
        WTSConnectQuery,
        WTSShadow,
        WTSDisconnected,
        WTSIdle,
        WTSListen,
        WTSReset,
        WTSDown,
        WTSInit,
    }

    internal enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityImpersonation = 2,
    }

    internal enum TOKEN_TYPE
    {
        TokenPrimary = 1,
    }

    internal enum TOKEN_INFORMATION_CLASS
    {
        TokenSessionId = 12,
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SECURITY_ATTRIBUTES
    {
        /// <summary>
        /// Must be set to the marshalled size of this struct before CreateEventW.
        /// </summary>
        public int nLength;
        public nint lpSecurityDescriptor;
        public int bInheritHandle;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct LUID_AND_ATTRIBUTES
    {
        public LUID Luid;
        public uint Attributes;
    }

    /// <summary>Holds the one privilege the service switches on.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct TOKEN_PRIVILEGES
    {
        /// <summary>
        /// Must be 1, since there is room for only one inline entry.
        /// </summary>
        public uint PrivilegeCount;
        public LUID_AND_ATTRIBUTES Privileges;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct STARTUPINFO
    {
        /// <summary>
        /// Must be the marshalled size of this struct; lpDesktop names the target desktop, such as
        /// winsta0\Winlogon.
        /// </summary>
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PROCESS_INFORMATION
    {
        /// <summary>
        /// Both handles are open after a successful CreateProcessAsUserW and each needs
        /// CloseHandle.
        /// </summary>
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }
}
