using System;
using System.Runtime.InteropServices;
using System.Text;

namespace InstallManager.Msi
{
    /// <summary>
    /// The callback that Windows Installer calls with each message while it installs; the
    /// returned int is the reply to the message.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Auto)]
    internal delegate int MsiInstallUIHandler(IntPtr context, uint messageType, string message);

    /// <summary>
    /// The msi.dll installer functions that MsiInstallerSession calls.
    /// </summary>
    internal static class MsiInterop
    {
        #region Internal Methods

        /// <summary>
        /// Writes the index-th product installed under upgradeCode to productCode as "{GUID}".
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern MsiError MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint productIndex, StringBuilder productCode);

        /// <summary>
        /// Returns the previous UI level.
        /// </summary>
        [DllImport("msi.dll")]
        internal static extern MsiInstallUILevel MsiSetInternalUI(MsiInstallUILevel uiLevel, ref IntPtr window);

        /// <summary>
        /// Returns the previous handler.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern MsiInstallUIHandler MsiSetExternalUI(MsiInstallUIHandler handler, MsiInstallLogMode messageFilter, IntPtr context);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern MsiError MsiInstallProduct(string packagePath, string commandLine);

        #endregion Internal Methods
    }
}
