/*
 * Holds a 256-bit flag set as four unsigned 64-bit words, ordered from most to least significant
 * as _higherUpper, _higherLower, _upper, _lower; ToString prints them in that order. Values are
 * parsed from hex strings and combined word by word with & and |. HasPackage tests for any shared
 * bit and HasPackageEqual for all bits of the argument. The long properties expose the same bits
 * as signed values.
 */
using System;
using System.Globalization;

namespace Evrivik
{
    public class PackageId
    {
        /// <summary>
        /// The casts keep the bit pattern: a word of 0x8000000000000000 reads as long.MinValue.
        /// </summary>
        public long Upper { get { return (long)_upper; } set { _upper = (ulong)value; } }
        public long Lower { get { return (long)_lower; } set { _lower = (ulong)value; } }
        public long HigherUpper { get { return (long)_higherUpper; } set { _higherUpper = (ulong)value; } }
        public long HigherLower { get { return (long)_higherLower; } set { _higherLower = (ulong)value; } }

        private UInt64 _higherUpper;
        private UInt64 _higherLower;

        private UInt64 _upper;
        private UInt64 _lower;
        
        /// <summary>
        /// Argument order is upper, lower, higherLower, higherUpper, which differs from the printed
        /// order.
        /// </summary>
        public PackageId(long upper, long lower, long higherLower, long higherUpper)
        {
            _upper = (ulong)upper;
            _lower = (ulong)lower;
            _higherUpper = (ulong)higherUpper;
            _higherLower = (ulong)higherLower;
        }

        /// <summary>
        /// Example: "FF" takes the first branch, giving _lower 255 and every other word 0.
        /// </summary>
        public PackageId(string value)
        {
            if (value.Length <= 16) // 16 hex chars = 64 bits
            {
                _upper = 0;
                _lower = UInt64.Parse(value, NumberStyles.HexNumber);
            }
            else if (value.Length == 64)
            {
                // 64 hex chars = 256 bits
                int lowerStart = value.Length - 16;
                // Slices 16 digits at a time from the end. For 64 characters, positions 48–63
                // become _lower, 32–47 _upper, 16–31 _higherLower and 0–15 _higherUpper.
                _lower = UInt64.Parse(value.Substring(lowerStart), NumberStyles.HexNumber);
                int upperStart = lowerStart - 16;
                _upper = UInt64.Parse(value.Substring(upperStart, 16), NumberStyles.HexNumber);
                int higherLowerStart = upperStart - 16;
                _higherLower = UInt64.Parse(value.Substring(higherLowerStart, 16), NumberStyles.HexNumber);
                int higherUpperStart = higherLowerStart - 16;
                _higherUpper = UInt64.Parse(value.Substring(higherUpperStart, 16), NumberStyles.HexNumber);
            }
            else
            {
                // 32 hex chars = 128 bits
                int lowerStart = value.Length - 16;

                // For a 32-character string the last 16 digits fill _lower and the first 16 fill
                // _upper; the higher words stay 0.
                _lower = UInt64.Parse(value.Substring(lowerStart), NumberStyles.HexNumber);
                _upper = UInt64.Parse(value.Substring(0, lowerStart), NumberStyles.HexNumber);
            }
        }
        public static bool operator ==(PackageId a, PackageId b)
        {
            return a._upper == b._upper && a._lower == b._lower && a._higherLower == b._higherLower && a._higherUpper == b._higherUpper;
        }

        public static bool operator !=(PackageId a, PackageId b)
        {
            return !(a._upper == b._upper && a._lower == b._lower && a._higherUpper == b._higherUpper && a._higherLower == b._higherLower);
        }

        /// <summary>
        /// Works per word: if a has _lower 0b1100 and b has 0b1010, the result's _lower is 0b1000.
        /// </summary>
        public static PackageId operator &(PackageId a, PackageId b)
        {
            return new PackageId(0, 0,0,0) { _upper = a._upper & b._upper, _lower = a._lower & b._lower, _higherUpper = a._higherUpper & b._higherUpper, _higherLower = a._higherLower & b._higherLower };
        }

        public static PackageId operator |(PackageId a, PackageId b)
        {
            return new PackageId(0, 0,0,0) { _upper = a._upper | b._upper, _lower = a._lower | b._lower, _higherUpper = a._higherUpper | b._higherUpper, _higherLower = a._higherLower | b._higherLower };
        }

        public override bool Equals(Object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// X16 pads each word to 16 upper-case digits, so the result is always 64 characters and
        /// parses back through the 64-character constructor branch.
        /// </summary>
        public override string ToString()
        {
            var b0 = _higherUpper.ToString("X16");
            var b1 = _higherLower.ToString("X16");
            var b2 = _upper.ToString("X16");
            var b3 = _lower.ToString("X16");

            return b0 + b1 + b2 + b3;
        }

        /// <summary>
        /// True when any bit is set in both. With the other words zero, _lower 0x9 against 0x8
        /// gives true, and against 0x6 gives false.
        /// </summary>
        public bool HasPackage(PackageId bit)
        {
            return ((_upper & bit._upper) | (_lower & bit._lower) | (_higherUpper & bit._higherUpper) | (_higherLower & bit._higherLower)) != 0;
        }

        /// <summary>
        /// True only when every bit set in the argument is also set here, word by word.
        /// </summary>
        public bool HasPackageEqual(PackageId bit)
        {
            return ((_upper & bit._upper) == bit._upper && (_lower & bit._lower) == bit._lower && (_higherUpper & bit._higherUpper) == bit._higherUpper && (_higherLower & bit._higherLower) == bit._higherLower);
        }

        /// <summary>
        /// Shifts the 128 bits in _upper and _lower left by one, carrying the top bit of _lower
        /// into bit 0 of _upper. For example, _lower 0x8000000000000001 becomes 0x2 and _upper
        /// gains bit 0.
        /// </summary>
        public void ShiftLeft()
        {
            _upper <<= 1;
            if ((_lower & 0x8000000000000000) > 0)
                _upper |= 1;
            _lower <<= 1;
        }
    }
}
