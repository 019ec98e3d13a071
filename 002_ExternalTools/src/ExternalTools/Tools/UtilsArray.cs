/*
 * Run-length encodes and decodes integer arrays as flat (count, value) pairs.
 */
using System.Collections.Generic;

namespace ExternalTools.Tools
{
    public static class UtilsArray
    {
        /// <summary>
        /// [5,5,7] becomes [2,5,1,7]; an empty input is returned as the same array.
        /// </summary>
        public static int[] Sequentialize(int[] array)
        {
            if (array.Length == 0) return array;
            List<int> result = new List<int>();
            int count = 1;
            int v = array[0];
            for (int i = 1; i < array.Length; i++)
            {
                if (array[i] == v)
                {
                    count++;

                }
                else
                {
                    result.Add(count);
                    result.Add(v);
                    count = 1;
                    v = array[i];
                }
            }
            result.Add(count);
            result.Add(v);

            return result.ToArray();
        }

        /// <summary>
        /// Reverses Sequentialize: [2,5,1,7] gives [5,5,7]. The input should have an even length,
        /// and a count of 0 or less adds nothing.
        /// </summary>
        public static int[] Desequentialize(int[] array)
        {
            List<int> result = new List<int>();
            for (int i = 0; i < array.Length; i += 2)
            {
                for (int j = 0; j < array[i]; j++)
                {
                    result.Add(array[i + 1]);
                }
            }
            return result.ToArray();
        }
    }
}
