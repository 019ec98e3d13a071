/*
 * Keeps inactive instances of a prefab under a container object for reuse. Warm and WarmAsync
 * pre-create instances, and Acquire takes the last free instance or instantiates one when none is
 * free. Release and ReleaseAll deactivate instances and return them to the free list.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PrefabPool<T> where T : Component
{
    private T _prefab;
    private Transform _container;
    private List<T> _free = new List<T>();

    public IReadOnlyList<T> Free => _free;

    public PrefabPool(T prefab, string name, Transform parent)
    {
        _prefab = prefab;

        var go = new GameObject("Pool_" + name);
        if (parent != null) go.transform.SetParent(parent, false);
        _container = go.transform;
    }

    public void Warm(int count)
    {
        // Warming adds only the shortfall, so Warm(10) with 4 free creates 6. A count at or below
        // the free size creates nothing.
        int toAdd = count - _free.Count;
        for (int i = 0; i < toAdd; i++)
            _free.Add(CreateInactive());
    }

    public IEnumerator WarmAsync(int count, int perFrame)
    {
        int needed = count - _free.Count;
        while (needed > 0)
        {
            int batch = Mathf.Min(perFrame, needed);
            for (int i = 0; i < batch; i++)
                _free.Add(CreateInactive());
            needed -= batch;
            // Creates up to perFrame instances per frame, with no yield after the last batch. For
            // example, count 10 with perFrame 4 builds batches of 4, 4 and 2 over three frames.
            if (needed > 0) yield return null;
        }
    }

    private T CreateInactive()
    {
        var instance = Object.Instantiate(_prefab, _container);
        instance.gameObject.SetActive(false);
        return instance;
    }

    public T Acquire(Transform parent)
    {
        T instance;
        int lastIndex = _free.Count - 1;
        if (lastIndex >= 0)
        {
            instance = _free[lastIndex];
            _free.RemoveAt(lastIndex);
        }
        else
        {
            // An empty pool instantiates outside the container. The instance is parented to the
            // caller's transform and joins the free list only on Release.
            instance = Object.Instantiate(_prefab);
        }

        instance.transform.SetParent(parent, false);
        instance.gameObject.SetActive(true);
        return instance;
    }

    public void Release(T instance)
    {
        if (instance == null) return;
        instance.gameObject.SetActive(false);
        if (_container != null)
            instance.transform.SetParent(_container, false);
        _free.Add(instance);
    }

    /// <summary>
    /// Release every element of the given list back to the pool and clear the list.
    /// </summary>
    public void ReleaseAll(List<T> instances)
    {
        if (instances == null) return;
        for (int i = 0; i < instances.Count; i++)
            Release(instances[i]);
        // Clearing the caller's list means it no longer holds references to instances now owned by
        // the pool.
        instances.Clear();
    }
}
