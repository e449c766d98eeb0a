using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace KNmKmataBD.Tests
{
    /// <summary>
    /// Runs stubs/AppServer on a free port of localhost, serving the providers Empleados and Nomina.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public readonly string Port;
        Process process;

        public StandIn()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
            free.Stop();
            Start();
        }

        /// <summary>Starts the server and waits for its line that says it listens.</summary>
        public void Start()
        {
            process = Process.Start(new ProcessStartInfo("mono", "AppServer.exe " + Port + " Empleados Nomina")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
