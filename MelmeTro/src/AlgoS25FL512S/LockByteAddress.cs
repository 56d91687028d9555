/*
 * Defines four consecutive byte constants, 0x10 through 0x13, as named lock byte addresses.
 */
using System;

namespace MelmeTro.AlgoS25FL512S
{
	internal class LockByteAddress
	{
		public const Byte LOCK_BYTE_ADDRESS0_X10 = 0x10;
		public const Byte LOCK_BYTE_ADDRESS0_X11 = 0x11;
		public const Byte LOCK_BYTE_ADDRESS0_X12 = 0x12;
		public const Byte LOCK_BYTE_ADDRESS0_X13 = 0x13;
	}
}
