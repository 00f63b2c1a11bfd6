using System.IO.Ports;
using System.Net.Sockets;
using Custom.Logging;

namespace Custom.GarraTo
{
    public partial class ComSerial
    {
    }
}
