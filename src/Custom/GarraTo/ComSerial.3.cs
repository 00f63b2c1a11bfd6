using System.IO.Ports;
using System.Net.Sockets;

namespace Custom.GarraTo
{
    partial class ComSerial
    {
    }
}
