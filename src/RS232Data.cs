/*
 * Defines the command states the bus reports and a plain record of one command's send, check and
 * timing fields.
 */
using System;

namespace DeviceBus
{
    public enum RS232CmdState
    {
        SendOK = 0,
        SendFailed,
        Received,
        ParseError,
        /// <summary>
        /// Ready is fixed at 5, so 4 has no name.
        /// </summary>
        Ready = 5,
        Sending,
        Running,
        Checking,
        RunError,
        Completed,
        Busy,
        Undefined,
    };

    public class RS232Data
    {
        public int address;
        public byte[] senddata;
        public int sendlength;

        public byte[] checkdata;
        public int checklength;
        public RS232CmdState state;
        public string msg;

        public DateTime lasttime;
        public int delay;
    }
}
