using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Custom.GarraTo;
using Custom.GarraTo.Enums;
using Custom.GarraTo.PrinterCodePages;
using Xunit;

namespace GarraTo.Tests
{
    /// <summary>
    /// Each link through SerialDevice against the stand-in controller (stubs/with-devices), which
    /// answers a good frame with ACK and the frame as it came.
    /// </summary>
    public class DeviceTests
    {
        private static SerialDevice Device(ProtocolTypeEnum protocol = ProtocolTypeEnum.CustomDLL)
        {
            SerialDevice device = new SerialDevice();
            device.CurrentProtocol = protocol;
            device.CharACK = '+';
            device.CharNACK = '-';
            device.CharSTX = '<';
            device.CharETX = '>';
            return device;
        }

        /// <summary>
        /// The serial link opens at 8 data bits, no parity: a pseudo-terminal keeps only those, and
        /// glibc refuses to set 7 bits and parity again on one that already holds what it kept.
        /// </summary>
        private static int Open(SerialDevice device, string link, bool unsafeOpen = false)
        {
            switch (link)
            {
                case "serial":
                    return unsafeOpen
                        ? device.CEFOpenUnSafe(19200, 8, StopBits.One, Parity.None, "/dev/ttyUSB0", Handshake.None, false, false)
                        : device.CEFOpen(19200, 8, StopBits.One, Parity.None, "/dev/ttyUSB0", Handshake.None, false, false);
                case "eth":
                    return unsafeOpen ? device.CEFOpenEthUnSafe("127.0.0.1", 9100) : device.CEFOpenEth("127.0.0.1", 9100);
                default:
                    return unsafeOpen ? device.CEFOpenUSBUnSafe("KM270") : device.CEFOpenUSB("KM270");
            }
        }

        private static bool IsOpened(SerialDevice device, string link)
        {
            return link == "serial" ? device.SerialPortIsOpened : link == "eth" ? device.EthernetPortIsOpened : device.USBPortIsOpened;
        }

        private static string WriteRead(SerialDevice device, string command)
        {
            Assert.Equal(0, device.CEFWrite(command));
            Assert.Equal(0, device.CEFRead(command, out string response));
            return response;
        }

        /// <summary>The echoed frame as shown with the test's display chars.</summary>
        private static string Echo(string numberAndText, params byte[] encodedText)
        {
            int sum = Encoding.ASCII.GetBytes(numberAndText).Sum(b => b) + encodedText.Sum(b => b);
            return "+<" + numberAndText + new string(encodedText.Select(b => (char)b).ToArray()) + (sum % 100).ToString("00") + ">";
        }

        [Theory]
        [InlineData("serial")]
        [InlineData("eth")]
        [InlineData("usb")]
        public void EachLinkOpensWritesReadsAndCloses(string link)
        {
            SerialDevice device = Device();
            if (link == "usb")
            {
                Assert.Contains("KM270", device.USBPrinterList);
            }
            Assert.False(IsOpened(device, link));

            Assert.Equal(0, Open(device, link));
            Assert.True(IsOpened(device, link));
            // A ResponseOnTimeout command (0x24 bytes, more than come) ends once the reply stops.
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(Echo("010KM270-3A-V1.00 *"), WriteRead(device, "KM270-3A-V1.00 *"));
            Assert.True(watch.ElapsedMilliseconds < 4000, watch.ElapsedMilliseconds.ToString());

            // With the Custom protocol the frame does not count toward the reply length:
            // "KM270-1-V1.00" expects 0x06 bytes after the echoed frame, and none come.
            device.CurrentProtocol = ProtocolTypeEnum.Custom;
            Assert.Equal(0, device.CEFWrite("KM270-1-V1.00"));
            Assert.Equal(201, device.CEFRead("KM270-1-V1.00", out string response));
            Assert.Equal(string.Empty, response);

            Assert.Equal(0, device.CEFClose());
            Assert.False(IsOpened(device, link));
        }

        [Fact]
        public void CustomProtocolFrameShowsNumberTextAndChecksumAndControlCharsOnlyWhenSet()
        {
            SerialDevice device = new SerialDevice();
            device.CurrentProtocol = ProtocolTypeEnum.Custom;
            Assert.Equal(0, Open(device, "serial"));

            // The open's own link check took number 00. '0'+'1'+'0'+'A'+'B' = 48+49+48+65+66 = 276.
            Assert.Equal("010AB76", WriteRead(device, "AB"));

            device.CharACK = '+';
            device.CharSTX = '<';
            device.CharETX = '>';
            Assert.Equal("+<020AB77>", WriteRead(device, "AB"));
            Assert.Equal(0, device.CEFClose());
        }

        [Theory]
        [InlineData(EncodingTypeEnum.Standard, "serial", 213, (byte)'?')]
        [InlineData(EncodingTypeEnum.EstEurope, "usb", 170, 159)]
        public void CodePageSetsTheBytesSentAndTheChecksum(EncodingTypeEnum encoding, string link, byte euro, byte cWithCaron)
        {
            SerialDevice device = Device(ProtocolTypeEnum.Custom);
            device.EncodingType = encoding;
            Assert.Equal(0, Open(device, link));

            Assert.Equal(Echo("010", euro, cWithCaron), WriteRead(device, "\u20ac\u010d"));
            Assert.Equal(0, device.CEFClose());
        }

        [Fact]
        public void CustomDllReadsTheReplyLengthOfAKnownCommandAndOnlyTheAckOtherwise()
        {
            SerialDevice device = Device();
            Assert.Equal(0, Open(device, "serial"));

            // "KM270-1-V1.00" expects 0x06 bytes after the ACK.
            Assert.Equal("+<010KM", WriteRead(device, "KM270-1-V1.00"));
            Assert.Equal("+", WriteRead(device, "AB"));
            // From tests/ProtocolCommands.txt: "ABCD 0x0B True 9", 11 bytes, the whole frame.
            Assert.Equal(Echo("030ABCD"), WriteRead(device, "ABCD"));
            Assert.Equal(0, device.CEFClose());
        }

        [Theory]
        [InlineData("serial", 101)]
        [InlineData("eth", 102)]
        [InlineData("usb", 103)]
        public void OnlyOneLinkOpensAtATime(string first, int refused)
        {
            SerialDevice device = Device();
            Assert.Equal(0, Open(device, first, true));

            foreach (string other in new[] { "serial", "eth", "usb" }.Where(l => l != first))
            {
                Assert.Equal(refused, Open(device, other, true));
                Assert.False(IsOpened(device, other));
            }
            Assert.True(IsOpened(device, first));
            Assert.Equal(0, device.CEFClose());
        }

        [Fact]
        public void UnlistedPortAndUnknownPrinterAreRefused()
        {
            SerialDevice device = Device();

            Assert.Equal(201, device.CEFOpen(19200, 8, StopBits.One, Parity.None, "/dev/ttyUSB9", Handshake.None, false, false));
            Assert.False(device.SerialPortIsOpened);
            Assert.Equal(201, device.CEFOpenUSB("KM999"));
            Assert.False(device.USBPortIsOpened);
        }

        [Fact]
        public void EthernetReplyWithShortPausesIsReadWhole()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // "KM270-3A-V1.00 *" answers on timeout, up to 0x24 bytes: ACK, then four parts
                // of 9 bytes, each after a pause of 40 ms.
                Task.Run(() =>
                {
                    using TcpClient client = listener.AcceptTcpClient();
                    NetworkStream stream = client.GetStream();
                    while (stream.ReadByte() != 3)
                    {
                    }
                    stream.WriteByte(6);
                    for (int part = 0; part < 4; part++)
                    {
                        Thread.Sleep(40);
                        stream.Write(Encoding.ASCII.GetBytes("ABCDEFGHI"));
                    }
                });
                SerialDevice device = Device();
                Assert.Equal(0, device.CEFOpenEthUnSafe("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));

                Assert.Equal("+" + string.Concat(Enumerable.Repeat("ABCDEFGHI", 4)), WriteRead(device, "KM270-3A-V1.00 *"));
                Assert.Equal(0, device.CEFClose());
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SilentDeviceTimesOutAndTheLinkIsClosed()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                listener.AcceptTcpClientAsync();
                SerialDevice device = Device();

                Assert.Equal(203, device.CEFOpenEth("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
                Assert.False(device.EthernetPortIsOpened);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
