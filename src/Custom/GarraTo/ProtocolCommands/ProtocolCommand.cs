/*
 * Holds one protocol command as plain data: its Command text, a ResponseLength, a
 * ResponseOnTimeout flag and a Timeout. Both constructors only assign these four properties, with
 * no validation.
 */
using System;
using System.Collections.Concurrent;

namespace Custom.GarraTo.ProtocolCommands
{
    public class ProtocolCommand
    {
        #region Constructors
        /// <summary>
        /// Assigns the same defaults as the field initializers, so a new instance has an empty
        /// command, zeros and false.
        /// </summary>
        public ProtocolCommand()
        {
            this.Command = string.Empty;
            this.ResponseLength = 0;
            this.ResponseOnTimeout = false;
            this.Timeout = 0;
        }
        /// <summary>
        /// Values are stored as given, so a null cmd or a negative length or timeout is kept
        /// unchanged.
        /// </summary>
        public ProtocolCommand(String cmd, int respLength, bool respOnTOut, int tOut)
        {
            this.Command = cmd;
            this.ResponseLength = respLength;
            this.ResponseOnTimeout = respOnTOut;
            this.Timeout = tOut;
        }
        #endregion Constructors

        #region Member Variables
        /// <summary>
        /// These initializers run before either constructor body, which then overwrites them.
        /// </summary>
        private string cmd = string.Empty;
        private int _respLength = 0;
        private bool _respOnTOut = false;
        private int _tout = 0;
        #endregion Member Variables

        #region Properties
        public String Command
        {
            get { return cmd; }
            set { this.cmd = value; }
        }
        public int ResponseLength
        {
            get { return this._respLength; }
            set { this._respLength = value; }
        }
        public bool ResponseOnTimeout
        {
            get { return this._respOnTOut; }
            set { this._respOnTOut = value; }
        }
        public int Timeout
        {
            get { return this._tout; }
            set { this._tout = value; }
        }
        #endregion Properties
    }
}
