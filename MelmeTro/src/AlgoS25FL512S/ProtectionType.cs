/*
 * Lists three protection mode values, each tagged with a Description attribute carrying its hex
 * code and a readable label.
 */
using System.ComponentModel;

namespace MelmeTro.AlgoS25FL512S
{
	public enum ProtectionType : int
	{
		[Description("0xFF: Default Persistent Protection Mode (default)")]
		DefaultPersistentProtection = 0xFF,

		[Description("0xFD: Select Persistent Protection Mode")]
		PersistentProtectionMode = 0xFD,

		[Description("0xFB: Select Password Protection Mode")]
		PasswordProtectionMode = 0xFB,
	}
}
