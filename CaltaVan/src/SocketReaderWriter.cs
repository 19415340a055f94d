using System;
using System.Net.Sockets;

namespace CaltaVan
{
    /// <summary>
    /// The socket a ConnectedDevice talks over; disposing it closes the socket.
    /// </summary>
    public class SocketReaderWriter : IDisposable
    {
        private readonly Socket socket;

        public SocketReaderWriter(Socket socket)
        {
            this.socket = socket;
        }

        public void Dispose()
        {
            if (socket != null)
            {
                socket.Close();
            }
        }
    }
}
