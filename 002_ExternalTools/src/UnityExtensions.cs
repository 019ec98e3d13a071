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

    /// <summary>
    /// Sets isOn without calling the toggle's listeners.
    /// </summary>
    public static void SetValue(this Toggle toggle, bool isOn)
    {
        toggle.SetIsOnWithoutNotify(isOn);
    }

    /// <summary>
    /// The object's RectTransform (null when its transform is a plain Transform).
    /// </summary>
    public static RectTransform GetRT(this GameObject go)
    {
        return go.transform as RectTransform;
    }

    public static RectTransform GetRT(this Component component)
    {
        return component.transform as RectTransform;
    }

    /// <summary>
    /// The root canvas the element is drawn in, null outside any canvas.
    /// </summary>
    public static Canvas GetCanvas(this Component component)
    {
        Canvas canvas = component.GetComponentInParent<Canvas>();
        return canvas != null ? canvas.rootCanvas : null;
    }

    /// <summary>
    /// Sets the width along the anchors (sizeDelta when they are together).
    /// </summary>
    public static void SetWidth(this RectTransform rt, float width)
    {
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
    }

    public static void SetHeight(this RectTransform rt, float height)
    {
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }

    /// <inheritdoc cref="ExternalTools.Common.Animation.UtilsRectTransform.GetRectTransformToScreenSpace(RectTransform)"/>
    public static Rect GetRectTransformToScreenSpace(this RectTransform rt)
    {
        return ExternalTools.Common.Animation.UtilsRectTransform.GetRectTransformToScreenSpace(rt);
    }

    /// <summary>
    /// The world-space rect around the four corners.
    /// </summary>
    public static Rect GetWorldRect(this RectTransform rt)
    {
        Vector3[] corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        return new Rect(corners[0], corners[2] - corners[0]);
    }
}
