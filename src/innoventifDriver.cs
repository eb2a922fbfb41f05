using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Data;

namespace UCRecorder
{
    class innoventifDriver : IDriver
    {

        private FileSystemWatcher fswTmp, fswPmt, fswWav, fswVaw;

        private ConnectionUpdateEventHandler _ConnectionUpdate;

        private DevicesOfflineEventHandler _DevicesOffline;

        private DevicesOnlineEventHandler _DevicesOnline;

        private UpdateUCServerEventHandler _UpdateUCServer;

        private List<string> filenameFields;

        private Dictionary<String,int> innoBoxes;

        private Dictionary<string, Channel> calls = new Dictionary<string, Channel>();

        // Events
        public event ConnectionUpdateEventHandler ConnectionUpdate
        {
            add { _ConnectionUpdate += value; }
            remove
            {
                _ConnectionUpdate -= value;
            }
        }

        public event DevicesOfflineEventHandler DevicesOffline
        {
            add { _DevicesOffline += value; }
            remove
            {
                _DevicesOffline -= value;
            }
        }

        public event DevicesOnlineEventHandler DevicesOnline
        {
            add { _DevicesOnline += value; }
            remove
            {
                _DevicesOnline -= value;
            }
        }

        public event UpdateUCServerEventHandler UpdateUCServer
        {
            add { _UpdateUCServer += value; }
            remove
            {
                _UpdateUCServer -= value;
            }
        }



        public void Start()
        {
            //intialise devices
            foreach (KeyValuePair<string, int> kvp in innoBoxes)
            {
                // Every configured box is announced before the watchers start, so DriverSettings
                // must be set first and a handler attached to DevicesOnline, otherwise innoBoxes
                // or the delegate is null here.
                _DevicesOnline(this, new DevicesOnlineEventArgs(kvp.Key, kvp.Value));
            }


            Trace.WriteLine("innoventifDriver.Start", "driver");
            Trace.WriteLine("Watching for files in: " + this.path, "driver");
            // .tmp and .pmt files are recordings in progress: creation starts a call and the
            // rename to the finished name ends it.
            fswTmp = new FileSystemWatcher(path, "*.tmp");
            fswPmt = new FileSystemWatcher(path, "*.pmt");//to check for transfers
            fswTmp.IncludeSubdirectories = false;
            fswTmp.NotifyFilter = NotifyFilters.FileName;
            fswTmp.Renamed += new RenamedEventHandler(fsw_Renamed);
            fswTmp.Created += new FileSystemEventHandler(fsw_Created);

            fswTmp.EnableRaisingEvents = true;

            fswPmt.IncludeSubdirectories = false;
            fswPmt.NotifyFilter = NotifyFilters.FileName;
            fswPmt.Renamed += new RenamedEventHandler(fsw_Renamed);
            fswPmt.Created += new FileSystemEventHandler(fsw_Created);

            fswPmt.EnableRaisingEvents = true;

            // .wav and .vaw files are the converted results and are handled by fsw_New only.
            fswWav = new FileSystemWatcher(path, "*.wav");
            fswVaw = new FileSystemWatcher(path, "*.vaw");
            fswWav.IncludeSubdirectories = false;
            fswWav.NotifyFilter = NotifyFilters.FileName;
            fswWav.Created += new FileSystemEventHandler(fsw_New);

            fswWav.EnableRaisingEvents = true;

            fswVaw.IncludeSubdirectories = false;
            fswVaw.NotifyFilter = NotifyFilters.FileName;
            fswVaw.Created += new FileSystemEventHandler(fsw_New);

            fswVaw.EnableRaisingEvents = true;



        }

        public void PauseRecording(Channel ch, bool silence)
        {
            Trace.WriteLine(string.Format("Paused {0}.{1} ({2})", ch.Group,ch.Index,(silence?"silenced":"paused")),"driver");
            ConnectionUpdateEventArgs e = new ConnectionUpdateEventArgs();
            e.Connection = new Connection();
            e.Connection.Muted = "1";
            // Finds the first call id recorded on this channel. If none is found no event is
            // raised, so pausing an idle channel is silently ignored. The silence flag only
            // changes the trace text.
            lock (calls)
            {
                foreach (String id in calls.Keys)
                {
                    if (calls[id] == ch)
                    {
                        e.CallId = id;
                        break;
                    }
                }
            }
            if (!String.IsNullOrEmpty(e.CallId))
            {
                _ConnectionUpdate(this, e);
            }
        }

        public void ContinueRecording(Channel ch)
        {
            Trace.WriteLine(string.Format("Resumed {0}.{1}", ch.Group, ch.Index),"driver");
            ConnectionUpdateEventArgs e = new ConnectionUpdateEventArgs();
            e.Connection = new Connection();
            e.Connection.Muted = "0";
            // Same lookup as PauseRecording; resuming a channel with no active call raises
            // nothing.
            lock (calls)
            {
                foreach (String id in calls.Keys)
                {
                    if (calls[id] == ch)
                    {
                        e.CallId = id;
                        break;
                    }
                }
            }
            if (!String.IsNullOrEmpty(e.CallId))
            {
                _ConnectionUpdate(this, e);
            }
        }

        private void fsw_New(object sender, FileSystemEventArgs e)
        {
            Trace.WriteLine("File converted: " + e.Name, "driver");
            String newid = "";

            //replace filename ID field in filenameFormat with one that includes callid
            //usefull to extract call ids from renames 
            String id = Path.GetFileNameWithoutExtension(e.Name);
            String[] idparts = id.Split(' ');

            // The converted file's name is rebuilt into the name of the matching .tmp or .pmt file
            // by copying every field except the "%2o" one, which is replaced by "0". This only
            // finds the call if the temporary file carried "0" in that field.
            for (int i = 0; i < filenameFields.IndexOf("%2o"); i++)
            {
                newid += idparts[i] + " ";
            }
            newid += "0 ";
            for (int i = filenameFields.IndexOf("%2o") + 1; i < filenameFields.Count; i++)
            {
                newid += idparts[i] + " ";
            }
            // A .wav result maps back to a .tmp file and anything else (the .vaw watcher) maps
            // back to a .pmt file; the trailing space added by the loops is dropped first.
            if (e.Name.Substring(e.Name.Length - 3).ToLower() == "wav")
            {
                newid = newid.Substring(0, newid.Length - 1) + ".tmp";
            }
            else
            {
                newid = newid.Substring(0, newid.Length - 1) + ".pmt";
            }
            // Unknown names are ignored. conids is filled from outside through ConnectionIds, so a
            // converted file whose temporary name was never registered raises no update. The
            // watchers raise events on pool threads, so the id stays locked until its update is
            // raised, and the service frees it in that update.
            lock (conids)
            {
                if (!conids.ContainsKey(newid)) return;
                // The channel entry, where the rename handler has not removed it, is re-keyed from
                // the temporary name to the converted file name, so PauseRecording and
                // ContinueRecording can still find the call id. Add throws if the converted name
                // is already present.
                lock (calls)
                {
                    if (calls.ContainsKey(newid))
                    {
                        calls.Add(e.Name, calls[newid]);
                        calls.Remove(newid);
                    }
                }
                Connection c = new Connection();
                c.Id = conids[newid];
                c.State = ConnectionState.Idle;
                c.Filename = e.Name;
                // The update is reported under the temporary name as call id, with the new file
                // name in the connection.
                ConnectionUpdateEventArgs ea = new ConnectionUpdateEventArgs(c, newid);
                _ConnectionUpdate(this, ea);
            }

        }

        private void fsw_Created(object sender, FileSystemEventArgs e)
        {
            Trace.WriteLine("File created: " + e.Name, "driver");

            Connection c = new Connection();
            c.State = ConnectionState.Connected;
            c.Filename = e.Name;
            String id = Path.GetFileNameWithoutExtension(e.Name);
            String[] idparts = id.Split(' ');

            int i = filenameFields.IndexOf("%A-%2n-");
            // The row is the single character after the first '-' in the field matched by
            // "%A-%2n-", so a field "5-3-" yields row "3". That row must be a key in innoBoxes,
            // otherwise the lookup below throws.
            String row = idparts[i].Substring(idparts[i].IndexOf('-') + 1, 1);
            i = filenameFields.IndexOf("%1Px%B");
            int linesperace = innoBoxes[row] == 30 ? 30 : 2;
            // The slot index is the digit before 'x' times the lines per card plus the number two
            // characters after 'x', minus one; with 2 lines per card, a field "1x-2" gives 1*2+2-1
            // = 3. Only boxes registered with 30 channels use 30 lines per card, every other size
            // uses 2.
            int index = Convert.ToInt32(idparts[i].Substring(0, 1)) * linesperace + Convert.ToInt32(idparts[i].Substring(idparts[i].IndexOf('x') + 2)) - 1; //linesperace active lines per ace card
            
            // A channel with no device id leaves DeviceId unset but the call is still added and
            // reported.
            if (devids.ContainsKey(new Channel(row, index)))
            {
                c.DeviceId = devids[new Channel(row, index)];
            }
            i = filenameFields.IndexOf("%1g");
            c.CallerTel = idparts[i];
            // "Anonymous" in either number field, compared case-insensitively, is reported as an
            // empty number.
            if (c.CallerTel.Equals("Anonymous", StringComparison.CurrentCultureIgnoreCase))
            {
                c.CallerTel = "";
            }
            i = filenameFields.IndexOf("%U");
            c.CalledTel = idparts[i];
            if (c.CalledTel.Equals("Anonymous", StringComparison.CurrentCultureIgnoreCase))
            {
                c.CalledTel = "";
            }
            i = filenameFields.IndexOf("%1F");
            // Any direction text other than exactly "In" or "Out" gives Unknown.
            c.Direction = idparts[i] == "In" ? ConnectionDirection.Inbound : idparts[i] == "Out" ? ConnectionDirection.Outbound : ConnectionDirection.Unknown;

            // Add throws on a duplicate file name, so a second Created event for the same file
            // stops this handler before the update is raised.
            lock (calls)
            {
                calls.Add(c.Filename, new Channel(row, index));
            }

            Trace.WriteLine("New file causes call addition. There are now " + calls.Count, "calls");

            ConnectionUpdateEventArgs ea = new ConnectionUpdateEventArgs(c,e.Name);
            _ConnectionUpdate(this,ea);

        }

        private void fsw_Renamed(object sender, RenamedEventArgs e)
        {
            Trace.WriteLine("File completed: " + e.Name, "driver");

            // Only renames of files whose old name has a registered connection id are reported;
            // the connection is reported idle under the old name. As in fsw_New, the id stays
            // locked until its update is raised.
            lock (conids)
            {
                if (!conids.ContainsKey(e.OldName)) return;

                Connection c = new Connection();
                c.Id = conids[e.OldName];
                c.State = ConnectionState.Idle;
                c.Filename = e.Name;

                lock (calls)
                {
                    if (calls.ContainsKey(e.OldName))
                    {
                        Trace.WriteLine("disconnected causes call removal. There are now " + calls.Count, "calls");
                        calls.Remove(e.OldName);

                    }
                }

                ConnectionUpdateEventArgs ea = new ConnectionUpdateEventArgs(c,e.OldName);
                _ConnectionUpdate(this, ea);
            }



        }

        public void Stop()
        {
            Trace.WriteLine("innoventifDriver.Stop", "driver");
            fswTmp.EnableRaisingEvents = false;
            fswPmt.EnableRaisingEvents = false;
            fswWav.EnableRaisingEvents = false;
            fswVaw.EnableRaisingEvents = false;
            fswTmp.Created -= this.fsw_Created;
            fswPmt.Created -= this.fsw_Created;
            fswTmp.Dispose();
            fswPmt.Dispose();
            fswWav.Dispose();
            fswVaw.Dispose();
            //devices went offline
            foreach (KeyValuePair<string, int> kvp in innoBoxes)
            {
                // Every box is reported offline, so a handler must be attached to DevicesOffline.
                _DevicesOffline(this, new DevicesOfflineEventArgs(kvp.Key));
            }
        }

        /// <summary>
        /// Match call provides information of calls.
        /// We use the call id to modify the file name and add the extens to the call.
        /// </summary>
        /// <param name="p">The dbPacket cotaining the profile and call match information</param>
        public void SaveCTIData(UCClient.dbPacket p)
        {
            //this program can only do a matchcall
            if (!((string)p["Command", ""]).Equals("MatchCall"))
            {
                Trace.WriteLine("EyeSDN driver does not supporting live call matching","driver");
                return;
            }
            UCClient.dbPacket call = p.get_SubPacket("CALL", false);
            if (call == null) return;
            string exts = "";
            string filename = "";
            string id = "";
            foreach (UCClient.dbPacket con in call.get_SubPacket("Connections", false).SubPackets)
            {
                // The connection carrying a file name supplies the id and file; if several do, the
                // last one wins.
                if ((string)con["FILENAME", ""] != "")
                {
                    id = (string)con["ID", ""];
                    filename = (string)con["FILENAME", ""];
                }
                else if ((string)con["ClassType", ""] == "XC" && (string)con["CONTACTTEL", ""] != "")//ignore inner calls
                {
                    //might be extension or external connected number
                    exts += (string)con["CONTACTTEL", ""] + ",";
                }
            }
            // Nothing is renamed without both a file and at least one extension. The trailing
            // comma is then removed, so "201,202," becomes "201,202".
            if (exts == "" || filename == "") return;
            exts = exts.Substring(0, exts.Length - 1);
            
            //innoventif recorder stores the filename in static call folders, do not update if that is the case

            string fullname = Path.Combine(this.fswPmt.Path, filename);
            if (!File.Exists(fullname)) return;
            // Only names still holding the " - $$$ - " placeholder are renamed, which also stops a
            // file from being renamed twice.
            if (fullname.IndexOf(" - $$$ - ") == -1) return;
            // Every occurrence of the placeholder is replaced by the comma-separated extensions,
            // for example " - 201,202 - ".
            string newname = fullname.Replace(" - $$$ - ", " - " + exts + " - ");
            if (File.Exists(newname))
            {
                Trace.WriteLine("Cannot rename file, file with that name already exists", "driver");
                return;
            }
            Trace.WriteLine("Updating file '" + filename + "' to include exts: " + exts,"driver");
            try
            {
                // The server is only told the new file name once the move has succeeded; a failed
                // move is traced and nothing is reported.
                File.Move(fullname, newname);

                //update database table
                UpdateUCServerEventArgs ea = new UpdateUCServerEventArgs();
                ea.Entity = "CONNECTIONHISTORY";
                ea.Filter = new UCClient.dbFilter("Id=" + id);
                ea.Values = new UCClient.dbValues("Filename=" + Path.GetFileName(newname));
                _UpdateUCServer(this, ea);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Could not update '" + filename + ". Exception: " + ex.ToString(), "exception");
            }
        }




        public Dictionary<string, Guid> ConnectionIds
        {
            get
            {
                return conids;
            }
        }

        public Dictionary<Channel, Guid> DeviceIds
        {
            get
            {
                return devids;
            }
        }

        private Dictionary<String, Guid> conids = new Dictionary<String, Guid>();

        private Dictionary<Channel, Guid> devids = new Dictionary<Channel, Guid>();

        private RecorderSettings programsettings = new RecorderSettings();
        public RecorderSettings ProgramSettings
        {
            get { return programsettings; }
            set { programsettings = value; }
        }

        string path = "";
        /// <summary>
        /// Default file name template. Its space-separated fields are matched by exact text to find
        /// each value's position in a file name, so the handlers depend on the fields "%A-%2n-",
        /// "%1Px%B", "%1g", "%U", "%1F" and "%2o".
        /// </summary>
        string format = "%A-%2n- %1T %2T - From %1g To %U - %1F - %2o - $$$ - %1Px%B";
        string configFromReg = "software\\innoventif\\EyeSDN-USB";

        public UCClient.dbPacket DriverSettings
        {
            get
            {
                return new UCClient.dbPacket("DriverSettings", "ConfigureFromRegistry=" + this.configFromReg + ",RecPath=" + this.path + ",FilenameFormat=" + this.format);
            }
            set
            {
                // A non-empty registry path takes precedence; RecPath, FilenameFormat and the
                // boxes sub-packet are only read when ConfigureFromRegistry is empty.
                this.configFromReg = (string)value["ConfigureFromRegistry", "software\\innoventif\\EyeSDN-USB"];
                if (this.configFromReg == "")
                {
                    path = (string)value["RecPath", this.path];
                    format = (string)value["FilenameFormat", this.format];
                    // Boxes are added to any existing list, so setting these settings twice with
                    // the same box throws on the duplicate key.
                    if (innoBoxes == null) innoBoxes = new Dictionary<string, int>();
                    foreach (UCClient.dbPacket box in value.get_SubPacket("boxes", false).SubPackets)
                    {
                        innoBoxes.Add(box.get_Attribute("box", "0"), Convert.ToInt32(box.get_Attribute("channels", 0)));
                    }
                }
                else
                {
                    Microsoft.Win32.RegistryKey ikey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(this.configFromReg, false);
                    path = ikey.GetValue("Directory", "").ToString();
                    format = ikey.GetValue("Filename3", "").ToString();
                    innoBoxes = new Dictionary<string, int>();
                    foreach (String k in ikey.GetSubKeyNames())
                    {
                        Microsoft.Win32.RegistryKey ikeyBox = ikey.OpenSubKey(k, false);
                        // Only sub-keys with a QName are boxes. The first two characters of the
                        // key name, in any case (Mono's registry gives key names in lower case),
                        // give the channel count, and an unrecognised prefix leaves it at 0, which
                        // later gives 2 lines per card.
                        if (ikeyBox.GetValue("QName", "").ToString() != "")
                        {
                            int chan = 0;
                            switch (k.Substring(0, 2).ToUpper())
                            {
                                case "4S": chan = 8; break;
                                case "S0": chan = 2; break;
                                case "E1": chan = 30; break;
                                case "A2": chan = 2; break;
                                case "A8": chan = 8; break;

                            }
                            this.innoBoxes.Add(ikeyBox.GetValue("QName", "0").ToString(), chan);
                        }
                        ikeyBox.Close();
                    }
                    ikey.Close();
                }


                // Rebuilt on every settings change so the field positions always follow the
                // current format.
                filenameFields = new List<string>();
                filenameFields.AddRange(this.format.Split(new Char[] { ' ' }));


            }
        }

    }

    public class ConnectionUpdateEventArgs : EventArgs
    {
        public Connection Connection;
        public String CallId;

        public ConnectionUpdateEventArgs(Connection con, String callid)
        {
            this.Connection = con;
            this.CallId = callid;
        }

        public ConnectionUpdateEventArgs()
        {
        }
    }

    public class DevicesOnlineEventArgs : EventArgs
    {
        public String Group;
        public int ChannelCount;

        public DevicesOnlineEventArgs(String groupid, int channels)
        {
            this.Group = groupid;
            this.ChannelCount = channels;
        }
    }

    public class DevicesOfflineEventArgs : EventArgs
    {
        public String Group;

        public DevicesOfflineEventArgs(String groupid)
        {
            this.Group = groupid;
        }
    }

    public class UpdateUCServerEventArgs : EventArgs
    {
        public String Entity;
        public UCClient.dbFilter Filter;
        public UCClient.dbValues Values;
    }

    public enum ConnectionDirection
    {
        Empty,
        Inbound,
        Outbound,
        Unknown
    }

    public enum ConnectionState
    {
        Empty,
        Idle,
        Ringing,
        Ringback,
        Connected
    }

    public enum HyperEventType
    {
        Started,
        Alerted,
        Connected,
        Disconnected
    }

    public delegate void ConnectionUpdateEventHandler(object sender, ConnectionUpdateEventArgs e);
    public delegate void DevicesOfflineEventHandler(object sender, DevicesOfflineEventArgs e);
    public delegate void DevicesOnlineEventHandler(object sender, DevicesOnlineEventArgs e);
    public delegate void UpdateUCServerEventHandler(object sender, UpdateUCServerEventArgs e);

    interface IDriver
    {
        /// <summary>
        /// Driver initialisation occurs here
        /// </summary>
        void Start();

        /// <summary>
        /// release driver acquired resources here
        /// </summary>
        void Stop();

        event ConnectionUpdateEventHandler ConnectionUpdate;

        event DevicesOnlineEventHandler DevicesOnline;

        event DevicesOfflineEventHandler DevicesOffline;

        event UpdateUCServerEventHandler UpdateUCServer;

        Dictionary<String, Guid> ConnectionIds { get; }

        Dictionary<Channel, Guid> DeviceIds { get; }

        /// <summary>
        /// matches the call matched by the UC Server to open connections
        /// its output typically is used to add extens and phone numbers to the filename
        /// </summary>
        /// <param name="p">the UC server dbPacket containing the call, dialog and profile information</param>
        void SaveCTIData(UCClient.dbPacket p);

        /// <summary>
        /// Driver should communicate the DriverSettings dbPacket to UC Server
        /// </summary>
        UCClient.dbPacket DriverSettings { get; set; }

        /// <summary>
        /// Configuration of drivers and UCRecorder must be stored in program settings dbPacket
        /// </summary>
        RecorderSettings ProgramSettings { get; set; }

        /// <summary>
        /// pause the recording on a particular channel
        /// By default, Drivers should record silence (RecordSilence==false)
        /// SilenceRepalcement should be NULL, unless it's specifically set
        /// (to the a percentage value of silece, to prevent full silence recording, some people use 95)
        /// If RecordSilence is true, implement checks for maximum allowed silence based
        /// on general party.silencerecmaxwait and caller.silenceerecmaxwait setting in recorder.config
        /// by default, it will limit recording to 95% silence if not clear from the configuration
        /// </summary>
        /// <see cref="PauseRecording"/>
        /// <param name="channel">the channel identified by its group and index as strings</param>
        /// <param name="RecordSilence">default false, set to true when this channel's party record silence anyway</param>
        void PauseRecording(Channel channel, bool RecordSilence);

        /// <summary>
        /// continue recording on a particular channel
        /// </summary>
        /// <see cref="ContinueRecording"/>
        /// <param name="channel">the channel identified by its group and index as strings</param>
        void ContinueRecording(Channel channel);

    }
}
