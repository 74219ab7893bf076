using System.Net.Sockets;

namespace Solbelia.ZWaveCommander
{
	/// <summary>
	/// Socket packet object to hold all the socket state we have to keep.
	/// </summary>
	public class SocketPacket
	{
		/// <summary>
		/// State for one connected client: its socket, number, receive buffer and verified flag.
		/// </summary>
		public Socket m_currentSocket;
		public int m_clientNumber;
		/// <summary>
		/// A receive into this buffer takes at most 1024 bytes.
		/// </summary>
		public byte[] dataBuffer = new byte[1024];
		public bool m_verified = false;

		public SocketPacket(Socket socket, int clientNumber, bool verified)
		{
			m_currentSocket = socket;
			m_clientNumber = clientNumber;
			m_verified = verified;
		}
	}
}
