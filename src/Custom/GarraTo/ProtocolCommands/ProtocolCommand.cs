using System.Collections.Concurrent;

namespace Custom.GarraTo.ProtocolCommands
{
    public partial class ProtocolCommand
    {
    }
}
