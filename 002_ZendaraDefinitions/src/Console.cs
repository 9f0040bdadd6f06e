namespace Zendara.Definitions
{
	/** Defines an enumerator and constants for the Console service. */
	public class Console
	{
		/// <summary>
		/// Left unassigned, so it takes the default value 0, one below fatal; the levels run 0 to 6
		/// in this order.
		/// </summary>
		public static int e_dx_ConsoleMsgType_mustPrint;
		/** Message is to be considered fatal. Node will exit immediately. */
		public static int e_dx_ConsoleMsgType_fatal = 1;
		public static int e_dx_ConsoleMsgType_error = 2;
		public static int e_dx_ConsoleMsgType_warning = 3;
		public static int e_dx_ConsoleMsgType_info = 4;
		public static int e_dx_ConsoleMsgType_debug = 5;
		public static int e_dx_ConsoleMsgType_trace = 6;
	}
}
