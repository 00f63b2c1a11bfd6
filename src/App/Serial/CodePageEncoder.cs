/*
 * Translates between .NET text and single-byte printer codes using a table chosen at run time, and
 * wraps a set of serial-port, TCP, threading and interop calls. InitializeTable fills the shared
 * static charMap with one of two tables. EncodeString and EncodeChar then turn characters into
 * printer bytes through MapToPrinter, and DecodeByte turns a received byte back into a character
 * code through MapFromPrinter. In both directions codes below 128 bypass the table, and codes the
 * table lacks become 63 ('?'). The internal helpers each forward to one framework member and
 * ignore their trailing extra parameters.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

using Custom.GarraTo;
using Custom.GarraTo.Log;
using PrinterCodePages = Custom.GarraTo.PrinterCodePages;


namespace App.Serial
{
    /// <summary>
    /// Contenitore delle componenti tipiche di connessione.
    /// </summary>
    internal static class CodePageEncoder
    {
        #region Variabili

        /// <summary>
        /// Caratteri speciali mapping.
        /// </summary>
        private static PortSettings[] charMap = null;

        #endregion

        #region Metodi statici pubblici

        /// <summary>
        /// Inizializza la tabella caratteri.
        /// </summary>
        /// <param name="printerType">Codepage printer type.</param>
        public static void InitializeTable(PrinterCodePages.EncodingTypeEnum printerType)
        {
            // Picks the table by printer type. An enum value other than Standard or EstEurope
            // matches no case and leaves charMap as it was, which is null if no table was ever
            // loaded; encoding or decoding any code of 128 or more then fails on the null array.
            switch (printerType)
            {
                // Only codes of 128 or more are looked up here, since MapToPrinter and
                // MapFromPrinter handle lower values without the table.
                case PrinterCodePages.EncodingTypeEnum.Standard:

                    // Each entry pairs a UTF-16 code (first argument, read back by GetCharCode)
                    // with the printer byte (second argument, read back by GetPrinterByte).
                    // Example: 0xE0 maps to 133 here, and 133 decodes back to 0xE0.
                    charMap =
                        new PortSettings[]
                        {
                            new PortSettings(0xa0, 255),
                            new PortSettings(0x15f, 173),
                            new PortSettings(0xa2, 189),
                            new PortSettings(0xa3, 156),
                            new PortSettings(0xa4, 207),
                            new PortSettings(0xa5, 190),
                            new PortSettings(0x162, 221),
                            new PortSettings(0xa7, 245),
                            new PortSettings(0xa8, 249),
                            new PortSettings(0x15e, 184),
                            new PortSettings(0x11e, 166),
                            new PortSettings(0xab, 174),
                            new PortSettings(0xac, 170),
                            new PortSettings(0xad, 240),
                            new PortSettings(0xae, 169),
                            new PortSettings(0x163, 238),
                            new PortSettings(0xb0, 248),
                            new PortSettings(0xb1, 241),
                            new PortSettings(0xb2, 253),
                            new PortSettings(0xb3, 252),
                            new PortSettings(0xb4, 239),
                            new PortSettings(0xb5, 230),
                            new PortSettings(0xb6, 244),
                            new PortSettings(0xb7, 250),
                            new PortSettings(0xb8, 247),
                            new PortSettings(0xb9, 251),
                            new PortSettings(0x11f, 167),
                            new PortSettings(0xbb, 175),
                            new PortSettings(0xbc, 172),
                            new PortSettings(0xbd, 171),
                            new PortSettings(0xbe, 243),
                            new PortSettings(0xbf, 168),
                            new PortSettings(0xc0, 183),
                            new PortSettings(0xc1, 181),
                            new PortSettings(0xc2, 182),
                            new PortSettings(0x103, 199),
                            new PortSettings(0xc4, 142),
                            new PortSettings(0xc5, 143),
                            new PortSettings(0xc6, 146),
                            new PortSettings(0xc7, 128),
                            new PortSettings(0xc8, 212),
                            new PortSettings(0xc9, 144),
                            new PortSettings(0xca, 210),
                            new PortSettings(0xcb, 211),
                            new PortSettings(0xcc, 222),
                            new PortSettings(0xcd, 214),
                            new PortSettings(0xce, 215),
                            new PortSettings(0xcf, 216),
                            new PortSettings(0xd0, 209),
                            new PortSettings(0xd1, 165),
                            new PortSettings(0xd2, 227),
                            new PortSettings(0xd3, 224),
                            new PortSettings(0xd4, 226),
                            new PortSettings(0xd5, 229),
                            new PortSettings(0xd6, 153),
                            new PortSettings(0x15e, 158),
                            new PortSettings(0xd8, 157),
                            new PortSettings(0xd9, 235),
                            new PortSettings(0xda, 233),
                            new PortSettings(0xdb, 234),
                            new PortSettings(0xdc, 154),
                            new PortSettings(0xdd, 237),
                            new PortSettings(0xde, 232),
                            new PortSettings(0xdf, 225),
                            new PortSettings(0xe0, 133),
                            new PortSettings(0xe1, 160),
                            new PortSettings(0xe2, 131),
                            new PortSettings(0x102, 198),
                            new PortSettings(0xe4, 132),
                            new PortSettings(0xe5, 134),
                            new PortSettings(0xe6, 145),
                            new PortSettings(0xe7, 135),
                            new PortSettings(0xe8, 138),
                            new PortSettings(0xe9, 130),
                            new PortSettings(0xea, 136),
                            new PortSettings(0xeb, 137),
                            new PortSettings(0xec, 141),
                            new PortSettings(0xed, 161),
                            new PortSettings(0xee, 140),
                            new PortSettings(0xef, 139),
                            new PortSettings(0xf0, 208),
                            new PortSettings(0xf1, 164),
                            new PortSettings(0xf2, 149),
                            new PortSettings(0xf3, 162),
                            new PortSettings(0xf4, 147),
                            new PortSettings(0xf5, 228),
                            new PortSettings(0xf6, 148),
                            new PortSettings(0xf7, 246),
                            new PortSettings(0xf8, 155),
                            new PortSettings(0xf9, 151),
                            new PortSettings(0xfa, 163),
                            new PortSettings(0xfb, 150),
                            new PortSettings(0xfc, 129),
                            new PortSettings(0xfd, 236),
                            new PortSettings(0xfe, 231),
                            new PortSettings(0xff, 152),
                            new PortSettings(0x15f, 159),
                            new PortSettings(0x2017, 242),
                            new PortSettings(0x20ac, 213),
                            new PortSettings(0x2500, 196),
                            new PortSettings(0x2502, 179),
                            new PortSettings(0x250c, 218),
                            new PortSettings(0x2510, 191),
                            new PortSettings(0x2514, 192),
                            new PortSettings(0x2518, 217),
                            new PortSettings(0x251c, 195),
                            new PortSettings(0x2524, 180),
                            new PortSettings(0x252c, 194),
                            new PortSettings(0x2534, 193),
                            new PortSettings(0x253c, 197),
                            new PortSettings(0x2550, 205),
                            new PortSettings(0x2551, 186),
                            new PortSettings(0x2554, 201),
                            new PortSettings(0x2557, 187),
                            new PortSettings(0x255a, 200),
                            new PortSettings(0x255d, 188),
                            new PortSettings(0x2560, 204),
                            new PortSettings(0x2563, 185),
                            new PortSettings(0x2566, 203),
                            new PortSettings(0x2569, 202),
                            new PortSettings(0x256c, 206),
                            new PortSettings(0x2580, 223),
                            new PortSettings(0x2584, 220),
                            new PortSettings(0x2588, 219),
                            new PortSettings(0xa1, 176),
                            new PortSettings(0xd1, 177),
                            new PortSettings(0x2593, 178),
                            new PortSettings(0x25a0, 254),
                        };

                    // Ends the Standard case; the array just built stays in charMap until
                    // InitializeTable is called again.
                    break;

                // Uses the same printer byte slots as Standard, but many slots hold other code
                // points. For example 0x20AC encodes to 213 under Standard and to 170 here, while
                // 0xAC (170 under Standard) has no entry here and encodes to 63.
                case PrinterCodePages.EncodingTypeEnum.EstEurope:

                    // The whole array reference is replaced, so every encode and decode call made
                    // afterwards uses this table.
                    charMap =
                        new PortSettings[]
                        {
                            new PortSettings(0xa0, 255),
                            new PortSettings(0x15f, 173),
                            new PortSettings(0xa2, 189),
                            new PortSettings(0x165, 156),
                            new PortSettings(0xa4, 207),
                            new PortSettings(0xa5, 190),
                            new PortSettings(0x162, 221),
                            new PortSettings(0xa7, 245),
                            new PortSettings(0xa8, 249),
                            new PortSettings(0x15e, 184),
                            new PortSettings(0x17d, 166),
                            new PortSettings(0xab, 174),
                            new PortSettings(0x20ac, 170),
                            new PortSettings(0xad, 240),
                            new PortSettings(0xae, 169),
                            new PortSettings(0x163, 238),
                            new PortSettings(0xb0, 248),
                            new PortSettings(0xb1, 241),
                            new PortSettings(0xb2, 253),
                            new PortSettings(0xb3, 252),
                            new PortSettings(0xb4, 239),
                            new PortSettings(0x160, 230),
                            new PortSettings(0xb6, 244),
                            new PortSettings(0xb7, 250),
                            new PortSettings(0xb8, 247),
                            new PortSettings(0xb9, 251),
                            new PortSettings(0x17e, 167),
                            new PortSettings(0xbb, 175),
                            new PortSettings(0x10c, 172),
                            new PortSettings(0xbd, 171),
                            new PortSettings(0xbe, 243),
                            new PortSettings(0xbf, 168),
                            new PortSettings(0xc0, 183),
                            new PortSettings(0xc1, 181),
                            new PortSettings(0xc2, 182),
                            new PortSettings(0x103, 199),
                            new PortSettings(0xc4, 142),
                            new PortSettings(0xc5, 143),
                            new PortSettings(0x13a, 146),
                            new PortSettings(0xc7, 128),
                            new PortSettings(0x10f, 212),
                            new PortSettings(0xc9, 144),
                            new PortSettings(0x10e, 210),
                            new PortSettings(0xcb, 211),
                            new PortSettings(0xcc, 222),
                            new PortSettings(0xcd, 214),
                            new PortSettings(0xce, 215),
                            new PortSettings(0xcf, 216),
                            new PortSettings(0xd0, 209),
                            new PortSettings(0x11a, 165),
                            new PortSettings(0xd2, 227),
                            new PortSettings(0xd3, 224),
                            new PortSettings(0xd4, 226),
                            new PortSettings(0x148, 229),
                            new PortSettings(0xd6, 153),
                            new PortSettings(0x15e, 158),
                            new PortSettings(0xd8, 157),
                            new PortSettings(0xd9, 235),
                            new PortSettings(0xda, 233),
                            new PortSettings(0x155, 234),
                            new PortSettings(0xdc, 154),
                            new PortSettings(0xdd, 237),
                            new PortSettings(0x154, 232),
                            new PortSettings(0xdf, 225),
                            new PortSettings(0xe0, 133),
                            new PortSettings(0xe1, 160),
                            new PortSettings(0xe2, 131),
                            new PortSettings(0x102, 198),
                            new PortSettings(0xe4, 132),
                            new PortSettings(0xe5, 134),
                            new PortSettings(0x139, 145),
                            new PortSettings(0xe7, 135),
                            new PortSettings(0xe8, 138),
                            new PortSettings(0xe9, 130),
                            new PortSettings(0xea, 136),
                            new PortSettings(0xeb, 137),
                            new PortSettings(0xec, 141),
                            new PortSettings(0xed, 161),
                            new PortSettings(0xee, 140),
                            new PortSettings(0xef, 139),
                            new PortSettings(0xf0, 208),
                            new PortSettings(0xf1, 164),
                            new PortSettings(0x13d, 149),
                            new PortSettings(0xf3, 162),
                            new PortSettings(0xf4, 147),
                            new PortSettings(0xf5, 228),
                            new PortSettings(0xf6, 148),
                            new PortSettings(0xf7, 246),
                            new PortSettings(0x164, 155),
                            new PortSettings(0xf9, 151),
                            new PortSettings(0xfa, 163),
                            new PortSettings(0x13e, 150),
                            new PortSettings(0xfc, 129),
                            new PortSettings(0xfd, 236),
                            new PortSettings(0x161, 231),
                            new PortSettings(0xff, 152),
                            new PortSettings(0x10d, 159),
                            new PortSettings(0x2017, 242),
                            new PortSettings(0x147, 213),
                            new PortSettings(0x2500, 196),
                            new PortSettings(0x158, 179),
                            new PortSettings(0x250c, 218),
                            new PortSettings(0x2510, 191),
                            new PortSettings(0x2514, 192),
                            new PortSettings(0x2518, 217),
                            new PortSettings(0x251c, 195),
                            new PortSettings(0x2524, 180),
                            new PortSettings(0x252c, 194),
                            new PortSettings(0x2534, 193),
                            new PortSettings(0x253c, 197),
                            new PortSettings(0x2550, 205),
                            new PortSettings(0x16e, 186),
                            new PortSettings(0x2554, 201),
                            new PortSettings(0x2557, 187),
                            new PortSettings(0x255a, 200),
                            new PortSettings(0x255d, 188),
                            new PortSettings(0x2560, 204),
                            new PortSettings(0x16f, 185),
                            new PortSettings(0x2566, 203),
                            new PortSettings(0x2569, 202),
                            new PortSettings(0x256c, 206),
                            new PortSettings(0x2580, 223),
                            new PortSettings(0x2584, 220),
                            new PortSettings(0x2588, 219),
                            new PortSettings(0x11b, 176),
                            new PortSettings(0x11a, 177),
                            new PortSettings(0x159, 178),
                            new PortSettings(0x25a0, 254),
                        };
            
                    // Leaves the switch; InitializeTable returns nothing and reports no error for
                    // an unmatched type.
                    break;
            }
        }

        /// <summary>
        /// Fiscal Char Translation Specific.
        /// </summary>
        public static byte[] EncodeString(string text)
        {
            // Holds the 16-bit code of the current character after the range check below.
            short code;
            // Filled from Connection.ToCharBuffer and walked one element at a time.
            char[] chars;
            // Loop counter over chars; it also equals the number of bytes produced so far.
            int index;
            // Each input character adds exactly one byte, so the returned array is as long as the
            // character array.
            List<byte> result = new List<byte>();

            // When this check reports the text as null or empty, an empty array is returned rather
            // than null, so callers can always read Length.
            if (SerialDevice.IsNullOrEmpty<string>(text, 716, 720))
            {
                // The list is still empty here, so ToArray yields a zero-length array.
                return result.ToArray();
            }

            // The characters to encode come from Connection.ToCharBuffer rather than straight from
            // the string.
            chars = Connection.ToCharBuffer(text, 'ǔ', 466);

            // Each pass maps one character to one byte and appends it, keeping input order.
            for (index = 0; index < chars.Length; index++)
            {
                // ToInt gives 0 to 65535, but ConvertToShort overflows above 32767. Such
                // characters are replaced by '?' first; for example U+FFFD (65533) becomes '?'
                // (63), which is below 128 and so goes out as byte 63.
                if (ToInt(chars[index], 323, 339) > 32767)
                {
                    // The substitute '?' (63) is below 128, so MapToPrinter sends it without a
                    // table lookup.
                    code = ConvertToShort('?', 635, 'ɽ');
                }
                else
                {
                    // Characters from 0 to 32767 fit a short and are passed on unchanged as their
                    // code.
                    code = ConvertToShort(chars[index], 632, 'ɾ');
                }

                // Codes from 128 up use the current charMap, so the same text can give different
                // bytes after InitializeTable switches tables.
                result.Add(MapToPrinter(code));
            }

            // Copies the collected bytes into a new array in input order.
            return result.ToArray();
        }

        /// <summary>
        /// Metodo che ritorna il codice ascii semplice per il carattere speciale.
        /// </summary>
        /// <param name="character"></param>
        public static byte EncodeChar(char character)
        {
            // Starts at 0 but is always overwritten by one of the two branches below.
            byte result = 0;

            try
            {
                // Unlike EncodeString there is no range check first; a character above 32767 makes
                // ConvertToShort throw OverflowException, which the catch handles.
                result = MapToPrinter(ConvertToShort(character, 938, 'ά'));
            }
                                                                                
            catch (Exception ex)
            {
                // Logs the failure before the fallback so the substitution stays traceable.
                AppLog.LogMessageOnFile(ex);

                // '?' is 63, below 128, so this fallback never touches charMap and still succeeds
                // when no table was loaded.
                result = MapToPrinter(ConvertToShort('?', 665, 'ʟ'));
            }

            // Returns either the mapped byte or the byte for the fallback '?'.
            return result;
        }

        /// <summary>
        /// Turns a byte received from the printer back into a 16-bit character code, the reverse of
        /// EncodeChar, logging and falling back to '?' on failure.
        /// </summary>
        public static short DecodeByte(int value)
        {
            // Starts at 0 but is overwritten by the try branch or by the fallback.
            short result = 0;

            // Converts value to a byte and maps it back through the current table; any exception
            // from either step goes to the catch.
            try
            {
                // The value goes through PortSettings.ConvertToByte before the reverse lookup in
                // MapFromPrinter.
                result = MapFromPrinter(PortSettings.ConvertToByte(value, 860, 799));
            }

            catch (Exception ex)
            {
                // Logs the exception before falling back.
                AppLog.LogMessageOnFile(ex);

                // The fallback decodes the '?' character converted by ComEthernet.ConvertToByte
                // instead of the value that failed.
                result = MapFromPrinter(ComEthernet.ConvertToByte('?', 395, 'Ƭ'));
            }

            // Returns either the decoded code or the result of the '?' fallback.
            return result;
        }

        #endregion

        #region Metodi statici privati

        /// <summary>
        /// Metodo  che ritorna il codice in formato stardriver per il carattere speciale.
        /// </summary>
        /// <param name="code"></param>
        private static byte MapToPrinter(short code)
        {
            // Used by the table scan below and not needed for codes under 128.
            int index;

            // Codes 0 to 127 skip the table and are converted by SerialDevice.ConvertToByte, so
            // this range works before InitializeTable has run.
            if (code < 128)
            {
                // Only this branch is taken for codes below 128; charMap is never read here.
                return SerialDevice.ConvertToByte(code, 692, 'ˠ');
            }

            // Linear scan in array order; the first entry whose character code matches wins, so a
            // code listed twice always encodes to its earlier byte. For example 0xE9 gives 130 in
            // either table.
            for (index = 0; index < charMap.Length; index++)
            {
                // Compares against the UTF-16 code stored as the first constructor argument of
                // each entry.
                if (charMap[index].GetCharCode() == code)
                {
                    // Returns the printer byte stored in the matching entry and stops the scan.
                    return charMap[index].GetPrinterByte();
                }
            }

            // A code of 128 or more with no table entry becomes 63, the printer byte for '?'.
            return 63;
        }

        /// <summary>
        /// Maps a printer byte back to a character code through the current table, the reverse of
        /// MapToPrinter.
        /// </summary>
        private static short MapFromPrinter(byte code)
        {
            // Loop counter for the reverse scan over charMap.
            int index;

            // Bytes 0 to 127 skip the table and are converted by PortSettings.ConvertToShort, so
            // this range decodes even with no table loaded.
            if (code < 128)
            {
                // Only this branch runs for bytes below 128; charMap is not read.
                return PortSettings.ConvertToShort(code, 774, 840);
            }

            // Reverse lookup by printer byte, also first match wins. In the FGP table 0x11A is
            // listed for both 165 and 177, so either byte decodes to 0x11A; a byte with no entry
            // decodes to 63 ('?').
            for (index = 0; index < charMap.Length; index++)
            {
                if (charMap[index].GetPrinterByte() == code)
                {
                    // Returns the character code of the first entry with this printer byte and
                    // stops the scan.
                    return charMap[index].GetCharCode();
                }
            }

            return 63;
        }

        #endregion

        #region Metodi statici interni

        /// <summary>
        /// Returns SerialPort.IsOpen for the given port; both extra parameters are ignored.
        /// </summary>
        internal static bool IsPortOpen<T0>(T0 port, short reserved1, short reserved2) where T0 : SerialPort
        {
            // Reads the IsOpen property of the given port.
            return port.IsOpen;
        }

        /// <summary>
        /// Closes the serial port through SerialPort.Close; the extra parameters are ignored.
        /// </summary>
        internal static void ClosePort<T0>(T0 port, char reserved1, int reserved2) where T0 : SerialPort
        {
            // Calls Close on the given port.
            port.Close();
        }

        /// <summary>
        /// Connects the TCP client to the given address and port. TcpClient.Connect blocks until
        /// the connection is made or throws a SocketException.
        /// </summary>
        internal static void ConnectClient<T0, T1>(T1 client, T0 address, int port, char reserved1, char reserved2) where T0 : IPAddress where T1 : TcpClient
        {
            // Opens the connection to the given address and port.
            client.Connect(address, port);
        }

        /// <summary>
        /// Closes the TCP client through TcpClient.Close; the extra parameters are ignored.
        /// </summary>
        internal static void CloseClient<T0>(T0 client, char reserved1, int reserved2) where T0 : TcpClient
        {
            // Calls Close on the given client.
            client.Close();
        }

        /// <summary>
        /// Sets SerialPort.PortName from portName. Because of the as cast, an argument that is not
        /// a string arrives as null, which the PortName setter rejects with ArgumentNullException.
        /// </summary>
        internal static void SetPortName<T0, T1>(T1 port, T0 portName, char reserved1, int reserved2) where T0 : class where T1 : SerialPort
        {
            port.PortName = portName as string;
        }

        /// <summary>
        /// Blocks the calling thread for the given number of milliseconds through Thread.Sleep;
        /// zero only gives up the rest of the time slice.
        /// </summary>
        internal static void Pause(int milliseconds, short reserved1, char reserved2)
        {
            Thread.Sleep(milliseconds);
        }

        /// <summary>
        /// Upper-cases the text using the current culture. A non-string argument becomes null
        /// through the as cast and then throws NullReferenceException.
        /// </summary>
        internal static string ToUpperString<T0>(T0 text, int reserved1, char reserved2) where T0 : class
        {
            return (text as string).ToUpper();
        }

        /// <summary>
        /// Returns string.Compare of the two values cast to string: negative, zero or positive,
        /// culture-sensitive, with null ordered before any string.
        /// </summary>
        internal static int CompareStrings<T0, T1>(T1 first, T0 second, char reserved1, char reserved2) where T0 : class where T1 : class
        {
            return string.Compare(first as string, second as string);
        }

        /// <summary>
        /// Returns Marshal.GetLastWin32Error, which is only meaningful right after a platform call
        /// declared with SetLastError, before any other such call on the same thread.
        /// </summary>
        internal static int GetLastErrorCode(char reserved1, short reserved2)
        {
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Returns value.ToString(); a null reference argument throws NullReferenceException.
        /// </summary>
        internal static string ObjectToString<T0>(T0 value, short reserved1, char reserved2)
        {
            return value.ToString();
        }

        /// <summary>
        /// Widens a char to its numeric code, always 0 to 65535; EncodeString uses it to find
        /// characters too large for a short.
        /// </summary>
        internal static int ToInt(char character, int reserved1, int reserved2)
        {
            return Convert.ToInt32(character);
        }

        /// <summary>
        /// Stores a native event handle in the Overlapped object through EventHandleIntPtr, for
        /// signalling when overlapped I/O completes.
        /// </summary>
        internal static void SetEventHandle<T0>(T0 overlapped, IntPtr handle, int reserved1, int reserved2) where T0 : Overlapped
        {
            overlapped.EventHandleIntPtr = handle;
        }

        /// <summary>
        /// Trims the given characters from both ends of the text; a null or empty trimChars array
        /// trims white space instead.
        /// </summary>
        internal static string TrimString<T0>(T0 text, char[] trimChars, char reserved1, short reserved2) where T0 : class
        {
            return (text as string).Trim(trimChars);
        }

        /// <summary>
        /// Releases a NativeOverlapped obtained from Overlapped.Pack; the pointer must not be used
        /// afterwards.
        /// </summary>
        internal static unsafe void FreeOverlapped(NativeOverlapped* overlapped, char reserved1, int reserved2)
        {
            Overlapped.Free(overlapped);
        }

        /// <summary>
        /// Converts a char to a short with Convert.ToInt16, which throws OverflowException for
        /// codes above 32767; EncodeString checks that range first, while EncodeChar relies on its
        /// catch.
        /// </summary>
        internal static short ConvertToShort(char character, short reserved1, char reserved2)
        {
            return Convert.ToInt16(character);
        }

        #endregion
    }
}
