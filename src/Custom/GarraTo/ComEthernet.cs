/*
 * Talks to a network device over TCP by holding one TcpClient and its NetworkStream, both set by
 * Connect and used by WriteData and ReadData, so Connect must succeed first. Connect pings the
 * address before opening the socket, and raises the status event only on success. WriteData
 * discards any unread input before sending. ReadData then waits for the reply: a first byte that
 * may be an acknowledgement, then, depending on the protocol, a framed block and a block of a
 * per-command length. Every wait is bounded by a timeout taken from the command table.
 */
using App.Serial;
using Custom.GarraTo.Enums;
using Custom.GarraTo.Log;
using Custom.GarraTo.ProtocolCommands;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Custom.GarraTo
{
    internal sealed class ComEthernet
    {
        /// <summary>
        /// Lower bound in milliseconds for every wait in ReadData, even when a command declares a
        /// shorter timeout.
        /// </summary>
        private const int MINIMUM_TIMEOUT = 8000;
        private int _port = 9100;
        private string _ipAdress = string.Empty;
        private readonly object portStatusChangedEventLock = new object();
        private NotificationHandler portStatusChangedEvent;
        /// <summary>
        /// Replaced on each Connect; netStream below comes from it and is only assigned when a
        /// connection succeeds.
        /// </summary>
        private TcpClient clientSocket;
        private NetworkStream netStream;

        /// <summary>
        /// Порт
        /// </summary>
        internal int Port
        { get { return _port; } set { _port = value; } }

        /// <summary>
        /// Адрес устройства
        /// </summary>
        internal string Adress
        { get { return _ipAdress; } set { _ipAdress = value; } }

        /// <summary>
        /// Reports false until Connect has created a client.
        /// </summary>
        public bool Connected
        { get { return clientSocket == null ? false : clientSocket.Connected; } }

        /// <summary>
        /// Add and remove share one lock so concurrent subscribers never lose each other's
        /// delegates.
        /// </summary>
        internal event NotificationHandler PortStatusChangedEvent
        {
            add
            {
                lock (portStatusChangedEventLock)
                {
                    portStatusChangedEvent = (NotificationHandler)Delegate.Combine(portStatusChangedEvent, value);
                }
            }
            remove
            {
                lock (portStatusChangedEventLock)
                {
                    portStatusChangedEvent = (NotificationHandler)Delegate.Remove(portStatusChangedEvent, value);
                }
            }
        }

        protected void OnPortStatusChangedEvent(DecodedDataEventArgs e)
        {
            NotificationHandler handler;
            // The delegate is copied under the lock and invoked outside it, so handlers run
            // without holding the lock.
            lock (portStatusChangedEventLock)
            {
                handler = portStatusChangedEvent;
            }

            handler?.Invoke(this, e);
        }

        internal ComEthernet(string adress, int port) : this()
        {
            _port = port;
            _ipAdress = adress;
        }

        internal ComEthernet()
        {
        }

        /// <summary>
        /// Returns false with no event when the ping fails. Any exception is logged and also gives
        /// false, e.g. a null address (ArgumentNullException from Parse), a malformed one
        /// (FormatException) or a refused connection (SocketException).
        /// </summary>
        internal bool Connect()
        {
            bool result = false;
            // A new TcpClient is created on every attempt; any earlier one is closed first.
            clientSocket?.Close();
            clientSocket = new TcpClient();
            try
            {
                IPAddress address = IPAddress.Parse(_ipAdress);
                var ping = new System.Net.NetworkInformation.Ping();
                System.Net.NetworkInformation.PingReply pingReply = ping.Send(address);
                // The socket is opened only if the host answers an ICMP echo, so a host that
                // blocks ping is never connected.
                if (pingReply.Status == IPStatus.Success)
                {
                    clientSocket.Connect(address, _port);
                    netStream = clientSocket.GetStream();
                    result = true;
                    OnPortStatusChangedEvent(new DecodedDataEventArgs(DecodedDataEventArgs.StatusKind.Connected));
                }
            }
            catch (ArgumentNullException exc)
            {
                AppLog.LogMessageOnFile(exc);
            }
            catch (SocketException exc)
            {
                AppLog.LogMessageOnFile(exc);
            }
            catch (Exception exc)
            {
                AppLog.LogMessageOnFile(exc);
            }
            return result;
        }

        /// <summary>
        /// Raises Disconnected whenever no exception occurs, even if the socket was already down.
        /// Before any Connect, clientSocket is null, so the exception is logged and false is
        /// returned.
        /// </summary>
        internal bool CloseConnection()
        {
            bool result = false;
            try
            {
                if (clientSocket.Connected)
                {
                    clientSocket.Close();
                }
                result = true;
                OnPortStatusChangedEvent(new DecodedDataEventArgs(DecodedDataEventArgs.StatusKind.Disconnected));
            }
            catch (Exception exc)
            {
                AppLog.LogMessageOnFile(exc);
            }
            return result;
        }

        /// <summary>
        /// Послать строку в друкер
        /// </summary>
        internal bool WriteData(string msg)
        {
            // The text is turned into bytes by CodePageEncoder before being sent.
            return WriteData(CodePageEncoder.EncodeString(msg));
        }

        /// <summary>
        /// Послать буфер данных в друкер
        /// </summary>
        internal bool WriteData(byte[] msg)
        {
            bool result = false;
            try
            {
                // Leftover bytes from earlier replies are drained so that the next ReadData sees
                // only the answer to this message.
                while (netStream.DataAvailable)
                {
                    netStream.ReadByte();
                }

                // Write to a network stream
                netStream.Write(msg, 0, msg.Length);

                result = true;
            }
            catch (Exception exc)
            {
                AppLog.LogMessageOnFile(exc);
            }
            return result;
        }

        /// <summary>
        /// Прочитать строку с принтера
        /// </summary>
        internal byte[] ReadData(string command, ProtocolTypeEnum prot)
        {
            bool ackReceived = false;
            List<byte> byteList = new List<byte>();
            // Unknown commands get null here and fall back to the minimum timeout with no
            // ResponseOnTimeout.
            ProtocolCommand protCommand = ProtocolCommandList.GetPotocolCommand(command);
            int ComDelayMiliseconds = MINIMUM_TIMEOUT;
            bool responseOnTimeout = false;

            if (protCommand != null)
            {
                // Timeout is in seconds, e.g. 5 gives max(5000, 8000) = 8000 ms and 12 gives 12000
                // ms.
                ComDelayMiliseconds = Math.Max((protCommand.Timeout * 1000), MINIMUM_TIMEOUT);
                responseOnTimeout = protCommand.ResponseOnTimeout;
            }

            DateTime startTime = DateTime.Now;
            short responseByte;

            // Polls every 10 ms for the first byte. If none arrives within the timeout, the check
            // below throws TimeoutException.
            while (!netStream.DataAvailable)
            {
                TimeSpan diffResult = DateTime.Now.Subtract(startTime);
                if (diffResult.TotalMilliseconds >= ComDelayMiliseconds)
                {
                    break;
                }
                Thread.Sleep(10);
            }

            if (!netStream.DataAvailable)
            {
                throw new TimeoutException($"Нет ответа на команду '{command}'");
            }

            responseByte = CodePageEncoder.DecodeByte(netStream.ReadByte());
            byteList.Add(Convert.ToByte(responseByte));

            // 0x06 is the ASCII ACK byte. Whether it arrived decides which of the trailing reads
            // below runs.
            if (responseByte == 0X06)//6
            {
                ackReceived = true;
            }

            // The clock restarts once, here. The Custom frame and the trailing read after it share
            // this single window rather than getting one each.
            startTime = DateTime.Now;

            // With the Custom protocol, bytes are collected up to and including 0x03 (ASCII ETX).
            // If the window ends first, an exception is thrown.
            if (prot == ProtocolTypeEnum.Custom)
            {
                bool endByteReceived = false;

                while (!endByteReceived)
                {
                    while (!netStream.DataAvailable)
                    {
                        TimeSpan diffRespResult = DateTime.Now.Subtract(startTime);
                        if (diffRespResult.TotalMilliseconds >= ComDelayMiliseconds)
                        {
                            break;
                        }
                        Thread.Sleep(10);
                    }

                    if (!netStream.DataAvailable)
                    {
                        break;
                    }

                    responseByte = CodePageEncoder.DecodeByte(netStream.ReadByte());
                    byteList.Add(Convert.ToByte(responseByte));

                    if (responseByte == 3)
                    {
                        endByteReceived = true;
                    }
                }

                if (!endByteReceived)
                {
                    throw new Exception("Неверный формат дынных ответа принтера");
                }
            }
            else if (prot != ProtocolTypeEnum.CustomDLL)
            {
                // Any protocol other than Custom and CustomDLL returns just the first byte.
                return byteList.ToArray();
            }

            int bytesRead = 0;
            int idleCount = 0;

            // After an ACK, up to ResponseLength more bytes are read. The do-while runs at least
            // one pass even when ResponseLength is 0.
            if (ackReceived && protCommand != null)
            {
                do
                {
                    TimeSpan diffResult2 = DateTime.Now.Subtract(startTime);
                    if (diffResult2.TotalMilliseconds >= ComDelayMiliseconds)
                    {
                        break;
                    }

                    if (netStream.DataAvailable)
                    {
                        idleCount = 0;
                        responseByte = CodePageEncoder.DecodeByte(netStream.ReadByte());
                        bytesRead++;
                        byteList.Add(Convert.ToByte(responseByte));
                    }
                    else if (responseOnTimeout)
                    {
                        idleCount++;
                        Thread.Sleep(10);
                        // With ResponseOnTimeout, eleven idle 10 ms polls in a row (about 110 ms
                        // of silence) end the read early, and the shorter result is returned
                        // without error.
                        if (idleCount > 10)
                        {
                            break;
                        }
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                } while (bytesRead < protCommand.ResponseLength);

                // Only the bytes read after the acknowledgement (and, with the Custom protocol,
                // after the frame) count; e.g. with ResponseLength 4 fewer than 4 of them is an
                // error unless ResponseOnTimeout is set.
                if (bytesRead < protCommand.ResponseLength && !protCommand.ResponseOnTimeout)
                {
                    throw new Exception("Принтер неожиданно отключился");
                }
            }
            else if (!ackReceived)
            {
                // Without an ACK, up to five more bytes are gathered with the same idle and window
                // rules. For example, a device sending a 0x15 byte and then three bytes returns
                // four bytes in all once the window or idle limit ends the loop.
                while (bytesRead < 5)
                {
                    TimeSpan diffResult3 = DateTime.Now.Subtract(startTime);
                    if (diffResult3.TotalMilliseconds >= ComDelayMiliseconds)
                    {
                        break;
                    }

                    if (netStream.DataAvailable)
                    {
                        idleCount = 0;
                        responseByte = CodePageEncoder.DecodeByte(netStream.ReadByte());
                        bytesRead++;
                        byteList.Add(Convert.ToByte(responseByte));
                    }
                    else if (responseOnTimeout)
                    {
                        idleCount++;
                        Thread.Sleep(10);
                        if (idleCount > 10)
                        {
                            break;
                        }
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                }
            }

            return byteList.ToArray();
        }

        /// <summary>convert to byte</summary>
        internal static byte ConvertToByte(char value, int key1, char key2)
        {
            // Convert.ToByte(char) throws OverflowException for characters above 255.
            return Convert.ToByte(value);
        }
    }
}
