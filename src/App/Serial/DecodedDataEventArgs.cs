/*
 * Event arguments carrying one of three connection states, which the constructor copies into a
 * private field.
 */
using System;
namespace App.Serial
{
    sealed partial class DecodedDataEventArgs : EventArgs
    {
        internal enum StatusKind
        {
            Closed,
            Connected,
            Disconnected
        }

        StatusKind status;

        public DecodedDataEventArgs(StatusKind e)
        {
            status = e;
        }
    }
}
