/*
 * Splits 64-bit integers into two 32-bit halves and joins them back.
 */
namespace Fenviria.TurboDBManaged {
    class Numbers {

        public static long MakeInt64( int lowInt32, int highInt32 ) {
            // The uint cast stops sign extension: low -1 with high 0 gives 0xFFFFFFFF.
            long result = (long) (uint) lowInt32;
            result |= ( (long) highInt32 ) << 32;
            return result;
        }


        public static int HighInt32( long int64 ) {
            return ( (int) ( int64 >> 32 ) );
        }


        public static int LowInt32( long int64 ) {
            return (int) int64;
        }
    }
}
