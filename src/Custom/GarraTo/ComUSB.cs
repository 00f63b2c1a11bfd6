using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Custom.GarraTo.ProtocolCommands;
using Custom.GarraTo.Log;
using Custom.GarraTo.Enums;

namespace Custom.GarraTo
{
    /// <summary>
    /// USB printer-class link as the kernel's usblp driver presents it: every
    /// /sys/class/usbmisc/lpN folder is one printer, reached through its node /dev/usb/lpN.
    /// </summary>
    internal sealed class ComUSB
    {
        /// <summary>
        /// One printer found by CountDevice: its model, from the IEEE 1284 device ID, and its node.
        /// </summary>
        internal sealed class Printer
        {
            internal string Model;
            internal string Node;
        }

        private const int MINIMUM_TIMEOUT = 8000;
        private const string USBMISC_CLASS = "/sys/class/usbmisc";
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            internal int fd;
            internal short events;
            internal short revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int poll(ref PollFd fds, uint nfds, int timeout);

        private FileStream device;

        internal List<Printer> printerList;

        public bool IsOpened
        {
            get
            {
                return device != null;
            }
        }

        /// <summary>
        /// A device node has no BytesToRead: poll tells, without waiting, whether a read would
        /// return at once.
        /// </summary>
        private bool DataAvailable
        {
            get
            {
                PollFd pollFd = new PollFd();
                pollFd.fd = (int)device.SafeFileHandle.DangerousGetHandle();
                pollFd.events = POLLIN;
                return poll(ref pollFd, 1, 0) > 0;
            }
        }

        internal void CountDevice()
        {
            printerList = new List<Printer>();
            if (!Directory.Exists(USBMISC_CLASS))
            {
                return;
            }

            foreach (string folder in Directory.GetDirectories(USBMISC_CLASS, "lp*"))
            {
                Printer printer = new Printer();
                printer.Node = "/dev/usb/" + Path.GetFileName(folder);
                printer.Model = string.Empty;

                // The device ID is a list of KEY:value; fields, e.g. MFG:Acme;MDL:KM270;CLS:PRINTER;
                string idFile = Path.Combine(folder, "device", "ieee1284_id");
                if (File.Exists(idFile))
                {
                    foreach (string field in File.ReadAllText(idFile).Split(';'))
                    {
                        if (field.Trim().StartsWith("MDL:"))
                        {
                            printer.Model = field.Trim().Substring(4);
                        }
                    }
                }
                printerList.Add(printer);
            }
        }

        internal int OpenDevice(string deviceLabel)
        {
            int retVal = (int)ErrorListEnum.DEVICE_NOT_PLUGGED;
            try
            {
                if (device != null)
                {
                    CloseConnection();
                }

                CountDevice();
                Printer printer = printerList.Find(p => p.Model == deviceLabel);
                if (printer != null)
                {
                    // No buffer: a byte not yet read stays in the node, where poll sees it.
                    device = new FileStream(printer.Node, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
                    retVal = (int)ErrorListEnum.OPERATION_OK;
                }
            }
            catch (Exception ex)
            {
                AppLog.LogMessageOnFile(ex);
                retVal = (int)ErrorListEnum.OPERATION_NOT_OK;
            }
            return retVal;
        }

        internal bool CloseConnection()
        {
            bool retVal = false;
            try
            {
                device.Dispose();
                device = null;
                retVal = true;
            }
            catch (Exception ex)
            {
                AppLog.LogMessageOnFile(ex);
            }
            return retVal;
        }

        internal bool WriteData(byte[] msg)
        {
            bool retVal = false;
            try
            {
                // Stale input is dropped before writing, so the next ReadData sees only the reply
                // to this command.
                while (DataAvailable && device.ReadByte() >= 0)
                {
                }
                device.Write(msg, 0, msg.Length);
                retVal = true;
            }
            catch (Exception ex)
            {
                AppLog.LogMessageOnFile(ex);
            }
            return retVal;
        }

        /// <summary>
        /// Same rules as ComSerial.ReadData: the first byte is always kept and 6 marks an
        /// acknowledge, the Custom protocol waits for byte 3, then the reply length of a known
        /// acknowledged command is read, or up to five bytes after a refusal.
        /// </summary>
        internal byte[] ReadData(string command, ProtocolTypeEnum prot)
        {
            List<byte> ret = new List<byte>();
            ProtocolCommand protCommand = ProtocolCommandList.GetPotocolCommand(command);
            int timeout = MINIMUM_TIMEOUT;
            bool respOnTimeout = false;

            if (protCommand != null)
            {
                timeout = Math.Max(MINIMUM_TIMEOUT, protCommand.Timeout * 1000);
                respOnTimeout = protCommand.ResponseOnTimeout;
            }

            if (!WaitForData(DateTime.Now, timeout))
            {
                throw new TimeoutException("Waiting answer response timeout! Command: " + command);
            }

            ret.Add(Convert.ToByte(device.ReadByte()));
            bool ackReceived = ret[0] == 6;
            DateTime start1 = DateTime.Now;

            if (prot == ProtocolTypeEnum.Custom)
            {
                bool stop = false;
                while (!stop && WaitForData(start1, timeout))
                {
                    ret.Add(Convert.ToByte(device.ReadByte()));
                    stop = ret[ret.Count - 1] == 3;
                }

                if (!stop)
                {
                    throw new Exception("Error no byte received N1.");
                }
            }

            if (ackReceived && protCommand != null)
            {
                int received = ReadBytes(ret, protCommand.ResponseLength, respOnTimeout, start1, timeout);

                if (received < protCommand.ResponseLength && !protCommand.ResponseOnTimeout)
                {
                    throw new Exception("Error invalid response.");
                }
            }
            else if (!ackReceived)
            {
                ReadBytes(ret, 5, respOnTimeout, start1, timeout);
            }

            return ret.ToArray();
        }

        private bool WaitForData(DateTime start, int timeout)
        {
            while (!DataAvailable && DateTime.Now.Subtract(start).TotalMilliseconds < timeout)
            {
                Thread.Sleep(10);
            }
            return DataAvailable;
        }

        /// <summary>
        /// Adds up to count bytes until the deadline; with respOnTimeout, about 11 empty polls of
        /// 10 ms in a row end it early. Returns how many were added.
        /// </summary>
        private int ReadBytes(List<byte> ret, int count, bool respOnTimeout, DateTime start, int timeout)
        {
            int received = 0;
            int idleCount = 0;
            while (received < count && DateTime.Now.Subtract(start).TotalMilliseconds < timeout)
            {
                if (DataAvailable)
                {
                    idleCount = 0;
                    ret.Add(Convert.ToByte(device.ReadByte()));
                    received++;
                }
                else
                {
                    Thread.Sleep(10);
                    if (respOnTimeout && ++idleCount > 10)
                    {
                        break;
                    }
                }
            }
            return received;
        }
    }
}
