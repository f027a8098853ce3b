using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SyleMex.AiHands;

/// <summary>
/// Finds out whether a connection's other end - a TCP peer and port - belongs to a sandboxed AI process. Which process
/// owns the peer is taken from the operating system (GetExtendedTcpTable with TCP_TABLE_OWNER_PID), never from what the
/// client states. Whether that process is an AI's is decided by its token: an AppContainer whose SID maps to a package
/// beginning with 'HiNC.AiHands.', or whose SID equals the given own SID.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class SandboxConnection
{
    /// <summary>The AppContainer mappings below HKEY_CURRENT_USER; each AppContainer SID is a subkey.</summary>
    private const string MappingsKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppContainer\Mappings";

    // GetExtendedTcpTable table class and address families (iphlpapi)
    private const int AfInet = 2, AfInet6 = 23;
    /// <summary>
    /// TCP_TABLE_OWNER_PID_CONNECTIONS lists connected rows only and leaves listeners out.
    /// </summary>
    private const int TcpTableOwnerPidConnections = 4;
    private const uint ErrorInsufficientBuffer = 122;

    // process and token access rights (kernel32/advapi32)
    private const uint ProcessQueryLimitedInformation = 0x1000, TokenQuery = 8;

    /// <summary>Returned by <see cref="PeerProcessId"/> when the TCP table could not be read.</summary>
    public const int TableUnreadable = -1;
    [DllImport("iphlpapi.dll")] private static extern uint GetExtendedTcpTable(nint table, ref int size, bool sort, int family, int tableClass, uint reserved);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(nint token, int informationClass, out int information, int length, out int returnLength);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(nint token, int informationClass, nint information, int length, out int returnLength);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool ConvertSidToStringSidW(nint sid, out nint text);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint memory);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Whether the connection comes from a sandboxed AI process. Local is this side's address and port, remote the
    /// peer's. If the TCP table cannot be read, the connection counts as sandboxed; if the peer's process is not
    /// listed, it counts as sandboxed when the peer is a loopback address; otherwise the peer's process is checked.
    /// </summary>
    /// <param name="ownSid">An AppContainer SID equal to this one counts as sandboxed.</param>
    public static bool IsFromSandbox(IPAddress remote, int remotePort, IPAddress local, int localPort, string? ownSid)
    {
        // A missing address counts as not sandboxed.
        if (remote is null || local is null) return false;
        int? pid = PeerProcessId(remote, remotePort, local, localPort);
        // An unreadable table gives the sandboxed answer, not the ordinary one.
        if (pid == TableUnreadable) return true;  // the TCP table could not be read
        if (pid is null) return IPAddress.IsLoopback(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote);
        return IsSandboxProcess(pid.Value, ownSid);
    }

    /// <summary>
    /// The process identifier that owns the peer's end of the connection from remote:remotePort to local:localPort,
    /// read from the TCP owner-PID table. 'null' if no such connection is listed; <see cref="TableUnreadable"/> if the
    /// table could not be read.
    /// </summary>
    public static int? PeerProcessId(IPAddress remote, int remotePort, IPAddress local, int localPort)
    {
        if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        if (local.IsIPv4MappedToIPv6) local = local.MapToIPv4();
        // The table of one family is read, so addresses of different families cannot match.
        if (remote.AddressFamily != local.AddressFamily) return null;
        bool v4 = remote.AddressFamily == AddressFamily.InterNetwork;
        byte[]? table = ReadTable(v4 ? AfInet : AfInet6);
        if (table is null) return TableUnreadable;

        byte[] remoteBytes = remote.GetAddressBytes(), localBytes = local.GetAddressBytes();
        // The table starts with a 4-byte entry count, and the rows follow at offset 4.
        int count = BitConverter.ToInt32(table, 0);
        // MIB_TCPROW_OWNER_PID is 24 bytes and MIB_TCP6ROW_OWNER_PID is 56. For example, the IPv4
        // row at index 2 starts at 4 + 2 * 24 = 52, with its PID at 72.
        int row = v4 ? 24 : 56;
        for (int i = 0; i < count; i++)
        {
            int at = 4 + i * row;
            // Stops at a row that would run past the copied buffer, even if the count claims more
            // rows.
            if (at + row > table.Length) break;
            // the peer's own row: its local end is our remote end
            int rowLocalAt = v4 ? at + 4 : at, rowLocalPortAt = v4 ? at + 8 : at + 20;
            int rowRemoteAt = v4 ? at + 12 : at + 24, rowRemotePortAt = v4 ? at + 16 : at + 44;
            int pidAt = v4 ? at + 20 : at + 52;
            if (Port(table, rowLocalPortAt) != remotePort || Port(table, rowRemotePortAt) != localPort) continue;
            if (!table.AsSpan(rowLocalAt, remoteBytes.Length).SequenceEqual(remoteBytes)) continue;
            if (!table.AsSpan(rowRemoteAt, localBytes.Length).SequenceEqual(localBytes)) continue;
            return BitConverter.ToInt32(table, pidAt);
        }
        return null;
    }

    /// <summary>A port as the table holds it, in network byte order.</summary>
    private static int Port(byte[] table, int at) => table[at] << 8 | table[at + 1];

    /// <summary>Whether the process <paramref name="pid"/> runs in an AppContainer whose SID maps to a package of 'HiNC.AiHands.'.</summary>
    public static bool IsSandboxProcess(int pid, string? ownSid)
    {
        // Limited query rights are enough to open the token.
        nint process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == nint.Zero) return true; // a process that cannot be queried counts as sandboxed
        try
        {
            if (!OpenProcessToken(process, TokenQuery, out nint token)) return true;
            try
            {
                // Class 29 returns a 4-byte DWORD, which is non-zero for an AppContainer token.
                if (!GetTokenInformation(token, 29 /*TokenIsAppContainer*/, out int isAppContainer, 4, out _)) return true;
                if (isAppContainer == 0) return false; // an ordinary process

                string? sid = AppContainerSidOf(token);
                if (sid is null) return true;
                // Matches the given own SID regardless of case, before any registry lookup.
                if (ownSid is not null && string.Equals(sid, ownSid, StringComparison.OrdinalIgnoreCase)) return true;

                // AppContainer SID → package; the mapping is maintained by the operating system
                using RegistryKey? mapping = Registry.CurrentUser.OpenSubKey(MappingsKey + @"\" + sid);
                // Only the current user's mappings are read. An AppContainer with no mapping there
                // counts as not sandboxed.
                return mapping?.GetValue("Moniker") is string moniker && moniker.StartsWith("HiNC.AiHands.", StringComparison.OrdinalIgnoreCase);
            }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(process); }
    }

    /// <summary>The AppContainer SID of the token (TokenAppContainerSid), or 'null'.</summary>
    private static string? AppContainerSidOf(nint token)
    {
        // A size query: it fails with a zero buffer but reports the length needed.
        GetTokenInformation(token, 31 /*TokenAppContainerSid*/, nint.Zero, 0, out int length);
        // No length means no AppContainer SID, and the caller then counts the process as
        // sandboxed.
        if (length <= 0) return null;
        nint information = Marshal.AllocHGlobal(length);
        try
        {
            if (!GetTokenInformation(token, 31, information, length, out _)) return null;
            // TOKEN_APPCONTAINER_INFORMATION holds a single pointer to the SID
            nint appContainerSid = Marshal.ReadIntPtr(information);
            if (appContainerSid == nint.Zero || !ConvertSidToStringSidW(appContainerSid, out nint text)) return null;
            // The string from ConvertSidToStringSidW is allocated by the system and must be
            // released with LocalFree.
            try { return Marshal.PtrToStringUni(text); }
            finally { LocalFree(text); }
        }
        finally { Marshal.FreeHGlobal(information); }
    }

    /// <summary>The operating system's TCP table with owning processes (iphlpapi); the buffer is enlarged on each attempt.</summary>
    private static byte[]? ReadTable(int family)
    {
        for (int attempt = 0; attempt < 8; attempt++)
        {
            int size = 0;
            // A size query with no buffer. A size of 0 is treated as unreadable.
            GetExtendedTcpTable(nint.Zero, ref size, false, family, TcpTableOwnerPidConnections, 0);
            if (size <= 0) return null;
            // For example, 10,000 bytes on the first attempt becomes 20,000 + 65,536 = 85,536.
            // Each retry adds another 64 KiB.
            size = size * 2 + (attempt + 1) * 64 * 1024; // the table may grow meanwhile
            nint buffer = Marshal.AllocHGlobal(size);
            try
            {
                uint result = GetExtendedTcpTable(buffer, ref size, false, family, TcpTableOwnerPidConnections, 0);
                // The finally block frees this buffer before the next attempt.
                if (result == ErrorInsufficientBuffer) continue;
                if (result != 0) return null;
                byte[] table = new byte[size];
                Marshal.Copy(buffer, table, 0, size);
                return table;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        // After eight attempts the table counts as unreadable.
        return null;
    }
}
