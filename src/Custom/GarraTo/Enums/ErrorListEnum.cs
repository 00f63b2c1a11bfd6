/*
 * Numeric result codes, where zero means success and every other value marks a problem.
 */
namespace Custom.GarraTo.Enums
{
    public enum ErrorListEnum
    {
        OPERATION_OK = 0,
        /// <summary>
        /// Codes from 101 to 106 cover ports, logging and device replies.
        /// </summary>
        SERIAL_PORT_ALREADY_OPENED = 101,
        ETH_PORT_ALREADY_OPENED = 102,
        USB_PORT_ALREADY_OPENED = 103,
        UNABLE_TO_SEND_LOG_STRING = 104,
        NO_ANSWER_FROM_DEVICE = 105,
        PORT_NOT_OPENED = 106,
        /// <summary>
        /// A second range starts at 201; explicit values keep every number fixed.
        /// </summary>
        OPERATION_NOT_OK = 201,
        DEVICE_NOT_PLUGGED = 202,
        TIMEOUT = 203,
        WRONG_PARAMETER_VALUE = 204,
        OBJECT_NULL = 205,
        DEVICE_CLOSE = 206,
        LOG_DISABLE = 207
    }
}
