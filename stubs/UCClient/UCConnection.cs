// Stands in for the UC Server's client library, which can't be had: the link to the UC Server,
// TCP to port 8779, one packet a line as XML.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace UCClient
{
    public delegate void PacketReceivedEventHandler(object sender, dbPacket packet);

    public class UCConnection
    {
        private string server;
        private Guid endpointId;
        private TcpClient client;
        private StreamWriter writer;

        /// <summary>
        /// Raised on the reader thread with each packet the UC Server sends.
        /// </summary>
        public event PacketReceivedEventHandler PacketReceived;

        public UCConnection(string server, Guid endpointId)
        {
            this.server = server;
            this.endpointId = endpointId;
        }

        /// <summary>
        /// Connects, logs on with the endpoint id and starts the reader thread.
        /// </summary>
        public void Open()
        {
            client = new TcpClient(server, 8779);
            NetworkStream ns = client.GetStream();
            writer = new StreamWriter(ns);
            writer.AutoFlush = true;
            Send(new dbPacket("Logon", "EndpointId=" + endpointId));

            Thread reader = new Thread(read);
            reader.IsBackground = true;
            reader.Name = "UCConnection";
            reader.Start(new StreamReader(ns));
        }

        private void read(object streamReader)
        {
            StreamReader sr = (StreamReader)streamReader;
            try
            {
                string line;
                // ReadLine returns null when the UC Server closes the link, and throws once Close
                // has closed the socket; either ends the thread.
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Trim() == "")
                        continue;
                    dbPacket p;
                    try
                    {
                        p = dbPacket.Parse(line);
                    }
                    catch (XmlException ex)
                    {
                        Trace.WriteLine("Unreadable packet: " + ex.Message, "UCClient");
                        continue;
                    }
                    if (PacketReceived != null)
                        PacketReceived(this, p);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            Trace.WriteLine("UC Server link closed", "UCClient");
        }

        public void Send(dbPacket p)
        {
            lock (writer)
            {
                writer.WriteLine(p.ToString());
            }
        }

        public void Update(string entity, dbFilter filter, dbValues values)
        {
            Send(new dbPacket(new XElement("Update",
                new XAttribute("Entity", entity),
                new XAttribute("Filter", filter.ToString()),
                new XAttribute("Values", values.ToString()))));
        }

        public void Close()
        {
            client.Close();
        }
    }
}
