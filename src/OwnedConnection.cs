using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace ObmeMex;

internal static class OwnedConnection
{
    private const int AfInet = 2;
    private const int TcpTableOwnerPidAll = 5;
    private const int Established = 5;
    private const int ErrorInsufficientBuffer = 122;

    [DllImport("iphlpapi.dll")]
    private static extern int GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, int reserved);

    /// <summary>
    /// The established IPv4 sessions that the process holds to address:port, each told apart by its
    /// local endpoint. Throws Win32Exception when the table cannot be read.
    /// </summary>
    internal static List<IPEndPoint> Sessions(int processId, IPAddress address, int port)
    {
        int size = 0;
        int result = GetExtendedTcpTable(IntPtr.Zero, ref size, false, AfInet, TcpTableOwnerPidAll, 0);
        while (true)
        {
            if (result != 0 && result != ErrorInsufficientBuffer) { throw new Win32Exception(result); }
            IntPtr table = Marshal.AllocHGlobal(size);
            try
            {
                result = GetExtendedTcpTable(table, ref size, false, AfInet, TcpTableOwnerPidAll, 0);
                if (result == 0) { return Read(table, processId, address, port); }
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
        }
    }

    /// <summary>
    /// Each MIB_TCPROW_OWNER_PID row holds six 32-bit values after the row count: state, local
    /// address and port, remote address and port, owning process; ports are in network order.
    /// </summary>
    private static List<IPEndPoint> Read(IntPtr table, int processId, IPAddress address, int port)
    {
        List<IPEndPoint> sessions = [];
        int count = Marshal.ReadInt32(table);
        for (int i = 0; i < count; i++)
        {
            int[] row = new int[6];
            Marshal.Copy(table + 4 + i * 24, row, 0, 6);
            if (row[0] == Established && row[5] == processId && new IPAddress((uint)row[3]).Equals(address) && Port(row[4]) == port)
            {
                sessions.Add(new IPEndPoint(new IPAddress((uint)row[1]), Port(row[2])));
            }
        }
        return sessions;
    }

    private static int Port(int value) => ((value & 0xFF) << 8) | ((value >> 8) & 0xFF);
}
