using System;
using UnityEngine;
using UnityEngine.UI;

public static class UnityExtensions {

    /// <summary>
    /// Run a function on the current gameobject and on his childrens, recursively.
    /// </summary>
    /// <param name="go"></param>
    /// <param name="action"></param>
    public static void RunOnChildrenRecursive(this GameObject go, Action<GameObject> action)
    {
        if (go == null) return;

        // Includes go itself and inactive children; every GameObject has a Transform, so none is
        // skipped.
        var allChildren = go.GetComponentsInChildren<Transform>(includeInactive: true);

        foreach (var child in allChildren)
        {
            action(child.gameObject);
        }
    }

    /// <summary>
    /// One shared listener-free event, swapped in by every call.
    /// </summary>
    static Toggle.ToggleEvent emptyEvent = new Toggle.ToggleEvent();
    public static void SetIsOnNoCallback(this Toggle toggle, bool isOn)
    {
        // Swapping the event out while setting isOn keeps listeners from firing; the original is
        // put back afterwards.
        var originalEvent = toggle.onValueChanged;
        toggle.onValueChanged = emptyEvent;
        toggle.isOn = isOn;
        toggle.onValueChanged = originalEvent;
    }
}
