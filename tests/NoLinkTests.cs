using System;
using System.IO;
using System.Text.RegularExpressions;
using Custom.GarraTo;
using Custom.GarraTo.Enums;
using Custom.GarraTo.Log;
using Custom.GarraTo.ProtocolCommands;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarraTo.Tests
{
    /// <summary>
    /// What needs no device: the command table, the answers with no link open, and the log.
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
        public void CommandFileInTheWorkingDirectoryIsRead()
        {
            // tests/ProtocolCommands.txt holds a comment line, "ABCD 0x0B True 9", and two lines
            // that end early: "EFGH 0x0C" and "IJKL 0x0D True".
            ProtocolCommand command = ProtocolCommandList.GetPotocolCommand("abcd");

            Assert.Equal("ABCD", command.Command);
            Assert.Equal(11, command.ResponseLength);
            Assert.True(command.ResponseOnTimeout);
            Assert.Equal(9, command.Timeout);

            Assert.Equal(12, ProtocolCommandList.GetPotocolCommand("EFGH").ResponseLength);
            command = ProtocolCommandList.GetPotocolCommand("IJKL");
            Assert.Equal(13, command.ResponseLength);
            Assert.True(command.ResponseOnTimeout);
            Assert.Equal(0, command.Timeout);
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

        [Fact]
        public void LogPutsEachEntryOnItsOwnLineWithA24HourStampAndNothingAtLevelNone()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            SerialDevice device = new SerialDevice();
            try
            {
                AppLog.LogPath = Path.Combine(folder, "on");
                device.LogLevel = LogLevelEnum.Medium;
                string hourBefore = DateTime.Now.ToString("HH");
                Assert.Equal(106, device.CEFWrite("X"));
                string hourAfter = DateTime.Now.ToString("HH");

                string[] lines = File.ReadAllLines(AppLog.LogPath + ".log");
                Assert.True(lines.Length >= 2);
                Assert.EndsWith("] : LogPortWrite - Command : X", lines[0]);
                Assert.EndsWith("] : LogPortWriteResult : 106", lines[lines.Length - 1]);
                foreach (string line in lines)
                {
                    Match stamp = Regex.Match(line, @"^\[\d{4}-\d{2}-\d{2} (\d{2}):\d{2}:\d{2}\] : ");
                    Assert.True(stamp.Success, line);
                    Assert.Contains(stamp.Groups[1].Value, new[] { hourBefore, hourAfter });
                }

                AppLog.LogPath = Path.Combine(folder, "off");
                device.LogLevel = LogLevelEnum.None;
                device.CEFWrite("X");
                Assert.False(File.Exists(AppLog.LogPath + ".log"));
            }
            finally
            {
                device.LogLevel = LogLevelEnum.None;
                Directory.Delete(folder, true);
            }
        }
    }
}
