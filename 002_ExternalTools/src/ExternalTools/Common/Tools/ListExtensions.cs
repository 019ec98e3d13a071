/*
 * Extension helpers: HasUnfixedError reports whether any collected serializer error still has
 * isFixed false, and returns false for an empty list.
 */
using System.Collections.Generic;

namespace ExternalTools.Common.Tools
{
    public static class ListExtensions
    {
        public static bool HasUnfixedError(this List<SerializerVersionTools.Error> errors)
        {
            foreach (var e in errors)
            {
                if (!e.isFixed)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Boxes each array element into a new list presized to the array length, keeping the
        /// order.
        /// </summary>
        public static List<object> ToObjectsList<T>(this T[] values)
        {
            var outValues = new List<object>(values.Length);
            for (int i = 0; i < values.Length; ++i)
            {
                outValues.Add(values[i]);
            }

            return outValues;
        }
    }
}
