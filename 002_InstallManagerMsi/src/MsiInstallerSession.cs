/*
 * Runs a Windows Installer package without its own UI and passes the installer's messages on to
 * .NET events. A session is built around one existing .msi path. IsInstalled reads the package's
 * UpgradeCode from its Property table on first use, asks Windows Installer for related installed
 * products and caches them in productIds. Install and UnInstall both switch off the internal UI,
 * register OnExternalUI as the external UI callback, run MsiInstallProduct with ADDLOCAL=ALL or
 * REMOVE=ALL, and report the return code through OnInstallCompleted or any exception through
 * OnSessionException. OnExternalUI raises OnMsiMessage for each message with text, then sends it
 * by type to a Handle method whose subscribers can set the value returned to the installer.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

#endregion

namespace InstallManager.Msi
{
    #region using

    /// <summary>
    /// One instance covers one package file. Install and UnInstall run synchronously on the calling
    /// thread, and the message events are raised from inside the MsiInstallProduct call while it
    /// runs.
    /// </summary>
    public class MsiInstallerSession
    {
        /// <summary>
        /// Set once by the constructor, so every query, install and removal in this session works
        /// on the same package path.
        /// </summary>
        public string MsiFile { get; private set; }

        /// <summary>
        /// Checks only that the file exists; whether it is a valid installer database is not known
        /// until IsInstalled or Install runs.
        /// </summary>
        public MsiInstallerSession(string msiFile)
        {
            // A relative path is resolved against the process's current directory, both here and
            // later in MsiInstallProduct, so changing that directory between calls can point the
            // session at a different file.
            if (!System.IO.File.Exists(msiFile))
            {
                throw new System.IO.FileNotFoundException(msiFile + " not found!");
            }

            // Assigned only after the existence check, so a constructed session always has a path
            // that existed at construction time.
            MsiFile = msiFile;
        }

        /// <summary>
        /// Called by IsInstalled when productIds is null. It fills productIds as a side effect and
        /// returns whether that list is non-empty.
        /// </summary>
        private bool CheckInstalled()
        {
            // Stays empty if the Property table has no UpgradeCode row, and that empty value is
            // then passed on to EnumRelatedProducts.
            string UpgradeCode = string.Empty;

            using (var connection = new MsiConnection(MsiFile))
            {
                connection.Open();

                // Column 0 is Property and column 1 is Value, so the reader below takes the
                // upgrade code from index 1.
                using (var command = new MsiCommand("SELECT Property, Value FROM Property WHERE Property='UpgradeCode'", connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Overwritten on each row, so if more than one row matched, the last one
                        // read is kept.
                        UpgradeCode = reader.GetString(1);
                    }
                }
            }

            // Stores the list on the instance, so later IsInstalled reads reuse it and do not open
            // the package again.
            productIds = EnumRelatedProducts(UpgradeCode);

            return productIds.Count > 0;
        }

        /// <summary>
        /// Collects product codes that Windows Installer reports for the given upgrade code. Each
        /// code comes back in the braced 8-4-4-4-12 text form that the Guid constructor parses.
        /// </summary>
        private List<Guid> EnumRelatedProducts(string UpgradeCode)
        {
            List<Guid> products = new List<Guid>();
            // Index passed to MsiEnumRelatedProducts to select which related product to fetch.
            uint iProductIndex = 0;

            // 产品Guid长度一般是38个字符   
            StringBuilder sbProductCode = new StringBuilder(38);

            // 枚举相关的产品Guid   
            while (MsiInterop.MsiEnumRelatedProducts(UpgradeCode, 0, iProductIndex, sbProductCode) == MsiError.NoError)
            {
                // 得到Guid后加到列表中  
                products.Add(new Guid(sbProductCode.ToString()));
                // Leaves the loop after the first product is added, so the returned list holds
                // zero or one Guid.
                break;
            }

            // An empty list means the enumeration returned something other than NoError on its
            // first call.
            return products;
        }

        /// <summary>
        /// Public setter: assigning a list here makes IsInstalled report on that list without
        /// checking the package, and assigning null makes the next IsInstalled read check the
        /// package again.
        /// </summary>
        public List<Guid> productIds { get; set; }

        /// <summary>
        /// Lazy: the first read opens the package and queries Windows Installer. Later reads only
        /// count the cached list, so an install or removal done through this session is not seen
        /// until productIds is reset to null.
        /// </summary>
        public bool IsInstalled
        {
            get
            {
                if (productIds == null)
                {
                    return CheckInstalled();
                }
                else
                    return productIds.Count > 0;
            }
        }

        /// <summary>
        /// Raised with isTerminating false for any exception thrown inside Install or UnInstall.
        /// With no subscriber the exception is swallowed and the caller gets no sign of failure.
        /// </summary>
        public event EventHandler<UnhandledExceptionEventArgs> OnSessionException;
        /// <summary>
        /// Carries the MsiInstallProduct return code; a non-zero code can still arrive here, so
        /// subscribers must inspect ReturnCode themselves.
        /// </summary>
        public event EventHandler<InstallCompletedEventArgs> OnInstallCompleted;

        /// <summary>
        /// Installs every feature of the package locally. Both UI calls must come before
        /// MsiInstallProduct, because they set how the installer reports progress during that call.
        /// </summary>
        public void Install()
        {
            // Windows Installer property string; ADDLOCAL=ALL asks for all features to be
            // installed on the local machine.
            string properties = "ADDLOCAL=ALL";

            // Passed by reference to MsiSetInternalUI as the parent window handle; zero means no
            // owner window.
            IntPtr window = IntPtr.Zero;
            try
            {
                // 1. Hide the user message
                MsiInterop.MsiSetInternalUI(MsiInstallUILevel.None, ref window);

                // Pass the handler
                handlerPassed = new MsiInstallUIHandler(OnExternalUI);

                // The delegate is kept in a field so it stays reachable for as long as the session
                // is, while native code may still call back into it. Both fields are overwritten
                // on each Install or UnInstall.
                previousHandler = MsiInterop.MsiSetExternalUI(handlerPassed, MsiInstallLogMode.ExternalUI, IntPtr.Zero);

                // 2. Install the msi
                var result = MsiInterop.MsiInstallProduct(MsiFile, properties);

                // Raised inside the try block, so an exception thrown by a completion subscriber
                // is routed to OnSessionException like an installer failure.
                if (OnInstallCompleted != null)
                {
                    OnInstallCompleted(this, new InstallCompletedEventArgs() { ReturnCode = result });
                }
            }
            catch (Exception ex)
            {
                // The null check makes the exception disappear when nobody listens, instead of
                // letting it reach the caller.
                if (OnSessionException != null)
                {
                    OnSessionException(this, new UnhandledExceptionEventArgs(ex, false));
                }
            }
        }

        /// <summary>
        /// Same sequence as Install, differing only in the property string, so the UI setup and
        /// error routing rules there hold here too.
        /// </summary>
        public void UnInstall()
        {
            // REMOVE=ALL asks Windows Installer to remove all features, which uninstalls the
            // product described by the package.
            string properties = "REMOVE=ALL";

            IntPtr window = IntPtr.Zero;
            try
            {
                // Hide the user message
                MsiInterop.MsiSetInternalUI(MsiInstallUILevel.None, ref window);

                // Pass the handler
                handlerPassed = new MsiInstallUIHandler(OnExternalUI);

                // Replaces the handler stored by any earlier Install or UnInstall call on this
                // session.
                previousHandler = MsiInterop.MsiSetExternalUI(handlerPassed, MsiInstallLogMode.ExternalUI, IntPtr.Zero);

                // Remove the msi
                var result = MsiInterop.MsiInstallProduct(MsiFile, properties);

                // The same completion event serves both install and removal; the args do not say
                // which operation produced the code.
                if (OnInstallCompleted != null)
                {
                    OnInstallCompleted(this, new InstallCompletedEventArgs() { ReturnCode = result });
                }
            }
            catch (Exception ex)
            {
                // As in Install, a missing subscriber means the failure is silent.
                if (OnSessionException != null)
                {
                    OnSessionException(this, new UnhandledExceptionEventArgs(ex, false));
                }
            }
        }

        /// <summary>
        /// MsiMessage event. This event is raised for all messages.
        /// </summary>
        public event EventHandler<MsiMessageEventArgs> OnMsiMessage;

        /// <summary>
        /// ShowDialog event. This event is raised when [show dialog message] is received.
        /// </summary>
        public event EventHandler<MsiMessageEventArgs> OnShowDialogMessage;

        /// <summary>
        /// Initialize event. This event is raised when [initialize message] is received.
        /// </summary>
        public event EventHandler<MsiMessageEventArgs> OnInitializeMessage;

        /// <summary>
        /// CommonData event. This event is raised when [common data message] is received.
        /// </summary>
        public event EventHandler<MsiMessageEventArgs> OnCommonDataMessage;

        /// <summary>
        /// Progress event. This event is raised when [progress message] is received.
        /// </summary>
        public event EventHandler<MsiMessageEventArgs> OnProgressMessage;

        /// <summary>
        /// ActionData event. This event is raised when [action data message] is received.
        /// </summary>
        public event EventHandler<MsiMessageEventArgs> OnActionDataMessage;

        /// <summary>
        /// ActionStart event. This event is raised when [action start message] is received.
        /// </summary>
        public event EventHandler<MsiMessageEventArgs> OnActionStartMessage;

        /// <summary>
        /// OutOfDiskSpace event. This event is raised when [out of disk space message] is received.
        /// </summary>
        public event EventHandler<MsiMessageEventArgs> OnOutOfDiskSpaceMessage;

        /// <summary>
        /// FilesInUse event. This event is raised when [files in use message] is received.
        /// </summary>
        public event EventHandler<MsiMessageEventArgs> OnFilesInUseMessage;

        /// <summary>
        /// Info event. This event is raised when [info message message] is received.
        /// </summary>
        public event EventHandler<MsiMessageEventArgs> OnInfoMessage;

        /// <summary>
        /// UserMessage event. This event is raised when [user message] is received.
        /// </summary>
        public event EventHandler<MsiMessageEventArgs> OnUserMessage;

        /// <summary>
        /// Warning event. This event is raised when [warning message] is received.
        /// </summary>
        public event EventHandler<MsiMessageEventArgs> OnWarningMessage;

        /// <summary>
        /// Error event. This event is raised when [error message] is received.
        /// </summary>
        public event EventHandler<MsiMessageEventArgs> OnErrorMessage;

        /// <summary>
        /// FatalError event. This event is raised when [fatal error message] is received.
        /// </summary>
        public event EventHandler<MsiMessageEventArgs> OnFatalErrorMessage;

        /// <summary>
        /// Terminate event. This event is raised when [terminate message] is received.
        /// </summary>
        public event EventHandler<MsiMessageEventArgs> OnTerminateMessage;

        #region external UI handler

        /// <summary>
        /// Callback registered with MsiSetExternalUI; its return value tells Windows Installer how
        /// the message was handled. Every path that has no subscriber, or no matching case, returns
        /// 0.
        /// </summary>
        internal int OnExternalUI(IntPtr context, uint messageType, string message)
        {
            // The mask keeps only the top byte of messageType, where Windows Installer puts the
            // message type; the lower bits carry flags such as button and icon styles. For
            // example, 0x0100000F & 0xFF000000 gives 0x01000000.
            MsiInstallMessage messageTypeFlag = 0;

            // Messages with no visible text are answered with 0 before any event is raised, so no
            // subscriber sees them.
            if (string.IsNullOrWhiteSpace(message)) return 0;

            // Detect the message type.
            messageTypeFlag = (MsiInstallMessage)(0xFF000000 & messageType);
            
            // Is any event listener is attched with the OnMsiMessage event,
            
            // raise the event with type and messsage.
            if (this.OnMsiMessage != null)
            {
                // Raised before the type-specific event for every message that gets past the text
                // check. Any ReturnValue a subscriber sets here is ignored, because only the
                // type-specific handler's value is returned.
                this.OnMsiMessage(this, new MsiMessageEventArgs() { MessageType = messageTypeFlag, Message = message });
            }

            // Handle the message.
            switch (messageTypeFlag)
            {
                // Each case below hands the message to one Handle method and returns that method's
                // result unchanged.
                case MsiInstallMessage.FatalExit:
                    return HandleFatalError(message);
                case MsiInstallMessage.Error:
                    return HandleError(message);
                case MsiInstallMessage.Warning:
                    return HandleWarning(message);
                case MsiInstallMessage.User:
                    return HandleUserMessage(message);
                case MsiInstallMessage.Info:
                    return HandleInfoMessage(message);
                case MsiInstallMessage.FilesInUse:
                    return HandleFilesInUse(message);
                // ResolveSource has no event of its own; it falls out of the switch and is
                // answered with 0.
                case MsiInstallMessage.ResolveSource:
                    break;
                case MsiInstallMessage.OutOfDiskSpace:
                    return HandleOutOfDiskSpace(message);
                case MsiInstallMessage.ActionStart:
                    return HandleActionStart(message);
                case MsiInstallMessage.ActionData:
                    return HandleActionData(message);
                case MsiInstallMessage.Progress:
                    return HandleProgress(message);
                case MsiInstallMessage.CommonData:
                    return HandleCommonData(message);
                case MsiInstallMessage.Initialize:
                    return HandleInitialize(message);
                case MsiInstallMessage.Terminate:
                    return HandleTerminate(message);
                case MsiInstallMessage.ShowDialog:
                    return HandleShowDialog(message);
                // Any type not listed above, including unknown values left after masking, also
                // ends with 0.
                default:
                    break;
            }

            // Reached only for ResolveSource and unmatched types.
            return 0;
        }

        /// <summary>
        /// Every Handle method below uses the same pattern: with no subscriber it returns 0,
        /// otherwise it raises its event with one shared args object and returns the ReturnValue
        /// left in it.
        /// </summary>
        private int HandleTerminate(string message)
        {
            if (OnTerminateMessage != null)
            {
                var e = new MsiMessageEventArgs()
                 {
                     MessageType = MsiInstallMessage.Terminate,
                     Message = message
                 };

                OnTerminateMessage(this, e);

                // With several subscribers, all share one args object, so the value set by the
                // last subscriber to write ReturnValue is what the installer receives.
                return e.ReturnValue;
            }

            return 0;
        }

        /// <summary>
        /// Same pattern as HandleTerminate, for ShowDialog messages.
        /// </summary>
        private int HandleShowDialog(string message)
        {
            if (OnShowDialogMessage != null)
            {
                var e = new MsiMessageEventArgs()
                {
                    MessageType = MsiInstallMessage.ShowDialog,
                    Message = message
                };

                OnShowDialogMessage(this, e);

                return e.ReturnValue;
            }

            return 0;
        }

        private int HandleInitialize(string message)
        {
            if (OnInitializeMessage != null)
            {
                var e = new MsiMessageEventArgs()
                {
                    MessageType = MsiInstallMessage.Initialize,
                    Message = message
                };

                OnInitializeMessage(this, e);

                return e.ReturnValue;
            }

            return 0;
        }

        private int HandleCommonData(string message)
        {
            if (OnCommonDataMessage != null)
            {
                var e = new MsiMessageEventArgs()
                {
                    MessageType = MsiInstallMessage.CommonData,
                    Message = message
                };

                OnCommonDataMessage(this, e);

                return e.ReturnValue;
            }

            return 0;
        }

        /// <summary>
        /// Progress messages arrive as text in the message string; this handler passes that text on
        /// as received, without parsing it.
        /// </summary>
        private int HandleProgress(string message)
        {
            if (OnProgressMessage != null)
            {
                var e = new MsiMessageEventArgs()
                {
                    MessageType = MsiInstallMessage.Progress,
                    Message = message
                };

                OnProgressMessage(this, e);

                return e.ReturnValue;
            }

            return 0;
        }

        private int HandleActionData(string message)
        {
            if (OnActionDataMessage != null)
            {
                var e = new MsiMessageEventArgs()
                {
                    MessageType = MsiInstallMessage.ActionData,
                    Message = message
                };

                OnActionDataMessage(this, e);

                return e.ReturnValue;
            }

            return 0;
        }

        private int HandleActionStart(string message)
        {
            if (OnActionStartMessage != null)
            {
                var e = new MsiMessageEventArgs()
                {
                    MessageType = MsiInstallMessage.ActionStart,
                    Message = message
                };

                OnActionStartMessage(this, e);

                return e.ReturnValue;
            }

            return 0;
        }

        /// <summary>
        /// Same pattern for out-of-disk-space notices; the installer's next step depends on the
        /// ReturnValue a subscriber sets.
        /// </summary>
        private int HandleOutOfDiskSpace(string message)
        {
            if (OnOutOfDiskSpaceMessage != null)
            {
                var e = new MsiMessageEventArgs()
                {
                    MessageType = MsiInstallMessage.OutOfDiskSpace,
                    Message = message
                };

                OnOutOfDiskSpaceMessage(this, e);

                return e.ReturnValue;
            }

            return 0;
        }

        /// <summary>
        /// A subscriber's ReturnValue decides what is sent back to Windows Installer for a
        /// files-in-use notice; with no subscriber the answer is 0.
        /// </summary>
        private int HandleFilesInUse(string message)
        {
            if (OnFilesInUseMessage != null)
            {
                var e = new MsiMessageEventArgs()
                {
                    MessageType = MsiInstallMessage.FilesInUse,
                    Message = message
                };

                OnFilesInUseMessage(this, e);

                return e.ReturnValue;
            }

            return 0;
        }

        private int HandleInfoMessage(string message)
        {
            if(OnInfoMessage != null)
            {
                var e = new MsiMessageEventArgs()
                {
                    MessageType = MsiInstallMessage.Info,
                    Message = message
                };

                OnInfoMessage(this, e);

                return e.ReturnValue;
            }

            return 0;
        }

        private int HandleUserMessage(string message)
        {
            if (OnUserMessage != null)
            {
                var e = new MsiMessageEventArgs()
                {
                    MessageType = MsiInstallMessage.User,
                    Message = message
                };

                OnUserMessage(this, e);
                
                return e.ReturnValue;
            }

            return 0;
        }

        private int HandleWarning(string message)
        {
            if (OnWarningMessage != null)
            {
                var e = new MsiMessageEventArgs()
                {
                     MessageType = MsiInstallMessage.Warning,
                     Message = message
                };

                OnWarningMessage(this, e);

                return e.ReturnValue;
            }

            return 0;
        }

        /// <summary>
        /// Error messages reach subscribers only through this event and OnMsiMessage; nothing here
        /// stops the installation, which depends on what the returned value tells Windows
        /// Installer.
        /// </summary>
        private int HandleError(string message)
        {
            if (OnErrorMessage != null)
            {
                var e = new MsiMessageEventArgs()
                {
                    MessageType = MsiInstallMessage.Error,
                    Message = message
                };

                OnErrorMessage(this, e);

                return e.ReturnValue;
            }

            return 0;
        }

        /// <summary>
        /// Handles FatalExit messages; the event is named OnFatalErrorMessage, but the args carry
        /// MsiInstallMessage.FatalExit.
        /// </summary>
        private int HandleFatalError(string message)
        {
            if (OnFatalErrorMessage != null)
            {
                var e = new MsiMessageEventArgs()
                {
                    MessageType = MsiInstallMessage.FatalExit,
                    Message = message
                };

                OnFatalErrorMessage(this, e);

                return e.ReturnValue;
            }

            return 0;
        }
        #endregion

        /// <summary>
        /// The previous handler, which MsiSetExternalUI returns, is held here and is not used
        /// elsewhere in the class.
        /// </summary>
        MsiInstallUIHandler previousHandler;


        /// <summary>
        /// The delegate most recently registered through MsiSetExternalUI; holding it in this field
        /// is what keeps the OnExternalUI callback reachable during MsiInstallProduct.
        /// </summary>
        MsiInstallUIHandler handlerPassed;
    }

    #endregion
}
