/*
 * Runs RecorderService through TestService against loopback peers. StartService binds the UC
 * Server peer on 8779 before OnStart connects, reads the Logon and default DriverSettings lines,
 * then writes the test's settings, which start the driver. Tests for the first driver type also
 * bind an engine peer on a free port; tests for the second use a temporary folder whose files the
 * driver watches. ReadUpdates and Values turn each Update line into a dictionary for the
 * assertions. Dispose stops the service first, then closes the peers and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Win32;
using UCRecorder.Properties;
using Xunit;

namespace UCRecorder.Tests
{
    /// <summary>
    /// Runs RecorderService as the program does, with loopback peers standing in for the UC Server
    /// (port 8779) and the recording engine. The tests share the port and Settings.Default, so they
    /// stay in this one class.
    /// </summary>
    public class RecorderServiceTests : IDisposable
    {
        /// <summary>
        /// Exposes the protected OnStart and OnStop so the service runs in-process without the
        /// service control manager.
        /// </summary>
        private class TestService : RecorderService
        {
            public void Start()
            {
                OnStart(null);
            }

            public void End()
            {
                OnStop();
            }
        }

        /// <summary>
        /// A line-based TCP peer on loopback.
        /// </summary>
        private class Peer : IDisposable
        {
            private TcpListener listener;
            private TcpClient client;
            private StreamReader reader;
            private StreamWriter writer;

            public Peer(int port)
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                // ReuseAddress lets the next test bind 8779 again soon after the previous test
                // closed it.
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
            }

            public int Port
            {
                // Reads back the bound port, so a Peer built with port 0 reports the port the
                // system chose.
                get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
            }

            public void Accept()
            {
                Task<TcpClient> accepted = listener.AcceptTcpClientAsync();
                // Fails the test after 10 s instead of hanging when nothing connects.
                Assert.True(accepted.Wait(10000), "nothing connected");
                client = accepted.Result;
                // With a receive timeout, ReadLine throws after 10 s instead of blocking forever
                // when the service sends nothing.
                client.ReceiveTimeout = 10000;
                reader = new StreamReader(client.GetStream());
                writer = new StreamWriter(client.GetStream());
                writer.AutoFlush = true;
            }

            public string ReadLine()
            {
                // Returns null once the service closes its side, which
                // ExchangesSettingsThenStartsAndStopsTheDriver relies on.
                return reader.ReadLine();
            }

            public void WriteLine(string line)
            {
                writer.WriteLine(line);
            }

            public void Dispose()
            {
                if (client != null)
                    client.Close();
                listener.Stop();
            }
        }

        private const string Format = "%A-%2n- %1T %2T - From %1g To %U - %1F - %2o - $$$ - %1Px%B";
        private TestService service;
        private Peer uc, engine;
        private string logon, driverSettings, recPath;

        public void Dispose()
        {
            // Stopping the service before closing the peers lets OnStop send its flushed and
            // offline updates to an open socket.
            if (service != null)
                service.End();
            if (uc != null)
                uc.Dispose();
            if (engine != null)
                engine.Dispose();
            if (recPath != null)
                Directory.Delete(recPath, true);
        }

        private void StartService(string drivertype, int combiningTimeout, string settings)
        {
            // OnStart reads these settings, so they must be set before Start.
            Settings.Default["drivertype"] = drivertype;
            Settings.Default["eventcombiningtimeout"] = combiningTimeout;
            uc = new Peer(8779);
            TestService starting = new TestService();
            // The connect in OnStart completes against the listener's backlog, so Start returns
            // before Accept is called.
            starting.Start();
            service = starting;
            uc.Accept();
            // The lines arrive in the order OnStart sends them: Logon, then the driver's default
            // settings.
            logon = uc.ReadLine();
            driverSettings = uc.ReadLine();
            // This reply reaches the DriverSettings case and starts the driver.
            uc.WriteLine(settings);
        }

        private void StartSumihiro(int combiningTimeout)
        {
            engine = new Peer(0);
            // Points the driver at the engine peer's port with a unit offset of 0.
            StartService("SUMIHIRO", combiningTimeout, String.Format("<DriverSettings HyperIP=\"127.0.0.1\" HyperPort=\"{0}\" HyperUnitOffset=\"0\" />", engine.Port));
            engine.Accept();
            Assert.Equal("HyperEngine.DeviceInfo=[0]", engine.ReadLine());
        }

        private List<Dictionary<string, string>> ReadUpdates(int count)
        {
            List<Dictionary<string, string>> updates = new List<Dictionary<string, string>>();
            // Reads lines strictly in order; each read waits up to the receive timeout.
            for (int i = 0; i < count; i++)
                updates.Add(Values(uc.ReadLine()));
            return updates;
        }

        /// <summary>
        /// An Update packet's entity, filter id and values.
        /// </summary>
        private static Dictionary<string, string> Values(string line)
        {
            XElement update = XElement.Parse(line);
            Assert.Equal("Update", update.Name.LocalName);
            Dictionary<string, string> values = new Dictionary<string, string>();
            values["Entity"] = (string)update.Attribute("Entity");
            // The filter text is "Id=<guid>", so dropping the prefix leaves the row id.
            values["Id"] = ((string)update.Attribute("Filter")).Substring("Id=".Length);
            foreach (string pair in ((string)update.Attribute("Values")).Split(','))
                values[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
            return values;
        }

        private static string EngineEvent(string type)
        {
            // Only the type code varies. The other fields give unit 0, port 1, direction 0, an
            // offset of 1500 ms and the numbers 123456 and 789.
            return String.Format("1.2;2026-12-13;10:00:00.000;call1.wav;1500;{0};SIG;0;1;0;123456;789;;;;", type);
        }

        /// <summary>
        /// Starts the innoventif driver on a new RecPath with box 1 of two channels, and reads the
        /// two channels' DEVICE updates.
        /// </summary>
        private List<Dictionary<string, string>> StartInnoventif()
        {
            // A unique folder per test, so leftover files from other runs cannot be picked up.
            recPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(recPath);
            StartService("INNOVENTIF", 100, String.Format("<DriverSettings ConfigureFromRegistry=\"\" RecPath=\"{0}\"><boxes><box box=\"1\" channels=\"2\" /></boxes></DriverSettings>", recPath));
            return ReadUpdates(2);
        }

        /// <summary>
        /// A recording's name in the default FilenameFormat.
        /// </summary>
        private static string Recording(string box, string from, string direction, string converted, string slot, string extension)
        {
            return String.Format("5-{0}- 20261213 100000 - From {1} To 789 - {2} - {3} - $$$ - {4}.{5}", box, from, direction, converted, slot, extension);
        }

        private void Create(string name)
        {
            File.WriteAllText(Path.Combine(recPath, name), "");
        }

        private void Rename(string name, string newName)
        {
            File.Move(Path.Combine(recPath, name), Path.Combine(recPath, newName));
        }

        [Fact]
        public void InstallsTheServiceThatRuns()
        {
            ProjectInstaller installer = new ProjectInstaller();
            ServiceInstaller si = installer.Installers.OfType<ServiceInstaller>().Single();
            ServiceProcessInstaller spi = installer.Installers.OfType<ServiceProcessInstaller>().Single();
            // Guards against the installer and the running service using different service names.
            Assert.Equal(new RecorderService().ServiceName, si.ServiceName);
            Assert.Equal(ServiceAccount.LocalSystem, spi.Account);
        }

        [Fact]
        public void ExchangesSettingsThenStartsAndStopsTheDriver()
        {
            StartSumihiro(100);
            Assert.Equal("<Logon EndpointId=\"00000000-0000-0000-0000-000000000000\" />", logon);
            Assert.Equal("<DriverSettings HyperIP=\"127.0.0.1\" HyperPort=\"8778\" HyperUnitOffset=\"0\" />", driverSettings);
            service.End();
            service = null;
            // OnStop closes the socket, so the UC peer's ReadLine sees end of stream.
            Assert.Null(uc.ReadLine());
        }

        [Fact]
        public void SumihiroWalksDevicesAndReportsThemOnline()
        {
            StartSumihiro(100);
            // The engine's acknowledgement describes device 0 with two channels; the driver then
            // asks for the next device, [1].
            engine.WriteLine("HyperEngine.DeviceInfo=[0;A;1001;2;UP;2030-12-31;1;0].ACK");
            Assert.Equal("HyperEngine.DeviceInfo=[1]", engine.ReadLine());
            List<Dictionary<string, string>> devices = ReadUpdates(2);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal("DEVICE", devices[i]["Entity"]);
                Assert.Equal("0", devices[i]["Group"]);
                Assert.Equal(i.ToString(), devices[i]["Index"]);
                Assert.Equal("1", devices[i]["Online"]);
            }
            // Each channel gets its own Guid from driver_DevicesOnline.
            Assert.NotEqual(devices[0]["Id"], devices[1]["Id"]);
        }

        [Fact]
        public void SumihiroCallEventsBecomeConnectionUpdates()
        {
            StartSumihiro(100);
            engine.WriteLine("HyperEngine.DeviceInfo=[0;A;1001;2;UP;2030-12-31;1;0].ACK");
            List<Dictionary<string, string>> devices = ReadUpdates(2);

            engine.WriteLine(EngineEvent("-1"));
            Dictionary<string, string> ringing = Values(uc.ReadLine());
            Assert.Equal("CONNECTION", ringing["Entity"]);
            Assert.Equal("Ringing", ringing["State"]);
            Assert.Equal("Inbound", ringing["Direction"]);
            // Unit 0, port 1 in the event is expected to match the device reported with Index 1.
            Assert.Equal(devices[1]["Id"], ringing["DeviceId"]);
            // The test settings have the leading-zero option on, so "123456" arrives as "0123456".
            Assert.Equal("0123456", ringing["CallerTel"]);
            Assert.Equal("789", ringing["CalledTel"]);
            Assert.Equal("call1.wav", ringing["Filename"]);

            engine.WriteLine(EngineEvent("-3"));
            // With a 100 ms timeout and one read between writes, each event is sent as its own
            // update.
            Dictionary<string, string> connected = Values(uc.ReadLine());
            Assert.Equal("Connected", connected["State"]);
            // Events of one call reuse the connection id held for the call id.
            Assert.Equal(ringing["Id"], connected["Id"]);

            engine.WriteLine(EngineEvent("0"));
            Dictionary<string, string> idle = Values(uc.ReadLine());
            Assert.Equal("Idle", idle["State"]);
            Assert.Equal(ringing["Id"], idle["Id"]);
        }

        [Fact]
        public void SumihiroPausesSilencesAndResumes()
        {
            // A pause before the driver has connected is dropped.
            Assert.Null(Record.Exception(() => new SumihiroDriver().PauseRecording(new Channel("0", 1), false)));

            StartSumihiro(100);
            engine.WriteLine(EngineEvent("-1"));
            string id = Values(uc.ReadLine())["Id"];

            uc.WriteLine("<PauseRecording Group=\"0\" Index=\"1\" RecordSilence=\"False\" />");
            // RecordSilence False sends a pause, True sends a silence, and Continue sends a
            // resume, each for group 0 channel 1.
            Assert.Equal("HyperEngine.RecordPause=[0;1]", engine.ReadLine());
            uc.WriteLine("<PauseRecording Group=\"0\" Index=\"1\" RecordSilence=\"True\" />");
            Assert.Equal("HyperEngine.RecordSilence=[0;1]", engine.ReadLine());
            uc.WriteLine("<ContinueRecording Group=\"0\" Index=\"1\" />");
            Assert.Equal("HyperEngine.RecordResume=[0;1]", engine.ReadLine());

            // The engine's acknowledgements, not the requests, produce the Muted updates on the
            // call's connection id.
            engine.WriteLine("HyperEngine.RecordSilence=[0;1].ACK");
            Dictionary<string, string> muted = Values(uc.ReadLine());
            Assert.Equal(id, muted["Id"]);
            Assert.Equal("1", muted["Muted"]);
            engine.WriteLine("HyperEngine.RecordResume=[0;1].ACK");
            Dictionary<string, string> unmuted = Values(uc.ReadLine());
            Assert.Equal(id, unmuted["Id"]);
            Assert.Equal("0", unmuted["Muted"]);
        }

        [Fact]
        public void SumihiroInjectsExtensionsIntoATrackedCall()
        {
            StartSumihiro(100);
            engine.WriteLine(EngineEvent("-1"));
            uc.ReadLine();
            // Any packet name other than the three handled ones goes to SaveCTIData; the
            // extensions of the two XC connections come out as a comma-ended list.
            uc.WriteLine("<CTI Command=\"CallInfo\"><CALL><Connections><Connection ID=\"c1\" FILENAME=\"call1.wav\" />"
                + "<Connection ClassType=\"XC\" CONTACTTEL=\"201\" /><Connection ClassType=\"XC\" CONTACTTEL=\"202\" /></Connections></CALL></CTI>");
            Assert.Equal("HyperEngine.InjectData=0;1;2;201,202,", engine.ReadLine());
        }

        [Fact]
        public void ServiceRules()
        {
            // An unknown driver type fails the start and names the type.
            Settings.Default["drivertype"] = "SENSE";
            // The throw comes before the UC link opens, so no peer is needed for this part.
            ArgumentException unknown = Assert.Throws<ArgumentException>(() => new TestService().Start());
            Assert.Contains("SENSE", unknown.Message);

            // Updates within the combining timeout reach the UC Server as one.
            StartSumihiro(1000);
            engine.WriteLine(EngineEvent("-1"));
            // Both events fall within the 1000 ms timeout, so only one update is read, with the
            // later state and the earlier caller number.
            engine.WriteLine(EngineEvent("-3"));
            Dictionary<string, string> combined = Values(uc.ReadLine());
            Assert.Equal("Connected", combined["State"]);
            Assert.Equal("0123456", combined["CallerTel"]);

            // An idle call frees its id: the next call on the channel gets another.
            engine.WriteLine(EngineEvent("0"));
            // Idle arrives after the combined update was sent, so it is sent alone but keeps the
            // same id.
            Assert.Equal(combined["Id"], Values(uc.ReadLine())["Id"]);
            engine.WriteLine(EngineEvent("-1"));
            // Idle removed the call id's mapping, so the next Ringing event gets a new connection
            // id.
            Assert.NotEqual(combined["Id"], Values(uc.ReadLine())["Id"]);
        }

        [Fact]
        public void InnoventifReportsBoxesOnlineAtStartAndOfflineAtStop()
        {
            List<Dictionary<string, string>> online = StartInnoventif();
            // The box attribute becomes the group, and its two channels become indices 0 and 1.
            Assert.Equal(new[] { "1.0", "1.1" }, online.Select(d => d["Group"] + "." + d["Index"]));
            Assert.All(online, d => Assert.Equal("1", d["Online"]));
            service.End();
            service = null;
            List<Dictionary<string, string>> offline = ReadUpdates(2);
            // Going offline reuses the ids, in the same order, that were sent when the channels
            // came online.
            Assert.Equal(online.Select(d => d["Id"]), offline.Select(d => d["Id"]));
            Assert.All(offline, d => Assert.Equal("0", d["Online"]));
        }

        [Fact]
        public void InnoventifRecordingFilesBecomeConnectionUpdates()
        {
            List<Dictionary<string, string>> devices = StartInnoventif();

            // Creating the .tmp file reports a Connected inbound call; renaming it to .wav reports
            // Idle with the final file name.
            Create(Recording("1", "123456", "In", "0", "0x-2", "tmp"));
            Dictionary<string, string> inbound = Values(uc.ReadLine());
            Assert.Equal("Connected", inbound["State"]);
            Assert.Equal("Inbound", inbound["Direction"]);
            Assert.Equal("0123456", inbound["CallerTel"]);
            Assert.Equal("789", inbound["CalledTel"]);
            Assert.Equal(devices[1]["Id"], inbound["DeviceId"]);
            Rename(Recording("1", "123456", "In", "0", "0x-2", "tmp"), Recording("1", "123456", "In", "0", "0x-2", "wav"));
            Dictionary<string, string> finished = Values(uc.ReadLine());
            Assert.Equal(inbound["Id"], finished["Id"]);
            Assert.Equal("Idle", finished["State"]);
            Assert.Equal(Recording("1", "123456", "In", "0", "0x-2", "wav"), finished["Filename"]);

            Create(Recording("1", "Anonymous", "Out", "0", "0x-1", "pmt"));
            Dictionary<string, string> outbound = Values(uc.ReadLine());
            Assert.Equal("Outbound", outbound["Direction"]);
            // "Anonymous" is sent as an empty caller number, which the service leaves without a
            // leading zero.
            Assert.Equal("", outbound["CallerTel"]);
            Assert.Equal(devices[0]["Id"], outbound["DeviceId"]);
            // A second file for the same call, differing in the converted part and the extension,
            // ends that call with the new file name.
            Create(Recording("1", "Anonymous", "Out", "7", "0x-1", "vaw"));
            Dictionary<string, string> converted = Values(uc.ReadLine());
            Assert.Equal(outbound["Id"], converted["Id"]);
            Assert.Equal("Idle", converted["State"]);
            Assert.Equal(Recording("1", "Anonymous", "Out", "7", "0x-1", "vaw"), converted["Filename"]);
        }

        [Fact]
        public void InnoventifPauseAndResumeReportMuted()
        {
            StartInnoventif();
            Create(Recording("1", "123456", "In", "0", "0x-2", "tmp"));
            string id = Values(uc.ReadLine())["Id"];
            // No engine is involved here: the pause itself produces the Muted update.
            uc.WriteLine("<PauseRecording Group=\"1\" Index=\"1\" RecordSilence=\"False\" />");
            Dictionary<string, string> muted = Values(uc.ReadLine());
            Assert.Equal(id, muted["Id"]);
            Assert.Equal("1", muted["Muted"]);
            uc.WriteLine("<ContinueRecording Group=\"1\" Index=\"1\" />");
            Dictionary<string, string> unmuted = Values(uc.ReadLine());
            Assert.Equal(id, unmuted["Id"]);
            Assert.Equal("0", unmuted["Muted"]);
        }

        [Fact]
        public void InnoventifMatchCallRenamesTheRecording()
        {
            StartInnoventif();
            Create(Recording("1", "123456", "In", "0", "0x-2", "wav"));
            uc.WriteLine(String.Format("<CTI Command=\"MatchCall\"><CALL><Connections><Connection ID=\"c1\" FILENAME=\"{0}\" />"
                + "<Connection ClassType=\"XC\" CONTACTTEL=\"201\" /></Connections></CALL></CTI>", Recording("1", "123456", "In", "0", "0x-2", "wav")));
            // The driver's update goes out through UpdateUCServer, filtered by the CTI
            // connection's ID.
            Dictionary<string, string> history = Values(uc.ReadLine());
            Assert.Equal("CONNECTIONHISTORY", history["Entity"]);
            Assert.Equal("c1", history["Id"]);
            // Matches the original name except that the "$$$" part is replaced by extension 201.
            string renamed = "5-1- 20261213 100000 - From 123456 To 789 - In - 0 - 201 - 0x-2.wav";
            Assert.Equal(renamed, history["Filename"]);
            Assert.True(File.Exists(Path.Combine(recPath, renamed)));
        }

        [Fact]
        public void InnoventifRules()
        {
            // From the registry: the folder, the format and an E1 box of 30 channels, 30 lines a card.
            recPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(recPath);
            string key = @"software\UCRecorderTests\EyeSDN-USB";
            // Writing under LocalMachine needs an account with rights to that hive.
            using (RegistryKey config = Registry.LocalMachine.CreateSubKey(key))
            {
                config.SetValue("Directory", recPath);
                config.SetValue("Filename3", Format);
                using (RegistryKey box = config.CreateSubKey("E1 box"))
                    box.SetValue("QName", "4");
                config.CreateSubKey("Settings").Close();
            }
            try
            {
                StartService("INNOVENTIF", 100, String.Format("<DriverSettings ConfigureFromRegistry=\"{0}\" />", key));
                // One DEVICE update for each of the box's 30 channels, all in the group named by
                // QName.
                List<Dictionary<string, string>> devices = ReadUpdates(30);
                Assert.All(devices, d => Assert.Equal("4", d["Group"]));
                Assert.Equal("29", devices[29]["Index"]);

                Create(Recording("4", "123456", "In", "0", "1x-1", "tmp"));
                string id = Values(uc.ReadLine())["Id"];
                uc.WriteLine("<PauseRecording Group=\"4\" Index=\"30\" RecordSilence=\"False\" />");
                Assert.Equal(id, Values(uc.ReadLine())["Id"]);
            }
            finally
            {
                // Runs even when an assertion fails, so the test key never outlives the test.
                Registry.LocalMachine.DeleteSubKeyTree(@"software\UCRecorderTests");
            }
        }
    }
}
