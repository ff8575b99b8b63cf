/*
 * Event argument classes for installer events. InstallCompletedEventArgs carries the final
 * MsiError result. MsiMessageEventArgs carries a message type and its text, plus a settable
 * ReturnValue.
 */
using System;

namespace InstallManager.Msi
{
    public class InstallCompletedEventArgs: EventArgs
    {
        private MsiError _returnCode;

        public MsiError ReturnCode
        {
            get { return _returnCode; }
            set { _returnCode = value; }
        }
    }

    public class MsiMessageEventArgs : EventArgs
    { 
        private MsiInstallMessage _messageType;
        private string _message;
        /// <summary>
        /// Stays 0 unless something assigns ReturnValue.
        /// </summary>
        private int returnValue = 0;

        public MsiInstallMessage MessageType
        {
            get { return _messageType; }
            set { _messageType = value; }
        }

        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        public int ReturnValue
        {
            get { return returnValue; }
            set { returnValue = value; }
        }
    }
}
