using System.Net.Sockets;
using System.Text;

namespace EvteNo
{
    /// <summary>
    /// State of one client connection while its command is read
    /// </summary>
    public class StateObject
    {
        public Socket workSocket = null;

        /// <summary>
        /// Receive chunk size; the BeginReceive calls ask for exactly 1024 bytes.
        /// </summary>
        public byte[] buffer = new byte[1024];

        public StringBuilder sb = new StringBuilder();
    }
}
