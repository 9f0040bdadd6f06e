namespace Zendara.Definitions
{
	/** Defines an enumerator and constants for quit management and the system data channel. */
	public class Quit
	{
		/** Sent by server and clients (when proxy detects user initiated quit) to notify client to quit. */
		public static int e_dx_QuitRequest_request;
		/** Indicates the client responded to a quit request. */
		public static int e_dx_QuitRequest_response = 1;
		/** Choice of quit types. */
		public static int e_dx_QuitType_standard;
		/** Indicates that the client should quit without attempting recovery. */
		public static int e_dx_QuitType_noRecovery = 1;
		/** Indicates that the client should attempt to quit without recovery, then forcefully terminate and do it. */
		public static int e_dx_QuitType_all = 2;
	}
}
