/*
 * Parses a progress message's text into four numbered fields and interprets them on demand. The
 * constructor runs one regex per field and stores the captured digits as raw strings. Each
 * property decodes its own field on every read and returns null when the field is missing or is
 * not a code it recognizes. ToString reports the decoded properties rather than the raw text, so
 * one message can be traced from its string to its type, value, direction and state.
 */
namespace InstallManager.Msi
{
    /// <summary>
    /// Represents a misc progress message.
    /// </summary>
    public class MsiProgressMessage
    {
        #region Fields

        #region Private Fields

        /// <summary>
        /// Raw digit strings captured from the message; each stays null when its pattern is absent
        /// or the message is null or empty.
        /// </summary>
        private string _field1;
        private string _field2;
        private string _field3;
        private string _field4;
        #endregion Private Fields

        #endregion Fields

        #region Constructors and Destructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message"></param>
        public MsiProgressMessage(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                // Each pattern is unanchored and needs a space after the digits, so a field at the
                // very end of the text without a trailing space stays null. For "1: 2 2: 150 3: 0
                // " the four searches give "2", "150", "0" and null.
                var rex = new System.Text.RegularExpressions.Regex("1: (?<field1>[\\d]+) ");
                if (rex.IsMatch(message))
                {
                    var match = rex.Match(message);
                    _field1 = match.Groups["field1"].Value;
                }

                rex = new System.Text.RegularExpressions.Regex("2: (?<field2>[\\d]+) ");
                if (rex.IsMatch(message))
                {
                    var match = rex.Match(message);
                    _field2 = match.Groups["field2"].Value;
                }

                rex = new System.Text.RegularExpressions.Regex("3: (?<field3>[\\d]+) ");
                if (rex.IsMatch(message))
                {
                    var match = rex.Match(message);
                    _field3 = match.Groups["field3"].Value;
                }

                rex = new System.Text.RegularExpressions.Regex("4: (?<field4>[\\d]+) ");
                if (rex.IsMatch(message))
                {
                    var match = rex.Match(message);
                    _field4 = match.Groups["field4"].Value;
                }
            }
        }

        #endregion Constructors and Destructors

        #region Properties

        #region Public Properties

        public string Field1
        {
            get { return _field1; }
        }

        public string Field2
        {
            get { return _field2; }
        }

        public string Field3
        {
            get { return _field3; }
        }

        public string Field4
        {
            get { return _field4; }
        }
        #endregion Public Properties

        #endregion Properties

        #region Methods
        #region Public Methods

        /// <summary>
        /// Gets a string representation of the progress message content.
        /// </summary>
        public override string ToString()
        {
            // Formats the interpreted properties rather than the raw fields, so unknown or missing
            // values print as empty text.
            return string.Format("ProgressMessageType:{0} Value:{1} ProgressDirection:{2} NewState:{3}",
                this.ProgressMessageType,
                this.Value,
                this.Direction,
                this.NewState);
        }
        /// <summary>
        /// Gets the type of the progress message.
        /// </summary>
        /// <remarks>
        /// Return null if can't determine the type.
        /// </remarks>
        public ProgressMessageType? ProgressMessageType
        {
            get
            {
                // Only the codes "0" to "3" map to a type; the earlier example's "2" gives
                // ProgressReport.
                switch (_field1)
                {
                    case "0":
                        return InstallManager.Msi.ProgressMessageType.Reset;
                    case "1":
                        return InstallManager.Msi.ProgressMessageType.ActionInfo;
                    case "2":
                        return InstallManager.Msi.ProgressMessageType.ProgressReport;
                    case "3":
                        return InstallManager.Msi.ProgressMessageType.TotalTickCountAdjustment;
                }

                return null;
            }
        }

        // Some messages don't have associated values, so the result is nullable.
        public int? Value
        {
            get
            {
                int res;
                // TryParse fails on null and on digit strings beyond int range, so both yield
                // null; "150" yields 150.
                if (int.TryParse(_field2, out res))
                    return res;

                return null;
            }
        }

        // Some messages don't have associated values, so the result is nullable.
        public ProgressDirection? Direction
        {
            get
            {
                // "0" means Forward and "1" means Backward; any other value, such as "2", gives
                // null.
                switch (_field3)
                {
                    case "0":
                        return InstallManager.Msi.ProgressDirection.Forward;
                    case "1":
                        return InstallManager.Msi.ProgressDirection.Backward;
                }

                return null;
            }
        }

        // Some messages don't have associated values, so the result is nullable.
        public bool? NewState
        {
            get
            {
                // New state is read from field 4. "1" is true and "0" is false.
                switch (_field4)
                {
                    case "1":
                        return true;
                    case "0":
                        return false;
                }

                return null;
            }
        }
        #endregion Public Methods
        #endregion Methods
    }
}
