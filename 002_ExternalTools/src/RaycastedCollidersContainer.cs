/*
 * Keeps a serialized list of colliders, filled from every child (inactive included) on Reset, and
 * reports whether a collider is in it.
 */
using UnityEngine;

public class RaycastedCollidersContainer : MonoBehaviour
{
    [SerializeField]
    Collider[] _collidersToRayCast;
    private void Reset()
    {
        _collidersToRayCast = GetComponentsInChildren<Collider> (true);    
    }
    public bool PocessCollider (Collider c)
    {
        for(int i = 0 ; i < _collidersToRayCast.Length ; i++)
        {
            if (_collidersToRayCast [i] == c)
                return true;
        }
        return false;
    }
}
