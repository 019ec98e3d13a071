/*
 * Pins down PhoneE164.Normalize: spaced, 00-prefixed, bracketed and bare-digit inputs become + and
 * digits, with +33 added when no country code is given; null, letters, +0 and over 15 digits give
 * null.
 */
using Xunit;

namespace App.Tests
{
	/// <summary>The profile's phone field keeps only what PhoneE164.Normalize accepts.</summary>
	public class PhoneE164Tests
	{
		[Theory]
		[InlineData("06 12 34 56 78", "+33612345678")]
		[InlineData("0033 6 12 34 56 78", "+33612345678")]
		[InlineData("+1 (415) 555-0100", "+14155550100")]
		[InlineData("33612345678", "+33612345678")]
		[InlineData("612345678", "+33612345678")]
		public void Normalize_AppliesThePrefixRules(string raw, string expected)
		{
			Assert.Equal(expected, PhoneE164.Normalize(raw));
		}

		[Theory]
		[InlineData(null)]
		[InlineData("abc")]
		[InlineData("+0612345678")]
		[InlineData("+1234567890123456")]
		public void Normalize_RefusesWhatIsNotE164(string raw)
		{
			Assert.Null(PhoneE164.Normalize(raw));
		}
	}
}
