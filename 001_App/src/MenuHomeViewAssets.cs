/*
 * Editor asset that maps each home view type to its prefab per size, its category and its sprite,
 * and maps each category to a skin color definition. The nested serializable classes give Unity
 * concrete types for the generic EnumArray, and the getters index them by enum. GetView reads the
 * type's size table first, then the size. Callers such as the top widget chain GetCategory and
 * GetCategorySkin to style a view.
 */
using App.UI;
using ExternalTools.Common.Tools;
using ExternalTools.Common.UI;
using UnityEngine;

[CreateAssetMenu(fileName = "MenuHomeView.asset", menuName = "ExternalTools/MenuHomeView")]
public class MenuHomeViewAssets : ScriptableObject
{
    [System.Serializable]
    public class ViewSizes : EnumArray<EViewSize, MenuHomeView>
    {
    }

    [System.Serializable]
    public class ViewTypes : EnumArray<EViewType, ViewSizes>
    {
    }

    [System.Serializable]
    public class ViewCategories : EnumArray<EViewType, EViewCategory>
    {
    }

    [System.Serializable]
    public class ViewSprites : EnumArray<EViewType, Sprite>
    {
    }

    [System.Serializable]
    public class CategorySkin : EnumArray<EViewCategory, UISkinDefinition.SkinColorDefinitions>
    {
    }

    [SerializeField] private MenuHomeView _emptyView = null;
    [SerializeField] private ViewTypes _viewsPrefab = new ViewTypes();
    [SerializeField] private ViewCategories _viewsCategories = new ViewCategories();
    [SerializeField] private ViewSprites _viewSprites = null;
    [SerializeField] private CategorySkin _categorySkin = null;

    public MenuHomeView emptyView { get { return _emptyView; } }

    /// <summary>
    /// Only one size exists, so the default picks the sole entry of the inner table.
    /// </summary>
    public MenuHomeView GetView(EViewType viewType, EViewSize viewSize = EViewSize.Size_2x1)
    {
        return _viewsPrefab[viewType][viewSize];
    }

    public EViewCategory GetCategory(EViewType viewType)
    {
        return _viewsCategories[viewType];
    }

    public Sprite GetViewSprite(EViewType viewType)
    {
        return _viewSprites[viewType];
    }

    public UISkinDefinition.SkinColorDefinitions GetCategorySkin(EViewCategory category)
    {
        return _categorySkin[category];
    }

    /// <summary>
    /// Unity stores enum fields by their numeric value, so changing these numbers changes what
    /// already-saved values refer to.
    /// </summary>
    public enum EViewType
    {
        MyInfos = 0,
        CampusInfos = 1,
        ToDoLists = 2,
        TimeTimer = 3,
        ActivityReport = 4,
        UsefullAppsOrga = 5,
        PreRecordedMessages = 6,
        UsefullAppsUnderstand = 7,
        CalmMeDown = 8,
        NoiseLevel = 9,
        LightLevel = 10,
        MyEnergy = 11,
        MySounds = 12,
        ReflexiveTime = 13,
        MyGarden = 14,
        UsefullAppsCare = 15,
        MyAmbiances = 16,
        UsefullAppsInfos = 17
    }

    public enum EViewCategory
    {
        Infos = 0,
        Orga = 1,
        Understand = 2,
        Care = 3,
        None = 4
    }

    public enum EViewSize
    {
        Size_2x1 = 0
    }
}
