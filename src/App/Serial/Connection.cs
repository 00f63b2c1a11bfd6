/*
 * Wraps single serial-port, TCP, string and time calls in static helpers that each take two extra
 * key arguments. SetHandshakeLines, ReadAvailable and CompareStrings XOR their keys and subtract a
 * base to choose what to do. The other helpers return or apply the plain library call. An instance
 * holds five string properties: four are kept in a nested Settings object created with each
 * Connection, and Text is kept directly.
 */
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;

namespace App.Serial
{
    internal sealed class Connection
    {
        private string text;

        /// <summary>
        /// Created at construction, so Primary through Quaternary can be read or set without a null
        /// check on settings.
        /// </summary>
        private Settings settings = new Settings();

        internal Connection()
        {
        }

        public string Primary
        {
            get { return settings.FirstText; }
            set { settings.FirstText = value; }
        }

        public string Secondary
        {
            get { return settings.SecondText; }
            set { settings.SecondText = value; }
        }

        public string Tertiary
        {
            get { return settings.ThirdText; }
            set { settings.ThirdText = value; }
        }

        /// <summary>
        /// Unlike the other four properties, this value lives on Connection itself rather than in
        /// Settings.
        /// </summary>
        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        public string Quaternary
        {
            get { return settings.FourthText; }
            set { settings.FourthText = value; }
        }

        internal static bool IsConnected(TcpClient client, short keyA, char keyB)
        {
            return client.Connected;
        }

        internal static IPAddress ParseAddress(string address, char keyA, char keyB)
        {
            return IPAddress.Parse(address);
        }

        internal static void SetParity(SerialPort port, Parity parity, short keyA, char keyB)
        {
            port.Parity = parity;
        }

        internal static bool HasDataAvailable(NetworkStream stream, char keyA, char keyB)
        {
            return stream.DataAvailable;
        }

        /// <summary>
        /// The case is chosen by (keyB ^ keyA) - 49. For example, keyA 0 with keyB 49 gives 0 and
        /// sets DTR, while keyB 50 gives 1 and sets RTS. Any other result changes neither line.
        /// </summary>
        internal static void SetHandshakeLines(SerialPort port, bool enable, short keyA, int keyB)
        {
            switch ((keyB ^ keyA) - 49)
            {
                case 0:
                    port.DtrEnable = enable;
                    break;
                case 1:
                    port.RtsEnable = enable;
                    break;
            }
        }

        /// <summary>
        /// The result is positive when time is later than other.
        /// </summary>
        internal static TimeSpan SubtractTime(ref DateTime time, DateTime other, short keyA, short keyB)
        {
            return time.Subtract(other);
        }

        internal static double GetTotalMilliseconds(ref TimeSpan span, int keyA, char keyB)
        {
            return span.TotalMilliseconds;
        }

        internal static void WriteBuffer(SerialPort port, byte[] buffer, int offset, int count, int keyA, int keyB)
        {
            port.Write(buffer, offset, count);
        }

        /// <summary>
        /// With keyA 0 and keyB 125 the test is 0, so the count of buffered bytes is returned
        /// without consuming any. Any other key pair reads and consumes one byte, which waits on
        /// the port for data.
        /// </summary>
        internal static int ReadAvailable(SerialPort port, short keyA, short keyB)
        {
            if ((keyB ^ keyA) - 125 == 0)
                return port.BytesToRead;
            return port.ReadByte();
        }

        internal static string PadLeftValue(string value, int totalWidth, char paddingChar, short keyA, char keyB)
        {
            return value.PadLeft(totalWidth, paddingChar);
        }

        internal static char[] ToCharBuffer(string value, char keyA, int keyB)
        {
            return value.ToCharArray();
        }

        /// <summary>
        /// Chosen by (keyA ^ keyB) - 83. For example, keyA 'S' (83) with keyB 0 gives 0, so
        /// Contains is used; 1 uses Equals, 2 uses StartsWith, and anything else uses ==. Only the
        /// == branch tolerates a null text.
        /// </summary>
        internal static bool CompareStrings(string text, string value, char keyA, short keyB)
        {
            switch ((keyA ^ keyB) - 83)
            {
                case 0:
                    return text.Contains(value);
                case 1:
                    return text.Equals(value);
                case 2:
                    return text.StartsWith(value);
                default:
                    return text == value;
            }
        }

        /// <summary>
        /// The byte becomes the char with the same code, so 65 gives 'A'.
        /// </summary>
        internal static char ByteToChar(byte value, char keyA, int keyB)
        {
            return Convert.ToChar(value);
        }

        internal static string ConcatStrings(string first, string second, string third, string fourth, char keyA, int keyB)
        {
            return string.Concat(first, second, third, fourth);
        }

        /// <summary>
        /// Without an explicit culture, the format uses the current culture.
        /// </summary>
        internal static string FormatTime(ref DateTime time, string format, short keyA, char keyB)
        {
            return time.ToString(format);
        }

        /// <summary>
        /// Plain storage for the four strings exposed through Connection's Primary to Quaternary
        /// properties.
        /// </summary>
        internal sealed class Settings
        {
            internal string FirstText;
            internal string SecondText;
            internal string ThirdText;
            internal string FourthText;

            internal Settings()
            {
            }
        }
    }
}
