using System;

namespace zalviNix.Controls
{
    /// <summary>
    /// Payload of every command the control raises: the command kind plus its JSON body.
    /// </summary>
    public class PowerAmpControlEventArgs : EventArgs
    {
        public PowerAmpCommandType CommandType { get; set; }
        public string JsonData { get; set; }
    }
}
