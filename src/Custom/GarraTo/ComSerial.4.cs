using System.IO.Ports;
using System.Net.Sockets;
using Custom;
using Custom.Logging;
using System.Xml.Serialization;
using Custom.GarraTo.ProtocolCommands;

namespace Custom.GarraTo
{
    public partial class ComSerial
    {
    }
}
