namespace Zendara.Definitions
{
	/** Defines an enumerator and constants for the Object service. */
	public class Objects
	{
		/// <summary>
		/// Save kinds run 0 to 4 in this order; method result codes reuse 0 to 3 independently.
		/// </summary>
		public static int e_DX_Obj_SaveType_unsaved = 0;
		public static int e_DX_Obj_SaveType_cached = 1;
		public static int e_DX_Obj_SaveType_session = 2;
		public static int e_DX_Obj_SaveType_persistent = 3;
		public static int e_DX_Obj_SaveType_nondeletable = 4;
		public static int e_DX_Obj_MethodResults_success = 0;
		public static int e_DX_Obj_MethodResults_timeout = 1;
		/** Object method denied by remote server.  */
		public static int e_DX_Obj_MethodResults_denied = 2;
		/// <summary>
		/// The method result codes 0 to 3 index c_DX_Obj_MethodResultMessages, so adding or
		/// renumbering a code requires the matching string at that position.
		/// </summary>
		public static int e_DX_Obj_MethodResults_undelivered = 3;
		/*! \brief Human readable messages for dx_Obj_MethodResult return codes.
		 *
		 * These strings will appear as messages when using the console interface.
		 * They may also be programmatically accessed. These strings can be localized.
		 */
		public static string[] c_DX_Obj_MethodResultMessages = new string [] 
		{
			"success",
			"timeout",
			"denied",
			"undelivered"
		};
	}
}
