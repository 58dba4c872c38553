using System;
using System.Security.Cryptography;

namespace BelveTia.CustomActions
{
	/// <summary>
	/// Draws integers from a cryptographic generator, with the contract of System.Random.Next.
	/// </summary>
	public class SecureRandom
	{
		RandomNumberGenerator _Generator = RandomNumberGenerator.Create();

		/// <summary>
		/// Returns an integer at least minValue and less than maxValue; minValue when they are equal.
		/// </summary>
		public int Next(int minValue, int maxValue)
		{
			if (minValue > maxValue)
				throw new ArgumentOutOfRangeException("minValue", "minValue is greater than maxValue");
			uint range = (uint)(maxValue - minValue);
			if (range == 0)
				return minValue;

			// Values from the top, incomplete span of the 32-bit range are drawn again, so every
			// result is equally likely.
			uint limit = uint.MaxValue - (uint.MaxValue % range);
			byte[] bytes = new byte[4];
			uint value;
			do
			{
				_Generator.GetBytes(bytes);
				value = BitConverter.ToUInt32(bytes, 0);
			} while (value >= limit);
			return (int)(minValue + value % range);
		}
	}
}
