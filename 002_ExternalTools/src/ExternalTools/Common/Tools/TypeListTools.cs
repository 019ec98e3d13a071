/*
 * Finds which type in a list can hold a given object by checking each type in list order and
 * returning the first one the object's runtime type is assignable to, or null; the boolean and
 * extension methods all go through this same search.
 */
using System;
using System.Collections.Generic;

namespace ExternalTools.Common.Tools {
    public static class TypeListTools {

        public static Type FirstAssignableTypeInListForObject(List<Type> types, object obj) {
            if(types.Count > 0 && obj != null) {
                foreach(Type t in types) {
                    // First match wins, so for the list [object, string] and the value "a" the
                    // result is object, not string.
                    if (t.IsAssignableFrom(obj.GetType())) return t;
                }
            }
            return null;
        }

        public static Boolean HasAssignableTypeInListForObject(List<Type> types, object obj)
            => FirstAssignableTypeInListForObject(types, obj) != null;

        public static Type FirstAssignableTypeForObject(this List<Type> types, object obj)
            => FirstAssignableTypeInListForObject(types, obj);

        public static Boolean HasAssignableTypeForObject(this List<Type> types, object obj)
            => HasAssignableTypeInListForObject(types, obj);
    }
}
