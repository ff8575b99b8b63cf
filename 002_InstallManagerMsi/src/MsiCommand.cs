using System;

namespace InstallManager.Msi
{
    /// <summary>
    /// Wraps one view, opened on a connection's database by the constructor and executed by the
    /// reader that ExecuteReader returns.
    /// </summary>
    internal class MsiCommand : IDisposable
    {
        #region Fields

        #region Private Fields

        private IntPtr _view;
        private bool _disposed;

        #endregion Private Fields

        #endregion Fields

        #region Constructors and Destructors

        public MsiCommand(string sql, MsiConnection connection)
        {
            // Any nonzero return code throws, so a constructed command never exists without the
            // view this call opened.
            uint returnCode = MsiDbInterop.MsiDatabaseOpenView(connection.Handle, sql, out _view);
            if (returnCode != 0)
            {
                throw new Exception("Failed to open view. Error code = " + returnCode);
            }
        }

        #endregion Constructors and Destructors

        #region Properties

        internal IntPtr Handle
        {
            get
            {
                // After disposal this throws instead of handing out the zeroed handle.
                CheckDisposed();
                return _view;
            }
        }

        #endregion Properties

        #region Public Methods

        public void Dispose()
        {
            // Closing once and zeroing the field makes a second Dispose a no-op.
            if (!_disposed && _view != IntPtr.Zero)
            {
                MsiDbInterop.MsiCloseHandle(_view);
                _view = IntPtr.Zero;
                _disposed = true;
            }
            GC.SuppressFinalize(this);
        }

        public MsiDataReader ExecuteReader()
        {
            // Checked first, so a disposed command never hands out a reader.
            CheckDisposed();
            return new MsiDataReader(this);
        }

        #endregion Public Methods

        #region Private Methods

        private void CheckDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException("MSI");
        }

        #endregion Private Methods
    }
}
