using System.IO.Ports;
using Custom.Logging;
using System.Xml.Serialization;
using Custom.GarraTo.Tcp;

namespace Custom.GarraTo
{
    public partial class ComSerial
    {
    }
}
