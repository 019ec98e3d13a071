using System;
using UnityEngine;

namespace ExternalTools.Common.Utils
{
    /// <summary>
    /// Float and double helpers. Angles here are in degrees.
    /// </summary>
    public static class Math
    {
        public static float Average(params float[] val)
        {
            float average = 0f;
            // With no values the result is 0 and the division by zero is skipped.
            if (val.Length != 0)
            {
                foreach (float s in val)
                {
                    average += s;
                }
                average /= val.Length;
            }
            return average;
        }

        /// <summary>
        /// Fix modulo issue if the value is negative. Calculate a positive modulo operation instead.
        /// </summary>
        /// <param name="x">value.</param>
        /// <param name="m">modulo.</param>
        public static int mod(int x, int m)
        {
            // C# % keeps the sign of x, so -1 % 3 is -1. Adding m first gives (-1 + 3) % 3 = 2. An
            // m of 0 throws DivideByZeroException.
            return (x % m + m) % m;
        }

        #region Comparaisons
        public static bool AreValuesEqual(float val1, float val2)
        {
            // Mathf.Epsilon is tiny, so without a tolerance this is close to exact equality.
            return AreValuesEqual(val1, val2, Mathf.Epsilon);
        }

        public static bool AreValuesEqual(float val1, float val2, float tolerance)
        {
            // Both bounds are inclusive. With val2 1.0 and tolerance 0.1, anything from 0.9 to 1.1
            // passes.
            if (val1 >= val2 - tolerance && val1 <= val2 + tolerance)
            {
                return true;
            }
            return false;
        }

        public static bool AreValuesEqual(Vector2 val1, Vector2 val2)
        {
            return AreValuesEqual(val1, val2, Mathf.Epsilon);
        }

        public static bool AreValuesEqual(Vector2 val1, Vector2 val2, float tolerance)
        {
            // Each component is checked on its own, so the accepted region is a square and not a
            // circle.
            if (val1.x >= val2.x - tolerance && val1.y >= val2.y - tolerance &&
                val1.x <= val2.x + tolerance && val1.y <= val2.y + tolerance)
            {
                return true;
            }
            return false;
        }

        public static bool AreValuesEqual(Vector3 val1, Vector3 val2)
        {
            return AreValuesEqual(val1, val2, Mathf.Epsilon);
        }

        public static bool AreValuesEqual(Vector3 val1, Vector3 val2, float tolerance)
        {
            if (val1.x >= val2.x - tolerance && val1.y >= val2.y - tolerance && val1.z >= val2.z - tolerance &&
                val1.x <= val2.x + tolerance && val1.y <= val2.y + tolerance && val1.z <= val2.z + tolerance)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region Basic math extensions

        public static double Min(params double[] values)
        {
            // At least one value is needed. An empty call throws IndexOutOfRangeException.
            double min = values[0];
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] < min)
                    min = values[i];
            }
            return min;
        }

        public static double Max(params double[] values)
        {
            double max = values[0];
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] > max)
                    max = values[i];
            }
            return max;
        }

        public static double Abs(double value)
        {
            if (value > 0)
                return value;
            return -value;
        }

        //Trigo
        public static double Cos(double angleInDegree) => System.Math.Cos(angleInDegree * System.Math.PI / 180);
        /// <summary>
        /// Degrees are turned into radians first, so Sin(30) = sin(π/6) ≈ 0.5.
        /// </summary>
        public static double Sin(double angleInDegree) => System.Math.Sin(angleInDegree * System.Math.PI / 180);
        public static double Tan(double angleInDegree) => System.Math.Tan(angleInDegree * System.Math.PI / 180);

        public static double Pow(double value, double power) => System.Math.Pow(value, power);
        public static double Sqrt(double value) => System.Math.Sqrt(value);

        /// <summary>
        /// The quotient is floored, not truncated: -7 / 2 = -3.5 gives -4.
        /// </summary>
        public static double IntegerDivision(double dividend, double divisor)
            => Floor(dividend / divisor);

        //Cast in integer doest work with negative values
        //returns the largest integer less than or equal to x
        public static double Floor(double value)
        {
            // The int cast truncates toward zero. For -2.5 it gives -2, which is above the value,
            // so 1 is taken off to reach -3.
            double truncVal = (int)value;
            //check if floor(x)>x, we need
            if (truncVal <= value)
            {
                return truncVal;
            }
            //compute floor(x)
            truncVal -= 1;
            return truncVal;
        }

        // Cast in integer doest work with negative values
        // returns the smallest integer greater than or equal to x
        public static double Ceil(double value)
        {
            // For 2.5 the cast gives 2, which is below the value, so 1 is added to reach 3. For
            // -2.5 the cast gives -2, which is returned as is.
            double truncVal = (int)value;
            //check if ceil(x)>x, we need
            if (truncVal >= value)
            {
                return truncVal;
            }
            //compute ceil(x)
            truncVal += 1;
            return truncVal;
        }

        #endregion

        #region IsPowerOfTwo
        //Just for fun
        /// <summary>
        /// Test if the value is a power of two, otherwise value returned would be false.
        /// </summary>
        /// <returns>Returns false if the value is not a power of two, true otherwise.</returns>
        public static bool IsPowerOfTwo(ushort n)
        {
            // n & (n - 1) clears the lowest set bit, so it is 0 only when a single bit is set: 8 &
            // 7 = 0, 6 & 5 = 4. The n != 0 guard is needed because 0 would also give 0.
            return (n != 0) && ((n & (n - 1)) == 0);
        }

        /// <summary>
        /// Test if the value is a power of two, otherwise value returned would be false.
        /// </summary>
        /// <returns>Returns false if the value is not a power of two, true otherwise.</returns>
        public static bool IsPowerOfTwo(uint n)
        {
            return (n != 0) && ((n & (n - 1)) == 0);
        }

        /// <summary>
        /// Test if the value is a power of two, otherwise value returned would be false.
        /// </summary>
        /// <returns>Returns false if the value is not a power of two, true otherwise.</returns>
        public static bool IsPowerOfTwo(ulong n)
        {
            return (n != 0) && ((n & (n - 1)) == 0);
        }
        #endregion
    }
}
