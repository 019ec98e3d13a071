/*
 * Widgets that list useful apps, filling a parent transform with one view per app. Start shows the
 * server's cached list for the widget key when one exists and the bundled asset list otherwise,
 * then asks the shared service to refresh. The refresh callback rebuilds from server data when it
 * changed or while the asset list is still shown. Each subclass only picks the key that the server
 * groups its apps under.
 */
using System.Collections.Generic;
using ExternalTools.LangManager;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using App.Guides;
using App.Managers;
using App.Help;
using App.WebServices;
using ExternalTools.Common.Tools;
using ExternalTools.Common.UI;
using TMPro;

public class MenuWidgetUsefullAppsBase : MenuWidgetBase
{
    
    [SerializeField] private UsefulAppView _viewPrefab = null;
	[SerializeField] private UsefulAppAssets _assets = null;
    [SerializeField] private Transform _viewsParent = null;
    /// <summary>
    /// True once the shown views come from server data rather than from the asset list.
    /// </summary>
    private bool _showsServerList;

    /// <summary>
    /// Null keeps the widget on asset data: TryGet fails and RefreshFromServer does nothing.
    /// </summary>
    protected virtual string widgetKey { get { return null; } }

    public override void OnMenuReady()
    {
        base.OnMenuReady();
        RefreshFromServer();
    }

    protected override void Start()
    {
        base.Start();
        GuideAnchors.RegisterList(this, "List", _viewsParent, "MenuWidgetUsefullApps");
        List<UsefulAppService.Item> items;
        if (UsefulAppService.TryGet(widgetKey, out items))
        {
            BuildFromServer(items);
        }
        else
        {
            BuildFromAssets();
        }
        RefreshFromServer();
    }

    private void RefreshFromServer()
    {
        if (widgetKey == null)
        {
            return;
        }
        // The coroutine runs on the app manager, so it can finish after this widget is gone; the
        // callback uses Unity's destroyed-object comparison before touching the widget.
        AppManager.instance.StartCoroutine(UsefulAppService.RefreshEnum(delegate(bool changed)
        {
            if (this == null)
            {
                return;
            }
            if (changed || !_showsServerList)
            {
                List<UsefulAppService.Item> items;
                if (UsefulAppService.TryGet(widgetKey, out items))
                {
                    BuildFromServer(items);
                }
            }
        }));
    }
    
    private void BuildFromAssets()
    {
        Clear();
        _showsServerList = false;
        if (_assets == null)
        {
            return;
        }
        foreach (UsefulAppAssets.UsefulApp usefulApp in _assets.usefulAppList)
        {
            if (!usefulApp.hidden)
            {
                Instantiate(_viewPrefab, _viewsParent).Init(usefulApp.name, usefulApp.url, L.Get(usefulApp.textId), usefulApp.sprite);
            }
        }
    }

    private void BuildFromServer(List<UsefulAppService.Item> items)
    {
        Clear();
        _showsServerList = true;
        foreach (UsefulAppService.Item item in items)
        {
            UsefulAppView view = Instantiate(_viewPrefab, _viewsParent);
            // Server items carry no sprite, so the icon is loaded afterward from the item's URL.
            view.Init(item.name, item.url, UsefulAppService.Description(item), null);
            view.LoadPicture(item.iconUrl);
        }
    }

    private void Clear()
    {
        // Walks backwards and removes only children holding a UsefulAppView, leaving any other
        // children of the parent in place.
        for (int i = _viewsParent.childCount - 1; i >= 0; i--)
        {
            if (_viewsParent.GetChild(i).GetComponent<UsefulAppView>() != null)
            {
                Destroy(_viewsParent.GetChild(i).gameObject);
            }
        }
    }
}

public class MenuWidgetUsefullAppsOrga : MenuWidgetUsefullAppsBase
{
    protected override string widgetKey { get { return "orga"; } }
}

public class MenuWidgetUsefullAppsUnderstand : MenuWidgetUsefullAppsBase
{
    protected override string widgetKey { get { return "understand"; } }
}

public class MenuWidgetUsefullAppsCare : MenuWidgetUsefullAppsBase
{
    protected override string widgetKey { get { return "care"; } }
}

public class MenuWidgetUsefullAppsInfos : MenuWidgetUsefullAppsBase
{
    protected override string widgetKey { get { return "infos"; } }
}
