using System.IO.Ports;
using System.Net.Sockets;
using Custom;
using System.Xml.Serialization;
using Custom.GarraTo.ProtocolCommands;

namespace Custom.GarraTo
{
    partial class ComSerial
    {
    }
}
