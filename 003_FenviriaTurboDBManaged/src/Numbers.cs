using System;

namespace Fenviria.TurboDBManaged {
	internal class Numbers {
		public static Int64 MakeInt64(int lowInt32, int highInt32) {
			Int64 result = (uint)lowInt32;
			// The low value is zero-extended first, so a negative low int leaves the high bits clear
			// before the OR. MakeInt64(-1, 5) gives 0x5FFFFFFFF.
			result |= (Int64)highInt32 << 32;
			return result;
		}
		

		public static int HighInt32(Int64 int64) {
			// An arithmetic shift, so the sign of the high half is kept.
			return (int)(int64 >> 32);
		}


		public static int LowInt32(Int64 int64) {
			return (int) int64;
		}
	}
}
