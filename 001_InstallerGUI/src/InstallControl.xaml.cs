/*
 * Shows the progress of one MSI operation. The owning window passes each installer message to
 * OnInstallMessage, which either logs it as is or parses ActionStart, CommonData and Progress
 * messages into readable text first. Every logged line reaches three places: the one-line status
 * box, the growing log box and the bound Messages collection. InstallStarting and InstallFinished
 * frame a run.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using InstallManager.Msi;

namespace InstallerGUI
{
    /// <summary>
    /// Interaction logic for InstallControl.xaml
    /// </summary>
    public partial class InstallControl : UserControl
    {
        /// <summary>
        /// This is set as the DataContext, so XAML bindings see every logged line.
        /// </summary>
        public ObservableCollection<string> Messages;

        public InstallControl()
        {
            Messages = new ObservableCollection<string>();

            InitializeComponent();

            this.DataContext = Messages;
        }

        /// <summary>
        /// This overload formats a raw installer message and then logs it the same way as the
        /// string overload.
        /// </summary>
        internal void LogThis(MsiMessageEventArgs e)
        {
            // Only argument {1}, the message text, appears in the result, after two spaces of
            // indent.
            string msg = string.Format("  {1}", e.MessageType, e.Message);
            // tbMessage is overwritten to show just the latest line, while tbLog keeps the
            // history.
            tbMessage.Text = msg;
            tbLog.AppendText(msg + Environment.NewLine);
            Messages.Add(msg);
        }


        internal void LogThis(string msg)
        {
            tbMessage.Text = msg;
            tbLog.AppendText(msg + Environment.NewLine);
            Messages.Add(msg);
        }

        /// <summary>
        /// With Maximum set to 1 and Value to 1, the bar shows full and stops its indeterminate
        /// animation.
        /// </summary>
        internal void InstallFinished()
        {
            progressBar.Maximum = 1;
            progressBar.Value = 1;
            progressBar.IsIndeterminate = false;
        }

        /// <summary>
        /// Only Messages is emptied; the text already in tbLog and tbMessage stays.
        /// </summary>
        internal void InstallStarting()
        {
            Messages.Clear();
        }

        internal void OnInstallMessage(MsiMessageEventArgs e)
        {
            // All the types listed above default share its branch and are logged unparsed. Only
            // the three types below get parsed first.
            switch (e.MessageType)
            {
                case MsiInstallMessage.FatalExit:
                case MsiInstallMessage.Error:
                case MsiInstallMessage.Warning:
                case MsiInstallMessage.User:
                case MsiInstallMessage.Info:
                case MsiInstallMessage.FilesInUse:
                case MsiInstallMessage.ResolveSource:
                case MsiInstallMessage.OutOfDiskSpace:
                case MsiInstallMessage.Initialize:
                case MsiInstallMessage.Terminate:
                case MsiInstallMessage.ShowDialog:
                case MsiInstallMessage.ActionData:
                default:
                    LogThis(e);
                    break;
                case MsiInstallMessage.ActionStart:
                    ProcessActionStartMessage(e.Message);
                    break;
                case MsiInstallMessage.CommonData:
                    ProcessCommonDataMessage(e.Message);
                    break;
                case MsiInstallMessage.Progress:
                    ProcessProgressMessage(e.Message);
                    break;

            }
        }

        /// <summary>
        /// The text is parsed by MsiCommonDataMessage.Parse and logged with a label prefix.
        /// </summary>
        void ProcessCommonDataMessage(string message)
        {
            MsiCommonDataMessage commonDataMessage = MsiCommonDataMessage.Parse(message);
            LogThis("Common Data --" + commonDataMessage.ToString());
        }

        private void ProcessActionStartMessage(string message)
        {
            LogThis("Action -------" + new MsiActionMessage(message).ToString());
        }

        /// <summary>
        /// The raw progress text is wrapped in MsiProgressMessage and logged. The progress bar
        /// itself is not moved here.
        /// </summary>
        private void ProcessProgressMessage(string message)
        {
            MsiProgressMessage progressMessage = new MsiProgressMessage(message);

            LogThis("Progress -----" + progressMessage.ToString());
        }
    }
}
