/*
 * Declares the callback shape that receives decoded data events along with their sender.
 */
namespace App.Serial
{
    delegate void NotificationHandler(System.Object sender, DecodedDataEventArgs e);
}
