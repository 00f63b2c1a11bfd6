using System;
using System.IO.Ports;
using Custom.GarraTo;
using Custom.GarraTo.Enums;
using Custom.GarraTo.PrinterCodePages;

namespace Example
{
    /// <summary>
    /// A caller's part: [--custom] [--east] (serial PORTNAME | eth HOST PORT | usb MODEL) COMMAND...
    /// or usb-list.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            SerialDevice device = new SerialDevice();
            device.CharACK = '+';
            device.CharNACK = '-';
            device.CharSTX = '<';
            device.CharETX = '>';

            int next = 0;
            for (; next < args.Length && args[next].StartsWith("--"); next++)
            {
                if (args[next] == "--custom")
                    device.CurrentProtocol = ProtocolTypeEnum.Custom;
                else if (args[next] == "--east")
                    device.EncodingType = EncodingTypeEnum.EstEurope;
            }

            if (next < args.Length && args[next] == "usb-list")
            {
                foreach (string model in device.USBPrinterList)
                    Console.WriteLine(model);
                return 0;
            }

            int result;
            if (next + 1 < args.Length && args[next] == "serial")
            {
                result = device.CEFOpen(19200, 7, StopBits.One, Parity.Odd, args[next + 1], Handshake.None, false, false);
                next += 2;
            }
            else if (next + 2 < args.Length && args[next] == "eth")
            {
                result = device.CEFOpenEth(args[next + 1], int.Parse(args[next + 2]));
                next += 3;
            }
            else if (next + 1 < args.Length && args[next] == "usb")
            {
                result = device.CEFOpenUSB(args[next + 1]);
                next += 2;
            }
            else
            {
                Console.Error.WriteLine("usage: [--custom] [--east] (serial PORTNAME | eth HOST PORT | usb MODEL) COMMAND... | usb-list");
                return 2;
            }
            Console.WriteLine($"open: {result}");
            if (result != 0)
                return 1;

            for (; next < args.Length; next++)
            {
                string response;
                int written = device.CEFWrite(args[next]);
                int read = device.CEFRead(args[next], out response);
                Console.WriteLine($"write: {written} read: {read} response: {response}");
            }
            Console.WriteLine($"close: {device.CEFClose()}");
            return 0;
        }
    }
}
