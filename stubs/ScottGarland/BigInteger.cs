// Stand-in for ScottGarland's BigInteger (package not available here): handed to System.Numerics.BigInteger.
using System;

namespace ScottGarland
{
    public struct BigInteger : IComparable<BigInteger>, IEquatable<BigInteger>
    {
        readonly System.Numerics.BigInteger value;

        BigInteger(System.Numerics.BigInteger value) { this.value = value; }
        public BigInteger(long number) { value = number; }
        public BigInteger(ulong number) { value = number; }
        public BigInteger(string digits) { value = System.Numerics.BigInteger.Parse(digits.Trim()); }
        public BigInteger(byte[] value) { this.value = new System.Numerics.BigInteger(value); }

        public static BigInteger Add(BigInteger a, BigInteger b) => new BigInteger(a.value + b.value);
        public static BigInteger Subtract(BigInteger a, BigInteger b) => new BigInteger(a.value - b.value);
        public static BigInteger Multiply(BigInteger a, BigInteger b) => new BigInteger(a.value * b.value);
        public static BigInteger Divide(BigInteger a, BigInteger b) => new BigInteger(System.Numerics.BigInteger.Divide(a.value, b.value));
        public static BigInteger Modulus(BigInteger a, BigInteger b) => new BigInteger(a.value % b.value);
        public static BigInteger Negate(BigInteger a) => new BigInteger(-a.value);
        public static int Compare(BigInteger a, BigInteger b) => a.value.CompareTo(b.value);

        public static implicit operator BigInteger(long value) => new BigInteger(value);
        public static explicit operator BigInteger(float value) => new BigInteger(new System.Numerics.BigInteger(value));
        public static explicit operator long(BigInteger value) => (long)value.value;
        public static explicit operator int(BigInteger value) => (int)value.value;

        public static BigInteger operator +(BigInteger a, BigInteger b) => Add(a, b);
        public static BigInteger operator -(BigInteger a, BigInteger b) => Subtract(a, b);
        public static BigInteger operator *(BigInteger a, BigInteger b) => Multiply(a, b);
        public static BigInteger operator /(BigInteger a, BigInteger b) => Divide(a, b);
        public static BigInteger operator %(BigInteger a, BigInteger b) => Modulus(a, b);
        public static BigInteger operator -(BigInteger a) => Negate(a);
        public static bool operator ==(BigInteger a, BigInteger b) => a.value == b.value;
        public static bool operator !=(BigInteger a, BigInteger b) => a.value != b.value;
        public static bool operator <(BigInteger a, BigInteger b) => a.value < b.value;
        public static bool operator >(BigInteger a, BigInteger b) => a.value > b.value;
        public static bool operator <=(BigInteger a, BigInteger b) => a.value <= b.value;
        public static bool operator >=(BigInteger a, BigInteger b) => a.value >= b.value;

        public int CompareTo(BigInteger other) => value.CompareTo(other.value);
        public bool Equals(BigInteger other) => value.Equals(other.value);
        public override bool Equals(object obj) => obj is BigInteger other && Equals(other);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString();
    }
}
