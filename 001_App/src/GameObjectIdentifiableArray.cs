/*
 * Extension helpers for arrays and lists. They compare arrays of IIdentifiable element by element,
 * find elements by Id, and filter object arrays by runtime type. StringIdentifiable wraps a bare
 * string as an IIdentifiable, so a plain id can be compared or matched against real identifiable
 * objects through these helpers.
 */
using UnityEngine;

public class StringIdentifiable : IIdentifiable
{
    private readonly string m_sId;

    public StringIdentifiable(string sId)
    {
        m_sId = sId;
    }

    public string Id => m_sId;
}

public static class UtilsArray
{
    /// <summary>
    /// Two arrays match when they have the same length and each pair of elements is either the same
    /// reference or has equal Id values. A null in bArray, or an element that is not IIdentifiable,
    /// fails the match. For example, new StringIdentifiable("a") in aArray matches any identifiable
    /// in bArray whose Id is "a". Two null arrays count as equal through the reference check.
    /// </summary>
    public static bool AreSameElements(this IIdentifiable[] aArray, object[] bArray)
    {
        if (aArray == bArray) return true;
        if (aArray == null || bArray == null) return false;
        if (aArray.Length != bArray.Length) return false;

        for (int i = 0; i < aArray.Length; i++)
        {
            if (!ReferenceEquals(aArray[i], bArray[i]))
            {
                if (bArray[i] == null) return false;
                if (!(bArray[i] is IIdentifiable)) return false;
                if (aArray[i].Id != (bArray[i] as IIdentifiable).Id) return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Scans linearly and returns the first element whose Id equals id. Returns default, which is
    /// null for reference types, when nothing matches; duplicates after the first are never
    /// reached.
    /// </summary>
    public static T GetElementFromId<T>(this T[] array, string id) where T : IIdentifiable
    {
        foreach (var element in array)
            if (element.Id == id)
                return element;

        return default;
    }
    public static T GetElementFromId<T>(this System.Collections.Generic.List<T> list, string id) where T : IIdentifiable
    {
        foreach (var element in list)
            if (element.Id == id)
                return element;

        return default;
    }

    public static bool Contains<T>(this T[] array, T element)
    {
        if (array == null) return false;
        for (int i = 0, iLength = array.Length; i < iLength; i++)
            if (array[i].Equals(element))
                return true;

        return false;
    }

    /// <summary>
    /// Only an element whose runtime type is exactly T matches. A subclass of T is skipped here,
    /// unlike in GetElementsByType.
    /// </summary>
    public static T GetElementByType<T>(this object[] array)
    {
        if (array == null) return default;

        for (int i = 0, iLength = array.Length; i < iLength; i++)
            if (array[i].GetType() == typeof(T))
                return (T) array[i];

        return default;
    }

    //----------------------------------------------------------------------------------

    public static T[] GetElementsByType<T>(this object[] array)
    {
        // Works in two passes over the same array: the first counts the matches to size the result
        // exactly, and the second copies them in their original order.
        if (array == null) return null;

        object o;
        System.Type oT;
        System.Type expectedType = typeof(T);

        T[] outArray;
        int arraySize = 0;
        int i;
        for (i = 0; i < array.Length; i++)
        {
            o  = array[i];
            oT = o.GetType();

            // Both the exact type T and any subclass of T count. For { Dog, Cat, Animal } with T =
            // Animal and both Dog and Cat deriving from Animal, arraySize becomes 3.
            if (oT.Equals(expectedType) || oT.IsSubclassOf(typeof(T)))
                arraySize++;
        }

        outArray = new T[arraySize];

        int j = 0;
        // The check on j stops the copy once every counted slot is filled, so this pass stays in
        // step with the count from the first pass.
        for (i = 0; i < array.Length && j < arraySize; i++)
        {
            o  = array[i];
            oT = o.GetType();

            if (oT.Equals(expectedType) || oT.IsSubclassOf(typeof(T)))
            {
                outArray[j] = (T) o;
                j++;
            }
        }

        return outArray;
    }

    //----------------------------------------------------------------------------------

    public static T GetElementByType<T>(this object[] array, T defaultValue)
    {
        // Same exact-type match as the overload above, but it returns the caller's fallback
        // instead of default when the array is null or nothing matches.
        if (array == null) return defaultValue;

        for (int i = 0, iLength = array.Length; i < iLength; i++)
            if (array[i].GetType() == typeof(T))
                return (T) array[i];

        return defaultValue;
    }
}
