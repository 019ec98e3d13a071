using System.Collections.Generic;
using App.Managers;
using UnityEngine;

/// <summary>
/// Visibility is gated on whether the <c>UsefulAppService</c> surfaces at least
/// one tool tagged to the given widget key.
/// </summary>
public class HideWhileNoUsefulApps : MonoBehaviour
{
    private string _widgetKey;

    public void Init(string widgetKey)
    {
        _widgetKey = widgetKey;
        Apply();

        // The refresh runs on AppManager, so it continues after this object is destroyed. The
        // check on this == null uses Unity's destroyed-object equality to skip Apply.
        AppManager.instance.StartCoroutine(UsefulAppService.RefreshEnum(delegate (bool changed)
        {
            if (this == null)
            {
                return;
            }
            Apply();
        }));
    }

    private void Apply()
    {
        bool visible = false;
        List<UsefulAppService.Item> items;
        // An unknown key and an empty list both hide the widget.
        if (UsefulAppService.TryGet(_widgetKey, out items))
        {
            visible = items.Count > 0;
        }

        if (gameObject.activeSelf != visible)
        {
            gameObject.SetActive(visible);
        }
    }
}
