/*
 * Each frame, while isSyncEnabled is set, copies the source ScrollRect's normalized position to
 * every target, so a target scrolled directly is overwritten on the next frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SyncScrollRects : MonoBehaviour
{
    [SerializeField] private ScrollRect _source;
    [SerializeField] private List<ScrollRect> _targets;
    public bool isSyncEnabled = true;

    private void Update()
    {
        if (isSyncEnabled && _source != null && _targets != null && _targets.Count > 0)
        {
            foreach (var target in _targets)
            {
                target.normalizedPosition = _source.normalizedPosition;
            }
        }
    }
}
