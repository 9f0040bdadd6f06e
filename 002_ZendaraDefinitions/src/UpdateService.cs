namespace Zendara.Definitions
{
	/** Defines an enumerator and constants for the Update service. */
	public class UpdateService
	{
		/** 32 bit coded as 386 in image. */
		public static int e_DX_US_Architectures_UpdateArch_x86;
		/** Little endian ARM architecture. */
		public static int e_DX_US_Architectures_UpdateArch_arm_le = 1;
		/** Big endian ARM architecture. */
		public static int e_DX_US_Architectures_UpdateArch_arm_be = 2;
		/** 64-bit coded as x64 in Windows. */
		public static int e_DX_US_Architectures_UpdateArch_x86_64 = 3;
		/** OS X. */
		public static int e_DX_US_OperatingSystems_UpdateOS_osx = 1;
		/** Linux. */
		public static int e_DX_US_OperatingSystems_UpdateOS_linux = 2;
		/** QNX. */
		public static int e_DX_US_OperatingSystems_UpdateOS_qnx = 3;
		/** Barebones embedded (bare metal or bootloader) */
		public static int e_DX_US_OperatingSystems_UpdateOS_none = 4;
		/** Free RTOS */
		public static int e_DX_US_OperatingSystems_UpdateOS_freertos = 5;
		/** Windows. */
		public static int e_DX_US_OperatingSystems_UpdateOS_mswin;
	}
}
