/*
 * Selects between two protocol variants: CustomDLL is zero and Custom is one.
 */
namespace Custom.GarraTo.Enums
{
    public enum ProtocolTypeEnum
    {
        CustomDLL,
        Custom
    }
}
