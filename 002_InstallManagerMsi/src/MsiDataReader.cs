/*
 * Reads rows from the view behind an MsiCommand through the MSI database API, holding one record
 * handle at a time. Read executes the view on its first call, then fetches the next record into
 * _record after closing the previous handle. GetInteger and GetString read fields from that
 * current record and throw if none has been fetched yet. Dispose closes the held record but leaves
 * the command's handle alone.
 */
using System;
using System.Text;

namespace InstallManager.Msi
{
    /// <summary>
    /// The reader of MSI database records.
    /// </summary>
    internal class MsiDataReader : IDisposable
    {
        #region Fields

        #region Private Fields

        /// <summary>
        /// Supplies the view handle that Read executes and fetches from; this reader never closes
        /// it.
        /// </summary>
        private MsiCommand _command;
        private bool _disposed;
        /// <summary>
        /// Handle of the current fetched record, zero until Read has fetched one.
        /// </summary>
        private IntPtr _record;

        #endregion Private Fields

        #endregion Fields

        #region Constructors and Destructors

        #region Internal Constructors and Destructors

        internal MsiDataReader(MsiCommand command)
        {
            _command = command;
        }

        #endregion Internal Constructors and Destructors

        #endregion Constructors and Destructors

        #region Public Methods and Operators

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public int GetInteger(uint column)
        {
            CheckDisposed();

            if (_record == IntPtr.Zero)
                throw new Exception("No record fetched.");

            // Callers pass zero-based columns while MSI record fields start at 1, so column 0
            // reads field 1.
            ++column;
            return MsiDbInterop.MsiRecordGetInteger(_record, column);
        }

        public string GetString(uint column)
        {
            CheckDisposed();

            if (_record == IntPtr.Zero)
                throw new Exception("No record fetched.");

            ++column;
            var value = new StringBuilder("", 1);
            // Starting with a size of 0 makes the first call report the needed length through
            // ERROR_MORE_DATA instead of copying text.
            var valueSize = 0;
            var res = MsiDbInterop.MsiRecordGetString(_record, column, value, ref valueSize);

            // ERROR_MORE_DATA
            if (res == 234)
            {
                // The post-increment sets the capacity to the reported length, then passes that
                // length plus one, counting the terminating null, to the retry.
                value.Capacity = valueSize++;
                res = MsiDbInterop.MsiRecordGetString(_record, column, value, ref valueSize);
            }

            if (res != 0)
                throw new Exception("Failed to read string. Error code = " + res);

            return value.ToString();
        }

        public bool Read()
        {
            CheckDisposed();

            if (_command.Handle == IntPtr.Zero)
                throw new Exception("Command not ready.");

            // A zero record means nothing has been fetched yet, so the view is executed before the
            // first fetch.
            if (_record == IntPtr.Zero)
            {
                var res = MsiDbInterop.MsiViewExecute(_command.Handle, IntPtr.Zero);
                if (res != 0)
                    throw new Exception("Failed to run command. Error code = " + res);
            }

            // Each fetch replaces the handle held in _record, so the previous one is closed first.
            if (_record != IntPtr.Zero)
                MsiDbInterop.MsiCloseHandle(_record);
            var status = MsiDbInterop.MsiViewFetch(_command.Handle, out _record);
            if (status == 259) // ERROR_NO_MORE_ITEMS
                return false;

            if (status != 0)
                throw new Exception("Failed to get record. Error code = " + status);

            return true;
        }

        #endregion Public Methods and Operators

        #region Methods

        #region Private Methods

        private void CheckDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException("MSI");
        }

        private void Dispose(bool disposing)
        {
            // The handle is released once, and the disposed flag is set only when a record was
            // held.
            if (!_disposed && _record != IntPtr.Zero)
            {
                MsiDbInterop.MsiCloseHandle(_record);
                _record = IntPtr.Zero;
                _disposed = true;
            }
        }

        #endregion Private Methods

        #endregion Methods
    }
}
