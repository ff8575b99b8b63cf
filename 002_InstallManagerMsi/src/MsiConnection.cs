/*
 * Wraps a native MSI database handle. The constructor only checks that the file exists, and Open
 * obtains the handle through MsiDbInterop.MsiOpenDatabase. Handle exposes it to code in the same
 * assembly, while Close or Dispose release it with MsiCloseHandle. Close zeroes the handle without
 * marking the object disposed, so Open can be called again afterwards.
 */
using System;
using System.IO;

namespace InstallManager.Msi
{
    class MsiConnection : IDisposable
    {
        private IntPtr _database;
        private bool _disposed;
        private string _fileName;

        /// <summary>
        /// Returns IntPtr.Zero before Open or after Close, and throws ObjectDisposedException once
        /// disposed.
        /// </summary>
        internal IntPtr Handle
        {
            get
            {
                CheckDisposed();
                return _database;
            }
        }

        public MsiConnection(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException(fileName + " not found.");
            }
            _fileName = fileName; 
        }

        private void CheckDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException("MSI");
        }

        public void Close()
        {
            CheckDisposed();
            if (_database != IntPtr.Zero)
            {
                MsiDbInterop.MsiCloseHandle(_database);
                _database = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed && _database != IntPtr.Zero)
            {
                MsiDbInterop.MsiCloseHandle(_database);
                _database = IntPtr.Zero;
                _disposed = true;
            }
        }

        public void Open()
        {
            CheckDisposed();
            if (_database != IntPtr.Zero)
            {
                throw new InvalidOperationException("Database already opened.");
            }

            // The handle is written straight into _database, and any nonzero return code is put
            // into the exception message.
            uint returnCode = MsiDbInterop.MsiOpenDatabase(_fileName, 0, out _database);
            if (returnCode != 0)
            {
                throw new Exception("Failed to open database. Error code = " + returnCode);
            }
        }
    }
}
