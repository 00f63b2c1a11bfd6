/*
 * Wraps a SerialPort for a request and reply exchange. Settings are kept in fields and copied onto
 * the port only when OpenPort runs. WriteData discards any unread input and then sends bytes, and
 * ReadData then polls the port for the reply. ReadData looks up the command in ProtocolCommandList
 * to get its timeout, its expected response length and whether a short reply is accepted. It reads
 * in phases: a first byte, then a frame up to a byte of value 3 for the Custom protocol only, then
 * the response body. WriteData and ReadData each call OpenPort when the port is closed, and
 * ClosePort raises PortStatusChangedEvent with a Closed status.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.Collections.Generic;
using Custom.GarraTo.ProtocolCommands;
using Custom.GarraTo.Log;
using Custom.GarraTo.Enums;
using System.Threading;
using App.Serial;
using Custom;

namespace Custom.GarraTo
{
    internal sealed class ComSerial
    {
        /// <summary>
        /// Subscription changes take portStatusChangedEventLock, so concurrent add and remove calls
        /// cannot lose a handler while the delegates are being combined.
        /// </summary>
        public event NotificationHandler PortStatusChangedEvent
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

        /// <summary>
        /// The delegate is copied under the lock and invoked outside it. A handler removed on
        /// another thread cannot leave a null between the check and the call, and handlers run
        /// without holding the lock.
        /// </summary>
        protected void OnPortStatusChangedEvent(DecodedDataEventArgs e)
        {
            NotificationHandler copyEvent;

            lock (portStatusChangedEventLock)
            {
                copyEvent = portStatusChangedEvent;
            }

            if (copyEvent != null)
                copyEvent(this, e);
        }

        public bool IsOpened
        {
            get
            {
                return comPort != null && comPort.IsOpen;
            }
        }

        private readonly object portStatusChangedEventLock = new object();
        private NotificationHandler portStatusChangedEvent;
        /// <summary>
        /// Floor in milliseconds for ReadData's wait. A command's Timeout, given in seconds, can
        /// only raise it: Timeout 5 gives 5000, which becomes 8000, while Timeout 12 gives 12000.
        /// </summary>
        private const int MINIMUM_TIMEOUT = 8000;

        /// <summary>
        /// Per-call read and write timeouts in milliseconds, applied to the SerialPort by OpenPort.
        /// ReadData polls BytesToRead itself and uses its own longer deadline.
        /// </summary>
        private const int READ_TIMEOUT = 500;
        private const int WRITE_TIMEOUT = 500;
        /// <summary>
        /// Default line settings are 19200 baud, 7 data bits, odd parity, one stop bit, RTS on and
        /// DTR off. The property setters below only store values, which reach the port at the next
        /// OpenPort.
        /// </summary>
        private int _baudRate = 19200;
        private Parity _parity = Parity.Odd;
        private StopBits _stopBits = StopBits.One;
        private int _dataBits = 7;
        private string _portName = string.Empty;
        private Handshake _handshake;
        private bool _dtr;
        private bool _rts = true;


        public int BaudRate
        {
            get
            {
                return _baudRate;
            }
            set
            {
                _baudRate = value;
            }
        }

        public Parity Parity
        {
            get
            {
                return _parity;
            }
            set
            {
                _parity = value;
            }
        }

        public StopBits StopBits
        {
            get
            {
                return _stopBits;
            }
            set
            {
                _stopBits = value;
            }
        }

        public int DataBits
        {
            get
            {
                return _dataBits;
            }
            set
            {
                _dataBits = value;
            }
        }

        public string PortName
        {
            get
            {
                return _portName;
            }
            set
            {
                _portName = value;
            }
        }

        public Handshake HandshakeProp
        {
            get
            {
                return _handshake;
            }
            set
            {
                _handshake = value;
            }
        }

        public bool Dtr
        {
            get
            {
                return _dtr;
            }
            set
            {
                _dtr = value;
            }
        }

        public bool Rts
        {
            get
            {
                return _rts;
            }
            set
            {
                _rts = value;
            }
        }

        private SerialPort comPort;
        /// <summary>
        /// Snapshot of the port names present when this object was built. OpenPort refuses any name
        /// not in it, so a port that appears later cannot be opened by this instance.
        /// </summary>
        private List<string> portNames;

        public ComSerial()
        {
            comPort = new SerialPort();
            portNames = new List<string>(SerialPort.GetPortNames());
        }

        /// <summary>
        /// Stores the given settings in the fields, so they persist for the later parameterless
        /// OpenPort calls made by WriteData and ReadData.
        /// </summary>
        internal bool OpenPort(int baudRate, int dataBits, StopBits stopBits, Parity parity, string portName, Handshake handshake, bool dtr, bool rts)
        {
            if (comPort.IsOpen)
            {
                comPort.Close();
            }

            _baudRate = baudRate;
            _dataBits = dataBits;
            _stopBits = stopBits;
            _parity = parity;
            _portName = portName;
            _handshake = handshake;
            _dtr = dtr;
            _rts = rts;

            return OpenPort();
        }

        /// <summary>
        /// Returns true only when Open succeeds. Every failure, from an empty or unknown name to an
        /// exception, yields false, and exceptions are logged rather than rethrown.
        /// </summary>
        internal bool OpenPort()
        {
            bool retVal = false;
            try
            {
                // Closing first lets PortName be reassigned, which SerialPort does not allow while
                // the port is open. The port therefore stays closed if any later check fails.
                if (comPort.IsOpen)
                {
                    comPort.Close();
                }

                //Configure port
                comPort.BaudRate = _baudRate;
                comPort.DataBits = _dataBits;
                comPort.StopBits = _stopBits;
                comPort.Parity = _parity;
                comPort.PortName = _portName;
                comPort.Handshake = _handshake;
                comPort.DtrEnable = _dtr;
                comPort.RtsEnable = _rts;
                comPort.ReadTimeout = READ_TIMEOUT;
                comPort.WriteTimeout = WRITE_TIMEOUT;

                // The settings are already copied to the port at this point, so a false return
                // here still leaves the new values on the closed port.
                if (comPort.PortName == null || comPort.PortName == "")
                {
                    return false;
                }

                if (!portNames.Contains(comPort.PortName))
                {
                    return false;
                }

                comPort.Open();
                retVal = true;
            }
            catch (System.InvalidOperationException invEx)
            {
                AppLog.LogMessageOnFile(invEx);
            }
            catch (ArgumentOutOfRangeException aoor)
            {
                AppLog.LogMessageOnFile(aoor);
            }
            catch (ArgumentException argEx)
            {
                AppLog.LogMessageOnFile(argEx);
            }
            catch (System.IO.IOException ioex)
            {
                AppLog.LogMessageOnFile(ioex);
            }
            catch (UnauthorizedAccessException uae)
            {
                AppLog.LogMessageOnFile(uae);
            }
            catch (Exception ex)
            {
                AppLog.LogMessageOnFile(ex);
            }
            return retVal;
        }

        /// <summary>
        /// The Closed notification is raised even when the port was not open. It runs inside the
        /// try, so an exception from a handler is logged and true is still returned because retVal
        /// was already set.
        /// </summary>
        internal bool ClosePort()
        {
            bool retVal = false;
            try
            {
                if (comPort.IsOpen)
                {
                    comPort.Close();
                }
                retVal = true;
                OnPortStatusChangedEvent(new DecodedDataEventArgs(DecodedDataEventArgs.StatusKind.Closed));
            }
            catch (Exception ex)
            {
                AppLog.LogMessageOnFile(ex);
            }
            return retVal;
        }

        internal bool WriteData(string msg)
        {
            return WriteData(CodePageEncoder.EncodeString(msg));
        }

        /// <summary>
        /// The result of OpenPort is ignored. If the port is still closed, the calls below throw
        /// InvalidOperationException, which is logged and gives false.
        /// </summary>
        internal bool WriteData(byte[] msg)
        {
            bool retVal = false;

            if (!comPort.IsOpen)
            {
                OpenPort();
            }

            try
            {
                // Unread input is dropped before sending, so a ReadData that follows sees only
                // bytes that arrive after this write.
                comPort.DiscardInBuffer();
                comPort.Write(msg, 0, msg.Length);
                retVal = true;
            }
            catch (InvalidOperationException ioex)
            {
                AppLog.LogMessageOnFile(ioex);
            }
            catch (ArgumentNullException anex)
            {
                AppLog.LogMessageOnFile(anex);
            }
            catch (TimeoutException tex)
            {
                AppLog.LogMessageOnFile(tex);
            }
            catch (Exception ex)
            {
                AppLog.LogMessageOnFile(ex);
            }
            return retVal;
        }

        /// <summary>
        /// Returns every byte read, including the first byte and any frame bytes. Throws
        /// TimeoutException when nothing arrives within the timeout, and a plain Exception when the
        /// Custom frame end or a required response length is not reached.
        /// </summary>
        internal byte[] ReadData(string command, ProtocolTypeEnum prot)
        {
            if (!comPort.IsOpen)
            {
                OpenPort();
            }

            bool ackReceived = false;
            bool stop = false;
            List<byte> ret = new List<byte>();
            // When the command is not found (null), the timeout stays at the minimum and no
            // response-length phase runs after an acknowledge.
            ProtocolCommand protCommand = ProtocolCommandList.GetPotocolCommand(command);
            int timeout = MINIMUM_TIMEOUT;
            bool respOnTimeout = false;

            if (protCommand != null)
            {
                timeout = Math.Max(MINIMUM_TIMEOUT, protCommand.Timeout * 1000);
                respOnTimeout = protCommand.ResponseOnTimeout;
            }

            DateTime start1 = DateTime.Now;

            //Wait for the first byte
            while (comPort.BytesToRead == 0)
            {
                //Check timeout
                TimeSpan diff = DateTime.Now - start1;
                if (diff.TotalMilliseconds >= timeout)
                {
                    break;
                }
                System.Threading.Thread.Sleep(10);
            }

            //Check DataIsAvailable
            if (comPort.BytesToRead <= 0)
            {
                throw new TimeoutException("Waiting answer response timeout! Command: " + command);
            }

            // BytesToRead was checked just above, so a byte is waiting and ReadByte does not block
            // on the read timeout here.
            short firstByte = Convert.ToInt16(comPort.ReadByte());
            ret.Add(Convert.ToByte(firstByte));
            // A first byte of 6 marks an acknowledge and decides which of the two response phases
            // below runs.
            if (firstByte == 6)
            {
                ackReceived = true;
            }

            // The deadline restarts after the first byte, so later phases get a fresh timeout
            // window.
            start1 = DateTime.Now;

            // Only the Custom protocol reads a frame. Bytes are collected until one of value 3
            // arrives, testing from the second byte on, so the first byte is never taken as the
            // frame end.
            if (prot == ProtocolTypeEnum.Custom)
            {
                while (!stop)
                {
                    while (comPort.BytesToRead == 0)
                    {
                        //Check timeout
                        if (DateTime.Now.Subtract(start1).TotalMilliseconds >= timeout)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(10);
                    }

                    //Check DataIsAvailable
                    if (comPort.BytesToRead == 0)
                    {
                        break;
                    }

                    short value = Convert.ToInt16(comPort.ReadByte());
                    ret.Add(Convert.ToByte(value));
                    if (value == 3)
                    {
                        stop = true;
                    }
                }

                // Stop is still false only when the timeout expired with no byte waiting before a
                // 3 was seen.
                if (!stop)
                {
                    throw new Exception("Error no byte received N1.");
                }
            }

            int received = 0;
            int idleCount = 0;

            if (ackReceived && protCommand != null)
            {
                // Both the frame-end wait and this loop share start1, so the response bytes get
                // only what is left of timeout after the frame end arrived.
                while (received < protCommand.ResponseLength && DateTime.Now.Subtract(start1).TotalMilliseconds < timeout)
                {
                    if (comPort.BytesToRead != 0)
                    {
                        idleCount = 0;
                        short value = Convert.ToInt16(comPort.ReadByte());
                        received++;
                        ret.Add(Convert.ToByte(value));
                    }
                    else if (respOnTimeout)
                    {
                        // idleCount counts consecutive empty polls and is reset whenever a byte
                        // arrives; about 11 empty polls of 10 ms each end the read early for
                        // commands that answer on timeout.
                        idleCount++;
                        System.Threading.Thread.Sleep(10);
                        if (idleCount > 10)
                        {
                            break;
                        }
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(10);
                    }
                }

                // Only the bytes read after the acknowledge (and, with the Custom protocol, after
                // the frame) count toward ResponseLength.
                if (received < protCommand.ResponseLength && !protCommand.ResponseOnTimeout)
                {
                    throw new Exception("Error invalid response.");
                }
            }
            else if (!ackReceived)
            {
                // Without an acknowledge, up to 5 further bytes are read with the same idle rule,
                // and falling short never throws here. With an acknowledge but an unknown command,
                // neither loop runs and only the bytes already read are returned.
                while (received < 5 && DateTime.Now.Subtract(start1).TotalMilliseconds < timeout)
                {
                    if (comPort.BytesToRead != 0)
                    {
                        idleCount = 0;
                        short value = Convert.ToInt16(comPort.ReadByte());
                        received++;
                        ret.Add(Convert.ToByte(value));
                    }
                    else if (respOnTimeout)
                    {
                        idleCount++;
                        System.Threading.Thread.Sleep(10);
                        if (idleCount > 10)
                        {
                            break;
                        }
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(10);
                    }
                }
            }

            // For example, an acknowledge under a non-Custom protocol with ResponseLength 4
            // returns five bytes: the 6 followed by the four response bytes.
            return ret.ToArray();
        }
    }
}
