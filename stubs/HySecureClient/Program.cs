// Stand-in for the HySecure VPN client, which starts EvteNo and sends it commands. It starts EvteNo.exe
// (beside it, or the path given), waits for a fresh port in HKLM\SOFTWARE\Welnetor\AppWhitelisting\port_number,
// prints its own process id, then sends each line "N message" of its input as
// {"command":N,"message":"message"}<EOM> and prints the answer, until EvteNo exits.
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HySecureClient
{
    public class Program
    {
        private const string AppRegistryLocation = "SOFTWARE\\Welnetor\\AppWhitelisting";
        private const string PortNumberKey = "port_number";

        public static int Main(string[] args)
        {
            string evteNoPath = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvteNo.exe");

            using (var key = Registry.LocalMachine.CreateSubKey(AppRegistryLocation))
            {
                key.SetValue(PortNumberKey, "");
            }

            var evteNo = Process.Start(new ProcessStartInfo(evteNoPath) { UseShellExecute = false });
            int port = 0;
            while (port == 0 && !evteNo.HasExited)
            {
                Thread.Sleep(200);
                using (var key = Registry.LocalMachine.OpenSubKey(AppRegistryLocation))
                {
                    int.TryParse(key?.GetValue(PortNumberKey) as string, out port);
                }
            }
            if (port == 0)
            {
                Console.Error.WriteLine("EvteNo exited before publishing its port");
                return 1;
            }

            Console.WriteLine("HySecure client process id: " + Process.GetCurrentProcess().Id + ", EvteNo port: " + port);

            string line;
            while (!evteNo.HasExited && (line = Console.ReadLine()) != null)
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                int command;
                if (!int.TryParse(parts[0], out command))
                {
                    Console.WriteLine("Type: N message");
                    continue;
                }

                string data = JsonConvert.SerializeObject(new { command, message = parts.Length > 1 ? parts[1] : null }) + "<EOM>";
                using (var client = new TcpClient("127.0.0.1", port))
                using (var stream = client.GetStream())
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(data);
                    stream.Write(bytes, 0, bytes.Length);
                    Console.WriteLine(new StreamReader(stream, Encoding.ASCII).ReadToEnd());
                }
            }

            evteNo.WaitForExit();
            return evteNo.ExitCode;
        }
    }
}
