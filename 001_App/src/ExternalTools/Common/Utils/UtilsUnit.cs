/*
 * Converts temperatures between Celsius and Fahrenheit, with float and double overloads for each
 * direction.
 */
namespace ExternalTools.Common.Utils
{

	public static class UtilsUnit
	{
		/// <summary>
		/// Example: 100 gives 100 * 1.8 + 32 = 212.
		/// </summary>
		public static float CelsiusToFahrenheit(float celsiusTemp)
		{
			return ((celsiusTemp * 1.8f) + 32.0f);
		}

		public static double CelsiusToFahrenheit(double celsiusTemp)
		{
			return ((celsiusTemp * 1.8f) + 32.0);
		}

		/// <summary>
		/// Example: 212 gives (212 - 32) * 5/9 = 100.
		/// </summary>
		public static float FahrenheitToCelsius(float fahrenheitTemp)
		{
			return ((fahrenheitTemp - 32.0f) * (5.0f / 9.0f));
		}

		public static double FahrenheitToCelsius(double fahrenheitTemp)
		{
			return ((fahrenheitTemp - 32.0) * (5.0f / 9.0f));
		}
	} // class UtilsUnit

} // namespace ExternalTools.Common.Utils
