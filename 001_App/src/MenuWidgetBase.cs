/*
 * Base menu for home widgets. SetViewType stores the view type and takes the category from the top
 * bar's answer, and the first call sends one "opened" usage event. OnDestroy sends the matching
 * "closed" event only if "opened" was sent, and unhooks the back button wired in Awake. After
 * OnMenuReady, a coroutine adds bottom padding to top-level vertical scroll layouts that sit
 * partly under the visible nav bar, so their content can scroll clear of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.Menus;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

public class MenuWidgetBase : Menu
{
    [Header ("MenuWidgetBase")]
    [SerializeField]
    private MenuWidget_Top _top;

    private MenuHomeViewAssets.EViewType _viewType;
    /// <summary>
    /// Stays None until SetViewType, which takes the category from _top's return value.
    /// </summary>
    private MenuHomeViewAssets.EViewCategory _viewCategory = MenuHomeViewAssets.EViewCategory.None;
    /// <summary>
    /// Makes WIDGET_OPENED fire at most once per instance, and lets OnDestroy send WIDGET_CLOSED
    /// only when an open event went out.
    /// </summary>
    private bool _usageOpenSent;

    public MenuHomeViewAssets.EViewType viewType { get { return _viewType; } }
    public MenuHomeViewAssets.EViewCategory viewCat { get { return _viewCategory; } }

    public void SetViewType (MenuHomeViewAssets.EViewType viewType)
    {
        _viewType = viewType;
        _viewCategory = _top.SetViewType (_viewType);
        if (!_usageOpenSent) {
            SendUsageEvent (EventsManager.EventType.WIDGET_OPENED);
            _usageOpenSent = true;
        }
    }

    public override void OnMenuReady ()
    {
        base.OnMenuReady ();
        // StartCoroutine needs an active object, so an inactive menu gets no nav bar padding.
        if (isActiveAndEnabled) {
            StartCoroutine (InsetScrollsAboveNavBarEnum ());
        }
    }

    protected override void Awake ()
    {
        base.Awake ();

        _top.onBackClicked += OnBackClicked;
    }

    protected override void OnDestroy ()
    {
        _top.onBackClicked -= OnBackClicked;
        if (_usageOpenSent) {
            SendUsageEvent (EventsManager.EventType.WIDGET_CLOSED);
        }
        base.OnDestroy ();
    }

    private void SendUsageEvent (EventsManager.EventType type)
    {
        // With no app manager or events manager, the event is dropped rather than throwing.
        if (AppManager.instance == null || AppManager.instance.eventsManager == null) {
            return;
        }
        Dictionary<string, object> data = new Dictionary<string, object> {
            { "feature", _viewType.ToString () },
        };
        AppManager.instance.eventsManager.SendEvent (type, data);
    }

    protected virtual void OnBackClicked ()
    {
        Back ();
    }

    /// <summary>
    /// Scroll rects already padded, so a later OnMenuReady does not add the same padding again.
    /// </summary>
    private readonly HashSet<ScrollRect> _navBarInsetDone = new HashSet<ScrollRect>();

    private IEnumerator InsetScrollsAboveNavBarEnum ()
    {
        // Waits one frame before measuring world corners.
        yield return null;
        NavBar navBar = AppManager.instance != null && AppManager.instance.menuManager != null ? AppManager.instance.menuManager.visibleNavBar : null;
        if (navBar == null) {
            yield break;
        }
        var corners = new Vector3[4];
        ((RectTransform)navBar.transform).GetWorldCorners (corners);
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 1 is the
        // nav bar's top edge.
        float navBarTop = corners[1].y;
        foreach (ScrollRect scrollRect in GetComponentsInChildren<ScrollRect> (false)) {
            if (scrollRect == null || !scrollRect.vertical || scrollRect.content == null || _navBarInsetDone.Contains (scrollRect)) {
                continue;
            }
            // Skip scrolls nested inside another scroll
            if (scrollRect.transform.parent != null && scrollRect.transform.parent.GetComponentInParent<ScrollRect> () != null) {
                continue;
            }
            RectTransform viewport = scrollRect.viewport != null ? scrollRect.viewport : (RectTransform)scrollRect.transform;
            viewport.GetWorldCorners (corners);
            float viewportBottom = corners[0].y;
            float viewportHeight = corners[1].y - corners[0].y;
            // Positive when the nav bar top is above the viewport bottom, e.g. navBarTop 120 and
            // viewportBottom 0 give an overlap of 120.
            float overlap = navBarTop - viewportBottom;
            LayoutGroup layout = scrollRect.content.GetComponent<LayoutGroup> ();
            // Skipped when nothing is covered, there is no LayoutGroup to pad, or the viewport has
            // no height. Also skipped when the nav bar covers half the viewport or more: with
            // height 800, an overlap of 120 is padded but 400 is not.
            if (overlap <= 0f || layout == null || viewportHeight <= 0f || overlap >= viewportHeight * 0.5f) {
                continue;
            }
            // Padding is in the content's local units, so the world overlap is divided by its
            // vertical scale. For example, 120 at scale 2 becomes 60. A scale of zero or less
            // falls back to 1.
            float contentScale = scrollRect.content.lossyScale.y > 0f ? scrollRect.content.lossyScale.y : 1f;
            layout.padding.bottom += Mathf.CeilToInt (overlap / contentScale);
            LayoutRebuilder.MarkLayoutForRebuild (scrollRect.content);
            _navBarInsetDone.Add (scrollRect);
        }
    }

}
