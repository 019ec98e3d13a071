/*
 * Marker attribute for serialized fields; it carries no data itself.
 */
using UnityEngine;


public class ReadOnlyAttribute : PropertyAttribute
{

}
