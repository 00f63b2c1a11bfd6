/*
 * Keeps one code-and-byte pair in a SerialDevice.CommandState instance owned by each object, set
 * once by the constructor and read back through two getters. The static generic helpers each
 * forward to one framework call on a serial port, TCP client, assembly, string, regex or exception
 * and return its result unchanged.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using Custom.GarraTo;

namespace App.Serial
{
    /// <summary>
    /// holds one char map entry, a UTF-16 char code and its printer byte, and offers small helpers
    /// </summary>
    internal sealed class PortSettings
    {
        /// <summary>
        /// Each instance gets its own state object; no shown code writes it after the constructor.
        /// </summary>
        private SerialDevice.CommandState state = new SerialDevice.CommandState();

        public PortSettings(short charCode, byte printerByte)
        {
            this.state.charCode = charCode;
            this.state.printerByte = printerByte;
        }

        public short GetCharCode()
        {
            return this.state.charCode;
        }

        public byte GetPrinterByte()
        {
            return this.state.printerByte;
        }

        /// <summary>get network stream</summary>
        internal static NetworkStream GetNetworkStream<T0>(T0 client, short key1, short key2) where T0 : TcpClient
        {
            return client.GetStream();
        }

        /// <summary>set port stop bits</summary>
        internal static void SetStopBits<T0>(T0 port, StopBits stopBits, short key1, int key2) where T0 : SerialPort
        {
            port.StopBits = stopBits;
        }

        /// <summary>read the text waiting at the port</summary>
        internal static string ReadAvailableText<T0>(T0 port, char key1, int key2) where T0 : SerialPort
        {
            // ReadExisting returns what the buffers hold now without waiting, so it can return an
            // empty string.
            return port.ReadExisting();
        }

        /// <summary>get location of assembly</summary>
        internal static string GetAssemblyLocation<T0>(T0 assembly, int key1, char key2) where T0 : Assembly
        {
            return assembly.Location;
        }

        /// <summary>get string length</summary>
        internal static int ComputeLength<T0>(T0 value, int key1, short key2) where T0 : class
        {
            // T0 only requires a reference type, so a non-string value throws InvalidCastException
            // here.
            return ((string)(object)value).Length;
        }

        /// <summary>format string</summary>
        internal static string FormatMessage<T0, T1, T2, T3>(T3 format, T1 arg0, T2 arg1, T0 arg2, int key1, short key2) where T3 : class
        {
            // Arguments are boxed to object first; a format naming index 3 or higher throws
            // FormatException.
            return string.Format((string)(object)format, (object)arg0, (object)arg1, (object)arg2);
        }

        /// <summary>get exception message</summary>
        internal static string GetExceptionMessage<T0>(T0 exception, char key1, char key2) where T0 : Exception
        {
            return exception.Message;
        }

        /// <summary>match pattern</summary>
        internal static bool MatchesPattern<T0, T1>(T1 regex, T0 input, int key1, int key2) where T0 : class where T1 : Regex
        {
            return regex.IsMatch((string)(object)input);
        }

        /// <summary>get substring from</summary>
        internal static string ExtractSubstring<T0>(T0 value, int startIndex, char key1, char key2) where T0 : class
        {
            // startIndex may equal the length: "COM3" from 3 gives "3", from 4 gives "". A larger
            // or negative index throws ArgumentOutOfRangeException.
            return ((string)(object)value).Substring(startIndex);
        }

        /// <summary>convert to byte</summary>
        internal static byte ConvertToByte(int value, int key1, short key2)
        {
            // Range is checked: 255 gives 255, but 256 or -1 throws OverflowException rather than
            // wrapping.
            return Convert.ToByte(value);
        }

        /// <summary>convert to short</summary>
        internal static short ConvertToShort(byte value, short key1, short key2)
        {
            // Every byte from 0 to 255 fits in a short, so this never overflows.
            return Convert.ToInt16(value);
        }
    }
}
