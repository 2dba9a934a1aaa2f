// Stands in for the MCP bridge, another Rhino plug-in that an agent's MCP server connects to: it
// listens on a TCP port of this machine and runs each line that a client sends as a Rhino command.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Rhino;

namespace McpBridge
{
    public class Bridge
    {
        private readonly TcpListener _listener;

        public Bridge(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The port listened on, which the system picks when 0 was asked for.
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // stopped
            }
        }

        /// <summary>
        /// Commands run on the UI loop, as an agent's do, with no keys typed.
        /// </summary>
        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var reader = new StreamReader(client.GetStream()))
                {
                    for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        string script = line;
                        RhinoApp.InvokeOnUiThread(new Action(() => RhinoApp.RunScript(script, true)));
                    }
                }
            }
            catch (IOException)
            {
                // the client went away
            }
        }
    }
}
