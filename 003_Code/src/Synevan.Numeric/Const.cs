/*
 * Shared numeric constants: powers of ten used as large and small magnitudes, plus common
 * irrational values. Each value is const, so it is copied into calling assemblies at compile time,
 * and changing one means rebuilding those callers.
 */
namespace Synevan.Numeric
{
    public static class Const
    {
        public const double HUGE20 = 1.000000000000e+20;
        public const double BIG02 = 1.000000000000e+02;
        public const double BIG04 = 1.000000000000e+04;
        public const double BIG06 = 1.000000000000e+06;
        public const double BIG08 = 1.000000000000e+08;
        public const double BIG09 = 1.000000000000e+09;
        public const double BIG12 = 1.000000000000e+12;
        public const double TINY64 = 1.000000000000e-64;
        public const double TINY32 = 1.000000000000e-32;
        public const double TINY24 = 1.000000000000e-24;
        public const double TINY16 = 1.000000000000e-16;
        public const double TINY14 = 1.000000000000e-14;
        public const double TINY12 = 1.000000000000e-12;
        public const double TINY10 = 1.000000000000e-10;
        public const double TINY09 = 1.000000000000e-09;
        public const double TINY08 = 1.000000000000e-08;
        public const double TINY06 = 1.000000000000e-06;
        public const double TINY04 = 1.000000000000e-04;
        public const double TINY03 = 1.000000000000e-03;
        public const double TINY02 = 1.000000000000e-02;
        public const double TINY01 = 1.000000000000e-01;
        /// <summary>
        /// Same value as TINY06, and TTNY below equals TINY12.
        /// </summary>
        public const double TINY = 1.000000000000e-06;
        public const double TTNY = 1.000000000000e-12;
        /// <summary>
        /// 2π; CP3 is 1/3, and ISQR2 and ISQR3 are 1/√2 and 1/√3.
        /// </summary>
        public const double PI2 = 6.283185307179586;
        public const double CP3 = 0.3333333333333333;
        public const double SQRT2 = 1.4142135623730951;
        public const double SQRT3 = 1.7320508075688772;
        public const double ISQR2 = 0.7071067811865476;
        public const double ISQR3 = 0.5773502691896257;
        /// <summary>
        /// π/180, which converts degrees to radians: 180 * DGTORD gives π.
        /// </summary>
        public const double DGTORD = 0.017453292519943295;
        public const double e = 2.718281828459045;
    }
}
