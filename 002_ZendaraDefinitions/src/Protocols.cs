namespace Zendara.Definitions
{
	/*! \brief Service definition and protocol constants.
	 *
	 * Contains service definitions and specific numerical constants related to management
	 * and function of protocol stacks. This includes default IP port numbers and maximum
	 * message sizes.
	 */
	public class Protocols {
		/** UDP or TCP proxy service default network port. */
		public static int c_DX_IP_defaultLocalPort = 22000;
		/** UDP Multicast proxy service default network port. */
		public static int c_DX_IP_defaultMulticastPort = 22001;
		/** UDP Multicast proxy service default multicast network address group. */
		public static string c_DX_IP_defaultMulticastGroup = "239.0.1.2";
		/** UDP multicast packet repeater network time to live (TTL). */
		public static int c_DX_IP_defaultMulticastTtl = 2;
		/** UDP proxy connection timeout in milliseconds. */
		public static int c_DX_IP_defaultConnectionTimeout = 1000;
		/** UDP proxy heartbeat interval in milliseconds. */
		public static int c_DX_IP_defaultHeartbeatInterval = 400;
		/** TCP proxy service default network port. */
		public static int c_DX_TCP_defaultTcpPort = 21000;
		/** TCP proxy connection timeout in milliseconds. */
		public static int c_DX_TCP_defaultConnectionTimeout = 1000;
		/** TCP proxy heartbeat interval in milliseconds. */
		public static int c_DX_TCP_defaultHeartbeatInterval = 400;
		/** Local (emulated) default proxy service sockets. */
		public static int c_DX_Local_defaultTcpPort = 23000;
		/** Local (emulated) protocol proxy default memory segment size. */
		public static int c_DX_Local_defaultDataSize = 16 * 1024 * 1024; // 16 MB
		/** Serial proxy connection timeout in milliseconds. */
		public static int c_DX_Serial_defaultConnectionTimeout = 2000;
		/** Serial proxy heartbeat interval in milliseconds. */
		public static int c_DX_Serial_defaultHeartbeatInterval = 400;
	}
}
