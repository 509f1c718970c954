using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Security.Tests
{
    /// <summary>
    /// EvteNo.exe started as a child of the tests, as the HySecure client starts it, and its commands.
    /// </summary>
    public class EvteNoProcess : IDisposable
    {
        /// <summary>
        /// The port is kept under this key, and the program reads it from here.
        /// </summary>
        private const string AppRegistryLocation = "SOFTWARE\\Welnetor\\AppWhitelisting";

        public Process Process { get; }

        public int Port { get; }

        public EvteNoProcess()
        {
            // This clears any port left by an earlier run, so the wait below ends only on the port
            // this process writes, or on its exit.
            using (var key = Registry.LocalMachine.CreateSubKey(AppRegistryLocation))
            {
                key.SetValue("port_number", "");
            }

            Process = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvteNo.exe")) { UseShellExecute = false });
            int port = 0;
            // Port stays 0 if the process exits first or never writes a number before the wait
            // runs out.
            TestHelper.WaitFor(() => int.TryParse(ReadPort(), out port) || Process.HasExited, 30);
            Port = port;
        }

        public static string ReadPort()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(AppRegistryLocation))
            {
                return key?.GetValue("port_number") as string;
            }
        }

        public string Send(int command, string message = null)
        {
            return SendRaw(JsonConvert.SerializeObject(new { command, message }));
        }

        public string SendRaw(string data)
        {
            using (var client = new TcpClient("127.0.0.1", Port))
            using (var stream = client.GetStream())
            {
                // Every command ends with the <EOM> marker. ASCII turns any character outside it
                // into '?'.
                byte[] bytes = Encoding.ASCII.GetBytes(data + "<EOM>");
                stream.Write(bytes, 0, bytes.Length);
                // ReadToEnd returns only once the program closes the connection, so each
                // connection carries one command and its answer.
                return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
            }
        }

        public void Dispose()
        {
            TestHelper.Stop(Process);
        }
    }
}
