/*
 * Holds CAN settings as plain mutable properties. Most values are kept as text with hex-style or
 * decimal defaults, and nothing here parses or checks them.
 */
using System.Collections.Generic;

namespace zalviNix.Controls
{
    public class CanSettings
    {
        /// <summary>
        /// Has no initializer, so it starts at 0, unlike the text fields.
        /// </summary>
        public int CanSpeed { get; set; }
        public string Identifier { get; set; } = "0x123";
        public string FrameIndex { get; set; } = "0x01";
        public string StartBit { get; set; } = "1";
        public string FrameCount { get; set; } = "0x01";
        public string MsgId { get; set; } = "0x1";
        public string SendData { get; set; } = "";
        public string SendInterval { get; set; } = "1000";
        public List<CanMessageItem> Messages { get; set; } = new List<CanMessageItem>();
    }
}
