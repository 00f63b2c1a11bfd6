using System.IO.Ports;
using System.Xml.Serialization;

namespace Custom.GarraTo
{
    partial class ComSerial
    {
    }
}
