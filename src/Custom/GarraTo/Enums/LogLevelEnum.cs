/*
 * Two log detail levels; None comes first, so it has the value zero.
 */
namespace Custom.GarraTo.Enums
{
    public enum LogLevelEnum
    {
        None,
        Medium
    }
}
