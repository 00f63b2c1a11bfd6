using Custom.GarraTo;
using Custom.GarraTo.ProtocolCommands;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarraTo.Tests
{
    /// <summary>
    /// What needs no device: the command table, and the answers with no link open.
    /// </summary>
    public class NoLinkTests
    {
        [Fact]
        public void BuiltInTableTakesTheEarliestEntryIgnoringCaseAndGivesNullForUnknownText()
        {
            // "KM270-1-V1.00" stands with 0x06, 0x00, 0x20 and 0x55: the first one wins.
            Assert.Equal(0x06, ProtocolCommandList.GetPotocolCommand("KM270-1-V1.00").ResponseLength);

            ProtocolCommand command = ProtocolCommandList.GetPotocolCommand("km270-3a-v1.00 *");
            Assert.Equal("KM270-3A-V1.00 *", command.Command);
            Assert.Equal(0x24, command.ResponseLength);
            Assert.True(command.ResponseOnTimeout);
            Assert.Equal(7, command.Timeout);

            Assert.Null(ProtocolCommandList.GetPotocolCommand("KM270-1-V1.00 "));
        }

        [Fact]
        public void WithNoLinkOpenWriteAndReadAnswer106AndCloseAnswers201()
        {
            SerialDevice device = new SerialDevice();

            Assert.Equal(106, device.CEFWrite("KM270-1-V1.00"));
            Assert.Equal(106, device.CEFRead("KM270-1-V1.00", out string response));
            Assert.Equal(string.Empty, response);
            Assert.Equal(201, device.CEFClose());
        }

        [Fact]
        public void VersionIsTheFileVersionOfTheLibrary()
        {
            Assert.Equal(typeof(SerialDevice).Assembly.GetName().Version.ToString(), new SerialDevice().CEFGetVersion());
        }
    }
}
