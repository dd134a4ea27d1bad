using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Retina.DataStore.MsSql {
    /// <summary>
    /// Opens the file behind a FILESTREAM column through the SQL Server Native Client's
    /// OpenSqlFilestream, inside the transaction whose context GET_FILESTREAM_TRANSACTION_CONTEXT()
    /// returned. Windows only: elsewhere the DLL is not found.
    /// </summary>
    internal static class NativeSqlClient {
        internal enum DesiredAccess : uint {
            Read = 0,
            Write = 1,
            ReadWrite = 2
        }

        [DllImport("sqlncli10.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle OpenSqlFilestream(string filestreamPath, uint desiredAccess, uint openOptions,
            byte[] filestreamTransactionContext, uint filestreamTransactionContextLength, ref long allocationSize);

        internal static SafeFileHandle GetSqlFilestreamHandle(string path, DesiredAccess access, byte[] txContext) {
            long allocationSize = 0;
            SafeFileHandle handle = OpenSqlFilestream(path, (uint)access, 0, txContext, (uint)txContext.Length, ref allocationSize);
            if(handle.IsInvalid) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return handle;
        }
    }
}
