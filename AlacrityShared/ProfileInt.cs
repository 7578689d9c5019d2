/*
 * Plain holder pairing an integer value with a boolean flag.
 */
namespace AlacrityShared
{
	public class ProfileInt
	{
		public bool bInherited;
		public int value;
		public ProfileInt()
		{
		}
	}
}
