using System;

namespace InstallManager.Msi
{
    /// <summary>
    /// Windows error codes returned by the installer.
    /// </summary>
    public enum MsiError : uint
    {
        NoError = 0
    }

    /// <summary>
    /// Windows Installer's message types (INSTALLMESSAGE), held in the high byte of a message type.
    /// </summary>
    public enum MsiInstallMessage : uint
    {
        FatalExit = 0x00000000,
        Error = 0x01000000,
        Warning = 0x02000000,
        User = 0x03000000,
        Info = 0x04000000,
        FilesInUse = 0x05000000,
        ResolveSource = 0x06000000,
        OutOfDiskSpace = 0x07000000,
        ActionStart = 0x08000000,
        ActionData = 0x09000000,
        Progress = 0x0A000000,
        CommonData = 0x0B000000,
        Initialize = 0x0C000000,
        Terminate = 0x0D000000,
        ShowDialog = 0x0E000000
    }

    /// <summary>
    /// The user interface level of the installer (INSTALLUILEVEL).
    /// </summary>
    public enum MsiInstallUILevel
    {
        None = 2
    }

    /// <summary>
    /// Which messages reach an external UI handler (INSTALLLOGMODE): bit n stands for message type
    /// n &lt;&lt; 24.
    /// </summary>
    [Flags]
    public enum MsiInstallLogMode : uint
    {
        /// <summary>
        /// Every message type from FatalExit to ShowDialog.
        /// </summary>
        ExternalUI = 0x7FFF
    }

    /// <summary>
    /// The kind of a progress message, its field 1.
    /// </summary>
    public enum ProgressMessageType
    {
        Reset = 0,
        ActionInfo = 1,
        ProgressReport = 2,
        TotalTickCountAdjustment = 3
    }

    /// <summary>
    /// The direction of a progress bar.
    /// </summary>
    public enum ProgressDirection
    {
        Forward = 0,
        Backward = 1
    }
}
