using System.Text.RegularExpressions;

namespace InstallManager.Msi
{
    /// <summary>
    /// Represents a common data message, such as "1: 0 2: 1033 3: 1252 ": field 1 is the kind of
    /// data, the fields after it its values.
    /// </summary>
    public class MsiCommonDataMessage
    {
        #region Fields

        #region Private Fields

        private string _field1;
        private string _field2;
        private string _field3;

        #endregion Private Fields

        #endregion Fields

        #region Constructors and Destructors

        private MsiCommonDataMessage()
        {
        }

        #endregion Constructors and Destructors

        #region Public Methods

        /// <summary>
        /// Reads the numbered fields of a message; a field that is missing stays null. A value runs
        /// to the space before the next numbered field or the end, so it may hold spaces.
        /// </summary>
        public static MsiCommonDataMessage Parse(string message)
        {
            var result = new MsiCommonDataMessage();
            if (!string.IsNullOrEmpty(message))
            {
                var rex = new Regex("(?<field>[1-3]): (?<value>.*?) ?(?=[1-3]: |$)");
                foreach (Match match in rex.Matches(message))
                {
                    var value = match.Groups["value"].Value;
                    switch (match.Groups["field"].Value)
                    {
                        case "1":
                            result._field1 = value;
                            break;
                        case "2":
                            result._field2 = value;
                            break;
                        case "3":
                            result._field3 = value;
                            break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets a string representation of the common data message content.
        /// </summary>
        public override string ToString()
        {
            return string.Format("CommonDataType:{0} Field2:{1} Field3:{2}", _field1, _field2, _field3);
        }

        #endregion Public Methods
    }
}
