using System.Text.RegularExpressions;

namespace InstallManager.Msi
{
    /// <summary>
    /// Provides information parsed from an action message.
    /// </summary>
    public class MsiActionMessage
    {
        #region Constructors and Destructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message"></param>
        public MsiActionMessage(string message)
        {
            // A null, empty or non-matching message leaves Time, Action and Description null.
            if (!string.IsNullOrEmpty(message))
            {
                // Expects "time: Action. description", where time is digits and colons and the
                // action is word characters. The description stops at the first character that is
                // not a letter, digit, underscore or whitespace, so "12:00:01: InstallFiles.
                // Copying new files." gives "Copying new files".
                var rex = new Regex("(?<time>[\\d:]+): (?<action>[\\w]+)\\. (?<description>[\\w\\d\\s]+)*");
                if (rex.IsMatch(message))
                {
                    var match = rex.Match(message);
                    Time = match.Groups["time"].Value;
                    Action = match.Groups["action"].Value;
                    Description = match.Groups["description"].Value;
                }
            }
        }

        #endregion Constructors and Destructors

        #region Properties

        #region Public Properties

        /// <summary>
        /// Gets the time this message was generated.
        /// </summary>
        public string Time { get; private set; }

        /// <summary>
        /// Gets the name of the action that generated this message
        /// </summary>
        public string Action { get; private set; }

        /// <summary>
        /// Gets the description for this action message.
        /// </summary>
        public string Description { get; private set; }

        #endregion Public Properties

        #endregion Properties

        #region Methods

        #region Public Methods

        /// <summary>
        /// Returns a string representation of the action message content.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format(
                "Time:{0} Action:{1} Description:{2}",
                Time,
                Action,
                Description);
        }
        #endregion Public Methods

        #endregion Methods
    }
}
