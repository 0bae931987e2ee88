/*
 * Idle modes; ToBytes places this value below the disable bit.
 */
namespace ConfigLib
{
	public enum LedIdleMode : int
	{
		None = 0x00,
		Cylon = 0x01
	}
}
