namespace Zendara.Definitions
{
	/** Defines an enumerator and constants for the Process Management service. */
	public class ProcessManagement
	{
		/** Dynamic client scheduled and start invoked normally by server. */
		public static int e_DX_PM_ClientStartResults_clientStartSuccess;
		/** Dynamic client scheduled but not resolved during time window. */
		public static int e_DX_PM_ClientStartResults_clientStartTimeout = 1;
		/** Dynamic client definition not available. */
		public static int e_DX_PM_ClientStartResults_clientNotFound = 2;
		/*! \brief Server required but not found. */
		public static int e_DX_PM_ClientStartResults_serverNotFound = 3;
		/** Dynamic client already running (or pending). */
		public static int e_DX_PM_ClientStartResults_duplicateClient = 4;
		/*! \brief Dynamic client is pending. */
		public static int e_DX_PM_ClientStartResults_clientPending = 5;
		/** Guardian client is not running. */
		public static int e_DX_PM_ClientStartResults_noGuardian = 6;
	}
}
