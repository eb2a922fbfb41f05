/*
 * Picks a driver from the drivertype setting, wires its events, opens the UC Server link and sends
 * the driver's default settings; the DriverSettings packet that comes back is stored on the driver
 * and starts it. Driver events become UC Server updates: devices coming online or going offline
 * become DEVICE rows under fresh Guids, and call updates get a connection id per call id. Call
 * updates wait in pendingUpdates for the combining timeout, merging any later updates for the same
 * id, and are then sent as one CONNECTION update. Packets from the UC Server arrive on the link's
 * reader thread and become driver calls. OnStop stops the driver, sends whatever is still pending
 * at once, then closes the link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using UCClient;
using UCRecorder.Properties;

namespace UCRecorder
{
    /// <summary>
    /// The UCRecorder service: runs the driver named by the settings and passes its devices and
    /// calls to the UC Server, and the UC Server's requests to the driver.
    /// </summary>
    public class RecorderService : ServiceBase
    {
        /// <summary>
        /// A connection update waiting for the combining timeout to pass.
        /// </summary>
        private class PendingUpdate
        {
            /// <summary>
            /// The merged state so far; later updates for the same id are folded into this object.
            /// </summary>
            public Connection Connection;
            /// <summary>
            /// One-shot timer that calls sendPending with the connection id as its state.
            /// </summary>
            public Timer Timer;
        }

        /// <summary>
        /// Owns the DeviceIds and ConnectionIds maps that this class fills and locks.
        /// </summary>
        private IDriver driver;
        private UCConnection ucConnection;
        /// <summary>
        /// Keyed by connection id. Driver event threads and timer callbacks both use it, so every
        /// access takes a lock on the dictionary itself.
        /// </summary>
        private Dictionary<Guid, PendingUpdate> pendingUpdates = new Dictionary<Guid, PendingUpdate>();

        public RecorderService()
        {
            // The installer must register the same name; InstallsTheServiceThatRuns checks that it
            // does.
            this.ServiceName = "UCRecorder";
        }

        protected override void OnStart(string[] args)
        {
            Trace.WriteLine("RecorderService.OnStart: driver " + Settings.Default.drivertype, "service");
            // ToUpper makes the setting case-insensitive, so "sumihiro" also selects the first
            // case.
            switch (Settings.Default.drivertype.ToUpper())
            {
                case "SUMIHIRO":
                    driver = new SumihiroDriver();
                    break;
                case "INNOVENTIF":
                    driver = new innoventifDriver();
                    break;
                default:
                    // Thrown before any handler is attached or the link is opened, so a failed
                    // start leaves no connection behind.
                    throw new ArgumentException(String.Format("Unknown driver type '{0}'", Settings.Default.drivertype));
            }
            driver.ConnectionUpdate += new ConnectionUpdateEventHandler(driver_ConnectionUpdate);
            driver.DevicesOnline += new DevicesOnlineEventHandler(driver_DevicesOnline);
            driver.DevicesOffline += new DevicesOfflineEventHandler(driver_DevicesOffline);
            driver.UpdateUCServer += new UpdateUCServerEventHandler(driver_UpdateUCServer);

            // UCConnection.Open connects and sends the Logon packet, so the UC Server always sees
            // Logon before the driver settings.
            ucConnection = new UCConnection(Settings.Default.ucserver, Settings.Default.epid);
            ucConnection.PacketReceived += new PacketReceivedEventHandler(ucConnection_PacketReceived);
            ucConnection.Open();
            // The driver starts once the UC Server answers with the settings to use.
            ucConnection.Send(driver.DriverSettings);
        }

        protected override void OnStop()
        {
            Trace.WriteLine("RecorderService.OnStop", "service");
            // Pending updates are flushed here at once rather than left to their timers, while the
            // link is still open; Close comes last so these sends can still go out.
            driver.Stop();
            lock (pendingUpdates)
            {
                foreach (KeyValuePair<Guid, PendingUpdate> kvp in pendingUpdates)
                {
                    // Disposing first keeps the timer from sending the same update again. A
                    // callback that is already waiting on the lock finds the dictionary cleared
                    // and returns.
                    kvp.Value.Timer.Dispose();
                    sendConnection(kvp.Key, kvp.Value.Connection);
                }
                pendingUpdates.Clear();
            }
            ucConnection.Close();
        }

        /// <summary>
        /// Runs on the UC link's reader thread. The catch below keeps a failing packet from
        /// escaping and ending that thread, which would stop all later packets from being read.
        /// </summary>
        private void ucConnection_PacketReceived(object sender, dbPacket p)
        {
            Trace.WriteLine("Received: " + p.ToString(), "service");
            try
            {
                switch (p.Name)
                {
                    case "DriverSettings":
                        // The UC Server's settings replace the defaults sent in OnStart, and the
                        // driver only starts once it has them.
                        driver.DriverSettings = p;
                        driver.Start();
                        break;
                    case "PauseRecording":
                        // A missing RecordSilence falls back to false; "True" or "False" text
                        // converts through Convert.ToBoolean.
                        driver.PauseRecording(packetChannel(p), Convert.ToBoolean(p.get_Value("RecordSilence", false)));
                        break;
                    case "ContinueRecording":
                        driver.ContinueRecording(packetChannel(p));
                        break;
                    default:
                        // Every other packet name, such as a CTI packet, goes to the driver as CTI
                        // data.
                        driver.SaveCTIData(p);
                        break;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("Exception handling {0}: {1}", p.Name, ex.Message), "exception");
            }
        }

        private static Channel packetChannel(dbPacket p)
        {
            // A missing Group becomes "" and a missing Index becomes 0. A non-numeric Index throws
            // a FormatException, which the caller's catch logs.
            return new Channel(p.get_Attribute("Group", ""), Convert.ToInt32(p.get_Value("Index", 0)));
        }

        private void driver_DevicesOnline(object sender, DevicesOnlineEventArgs e)
        {
            // Channels are numbered 0 to ChannelCount-1 within the group; a count of 0 adds
            // nothing.
            for (int i = 0; i < e.ChannelCount; i++)
            {
                Channel ch = new Channel(e.Group, i);
                // A fresh Guid on every online event, so a group that comes back online gets new
                // device ids.
                Guid id = Guid.NewGuid();
                lock (driver.DeviceIds)
                {
                    driver.DeviceIds[ch] = id;
                }
                // Sent outside the lock, one DEVICE update per channel with Online=1.
                updateDevice(id, ch, 1);
            }
        }

        private void driver_DevicesOffline(object sender, DevicesOfflineEventArgs e)
        {
            lock (driver.DeviceIds)
            {
                // Iterates over a copy of the keys because removing from a Dictionary while
                // enumerating it throws.
                foreach (Channel ch in new List<Channel>(driver.DeviceIds.Keys))
                {
                    if (ch.Group == e.Group)
                    {
                        // Uses the id from the online event, so the UC Server row that was set
                        // online is the one set to Online=0.
                        updateDevice(driver.DeviceIds[ch], ch, 0);
                        driver.DeviceIds.Remove(ch);
                    }
                }
            }
        }

        private void updateDevice(Guid id, Channel ch, int online)
        {
            // Updates the DEVICE row whose Id matches; the values text is passed as
            // comma-separated Key=Value pairs.
            ucConnection.Update("DEVICE", new dbFilter("Id=" + id),
                new dbValues(String.Format("EndpointId={0},Group={1},Index={2},Online={3}", Settings.Default.epid, ch.Group, ch.Index, online)));
        }

        private void driver_ConnectionUpdate(object sender, ConnectionUpdateEventArgs e)
        {
            // Without a call id there is no way to find or create a connection id, so the update
            // is dropped.
            if (e.Connection == null || String.IsNullOrEmpty(e.CallId))
            {
                Trace.WriteLine("Dropping update with no call", "service");
                return;
            }
            Connection c = e.Connection;
            lock (driver.ConnectionIds)
            {
                // Only fills the id when the driver left it empty. The first update for a call id
                // creates the Guid, and later ones reuse it.
                if (c.Id == Guid.Empty)
                {
                    Guid id;
                    if (!driver.ConnectionIds.TryGetValue(e.CallId, out id))
                    {
                        id = Guid.NewGuid();
                        driver.ConnectionIds[e.CallId] = id;
                    }
                    c.Id = id;
                }
                // The next call under this call id gets a new connection id.
                if (c.State == ConnectionState.Idle)
                    driver.ConnectionIds.Remove(e.CallId);
            }
            // Applied to each update before combining, so the prefix is added once per update that
            // carries a caller number: "123456" becomes "0123456". Empty or null numbers are left
            // alone.
            if (c.Direction == ConnectionDirection.Inbound && !String.IsNullOrEmpty(c.CallerTel) && Settings.Default.incomingcallertelprependzero)
                c.CallerTel = "0" + c.CallerTel;
            Trace.WriteLine(String.Format("Connection {0} of call {1}: {2}", c.Id, e.CallId, c.State), "service");

            lock (pendingUpdates)
            {
                PendingUpdate pending;
                if (pendingUpdates.TryGetValue(c.Id, out pending))
                {
                    // Merging does not restart the timer, so the update goes out one timeout after
                    // the first update for this id, not after the last.
                    combine(pending.Connection, c);
                }
                else
                {
                    pending = new PendingUpdate();
                    pending.Connection = c;
                    pendingUpdates.Add(c.Id, pending);
                    // Period Infinite makes the timer fire once. Example: with a 1000 ms timeout,
                    // Ringing and then Connected within a second are sent as one update with
                    // State=Connected and the caller number from Ringing.
                    pending.Timer = new Timer(sendPending, c.Id, Settings.Default.eventcombiningtimeout, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Each field that the later update sets replaces the earlier one's.
        /// </summary>
        private static void combine(Connection earlier, Connection later)
        {
            // Each field counts as set when it differs from its empty value: Guid.Empty, the Empty
            // state or direction, or a null string.
            if (later.DeviceId != Guid.Empty) earlier.DeviceId = later.DeviceId;
            if (later.State != ConnectionState.Empty) earlier.State = later.State;
            if (later.Direction != ConnectionDirection.Empty) earlier.Direction = later.Direction;
            if (later.CallerTel != null) earlier.CallerTel = later.CallerTel;
            if (later.CalledTel != null) earlier.CalledTel = later.CalledTel;
            if (later.Filename != null) earlier.Filename = later.Filename;
            if (later.Muted != null) earlier.Muted = later.Muted;
        }

        /// <summary>
        /// Runs on a thread-pool thread. The entry may already be gone because OnStop flushed and
        /// cleared it, so a missing id simply returns.
        /// </summary>
        private void sendPending(object id)
        {
            lock (pendingUpdates)
            {
                PendingUpdate pending;
                if (!pendingUpdates.TryGetValue((Guid)id, out pending))
                    return;
                pendingUpdates.Remove((Guid)id);
                pending.Timer.Dispose();
                try
                {
                    // Sent while the lock is held, so an update for this id that arrives meanwhile
                    // waits and then starts a new pending entry instead of joining one already
                    // sent.
                    sendConnection((Guid)id, pending.Connection);
                }
                catch (Exception ex)
                {
                    // An exception escaping a timer callback would end the process, so a failed
                    // send is only logged.
                    Trace.WriteLine("Exception sending connection update: " + ex.Message, "exception");
                }
            }
        }

        /// <summary>
        /// Sends the fields that were set, the endpoint id first.
        /// </summary>
        private void sendConnection(Guid id, Connection c)
        {
            // Example: an update with only State set produces "EndpointId=<epid>,State=Connected";
            // enum values are written by name.
            string values = "EndpointId=" + Settings.Default.epid;
            if (c.DeviceId != Guid.Empty) values += ",DeviceId=" + c.DeviceId;
            if (c.State != ConnectionState.Empty) values += ",State=" + c.State;
            if (c.Direction != ConnectionDirection.Empty) values += ",Direction=" + c.Direction;
            if (c.CallerTel != null) values += ",CallerTel=" + c.CallerTel;
            if (c.CalledTel != null) values += ",CalledTel=" + c.CalledTel;
            if (c.Filename != null) values += ",Filename=" + c.Filename;
            if (c.Muted != null) values += ",Muted=" + c.Muted;
            ucConnection.Update("CONNECTION", new dbFilter("Id=" + id), new dbValues(values));
        }

        private void driver_UpdateUCServer(object sender, UpdateUCServerEventArgs e)
        {
            // The driver's own updates pass through unchanged with the entity, filter and values
            // it chose.
            ucConnection.Update(e.Entity, e.Filter, e.Values);
        }
    }
}
