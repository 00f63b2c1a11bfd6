/*
 * Names the three connection links: RS232 serial, Ethernet and USB.
 */
namespace Custom.GarraTo.Enums
{
    public enum ComunicationTypeEnum
    {
        RS232,
        Ethernet,
        USB
    }
}
