/*
 * Wraps an open file handle as a FileStream that also holds a database transaction and disposes
 * that transaction when the stream is disposed, so the transaction ends with the stream.
 */
using System.IO;
using System.Data;
using Microsoft.Win32.SafeHandles;

namespace Retina.DataStore.MsSql {
    public sealed class FileStreamReader : FileStream {
        private IDbTransaction transaction;
        private bool disposed = false;

        internal FileStreamReader(SafeFileHandle handle, FileAccess access, IDbTransaction tx) : base(handle, access) {
            transaction = tx;
        }

        protected override void Dispose(bool disposing) {
            // The flag makes repeated Dispose calls do nothing after the first one.
            if(!disposed) {
                try {
                    if(transaction != null) {
                        transaction.Dispose();
                        transaction = null;
                    }
                    disposed = true;
                } finally {
                    // This runs in finally, so the file handle is still released if disposing the
                    // transaction throws.
                    base.Dispose(disposing);
                }
            }
        }
    }
}
