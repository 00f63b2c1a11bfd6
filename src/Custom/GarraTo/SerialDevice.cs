/*
 * Wraps one printer connection that can run over a serial port, a TCP socket or a USB device, and
 * exposes open, write, read and close calls that return ErrorListEnum codes as ints. Each open
 * method first checks that neither of the other transports reports itself open, so only one is in
 * use at a time. Write, read and close act on the first open transport in the order serial,
 * Ethernet, USB. Writes wrap the command in a frame with a rolling 0–99 message number and a
 * two-digit checksum, encoded through CodePageEncoder, whose table every open method loads from
 * EncodingType. The checked open methods send an empty command and read its reply before reporting
 * success, and close the port if that exchange fails.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO.Ports;
using System.Text;
using System.Reflection;
using App.Serial;
using Custom.GarraTo.Log;
using Custom.GarraTo.Enums;
using Custom.GarraTo.ProtocolCommands;
using Custom.GarraTo.PrinterCodePages;
using System.Diagnostics;

namespace Custom.GarraTo
{
    public class SerialDevice
    {
        #region Private Variables
        /// <summary>
        /// Serial transport, created by GenerateObject, which the constructor and every open method
        /// call, so the IsOpened properties can read it without a null check.
        /// </summary>
        private ComSerial serial;
        private ComUSB com_USB;
        /// <summary>
        /// Rolling message counter used by NextResponseIndex. It holds the number placed in the
        /// next written frame and stays within 0–99.
        /// </summary>
        private int msgwritenr = 0;
        /// <summary>
        /// Selects the table that CodePageEncoder.InitializeTable loads when a port is opened, so a
        /// change here affects encoding only after the next open call.
        /// </summary>
        private EncodingTypeEnum defaultEncodingType;
        /// <summary>
        /// The NACK and ETX replacement characters live directly on this class, while ACK, STX, the
        /// protocol and the Ethernet connection are held in settings.
        /// </summary>
        private char charNack;
        private char charEtx;
        /// <summary>
        /// Created with the instance, so settings is never null here; its ethernetPort is filled in
        /// later by GenerateObject.
        /// </summary>
        private Settings settings = new Settings();
        #endregion

        #region Public Variables

        /// <summary>
        /// Provide us the information of serial port if it opened
        /// </summary>
        public bool SerialPortIsOpened
        {
            get
            {
                return serial.IsOpened;
            }
        }

        /// <summary>
        /// Provide us the information of ethernet port if it opened
        /// </summary>
        public bool EthernetPortIsOpened
        {
            get
            {
                // This Connected flag is what the Ethernet branches of the open, write, read and
                // close methods test.
                return settings.ethernetPort.Connected;
            }
        }

        /// <summary>
        /// Provide us the information of USB port if it opened
        /// </summary>
        public bool USBPortIsOpened
        {
            get
            {
                return com_USB.IsOpened;
            }
        }

        /// <summary>
        /// Control Library Communcation Protocol
        /// Communication Port must be closed for changes
        /// </summary>
        public ProtocolTypeEnum CurrentProtocol
        {
            get
            {
                // Passed to each transport's ReadData in CEFRead, so it shapes how replies are
                // read, not how frames are built.
                return settings.protocol;
            }
            set
            {
                settings.protocol = value;
            }
        }
        /// <summary>
        /// Default : Standard
        /// </summary>
        public EncodingTypeEnum EncodingType
        {
            get
            {
                return defaultEncodingType;
            }
            set
            {
                defaultEncodingType = value;
            }
        }

        /// <summary>
        /// Logging Info Level
        /// </summary>
        public LogLevelEnum LogLevel
        {
            get
            {
                // Forwards to the static AppLog level, so setting it on one instance changes
                // logging for every instance.
                return AppLog.LogLevel;
            }
            set
            {
                AppLog.LogLevel = value;
            }
        }

        /// <summary>
        /// ACK
        /// </summary>
        public char CharACK
        {
            get
            {
                // When this is zero, the constructor default, CEFRead drops ACK bytes (6) from
                // replies instead of replacing them.
                return settings.charAck;
            }
            set
            {
                settings.charAck = value;
            }
        }

        /// <summary>
        /// NACK
        /// </summary>
        public char CharNACK
        {
            get
            {
                // Used for both reply bytes 21 and 4. When it is zero those bytes are dropped from
                // the response.
                return charNack;
            }
            set
            {
                charNack = value;
            }
        }

        /// <summary>
        /// STX
        /// </summary>
        public char CharSTX
        {
            get
            {
                // Replaces reply byte 2 in CEFRead. When it is zero, the byte is dropped.
                return settings.charStx;
            }
            set
            {
                settings.charStx = value;
            }
        }
        /// <summary>
        /// ETX
        /// </summary>
        public char CharETX
        {
            get
            {
                // Replaces reply byte 3 in CEFRead. When it is zero, the byte is dropped.
                return charEtx;
            }
            set
            {
                charEtx = value;
            }
        }
        /// <summary>
        /// USB Printer List
        /// </summary>
        public List<string> USBPrinterList
        {
            get
            {
                // Builds a new list on each call after CountDevice refreshes com_USB.printerList,
                // taking the Model of each entry in order. If printerList is null, the list comes
                // back empty.
                List<string> printerList = new List<string>();

                if (com_USB != null)
                {
                    //Read Devices
                    com_USB.CountDevice();
                }

                if (com_USB.printerList != null)
                {
                    //Add Printer List String Array
                    for (int i = 0; i < com_USB.printerList.Count; i++)
                    {
                        printerList.Add(com_USB.printerList[i].Model);
                    }
                }

                return printerList;
            }
        }
        #endregion

        #region Private Methods

        #region msgWriteNr
        private void msgWriteNr_Clear()
        {
            this.msgwritenr = 0;
        }
        #endregion

        #region NextResponseIndex
        /// <summary>
        /// Returns the current counter value and then advances it, wrapping after 99, so successive
        /// calls give 0, 1, …, 98, 99, 0, 1. At 99 the value is returned and the counter is reset,
        /// so 99 is used once before the wrap. A counter below 0 or above 99 is reset and 0 is
        /// returned without advancing, so the following call also yields 0.
        /// </summary>
        internal int NextResponseIndex()
        {
            int MsgWriteNr = 0;

            if (msgwritenr < 0 || msgwritenr > 99)
            {
                msgWriteNr_Clear();
            }
            else if (msgwritenr < 99)
            {
                MsgWriteNr = msgwritenr;
                msgwritenr += 1;
            }
            else
            {
                MsgWriteNr = msgwritenr;
                msgWriteNr_Clear();
            }
            return MsgWriteNr;
        }
        #endregion

        #region send commands syntax generate function
        /// <summary>
        /// Builds the frame STX, two-digit message number, a literal '0', the command text, a
        /// two-digit checksum, ETX. The checksum adds the char codes of the padded number and of
        /// '0' (48) to the encoded value of each command character. For number 5 and an empty
        /// command, "05" gives 48+53, and adding 48 makes 149, so the checksum is 49 and the frame
        /// reads STX 05 0 49 ETX.
        /// </summary>
        private byte[] CommandSintaxGenerate(string msgWriteCount, string commandText)
        {
            string sintax;
            byte[] commandByte;
            char stx = Convert.ToChar(2);
            char etx = Convert.ToChar(3);
            char zero = Convert.ToChar(48);

            // PadLeft only adds zeros and never truncates, so 7 becomes "07"; values from
            // NextResponseIndex never need more than two digits.
            msgWriteCount = msgWriteCount.PadLeft(2, '0');

            int checksum = 0;
            foreach (var b in msgWriteCount)
            {
                checksum += b;
            }
            checksum += zero;
            foreach (char c in commandText)
            {
                checksum += CodePageEncoder.EncodeChar(c);
            }

            // Reduces the sum to the two-digit checksum field, so 149 becomes 49, and a result
            // such as 7 is later padded to "07".
            checksum %= 100;

            //STX
            sintax = stx
                  + msgWriteCount
                  + zero
                  + commandText;
            //ETX
            sintax += checksum.ToString().PadLeft(2, '0') + etx;

            // The whole frame is encoded with the table set up by GarraTo_SetCOMCharValues. The
            // Open methods load that table, so it must be loaded before the first write.
            commandByte = CodePageEncoder.EncodeString(sintax);
            return commandByte;
        }
        #endregion

        #endregion

        #region Public Methods

        /// <summary>
        /// COM Object Constructor
        /// </summary>
        public SerialDevice()
        {
            // com object created
            GenerateObject();
            //default char ack
            CharACK = '\0';
            //default char nack
            CharNACK = '\0';
            //default char stx
            CharSTX = '\0';
            //default char etx
            CharETX = '\0';
            // default encodingType for serial port communication
            EncodingType = EncodingTypeEnum.Standard;
        }

        /// <summary>
        /// Library version info
        /// </summary>
        /// <returns></returns>
        public string CEFGetVersion()
        {
            // Reads the file version resource of the assembly containing this class from that
            // assembly's path on disk.
            string version =
                FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return version;
        }

        /// <summary>
        /// Open serial communication port
        /// </summary>
        /// <param name="baudRate"></param>
        /// <param name="dataBits"></param>
        /// <param name="stopBits"></param>
        /// <param name="parity"></param>
        /// <param name="portName"></param>
        /// <param name="handshake"></param>
        /// <param name="dtr"></param>
        /// <param name="rts"></param>
        /// <returns>
        /// Return Value Info List
        /// 0 -> Success
        /// Other -> Result of open, write or read
        /// </returns>
        public int CEFOpen(int baudRate, int dataBits, StopBits stopBits, Parity parity, string portName, Handshake handshake, bool dtr, bool rts)
        {
            // Opens the serial port, then writes an empty command and reads the reply. Success is
            // reported only if all three steps return OPERATION_OK; otherwise the code from the
            // first failing step is returned.
            AppLog.LogMessageOnFile($"LogSerialPortOpen - BaudRate : {baudRate} - DataBits : {dataBits} - StopBits : {stopBits} - Parity : {parity} - PortName : {portName} - Handshake : {handshake} - DTR : {dtr} - RTS : {rts}");
            string writeCommand = string.Empty;

            int retCOM = CEFOpenUnSafe(baudRate, dataBits, stopBits, parity, portName, handshake, dtr, rts);
            if (retCOM == (int)ErrorListEnum.OPERATION_OK)
            {
                retCOM = CEFWrite(writeCommand);
                if (retCOM == (int)ErrorListEnum.OPERATION_OK)
                {
                    string cefReadCommand;
                    retCOM = CEFRead(writeCommand, out cefReadCommand);
                }
            }
            // Closes only when the serial port is the one open, so a refusal caused by an open
            // Ethernet or USB connection leaves that connection in place.
            if (retCOM != (int)ErrorListEnum.OPERATION_OK)
            {
                if (SerialPortIsOpened)
                {
                    CEFClose();
                }
            }
            AppLog.LogMessageOnFile($"LogSerialPortOpenResult : {retCOM}");
            return retCOM;
        }

        /// <summary>
        /// Open serial communication port (Does not use control commands!)
        /// </summary>
        /// <param name="baudRate"></param>
        /// <param name="dataBits"></param>
        /// <param name="stopBits"></param>
        /// <param name="parity"></param>
        /// <param name="portName"></param>
        /// <param name="handshake"></param>
        /// <param name="dtr"></param>
        /// <param name="rts"></param>
        /// <returns>
        /// Return Value Info List
        /// 0 -> Success
        /// 102 -> Ethernet Port Opened
        /// 103 -> USB Port Opened
        /// 201 -> Port Not Available
        /// </returns>
        public int CEFOpenUnSafe(int baudRate, int dataBits, StopBits stopBits, Parity parity, string portName, Handshake handshake, bool dtr, bool rts)
        {
            AppLog.LogMessageOnFile($"LogSerialPortOpenUnSafe - BaudRate : {baudRate} - DataBits : {dataBits} - StopBits : {stopBits} - Parity : {parity} - PortName : {portName} - Handshake : {handshake} - DTR : {dtr} - RTS : {rts}");

            // Loads the encoder table from EncodingType before anything else, so the table is
            // ready for the first CEFWrite even if this open is later refused.
            GarraTo_SetCOMCharValues();

            int retCOM = (int)ErrorListEnum.OPERATION_NOT_OK;

            // Reuses existing transport objects, so their open state carries over and the checks
            // below see any connection already made.
            GenerateObject();

            // An already open Ethernet or USB connection blocks the serial open with its own code
            // rather than being closed.
            if (EthernetPortIsOpened)
            {
                retCOM = (int)ErrorListEnum.ETH_PORT_ALREADY_OPENED;
            }

            else if (USBPortIsOpened)
            {
                retCOM = (int)ErrorListEnum.USB_PORT_ALREADY_OPENED;
            }

            //open com port
            else if (serial.OpenPort(baudRate, dataBits, stopBits, parity, portName, handshake, dtr, rts))
            {
                retCOM = (int)ErrorListEnum.OPERATION_OK;
            }
            else
            {
                retCOM = (int)ErrorListEnum.OPERATION_NOT_OK;
            }

            AppLog.LogMessageOnFile($"LogSerialPortOpenUnSafeResult : {retCOM}");
            return retCOM;
        }

        /// <summary>
        /// EThernet Port Open
        /// </summary>
        /// <param name="ipAdress"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public int CEFOpenEth(string ipAdress, int port)
        {
            // Same open, empty write and read sequence as CEFOpen, but over TCP to the given
            // address and port.
            AppLog.LogMessageOnFile($"LogEthernetPortOpen - IP : {ipAdress} - Port : {port}");
            string writeCommand = string.Empty;

            int retCOM = CEFOpenEthUnSafe(ipAdress, port);
            if (retCOM == (int)ErrorListEnum.OPERATION_OK)
            {
                retCOM = CEFWrite(writeCommand);
                if (retCOM == (int)ErrorListEnum.OPERATION_OK)
                {
                    string cefReadCommand;
                    retCOM = CEFRead(writeCommand, out cefReadCommand);
                }
            }
            if (retCOM != (int)ErrorListEnum.OPERATION_OK)
            {
                // Closes only when Ethernet is the open transport, so a refusal caused by an open
                // serial or USB port leaves that port in place.
                if (EthernetPortIsOpened)
                {
                    CEFClose();
                }
            }
            AppLog.LogMessageOnFile($"LogEthernetPortOpenResult : {retCOM}");
            return retCOM;
        }

        /// <summary>
        /// EThernet Port Open
        /// </summary>
        /// <param name="ipAdress">Ip Adress Info</param>
        /// <param name="port">Port Info</param>
        /// <returns></returns>
        public int CEFOpenEthUnSafe(string ipAdress, int port)
        {
            AppLog.LogMessageOnFile($"LogEthernetPortOpenUnSafe - IP : {ipAdress} - Port : {port}");

            // For Serial Write 
            GarraTo_SetCOMCharValues();

            int retCOM = (int)ErrorListEnum.OPERATION_NOT_OK;

            #region Control

            GenerateObject();//Ethernet Connection Set

            // Address and port are stored on the shared Ethernet object before the checks, so they
            // are replaced even when the open is refused.
            settings.ethernetPort.Adress = ipAdress;
            settings.ethernetPort.Port = port;

            if (SerialPortIsOpened)
            {
                retCOM = (int)ErrorListEnum.SERIAL_PORT_ALREADY_OPENED;
            }
            else if (USBPortIsOpened)
            {
                retCOM = (int)ErrorListEnum.USB_PORT_ALREADY_OPENED;
            }
            else
            {
                // Connect uses the address and port set above, and its boolean result becomes
                // OPERATION_OK or OPERATION_NOT_OK.
                if (settings.ethernetPort.Connect())
                {
                    retCOM = (int)ErrorListEnum.OPERATION_OK;
                }
                else
                {
                    retCOM = (int)ErrorListEnum.OPERATION_NOT_OK;
                }
            }
            #endregion

            AppLog.LogMessageOnFile($"LogEthernetPortOpenResult : {retCOM}");
            return retCOM;
        }

        /// <summary>
        /// USB Port Open
        /// </summary>
        /// <param name="deviceLabel">Printer Device Info</param>
        /// <returns></returns>
        public int CEFOpenUSB(string deviceLabel)
        {
            AppLog.LogMessageOnFile($"LogUSBPortOpen - DeviceLabel : {deviceLabel}");
            string writeCommand = string.Empty;

            // Same open, empty write and read sequence as CEFOpen, for the USB device selected by
            // deviceLabel.
            int retCOM = CEFOpenUSBUnSafe(deviceLabel);
            if (retCOM == (int)ErrorListEnum.OPERATION_OK)
            {
                retCOM = CEFWrite(writeCommand);
                if (retCOM == (int)ErrorListEnum.OPERATION_OK)
                {
                    string cefReadCommand;
                    retCOM = CEFRead(writeCommand, out cefReadCommand);
                }
            }
            if (retCOM != (int)ErrorListEnum.OPERATION_OK)
            {
                // Closes only when USB is the open transport, so an existing serial or Ethernet
                // connection that caused a refusal stays open.
                if (USBPortIsOpened)
                {
                    CEFClose();
                }
            }
            AppLog.LogMessageOnFile($"LogUSBPortOpenResult : {retCOM}");
            return retCOM;
        }

        /// <summary>
        /// USB Port Open
        /// </summary>
        /// <param name="deviceLabel">Printer Device Info</param>
        /// <returns></returns>
        public int CEFOpenUSBUnSafe(string deviceLabel)
        {
            AppLog.LogMessageOnFile($"LogUSBPortOpenUnSafe - DeviceLabel : {deviceLabel}");

            // For Serial Write
            GarraTo_SetCOMCharValues();

            int retCOM = (int)ErrorListEnum.OPERATION_NOT_OK;

            GenerateObject();

            #region Control

            if (SerialPortIsOpened)
            {
                retCOM = (int)ErrorListEnum.SERIAL_PORT_ALREADY_OPENED;
            }

            else if (EthernetPortIsOpened)
            {
                retCOM = (int)ErrorListEnum.ETH_PORT_ALREADY_OPENED;
            }

            else if (com_USB.OpenDevice(deviceLabel) != 0)
            {
                retCOM = (int)ErrorListEnum.OPERATION_NOT_OK;
            }
            else
            {
                retCOM = (int)ErrorListEnum.OPERATION_OK;
            }


            #endregion
            AppLog.LogMessageOnFile($"LogUSBPortOpenUnSafeResult : {retCOM}");
            return retCOM;
        }

        /// <summary>
        /// Close the open port ( all port types)
        /// </summary>
        /// <returns>
        /// Return Value Info List
        /// 0 - Success
        /// 201 - No port closed
        /// </returns>
        public int CEFClose()
        {
            AppLog.LogMessageOnFile("LogPortClose");

            int retCOM = (int)ErrorListEnum.OPERATION_NOT_OK;

            #region Control

            // Tries serial, then Ethernet, then USB, and closes only the first transport that is
            // open and whose close call succeeds. If serial is open but ClosePort returns false,
            // the Ethernet and USB branches are still tried. With nothing open, the result is
            // OPERATION_NOT_OK.
            if (SerialPortIsOpened && serial.ClosePort())
            {
                retCOM = (int)ErrorListEnum.OPERATION_OK;
            }
            else if (EthernetPortIsOpened && settings.ethernetPort.CloseConnection())
            {
                retCOM = (int)ErrorListEnum.OPERATION_OK;
            }
            //USB Prnter Device Close
            else if (USBPortIsOpened && com_USB.CloseConnection())
            {
                retCOM = (int)ErrorListEnum.OPERATION_OK;
            }
            else
            {
                retCOM = (int)ErrorListEnum.OPERATION_NOT_OK;
            }


            #endregion

            AppLog.LogMessageOnFile($"LogPortCloseResult : {retCOM}");
            return retCOM;
        }

        /// <summary>
        /// All Com Port Write commands
        /// Message numbers run from 0 to 99, then start again from zero
        /// Are Generated Automatic
        /// </summary>
        /// <returns>
        /// Return Value Info List
        /// 0 - Success
        /// 106 - No Port Opened (USB OR Serial OR Ethernet)
        /// 201 - Write Error
        /// </returns>
        public int CEFWrite(string command)
        {
            AppLog.LogMessageOnFile($"LogPortWrite - Command : {command}");
            int retCOM = (int)ErrorListEnum.OPERATION_NOT_OK;
            bool written = false;
            // The message number and frame are taken before the port check, so the counter
            // advances even when the call returns PORT_NOT_OPENED.
            int messageNumber = NextResponseIndex();
            var msgcommand = CommandSintaxGenerate(messageNumber.ToString(), command);

            #region Control

            // The first open transport in the order serial, Ethernet, USB receives the frame
            // bytes.
            if (SerialPortIsOpened)
            {
                written = this.serial.WriteData(msgcommand);
            }
            else if (EthernetPortIsOpened)
            {
                written = this.settings.ethernetPort.WriteData(msgcommand);
            }
            else if (USBPortIsOpened)
            {
                written = this.com_USB.WriteData(msgcommand);
            }
            else
            {
                // Returns early so that the no-port case reports PORT_NOT_OPENED instead of the
                // generic write-failure code below.
                retCOM = (int)ErrorListEnum.PORT_NOT_OPENED;
                AppLog.LogMessageOnFile($"LogPortWriteResult : {retCOM}");
                return retCOM;
            }

            #endregion

            if (written)
            {
                retCOM = (int)ErrorListEnum.OPERATION_OK; //Write Success
            }
            else
            {
                retCOM = (int)ErrorListEnum.OPERATION_NOT_OK;
            }
            AppLog.LogMessageOnFile($"LogPortWriteResult : {retCOM}");

            return retCOM;
        }

        /// <summary>
        /// All Com Port Read commands
        /// The system expects a response within the timeout period
        /// </summary>
        /// <returns>
        /// Return Value Info List
        /// 0 - Success
        /// 106 - No Port Opened (USB OR Serial OR Ethernet)
        /// 201 - Read Error
        /// 203 - Response Timeout
        /// </returns>
        public int CEFRead(string command, out string commandResponse)
        {
            AppLog.LogMessageOnFile($"LogPortRead - Command : {command}");
            byte[] replyBytes = null;
            StringBuilder commandResponseStr = new StringBuilder();
            commandResponse = string.Empty;

            int retCOM = (int)ErrorListEnum.OPERATION_NOT_OK;
            try
            {
                #region Control

                // Each transport's ReadData receives the command text and CurrentProtocol, and any
                // waiting for the reply happens inside that call.
                if (SerialPortIsOpened)
                {
                    replyBytes = this.serial.ReadData(command, CurrentProtocol);
                }
                else if (EthernetPortIsOpened)
                {
                    replyBytes = this.settings.ethernetPort.ReadData(command, CurrentProtocol);
                }
                else if (USBPortIsOpened)
                {
                    replyBytes = this.com_USB.ReadData(command, CurrentProtocol);
                }
                else
                {
                    replyBytes = null;
                    commandResponse = string.Empty;
                    retCOM = (int)ErrorListEnum.PORT_NOT_OPENED;
                    AppLog.LogMessageOnFile($"LogPortReadResult ResponseStr:{commandResponse} - CommCode:{retCOM}");
                    return retCOM;
                }

                #endregion
            }
            catch (TimeoutException ex)
            {
                // A timeout thrown by a transport maps to TIMEOUT. This handler must come before
                // the general Exception handler, which maps every other failure to
                // OPERATION_NOT_OK.
                replyBytes = null;
                commandResponse = string.Empty;
                retCOM = (int)ErrorListEnum.TIMEOUT;
                AppLog.LogMessageOnFile(ex);
                AppLog.LogMessageOnFile("LogPortReadResult TimeoutException");
                return retCOM;
            }
            catch (Exception ex)
            {
                replyBytes = null;
                commandResponse = string.Empty;
                retCOM = (int)ErrorListEnum.OPERATION_NOT_OK;
                AppLog.LogMessageOnFile(ex);
                AppLog.LogMessageOnFile($"LogPortReadResult ResponseStr:{commandResponse} - CommCode:{retCOM}");
                return retCOM;
            }

            // A null reply without an exception skips this block, so the method returns
            // OPERATION_NOT_OK with an empty response and no result log.
            if (replyBytes != null)
            {
                for (int i = 0; i < replyBytes.Length; i++)
                {
                    // Control bytes are replaced by the configured characters, or dropped when
                    // that character is zero, while other bytes become the char with the same
                    // code. With the zero defaults, bytes 2, 'O', 'K', 3 give "OK"; with CharSTX
                    // set to '<' they give "<OK".
                    switch (replyBytes[i])
                    {
                        case 2://STX
                            if (CharSTX != 0)
                                commandResponseStr.Append(CharSTX);
                            break;

                        case 3://ETX
                            if (CharETX != 0)
                                commandResponseStr.Append(CharETX);
                            break;

                        case 6://ACK
                            if (CharACK != 0)
                                commandResponseStr.Append(CharACK);
                            break;

                        // Bytes 21 and 4 both map to CharNACK.
                        case 21:
                        case 4://NACK
                            if (CharNACK != 0)
                                commandResponseStr.Append(CharNACK);
                            break;

                        default:
                            // Each byte is widened to a char of equal value (0–255) with no code
                            // page applied, unlike the CodePageEncoder step used for writes.
                            commandResponseStr.Append((char)(replyBytes[i]));
                            break;
                    }
                }

                commandResponse = commandResponseStr.ToString();
                retCOM = (int)ErrorListEnum.OPERATION_OK;

                AppLog.LogMessageOnFile($"LogPortReadResult ResponseStr:{commandResponse} - CommCode:{retCOM}");
            }
            return retCOM;
        }
        #endregion

        #region UnPublic Methods

        /// <summary>
        /// Creates each transport object only when it is missing, so repeated calls from the
        /// constructor and the open methods keep existing connections and their settings.
        /// </summary>
        private void GenerateObject()
        {
            if (this.serial == null)
            {
                this.serial = new ComSerial();
            }

            if (this.settings.ethernetPort == null)
            {
                this.settings.ethernetPort = new ComEthernet();
            }
            if (this.com_USB == null)
            {
                this.com_USB = new ComUSB();
            }
        }

        private void GarraTo_SetCOMCharValues()
        {
            AppLog.LogMessageOnFile($"LogCharValues - ControlCharEncoding : {this.EncodingType}");
            // Loads the table chosen by EncodingType into CodePageEncoder; CommandSintaxGenerate
            // uses that table for both the checksum and the frame bytes.
            CodePageEncoder.InitializeTable(this.EncodingType);
        }

        /// <summary>check string null or empty</summary>
        internal static bool IsNullOrEmpty<T0>(T0 value, int key1, int key2) where T0 : class
        {
            // Returns true for null or an empty string. A T0 that is not a string makes the cast
            // throw InvalidCastException.
            return string.IsNullOrEmpty((string)(object)value);
        }

        /// <summary>convert to byte</summary>
        internal static byte ConvertToByte(short value, int key1, char key2)
        {
            // Convert.ToByte throws OverflowException for values outside 0–255.
            return Convert.ToByte(value);
        }
        #endregion

        /// <summary>
        /// One instance per SerialDevice, created with the settings field, holding the Ethernet
        /// connection, the protocol and the ACK and STX characters.
        /// </summary>
        internal sealed class Settings
        {
            internal ComEthernet ethernetPort;
            internal ProtocolTypeEnum protocol;
            internal char charAck;
            internal char charStx;

            internal Settings()
            {
            }
        }

        /// <summary>
        /// A UTF-16 char code and the printer byte it maps to, kept by PortSettings.
        /// </summary>
        internal sealed class CommandState
        {
            internal short charCode;
            internal byte printerByte;
        }
    }
}
