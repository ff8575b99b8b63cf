using System;
using System.Collections.Generic;
using System.IO;
using InstallManager.Msi;
using Xunit;

namespace InstallManagerMsi.Tests
{
    /// <summary>
    /// Runs the installer session on ApplicationSetup.msi through the Windows Installer stand-in,
    /// whose record of installed products lies in the folder MSI_STANDIN_PRODUCTS names.
    /// </summary>
    public class InstallerSessionTests
    {
        private static readonly string Package = Path.Combine(AppContext.BaseDirectory, "ApplicationSetup.msi");

        [Fact]
        public void InstallThenUnInstall_SendsThePackagesMessagesAndChangesIsInstalled()
        {
            // The product must not be installed before the test starts, or the install and removal
            // checks would start from the wrong state.
            Assert.False(new MsiInstallerSession(Package).IsInstalled);

            var session = new MsiInstallerSession(Package);
            var messages = new List<MsiMessageEventArgs>();
            var actions = new List<string>();
            int typedMessages = 0;
            MsiError? result = null;
            session.OnMsiMessage += (s, e) => messages.Add(e);
            session.OnActionStartMessage += (s, e) => actions.Add(new MsiActionMessage(e.Message).Action);
            session.OnCommonDataMessage += (s, e) => typedMessages++;
            session.OnProgressMessage += (s, e) => typedMessages++;
            session.OnInfoMessage += (s, e) => typedMessages++;
            session.OnSessionException += (s, e) => Assert.Fail(e.ExceptionObject.ToString());
            session.OnInstallCompleted += (s, e) => result = e.ReturnCode;

            session.Install();

            Assert.Equal(MsiError.NoError, result);
            // Action start messages must name exactly the package's InstallExecuteSequence
            // actions, in their Sequence order.
            Assert.Equal(ReadSequence(), actions);
            // Every general message must also reach exactly one typed event, so the totals match.
            // A message that reaches none or two typed events would break the count.
            Assert.Equal(messages.Count, typedMessages + actions.Count);
            Assert.Contains(messages, m => m.MessageType == MsiInstallMessage.CommonData && m.Message.StartsWith("1: 0 2: 1033 "));
            Assert.True(new MsiInstallerSession(Package).IsInstalled);

            var removal = new MsiInstallerSession(Package);
            // Only the removal session's completion updates result from here on.
            removal.OnInstallCompleted += (s, e) => result = e.ReturnCode;
            removal.UnInstall();

            Assert.Equal(MsiError.NoError, result);
            Assert.False(new MsiInstallerSession(Package).IsInstalled);

            // A product that is no longer installed can't be removed again.
            removal.UnInstall();

            // The second removal must report failure through OnInstallCompleted. Result still
            // holds NoError, so this fails if the event never fires.
            Assert.NotEqual(MsiError.NoError, result);
        }

        /// <summary>
        /// The actions of the package's InstallExecuteSequence, read through the library's reader.
        /// </summary>
        private static List<string> ReadSequence()
        {
            var actions = new List<string>();
            using (var connection = new MsiConnection(Package))
            {
                connection.Open();
                // Ordering by Sequence gives the order the actions are expected to start in.
                using (var command = new MsiCommand("SELECT Action FROM InstallExecuteSequence ORDER BY Sequence", connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        actions.Add(reader.GetString(0));
                    }
                }
            }

            return actions;
        }
    }
}
