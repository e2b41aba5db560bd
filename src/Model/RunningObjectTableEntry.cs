/*
 * Keeps an object in the COM running object table for as long as an entry lives. The constructor
 * gets the table, makes a class moniker from the object's type GUID and registers the object. Any
 * failing HRESULT is thrown before registration. The cookie that Register returns is kept so that
 * Dispose can revoke that one registration.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Cyviria.MostraLog.Model
{
    /// <summary>
    /// Registers an object in the running object table under a class moniker of its type's GUID
    /// for as long as this entry lives.
    /// </summary>
    internal sealed class RunningObjectTableEntry : IDisposable
    {
        /// <summary>
        /// Passed to Register so the table holds the object alive until the registration is
        /// revoked.
        /// </summary>
        private const int ROTFLAGS_REGISTRATIONKEEPSALIVE = 1;

        private readonly IRunningObjectTable runningObjectTable;
        private int cookie;

        public RunningObjectTableEntry(object obj)
        {
            Marshal.ThrowExceptionForHR(GetRunningObjectTable(0, out runningObjectTable));
            Guid clsid = obj.GetType().GUID;
            Marshal.ThrowExceptionForHR(CreateClassMoniker(ref clsid, out IMoniker moniker));
            cookie = runningObjectTable.Register(ROTFLAGS_REGISTRATIONKEEPSALIVE, obj, moniker);
        }

        public void Dispose()
        {
            // Clearing the cookie after Revoke makes any later Dispose call do nothing.
            if (cookie != 0)
            {
                runningObjectTable.Revoke(cookie);
                cookie = 0;
            }
        }

        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable prot);

        [DllImport("ole32.dll")]
        private static extern int CreateClassMoniker([In] ref Guid rclsid, out IMoniker ppmk);
    }
}
