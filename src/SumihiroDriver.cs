/*
 * Drives a recording engine over a line-based TCP text protocol, turning its replies and call
 * events into device and connection updates. Start launches hyperMain on a background thread.
 * hyperMain connects to server:port, trying again no sooner than ten seconds after each attempt.
 * Each connection gets a fresh command queue and a hyperWriter thread, and every line read is
 * handed to processHyperText. PauseRecording, ContinueRecording, SaveCTIData and the device walk
 * queue commands through hyperEnqueue, and the writer drains them using Monitor wait and pulse on
 * the queue. Call events on the reader thread fill and empty the channel-keyed calls table, which
 * SaveCTIData searches by file name.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using UCClient;

namespace UCRecorder
{
	internal class SumihiroDriver : IDriver
	{
		#region declarations
		/// <summary>
		/// One active call. Its Filename serves as the call id: it becomes CallId in mute replies,
		/// and SaveCTIData matches on it.
		/// </summary>
		private class HyperCall
		{
			public Channel HyperChannel;
			public string Filename = "";
		}
		
		/// <summary>
		/// Added to every device number from DeviceInfo replies and passed to HyperEvent. For
		/// example, device 0 with an offset of 4 is reported as unit "4".
		/// </summary>
		private int unitOffset = 0;
		/// <summary>
		/// Shared by the reader and writer threads. Clearing it ends both loops the next time they
		/// check it.
		/// </summary>
		private bool hyperRunning;
		/// <summary>
		/// Replaced with a new queue on each connection. The writer and hyperEnqueue lock on this
		/// queue object and wait and pulse on it.
		/// </summary>
		private Queue apiQueue;
        #endregion
		#region events
        public event ConnectionUpdateEventHandler ConnectionUpdate;
        public event DevicesOfflineEventHandler DevicesOffline;
        public event DevicesOnlineEventHandler DevicesOnline;
        public event UpdateUCServerEventHandler UpdateUCServer;
		#endregion
		
		#region public interface
        /// <summary>
        /// server and port are read at every connection attempt, so changes made through
        /// DriverSettings apply from the next reconnect. A port that is not numeric makes each
        /// attempt fail inside hyperMain's try.
        /// </summary>
        string server = "127.0.0.1";
        string port = "8778";

        /// <summary>
        /// Changed only on the reader thread, under a lock on it, as SaveCTIData reads it from the
        /// UC Server's thread.
        /// </summary>
        Dictionary<Channel, HyperCall> calls = new Dictionary<Channel, HyperCall>();

		/// <summary>
		/// Returns at once, and the connection is made on the background thread. Because the thread
		/// is a background thread, it does not keep the process alive.
		/// </summary>
		public void Start()
		{
		    try
		    {
                Trace.WriteLine("RetellDriver.Start", "driver");
                hyperRunning = true;
                Thread hyperthread = new Thread(hyperMain);
                hyperthread.IsBackground = true;
                hyperthread.Name = "SumihiroDriver";
                hyperthread.Start();
            }
            catch (Exception ex)
            {
            	Trace.WriteLine("Exception in SumihiroDriver.Start: " + ex.Message, "exception");
            }
        }
		
		/// <summary>
		/// Wakes the writer so it can see the cleared flag. The reader thread does not wake here:
		/// it leaves only after its current ReadLine returns a line or end of stream.
		/// </summary>
		public void Stop()
		{
			Trace.WriteLine("SumihiroDriver.Stop", "driver");
			hyperRunning = false;
            if (apiQueue != null)
            {
                lock (apiQueue)
                {
                    Monitor.PulseAll(apiQueue);
                }
            }
		}
		
		/// <summary>
		/// Sends, for example, HyperEngine.RecordSilence=[3;7] for group 3, index 7. The engine's
		/// reply sets the connection's Muted value in processHyperText.
		/// </summary>
		public void PauseRecording(Channel ch, bool silence)
        {
			Trace.WriteLine(String.Format("Pausing {0}.{1} ({2})", ch.Group, ch.Index, silence ? "silencing" : "pausing"), "driver");
            hyperEnqueue(String.Format("HyperEngine.Record{0}=[{1};{2}]", silence ? "Silence" : "Pause", ch.Group, ch.Index));
        }
		
		/// <summary>
		/// An ACK reply to this command is reported as Muted "0", and any other reply as "1".
		/// </summary>
		public void ContinueRecording(Channel ch)
        {
            Trace.WriteLine(String.Format("Resuming {0}.{1}", ch.Group, ch.Index), "driver");
            hyperEnqueue(String.Format("HyperEngine.RecordResume=[{0};{1}]", ch.Group, ch.Index));
        }		

		#endregion
		
		#region internal methods
        private Dictionary<string,Guid> conids = new Dictionary<string,Guid>();
        /// <summary>
        /// Callers fill this table, keyed by the channel's string form. processHyperText reads it
        /// to give each connection update its id.
        /// </summary>
        public Dictionary<string, Guid> ConnectionIds
        {
        	get
        	{
        		return conids;
        	}
        }
        
        private Dictionary<Channel, Guid> devids = new Dictionary<Channel, Guid>();
        /// <summary>
        /// Callers fill this table, keyed by Channel. A channel with no entry is traced as a
        /// missing device, and its update leaves DeviceId unset.
        /// </summary>
        public Dictionary<Channel, Guid> DeviceIds
        {
        	get
        	{
        		return devids;
        	}
        }

        /// <summary>
        /// Runs once per connection. It returns when Stop wakes it, when hyperMain wakes it once the
        /// connection's stream is closed, or when a write fails.
        /// </summary>
        private void hyperWriter(object streamWriter)
        {
            // The writer is handed the connection's own StreamWriter. Once hyperMain closes that
            // stream, CanWrite turns false and this loop returns.
            StreamWriter sw = (StreamWriter)streamWriter;
            while (hyperRunning)
            {
                string cmd = "";
                lock (apiQueue)
                {
                    Trace.WriteLine("Waiting for commands", "driver");
                    if (apiQueue.Count == 0 && sw.BaseStream.CanWrite)
                    {
                        // The count is checked first so that commands queued while the lock was
                        // free are written without waiting. Stop pulses the queue so this wait
                        // returns and the thread sees hyperRunning is false, and hyperMain pulses
                        // it once the connection's stream is closed.
                        Monitor.Wait(apiQueue);
                    }

                    // Also covers a wake-up from hyperMain after the stream was closed. Queued
                    // commands are then dropped, not written.
                    if (hyperRunning == false || !sw.BaseStream.CanWrite)
                        return;

                    try
                    {
                        // The whole queue is written while the lock is held, so hyperEnqueue
                        // callers wait until the drain ends. Each command is one line, flushed on
                        // its own.
                        while (apiQueue.Count > 0)
                        {
                            cmd = apiQueue.Dequeue().ToString();
                            Trace.WriteLine("Write: " + cmd, "driver");
                            sw.WriteLine(cmd);
                            sw.Flush();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed write ends this writer for good. The connection gets no new
                        // writer until hyperMain reconnects.
                        Trace.WriteLine("Command writer exception: " + ex.Message, "driver");
                        return;
                    }
                    Monitor.PulseAll(apiQueue);
                }
            }
            Trace.WriteLine("Command writer thread exiting", "driver");
        }

        /// <summary>
        /// Drops the command if called before hyperMain has created the first queue, as commands
        /// queued against a dropped connection are dropped.
        /// </summary>
        private void hyperEnqueue(string cmd)
        {
            if (apiQueue == null)
                return;
            lock (apiQueue)
            {
                Trace.WriteLine("Command enqueue: " + cmd, "driver");
                apiQueue.Enqueue(cmd);
                Trace.WriteLine("Command queue is now " + apiQueue.Count, "driver");
                // Wakes the writer if it is waiting on an empty queue.
                Monitor.PulseAll(apiQueue);
            }
        }
        
        
        void hyperMain()
        {
            DateTime lastLogon = DateTime.Now;
            TcpClient hyperTcp = null;
            while (hyperRunning)
            {
                // lastLogon starts at the current time, so the first attempt is immediate. Because
                // the next time is set before connecting, attempts are at least ten seconds apart
                // even when the connect fails at once.
                if (lastLogon <= DateTime.Now && hyperRunning)
                {
                    lastLogon = DateTime.Now.AddSeconds(10);
                    
                    Trace.WriteLine(String.Format("Initialize connection to {0}:{1}...", server, port), "driver");

                    try
                    {
                        hyperTcp = new TcpClient(server, Convert.ToInt32(port));
                        // A new queue is made for each connection, so commands queued against a
                        // dropped connection are not sent. The writer thread of the previous
                        // connection has returned once that connection ended.
                        apiQueue = Queue.Synchronized(new Queue());
                        
                        NetworkStream ns = hyperTcp.GetStream();
                        StreamReader sr = new StreamReader(ns);
                        StreamWriter sw = new StreamWriter(ns);
                        
                        Thread writerThread = new Thread(hyperWriter);
                        writerThread.Name = "hyperWriter";
                        writerThread.IsBackground = true;
                        writerThread.Start(sw);
                        
                        // Starts the device walk at device 0. Each DeviceInfo ACK queues a request
                        // for the next number.
                        hyperEnqueue("HyperEngine.DeviceInfo=[0]");
                        
                        
                        // ReadLine returns null at end of stream, which ends this connection as
                        // well.
                        while (hyperRunning && hyperTcp.Connected)
                        {
                            string str;
                            str = sr.ReadLine();
                            if (str == null)
                                break;
                            if (!String.IsNullOrEmpty(str))
                            {
                                // Any exception thrown while handling a line, from parsing or from
                                // an event handler, reaches the catch below. That drops the
                                // connection and leads to a reconnect.
                                Trace.WriteLine(String.Format("Read: {0}", str), "driver");
                                // processs it...
                                processHyperText(str);
                            }
                        }
                        
                        Trace.WriteLine(String.Format("Reset. Running: {0}. Connected: {1}", hyperRunning, hyperTcp.Connected), "driver");
                        
                        // Closing the reader also closes the network stream. The writer then sees
                        // CanWrite false and returns.
                        sr.Close();
                        // Wakes the writer, which returns as its stream is now closed.
                        lock (apiQueue)
                        {
                            apiQueue.Clear();
                            Monitor.PulseAll(apiQueue);
                        }
                        hyperTcp.Client.Close(1000);
                        hyperTcp.Close();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("HyperEngine exception: " + ex.Message, "driver");

                        // The same cleanup as after a normal disconnect, so the writer thread
                        // returns in this case too.
                        if (hyperTcp != null)
                        {
                            if (hyperTcp.Client != null)
                                hyperTcp.Client.Close();
                            hyperTcp.Close();
                        }
                        if (apiQueue != null)
                        {
                            lock (apiQueue)
                            {
                                apiQueue.Clear();
                                Monitor.PulseAll(apiQueue);
                            }
                        }
                    }
                }
            }
            Trace.WriteLine("Driver is exiting.", "driver");
        }
        
        private void processHyperText(string text)
        {
            if (text.StartsWith("HyperEngine."))
            {
                // The 24 characters of HyperEngine.DeviceInfo=[ and the 5 of ].ACK are cut off.
                // For example, ...=[2;D;X;30;UP;E;4;1].ACK yields the fields 2, D, X, 30 and so
                // on. A reply that is not an ACK is neither handled nor answered, which ends the
                // walk.
                if (text.StartsWith("HyperEngine.DeviceInfo=["))
                {
                    if (text.EndsWith("].ACK"))
                    {
                        string[] s = text.Substring(24, text.Length - 29).Split(';');
                        /*
		0 = Device
		1 = Type [A|D|I]
		2 = SerialNumber
		3 = Channels
		4 = Status [INIT|DOWN|OOS|UP]
		5 = Expiration Date
		6 = Version.Major
		7 = Version.Minor.
                         * */
                        Trace.WriteLine(String.Format("Device {0}: Type={1}v{2}. Channels={3}", s[0], s[1], s[6], s[3]), "driver");
                        // Asks for the next device number, so devices are listed one by one until
                        // one is not ACKed.
                        hyperEnqueue(String.Format("HyperEngine.DeviceInfo=[{0}]", int.Parse(s[0]) + 1));       // Get next device
                        
                        // Now, populate device ID list
                        DevicesOnline(this, new DevicesOnlineEventArgs((Convert.ToInt32(s[0]) + unitOffset).ToString(),int.Parse(s[3])));
                        return;
                    }
                }
                else
                {
                    ConnectionUpdateEventArgs e = new ConnectionUpdateEventArgs();
                    // Other replies carry the channel between "=[" and "].". For example,
                    // HyperEngine.RecordSilence=[3;7].ACK gives "3;7".
                    if (!text.StartsWith("HyperEngine.InjectData=["))
                    {
                        // [RecordPause|RecordPauseFinished|RecordResume|RecordResumeFinished|RecordSilence|RecordSilenceFinished]
                        string channel = text.Substring(text.IndexOf("=[") + 2, text.IndexOf("].") - text.IndexOf("=[") - 2);
                        // Splits at the first semicolon into group "3" and index 7. The call with
                        // an equal channel supplies CallId.
                        Channel incomingInfo = new Channel(channel.Substring(0, channel.IndexOf(';')), int.Parse(channel.Substring(channel.IndexOf(';') + 1)));
                        foreach (HyperCall call in calls.Values)
                        {
                            if (call.HyperChannel.Equals(incomingInfo))
                            {
                                e.CallId = call.Filename;
                                break;
                            }
                        }
                        
                        // A known call whose channel has no connection id registered is ignored
                        // as an unknown one.
                        if (e.CallId != null && conids.ContainsKey(incomingInfo.ToString()))
                        {
                            e.Connection = new Connection(conids[incomingInfo.ToString()]);
                            // A silence ACK means muted ("1"). A resume ACK means unmuted ("0").
                            // Non-ACK replies give the opposite value, and pause replies leave
                            // Muted unset.
                            if (text.StartsWith("HyperEngine.RecordSilence=["))
                            {
                                e.Connection.Muted = text.EndsWith("].ACK") ? "1" : "0";
                            }
                            if (text.StartsWith("HyperEngine.RecordResume=["))
                            {
                                e.Connection.Muted = text.EndsWith("].ACK") ? "0" : "1";
                            }
                        }
                        else
                        {
                            Trace.WriteLine("Ignoring mute response (unknown call)", "driver");
                        }
                    }
                    // Raised for every reply that is not a DeviceInfo reply, InjectData replies
                    // included. For unknown calls, CallId and Connection stay unset.
                    ConnectionUpdate(this, e);
                    return;
                }
            }
            else
            {
                // Normal event
                HyperEvent evt = new HyperEvent(text,this.unitOffset);
                
                Trace.WriteLine(String.Format("Event on {0}.{1}: {2} from {3} to {4}", evt.Unit, evt.Port, evt.EventType, evt.CLI, evt.DDI), "driver");

                // Calls are keyed by unit and port, with the offset already applied by HyperEvent.
                Channel ch = new Channel(evt.Unit.ToString(), evt.Port);
                if (evt.EventType != HyperEventType.Disconnected)
                {
                    // This is the only thread that adds or removes calls, so checking without the
                    // lock cannot race with another insert.
                    if (!calls.ContainsKey(ch))
                    {
                        lock (calls)
                        {
                            calls.Add(ch, new HyperCall());
                            // The file name is taken from the first event for the channel. Later
                            // events for the same call do not change it.
                            calls[ch].Filename = evt.Filename;
                            calls[ch].HyperChannel = ch;
                        }
                        Trace.WriteLine(String.Format("Event {0} causes call addition. There are now {1} calls", evt.EventType, calls.Count), "calls");
                    }
                    else
                    {
                        Trace.WriteLine(String.Format("Event {0} for known call", evt.EventType), "calls");
                    }
                }
                else
                {
                    // A Disconnected event for a channel with no call is only traced, but its Idle
                    // update is still raised below.
                    if (calls.ContainsKey(ch))
                    {
                        lock (calls)
                        {
                            calls.Remove(ch);
                        }
                        Trace.WriteLine("Disconnected causes call removal. There are now " + calls.Count, "calls");
                    }
                    else
                    {
                        Trace.WriteLine(String.Format("Disconnected unknown call {0}. Ignoring", evt.Filename), "calls");
                    }
                }
                
                
                Connection c = new Connection();
                // Guid.Empty when no connection id is registered for the channel.
                c.Id = ConnectionIds.ContainsKey(ch.ToString()) ? ConnectionIds[ch.ToString()] : Guid.Empty;
                c.CalledTel = evt.DDI;
                c.CallerTel = evt.CLI;
                Trace.WriteLine("Searching for " + ch.ToString() + " in " + DeviceIds.Count + " devices...", "driver");
                if (DeviceIds.ContainsKey(ch))
                {
                	c.DeviceId = DeviceIds[ch];
                	Trace.WriteLine(String.Format("Found device {0}", c.DeviceId), "driver");
                }
                else
                {
                		Trace.WriteLine("WARNING: Could not find device!", "driver");
                }
                c.Direction = evt.Direction;
                c.Filename = evt.Filename;
                // Started gives Ringback for outbound and Ringing for other directions. Alerted
                // gives Ringback, Connected gives Connected, Disconnected gives Idle, and any
                // other event type gives Empty.
                switch (evt.EventType)
                {
                    case HyperEventType.Started:
                        if (c.Direction == ConnectionDirection.Outbound)
                            c.State = ConnectionState.Ringback;
                        else
                            c.State = ConnectionState.Ringing;
                        break;
                    case HyperEventType.Alerted:
                        c.State = ConnectionState.Ringback;
                        break;
                    case HyperEventType.Connected:
                        c.State = ConnectionState.Connected;
                        break;
                    case HyperEventType.Disconnected:
                        c.State = ConnectionState.Idle;
                        break;
                    default:
                        c.State = ConnectionState.Empty;
                        break;
                }
                // The channel's string form goes with the update, in the same form as the
                // ConnectionIds keys.
                ConnectionUpdateEventArgs ea = new ConnectionUpdateEventArgs(c, ch.ToString());
                ConnectionUpdate(this, ea);
            }
        }
        

        #endregion

		#region extra methods
        public void SaveCTIData(dbPacket p)
        {
        	try
        	{
            // Any exception in this method, such as one from reading the packet, is traced and
            // swallowed, so the UC Server's thread never sees it.
            if (p.get_Value("Command", "").Equals("MatchCall"))
            {
                Trace.WriteLine("Warning: Hyper driver does not support dead call matching", "driver");
            }
            else
            {
                // Look for the relevant info in the packet
                string extnlist = "";
                string filename = "";
                dbPacket callPacket = p.get_SubPacket("CALL", false);
                if (callPacket == null)
                    return;

                dbPacket conPacket = callPacket.get_SubPacket("Connections", false);
                foreach (dbPacket pp in conPacket.SubPackets)
                {
                    // An entry with a FILENAME is not checked as an extension. When several
                    // entries have one, the last wins.
                    if (pp.get_Value("FILENAME", "").ToString() != "")
                    {
                        // Found call id. 
                        filename = pp.get_Value("FILENAME", "").ToString();
                    }
                    else if (pp.get_Value("ClassType", "").ToString() == "XC" && pp.get_Value("CONTACTTEL", "").ToString() != "")
                    {
                        // Two XC entries with 201 and 202 give "201,202,", trailing comma
                        // included.
                        extnlist += pp.get_Value("CONTACTTEL", "").ToString() + ",";
                    }
                }

                if (extnlist != "" && filename != "")
                {
                    // Ok, now we have to find a match for this call in the calls table
                    Channel ch = null;
                    lock (calls)
                    {
                        foreach (HyperCall call in calls.Values)
                        {
                            // Case-insensitive. The loop does not stop early, so if two calls
                            // share the file name, the last one found is used.
                            if (call.Filename.Equals(filename, StringComparison.CurrentCultureIgnoreCase))
                                ch = call.HyperChannel;
                        }
                    }

                    if (ch != null)
                    {
                        Trace.WriteLine(String.Format("Injecting extns {0} into call on {1}.{2}", extnlist, ch.Group, ch.Index), "driver");
                        // For group 3, index 7 and the list above, this sends
                        // HyperEngine.InjectData=3;7;2;201,202,.
                        hyperEnqueue(String.Format("HyperEngine.InjectData={0};{1};2;{2}", ch.Group, ch.Index, extnlist));
                    }
                    else
                    {
                        // No active call has that file name, for example because its Disconnected
                        // event has already removed it.
                        Trace.WriteLine("Ignoring extn info message, too late, call has finished.", "driver");
                    }
                }
            }
        	}
        	catch (Exception ex)
        	{
        		Trace.WriteLine("Exception in SumihiroDriver.SaveCTIData: " + ex.Message, "exception");
        	}
        }

        public dbPacket DriverSettings
        {
            get
            {
                return new dbPacket("DriverSettings", String.Format("HyperIP={0},HyperPort={1},HyperUnitOffset={2}", server, port, unitOffset));
            }
            set
            {
                // A missing key keeps the current value, since that value is passed as the
                // default.
                server = value.get_Value("HyperIP", server).ToString();
                port = value.get_Value("HyperPort", port).ToString();
                // A value that is not an integer throws to the caller. By then, server and port
                // have already been changed.
                unitOffset = Convert.ToInt32(value.get_Value("HyperUnitOffset", unitOffset).ToString());
            }
        }

		#endregion
		
        RecorderSettings programsettings = new RecorderSettings();
		public RecorderSettings ProgramSettings
		{
			get
			{
				return programsettings;
			}
			set
			{
				programsettings = value;
			}
			
		}
	}
}
