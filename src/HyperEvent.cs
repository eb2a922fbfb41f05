/*
 * Turns one semicolon-separated event record into a read-only object: the constructor is the only
 * place the fields are set, and the properties just return them. The text must have at least 16
 * fields and a '.' in the first one, or Split indexing and Substring throw. Numeric or date fields
 * that fail to parse fall back to defaults instead of throwing: version 0, start 2000-01-01, unit
 * and port -1, direction 0 (Inbound).
 */
using System;

namespace UCRecorder
{
    public class HyperEvent
    {
        private int apiver;
        private int enginever;
        private DateTime start;
        private string file;
        private DateTime etime;
        private HyperEventType etype;
        private string sig;
        /// <summary>
        /// Already includes the unitOffset passed to the constructor, unless parsing failed and it
        /// holds -1.
        /// </summary>
        private int unit;
        private int port;
        /// <summary>
        /// Raw direction code; Direction only checks whether it is zero.
        /// </summary>
        private int dirn;
        private string cli;
        private string ddi;
        private string msga;
        private string msgb;
        private string msgc;
        private string info;

        public int APIVersion
        {
            get { return apiver; }
        }
        public int EngineVersion
        {
            get { return enginever; }
        }
        public DateTime Started
        {
            get { return start; }
        }

        public string Filename
        {
            get { return file; }
        }

        public DateTime EventTime
        {
            get { return etime; }
        }
        public HyperEventType EventType
        {
            get { return etype; }
        }
        public string DeviceSignature
        {
            get { return sig; }
        }
        public int Unit
        {
            get { return unit; }
        }
        public int Port
        {
            get { return port; }
        }
        public ConnectionDirection Direction
        {
            get
            {
                // Any nonzero code, negative ones included, maps to Outbound; 0 or an unparseable
                // field gives Inbound.
                if (dirn != 0) return ConnectionDirection.Outbound;
                return ConnectionDirection.Inbound;
            }
        }
        public string CLI
        {
            get { return cli; }
        }
        public string DDI
        {
            get { return ddi; }
        }
        public string MsgA
        {
            get { return msga; }
        }
        public string MsgB
        {
            get { return msgb; }
        }
        public string MsgC
        {
            get { return msgc; }
        }
        public string Info
        {
            get { return info; }
        }

        public HyperEvent(string eventText)
            : this(eventText, 0)
        {
        }
        /// <summary>
        /// unitOffset is added to a successfully parsed unit. For example, unit "3" with offset 100
        /// gives 103, while an unparseable unit stays -1 without the offset.
        /// </summary>
        public HyperEvent(string eventText, int unitOffset)
        {
            // Text consists of:
            // 1 - API version.Revision
            // 2 - Started date (yyyy-mm-dd)
            // 3 - Started time (hh:mm:ss.tttt)
            // 4 - Filename
            // 5 - Event Milliseconds from started
            // 6 - Event type: -1=Conn Started / -2=Alerted / -3=Connected / other = Disconnected
            // 7 - Device Signature
            // 8 - Unit
            // 9 - Port
            // 10 - Connection Direction
            // 11 - CLI
            // 12 - DDI
            // 13 - Message A
            // 14 - Message B
            // 15 - Message C
            // 16 - Info

            string[] bits;
            double millis;

            // Array indexes 0 to 15 match items 1 to 16 in the list above, so bits[5] is the event
            // type and bits[4] the milliseconds.
            bits = eventText.Split(';');

            // 1
            if(!int.TryParse(bits[0].Substring(0, bits[0].IndexOf('.')), out apiver))
                apiver = 0;
            // For a first field "2.7", the text before the dot gives API version 2 and the text
            // after it gives engine version 7.
            if (!int.TryParse(bits[0].Substring(bits[0].IndexOf('.') + 1), out enginever))
                enginever = 0;
            // 2 and 3
            if (!DateTime.TryParse(bits[1] + " " + bits[2], out start))
                start = new DateTime(2000, 1, 1);
            // 4
            file = bits[3];
            // 5 and 6
            switch (bits[5])
            {
                // A Started event ignores the millisecond field and takes the start time itself.
                case "-1":
                    etime = start;
                    etype = HyperEventType.Started;
                    break;
                case "-2":
                    // If the offset won't parse, the elapsed time from Started to the moment of
                    // construction is used, so the event time becomes roughly the current local
                    // time. With a start of 10:00:00 and "1500", the event time is 10:00:01.5.
                    if(!double.TryParse(bits[4], out millis))
                        millis = DateTime.Now.Subtract(start).TotalMilliseconds;
                    etime = start.AddMilliseconds(millis);
                    etype = HyperEventType.Alerted;
                    break;
                case "-3":
                    if (!double.TryParse(bits[4], out millis))
                        millis = DateTime.Now.Subtract(start).TotalMilliseconds;
                    etime = start.AddMilliseconds(millis);
                    etype = HyperEventType.Connected;
                    break;
                // Any type code other than -1, -2 or -3, including an empty field, is treated as
                // Disconnected.
                default:
                    if (!double.TryParse(bits[4], out millis)) 
                        millis = DateTime.Now.Subtract(start).TotalMilliseconds;
                    etime = start.AddMilliseconds(millis);
                    etype = HyperEventType.Disconnected;
                    break;
            }
            // 7
            sig = bits[6];
            // 8
            if (!int.TryParse(bits[7], out unit)) unit = -1;
            else unit = unit + unitOffset;  // Combine Board Num and Unit Num
            // 9
            if (!int.TryParse(bits[8], out port)) port = -1;
            
            // 10
            if (!int.TryParse(bits[9], out dirn)) dirn = 0;
            // 11
            cli = bits[10];
            // 12
            ddi = bits[11];
            // 13
            msga = bits[12];
            // 14
            msgb = bits[13];
            // 15
            msgc = bits[14];
            // 16
            info = bits[15];
        }
    }
}
