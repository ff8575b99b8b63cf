/*
 * Runs an installer wizard around an MSI package that is embedded in this executable. At startup
 * the package is copied to the temp folder and wrapped in one shared MsiInstallerSession. That
 * session's IsInstalled flag decides whether the install or the uninstall wizard is shown. When a
 * wizard reaches its second page, handlers are attached to the session and the control is reset,
 * and then Install or UnInstall runs on a BackgroundWorker. Session events are forwarded through
 * Dispatcher.Invoke, so control updates run on the UI thread.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using InstallManager.Msi;
using Xceed.Wpf.Toolkit;

namespace InstallerGUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One session serves both wizards and is created once in the constructor.
        /// </summary>
        MsiInstallerSession msiInstallSession;
        string msiFile;

        public MainWindow()
        {
            InitializeComponent();
            // This must run before the session is built, because the session is given the
            // extracted path.
            ExtractFiles(out msiFile);
            msiInstallSession = new MsiInstallerSession(msiFile);
            if (msiInstallSession.IsInstalled)
            {
                installWizard.Visibility = Visibility.Collapsed;
                uninstallWizard.Visibility = Visibility.Visible;
            }
            else
            {
                installWizard.Visibility = Visibility.Visible;
                uninstallWizard.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The package always goes to the fixed name ApplicationSetup.msi in the temp folder.
        /// File.Create overwrites any earlier copy there. The out parameter is assigned inside the
        /// Create call, before the copy begins.
        /// </summary>
        private void ExtractFiles(out string msiPath)
        {
            //step 1 - Retrieve the current executing assembly.
            Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();

            //step 2 - Open the embedded setup package stream.
            using (var stream = asm.GetManifestResourceStream("InstallerGUI.ApplicationSetup.msi"))
            //step 3 - Create output stream
            using (var filestream = System.IO.File.Create(msiPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ApplicationSetup.msi")))
            {
                stream.CopyTo(filestream);
            }
        }

        /// <summary>
        /// Routes session messages and completion to InstallControl.
        /// </summary>
        private void PrepareInstall(string msiFile)
        {
            msiInstallSession.OnMsiMessage += msiInstallSession_OnMsiMessage;
            msiInstallSession.OnInstallCompleted += msiInstallSession_OnInstallCompleted;
            msiInstallSession.OnInstallCompleted += msiInstallSession_OnInstallCompleted;
        }

        void msiInstallSession_OnInstallCompleted(object sender, InstallCompletedEventArgs e)
        {
            // Dispatcher.Invoke blocks the calling thread until the UI thread has run the update.
            this.Dispatcher.Invoke(() => { InstallControl.InstallFinished(); });
        }

        void msiInstallSession_OnMsiMessage(object sender, MsiMessageEventArgs e)
        {
            this.Dispatcher.Invoke(() => { ProcessMsiMessage(e); });
        }

        private void ProcessMsiMessage(MsiMessageEventArgs e)
        {
            this.InstallControl.OnInstallMessage(e);
        }

        /// <summary>
        /// This mirrors PrepareInstall but routes everything to UInstallControl.
        /// </summary>
        private void PrepareUnInstall(string msiFile)
        {
            msiInstallSession.OnMsiMessage += msiInstallSession_OnUninstallMsiMessage;
            msiInstallSession.OnInstallCompleted += msiInstallSession_OnUninstallCompleted;
            msiInstallSession.OnInstallCompleted += msiInstallSession_OnUninstallCompleted;
        }

        void msiInstallSession_OnUninstallCompleted(object sender, InstallCompletedEventArgs e)
        {
            this.Dispatcher.Invoke(() => { UInstallControl.InstallFinished(); });
        }

        void msiInstallSession_OnUninstallMsiMessage(object sender, MsiMessageEventArgs e)
        {
            this.Dispatcher.Invoke(() => { ProcessUninstallMsiMessage(e); });
        }

        private void ProcessUninstallMsiMessage(MsiMessageEventArgs e)
        {
            UInstallControl.OnInstallMessage(e);
        }

        /// <summary>
        /// Install runs on a background thread so the window stays responsive during a long
        /// operation.
        /// </summary>
        private void AsynchInstall()
        {
            BackgroundWorker bgw = new BackgroundWorker();
            bgw.DoWork += (s, e) => { msiInstallSession.Install(); };
            bgw.RunWorkerAsync();
            bgw.RunWorkerCompleted += bgw_RunWorkerCompleted;
        }

        private void AsynchUninstall()
        {
            BackgroundWorker bgw = new BackgroundWorker();
            bgw.DoWork += (s, e) => { msiInstallSession.UnInstall(); };
            bgw.RunWorkerAsync();
            bgw.RunWorkerCompleted += bgw_RunWorkerCompleted;
        }

        /// <summary>
        /// Both controls are marked finished whichever operation ran. BackgroundWorker raises this
        /// on the context captured by RunWorkerAsync, here the UI thread, so no Dispatcher call is
        /// used.
        /// </summary>
        void bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.InstallControl.LogThis("Finished");
            this.InstallControl.InstallFinished();
            this.UInstallControl.LogThis("Finished");
            this.UInstallControl.InstallFinished();
        }

        private void Wizard_PageChanged(object sender, RoutedEventArgs e)
        {
            if (installWizard.CurrentPage == Page2)
            {
                // Rechecking IsInstalled keeps an install from starting on an already installed
                // product.
                if (!msiInstallSession.IsInstalled)
                {
                    PrepareInstall(msiFile);
                    this.InstallControl.InstallStarting();
                    AsynchInstall();
                }
            }
        }

        private void uninstallWizard_PageChanged(object sender, RoutedEventArgs e)
        {
            if (uninstallWizard.CurrentPage == UPage2)
            {
                // Uninstall starts only when the product is reported installed.
                if (msiInstallSession.IsInstalled)
                {
                    PrepareUnInstall(msiFile);
                    UInstallControl.InstallStarting();
                    AsynchUninstall();
                }
            }
        }
    }
}
