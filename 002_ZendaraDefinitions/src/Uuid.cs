namespace Zendara.Definitions
{
	/// <summary>
	/// The byte size is three 32-bit words times four bytes, 12.
	/// </summary>
	public class Uuid
	{
		/*! \brief Default size if dx_Uuid_t - the number of 32-bit words. */
		public static int c_DX_uuidSize = 3;
		/*! \brief Default size if dx_Uuid_t - in 8-bit bytes. */
		public static int c_DX_uuidSizeBytes = 12;

	}
}
