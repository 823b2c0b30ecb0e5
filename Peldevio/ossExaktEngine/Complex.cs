/*
 * Stores a complex number as real and imaginary parts and derives magnitude and phase on demand,
 * so polar construction and the roots convert through cosine and sine. Every operator returns a
 * new value, and the implicit conversion from double lets real numbers mix into arithmetic.
 */
using System;

namespace Peldevio.ossExaktEngine
{
	public struct Complex
	{
		public static readonly Complex Zero = new Complex(0.0, 0.0);
		public static readonly Complex One = new Complex(1.0, 0.0);

		public Complex(double aReal, double aImaginary)
		{
			// Assigning the whole struct first meets the rule that a struct constructor must
			// assign all fields before it calls the property setters.
			this = default(Complex);
			Real = aReal;
			Imaginary = aImaginary;
		}

		public double Real { get; private set; }

		public double Imaginary { get; private set; }

		public double Magnitude
		{
			get { return Math.Sqrt(Real * Real + Imaginary * Imaginary); }
		}

		/// <summary>
		/// Squared magnitude: the same sum as Magnitude, without the square root.
		/// </summary>
		public double Magnitude2
		{
			get { return Real * Real + Imaginary * Imaginary; }
		}

		public double Phase
		{
			get { return Math.Atan2(Imaginary, Real); }
		}

		public static Complex FromPolarCoordinates(double aMagnitude, double aPhase)
		{
			return new Complex(aMagnitude * Math.Cos(aPhase), aMagnitude * Math.Sin(aPhase));
		}

		public static Complex Sqrt(Complex aValue)
		{
			return FromPolarCoordinates(Math.Sqrt(aValue.Magnitude), aValue.Phase * 0.5);
		}

		/// <summary>
		/// The phase is divided by three, so -8 (magnitude 8, phase π) gives 2 at phase π/3, about
		/// 1 + 1.732i.
		/// </summary>
		public static Complex CubeRoot(Complex aValue)
		{
			return FromPolarCoordinates(Math.Pow(aValue.Magnitude, 0.3333333333333333), aValue.Phase / 3.0);
		}

		public static bool operator ==(Complex aLeft, Complex aRight)
		{
			// Exact floating-point comparison with no tolerance.
			return aLeft.Real == aRight.Real && aLeft.Imaginary == aRight.Imaginary;
		}

		public static bool operator !=(Complex aLeft, Complex aRight)
		{
			return !(aLeft == aRight);
		}

		public override int GetHashCode()
		{
			var hash = 23;
			hash = hash * 31 + Real.GetHashCode();
			hash = hash * 31 + Imaginary.GetHashCode();
			return hash;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is Complex))
			{
				return false;
			}
			var other = (Complex)obj;
			return this == other;
		}

		public static Complex operator +(Complex aLeft, Complex aRight)
		{
			return new Complex(
				aLeft.Real + aRight.Real,
				aLeft.Imaginary + aRight.Imaginary);
		}

		public static Complex operator -(Complex aLeft, Complex aRight)
		{
			return new Complex(
				aLeft.Real - aRight.Real,
				aLeft.Imaginary - aRight.Imaginary);
		}

		/// <summary>
		/// Expands (a+bi)(c+di) with i² = -1, so (1+2i)(3+i) gives 1 + 7i.
		/// </summary>
		public static Complex operator *(Complex aLeft, Complex aRight)
		{
			return new Complex(
				aLeft.Real * aRight.Real - aLeft.Imaginary * aRight.Imaginary,
				aLeft.Real * aRight.Imaginary + aLeft.Imaginary * aRight.Real);
		}

		/// <summary>
		/// Multiplies by the divisor's conjugate and divides by its squared magnitude. For example,
		/// (1+2i)/(1+i) has denominator 2 and gives 1.5 + 0.5i.
		/// </summary>
		public static Complex operator /(Complex aLeft, Complex aRight)
		{
			var magnitudeDenominator = aRight.Real * aRight.Real + aRight.Imaginary * aRight.Imaginary;
			return new Complex(
				(aLeft.Real * aRight.Real + aLeft.Imaginary * aRight.Imaginary) / magnitudeDenominator,
				(aLeft.Imaginary * aRight.Real - aLeft.Real * aRight.Imaginary) / magnitudeDenominator);
		}

		public static implicit operator Complex(double aValue)
		{
			return new Complex(aValue, 0.0);
		}
	}
}
