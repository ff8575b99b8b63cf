using System;
using System.Runtime.InteropServices;
using System.Text;

namespace InstallManager.Msi
{
    /// <summary>
    /// The msi.dll database functions that MsiConnection, MsiCommand and MsiDataReader call.
    /// Each returns a Windows error code, 0 meaning success.
    /// </summary>
    internal static class MsiDbInterop
    {
        #region Internal Methods

        /// <summary>
        /// persist is a mode such as 0 (read-only) or the path of the database to write.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiOpenDatabase(string databasePath, IntPtr persist, out IntPtr database);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiDatabaseOpenView(IntPtr database, string query, out IntPtr view);

        [DllImport("msi.dll")]
        internal static extern uint MsiViewExecute(IntPtr view, IntPtr record);

        [DllImport("msi.dll")]
        internal static extern uint MsiViewFetch(IntPtr view, out IntPtr record);

        [DllImport("msi.dll")]
        internal static extern int MsiRecordGetInteger(IntPtr record, uint field);

        /// <summary>
        /// valueSize holds the buffer's size on entry and the string's length on return.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiRecordGetString(IntPtr record, uint field, StringBuilder value, ref int valueSize);

        [DllImport("msi.dll")]
        internal static extern uint MsiCloseHandle(IntPtr handle);

        #endregion Internal Methods
    }
}
