using InstallManager.Msi;
using Xunit;

namespace InstallManagerMsi.Tests
{
    public class MessageParsingTests
    {
        [Fact]
        public void ActionMessage_ReadsTimeActionAndDescription()
        {
            // The colons inside the time must not split the fields. The action name ends at the
            // period, and the rest is the description.
            var message = new MsiActionMessage("Action 16:23:45: InstallFiles. Copying new files");

            Assert.Equal("16:23:45", message.Time);
            Assert.Equal("InstallFiles", message.Action);
            Assert.Equal("Copying new files", message.Description);
        }

        /// <summary>
        /// Field 1 picks the kind and field 2 gives the value. A Reset also reads direction from
        /// field 3 and the new state from field 4. ActionInfo reads only field 3, and
        /// ProgressReport reads neither.
        /// </summary>
        [Theory]
        [InlineData("1: 0 2: 15 3: 0 4: 1 ", ProgressMessageType.Reset, 15, ProgressDirection.Forward, true)]
        [InlineData("1: 1 2: 0 3: 1 ", ProgressMessageType.ActionInfo, 0, ProgressDirection.Backward, null)]
        [InlineData("1: 2 2: 1 ", ProgressMessageType.ProgressReport, 1, null, null)]
        public void ProgressMessage_ReadsItsKindAndValues(string text, ProgressMessageType type, int value, ProgressDirection? direction, bool? newState)
        {
            var message = new MsiProgressMessage(text);

            Assert.Equal(type, message.ProgressMessageType);
            Assert.Equal(value, message.Value);
            Assert.Equal(direction, message.Direction);
            Assert.Equal(newState, message.NewState);
        }

        /// <summary>
        /// A text field may contain spaces, and an absent field 3 comes out empty.
        /// </summary>
        [Theory]
        [InlineData("1: 0 2: 1033 3: 1252 ", "CommonDataType:0 Field2:1033 Field3:1252")]
        [InlineData("1: 1 2: Sample Setup ", "CommonDataType:1 Field2:Sample Setup Field3:")]
        public void CommonDataMessage_ReadsItsNumberedFields(string text, string expected)
        {
            Assert.Equal(expected, MsiCommonDataMessage.Parse(text).ToString());
        }

        [Fact]
        public void TextThatIsNoInstallerMessage_LeavesEveryFieldEmpty()
        {
            const string text = "Not an installer message";

            var action = new MsiActionMessage(text);
            var progress = new MsiProgressMessage(text);

            Assert.Null(action.Action);
            Assert.Null(progress.ProgressMessageType);
            Assert.Null(progress.Value);
            // Parsing text that isn't an installer message doesn't throw and leaves every field
            // empty.
            Assert.Equal("CommonDataType: Field2: Field3:", MsiCommonDataMessage.Parse(text).ToString());
        }
    }
}
