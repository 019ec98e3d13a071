/*
 * A tile on the menu home that sits in a BoxSizingGrid through its BoxSizingTransform, eases its
 * visual from its old place whenever the layout moves it, and turns SlideableButton gestures into
 * actions. The owner wires size, position and move callbacks through the SetOn…Callback methods,
 * and SetInPositionEdition decides where gestures go. In position edition, drags reach the owner
 * as pointer positions and a long click asks for a move. Otherwise a click opens the matching
 * widget menu and a vertical drag start is handed to the enclosing ScrollRect.
 */
using App.Managers;
using App.Menus;
using DG.Tweening;
using ExternalTools.Common.UI.BoxSizing;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace App.UI
{
  [RequireComponent(typeof(BoxSizingTransform))]
  public class MenuHomeView : MonoBehaviour
  {
    [Header("MenuHomeView")]
    [SerializeField] private GameObject _positionEdition;
    /// <summary>
    /// The part of the tile that moves on screen and eases back to the tile's place after it moved (see <see cref="_isMoving"/>).
    /// </summary>
    [SerializeField] private RectTransform _visual;
    [SerializeField] private Favorites _favorite;
    protected BoxSizingTransform bst;
    protected BoxSizingGrid parentBoxSizingGrid;
    /// <summary>
    /// Null until the first Update or SetLastLocalPos; Update compares each frame's local position
    /// against it to spot layout shifts.
    /// </summary>
    private System.Nullable<Vector3> _lastLocalPos;
    // Position the tile was at, in its grid's local space: the visual eases from there to the tile's current place.
    public void SetLastLocalPos(Vector3 pos)
    {
      _lastLocalPos = pos;
      // Offset is old minus current, so the visual is first drawn where the tile used to be and
      // then eases to zero. Example: from (0,200) to (0,100), the visual starts at (0,100) and
      // slides back to the tile's place. The conversion to Vector2 drops z.
      MoveFromPosToRoot(pos - rectTransform.localPosition);
    }
    protected SlideableButton _slideableBtn;
    protected MenuHomeViewAssets.EViewSize _currentSize = MenuHomeViewAssets.EViewSize.Size_2x1;
    protected MenuHomeViewAssets.EViewType _viewType;
    protected System.Action<MenuHomeView, MenuHomeViewAssets.EViewSize> _onSizeChanged;
    protected System.Action<MenuHomeView, SlideableButton.EventType, Vector2> _onPositionChanged;
    protected System.Action<MenuHomeView> _onMoveAsked;
    protected string _id;
    protected bool _isInPositionEdition = false;
    // Set while _visual is easing back into place (see Update), so that this counts as moving in the tests below.
    private bool _isMoving = false;
    private RectTransform _rectTransform;
    public event System.Action<MenuHomeView, bool> onFavoriteChanged;
    public MenuHomeViewAssets.EViewType viewType => _viewType;
    public MenuHomeViewAssets.EViewSize currentSize => _currentSize;
    /// <summary>
    /// Read from the BoxSizingTransform, where SetOrder writes it.
    /// </summary>
    public int order => BoxSizingTransform.Order;

    /// <summary>Visual object of the view, used for move ops and such</summary>
    public RectTransform visual => _visual;
    public BoxSizingTransform BoxSizingTransform
    {
      get
      {
        // Fetched on first use and cached; Update and SetBoxSize rely on this getter.
        if (bst == null)
          bst = GetComponent<BoxSizingTransform>();
        return bst;
      }
    }
    protected BoxSizingGrid ParentBoxSizingGrid
    {
      get
      {
        // Stays null when the tile is not under a grid, and SetBoxSize then skips the
        // recalculation.
        if (parentBoxSizingGrid == null)
          parentBoxSizingGrid = GetComponentInParent<BoxSizingGrid>();
        return parentBoxSizingGrid;
      }
    }

    public RectTransform rectTransform => _rectTransform;

    private void OnFavoriteChanged(bool isActivated)
    {
      onFavoriteChanged?.Invoke(this, isActivated);
    }

    // Called when awaked by the app
    protected virtual void Awake()
    {
      // Optional: without a SlideableButton the tile gets no gesture events at all.
      _slideableBtn = GetComponent<SlideableButton>();
      if (_slideableBtn != null)
        _slideableBtn.SetCallback(OnSlideableButtonEvents);
      _currentSize = MenuHomeViewAssets.EViewSize.Size_2x1;
      if (_positionEdition != null)
        _positionEdition.SetActive(false);
      _rectTransform = GetComponent<RectTransform>();
      // _favorite must be assigned, since this subscribes without a null check; OnDestroy
      // unsubscribes.
      _favorite.onFavoriteChanged += OnFavoriteChanged;
    }

    virtual protected void OnDestroy()
    {
      _favorite.onFavoriteChanged -= OnFavoriteChanged;
      if (_slideableBtn != null)
        _slideableBtn.SetCallback(null);
    }

    private void Update()
    {
      if (_visual != null)
      {
        Vector3 currentLocalPos = rectTransform.localPosition;
        // Position can change because of box sizing changes, unless box sizing is locked.(ex. MenuHome during widget move)
        if (!_isMoving && _lastLocalPos.HasValue && !BoxSizingTransform.LockPosition)
        {
          // Old minus new position in local space, so it is the offset the visual must start from.
          Vector2 diff = (Vector2)(_lastLocalPos.Value - currentLocalPos);
          // Shifts of about ten units or less are not animated.
          if (currentLocalPos != _lastLocalPos.Value && Vector3.SqrMagnitude(diff) > 100f)
            MoveFromPosToRoot(diff);
        }
        // Stored every frame, even while easing or while the box sizing is locked, so a shift made
        // during a tween or a lock is never animated afterwards. Example: a tile moved while
        // locked has its new place stored here, so no jump shows on unlock.
        _lastLocalPos = currentLocalPos;
      }
    }

    private void MoveFromPosToRoot(Vector2 diff)
    {
      // The offset is applied before the tween starts; OutBack overshoots slightly before settling
      // at zero. _isMoving stays true until OnEndMoving, so Update ignores further shifts until
      // then.
      _visual.anchoredPosition = diff;
      _visual.DOAnchorPos(Vector3.zero, MotionSettings.Duration(.2f)).
      SetEase(Ease.OutBack).
      OnComplete(OnEndMoving);
      _isMoving = true;
    }

    public void SetFavorite(bool isActivated)
    {
      _favorite.InitFavorite(isActivated);
    }

    public void HideFavorite()
    {
      _favorite.gameObject.SetActive(false);
    }

    void OnEndMoving()
    {
      _isMoving = false;
    }

    public Rect GetWorldRect()
    {
      return rectTransform.GetWorldRect();
    }

    public void SetOnSizeChangedCallback(System.Action<MenuHomeView, MenuHomeViewAssets.EViewSize> onSizeChanged)
    {
      _onSizeChanged = onSizeChanged;
    }

    public void SetOnPositionChangedCallback(System.Action<MenuHomeView, SlideableButton.EventType, Vector2> onPositionChanged)
    {
      _onPositionChanged = onPositionChanged;
    }

    public void SetOnMoveAskedCallback(System.Action<MenuHomeView> onMoveAsked)
    {
      _onMoveAsked = onMoveAsked;
    }

    public void SetID(string id)
    {
      _id = id;
    }

    public string GetID()
    {
      return _id;
    }

    public void SetViewType(MenuHomeViewAssets.EViewType viewType)
    {
      // HideWhileNoUsefulApps is added at most once, because an existing one is checked for first.
      _viewType = viewType;
      // The Infos view manages its own visibility
      if (viewType == MenuHomeViewAssets.EViewType.UsefullAppsInfos && GetComponent<HideWhileNoUsefulApps>() == null)
        gameObject.AddComponent<HideWhileNoUsefulApps>().Init("infos");
    }

    public virtual void SetInPositionEdition(bool edit)
    {
      _isInPositionEdition = edit;
      // _positionEdition is optional; with none, only the flag changes.
      if (_positionEdition != null)
        _positionEdition.SetActive(edit);
    }

    public virtual void SetOrder(int order)
    {
      BoxSizingTransform.Order = order;
    }

    public void SetSize(MenuHomeViewAssets.EViewSize size)
    {
      _currentSize = size;
      switch (size)
      {
        case MenuHomeViewAssets.EViewSize.Size_2x1:
          SetBoxSize(0, 6, 1);
          break;
      }
    }

    protected void SetBoxSize(int start, int end, int height)
    {
      // Width is end minus start. The change test runs before the range check, but it only matters
      // once the range check passes.
      bool changed = (end - start) != BoxSizingTransform.Width || height != BoxSizingTransform.Height;
      // safety
      if (start < 0 || start >= 12 || end <= 0 || end > 12 || start >= end)
        return;
      // Input reaching here has 0 ≤ start < end ≤ 12; anything else leaves the transform
      // unchanged. Example: Size_2x1 gives columns (0,6), a width of 6 and a height of 1.
      BoxSizingTransform.horizontalFit = new Vector2Int(start, end);
      BoxSizingTransform.Height = height;
      // The grid only recalculates when width or height differ, so moving (0,6) to (6,12) keeps
      // width 6 and triggers no recalculation.
      if (changed && ParentBoxSizingGrid)
        ParentBoxSizingGrid.Recalculate();
    }

    // Can be redefined to init view with want ever
    public virtual void OnInitView()
    {
    }

    private void OnSlideableButtonEvents(SlideableButton sb, SlideableButton.EventType evt, PointerEventData pointerEvent, float value)
    {
      // In position edition, clicks and the scroll value are ignored. Drags go to the owner and a
      // long click asks for a move. The early return keeps the normal handling below from also
      // running.
      if (_isInPositionEdition)
      {
        switch (evt)
        {
          case SlideableButton.EventType.INIT_SCROLL_X:
          case SlideableButton.EventType.INIT_SCROLL_Y:
          case SlideableButton.EventType.SCROLL_X:
          case SlideableButton.EventType.SCROLL_Y:
          case SlideableButton.EventType.END_SCROLL_X:
          case SlideableButton.EventType.END_SCROLL_Y:
            // Hands on the screen position of the pointer, so pointerEvent must be non-null for
            // these event types.
            _onPositionChanged?.Invoke(this, evt, pointerEvent.position);
            break;
          case SlideableButton.EventType.LONG_CLICK:
            OnMove();
            break;
        }
        return;
      }

      // Normal mode: each event goes to a virtual hook that subclasses may override, most of which
      // are empty here.
      switch (evt)
      {
        case SlideableButton.EventType.CLICK:
          OnClick();
          break;
        case SlideableButton.EventType.LONG_CLICK:
          OnLongClick();
          break;
        case SlideableButton.EventType.INIT_SCROLL_X:
          OnInitScrollX(pointerEvent);
          break;
        case SlideableButton.EventType.INIT_SCROLL_Y:
          OnInitScrollY(pointerEvent);
          break;
        case SlideableButton.EventType.SCROLL_X:
          OnScrollX(value);
          break;
        case SlideableButton.EventType.SCROLL_Y:
          OnScrollY(value);
          break;
        case SlideableButton.EventType.END_SCROLL_X:
          OnEndScrollX(pointerEvent);
          break;
        case SlideableButton.EventType.END_SCROLL_Y:
          OnEndScrollY(pointerEvent);
          break;
      }
    }

    protected virtual void OnClick()
    {
      // The menu id is built from the view type's name, so type X opens the MenuId named
      // MenuWidgetX. Types with no such MenuId do nothing on click.
      if (System.Enum.TryParse("MenuWidget" + _viewType.ToString(), out MenuId homeId))
      {
        // Pointless to open a menu that will close immediately
        if (AppManager.instance.menuManager.isInTransition)
          return;
        // The result is used without a null check, so each view type that parses must have its
        // menu registered.
        MenuWidgetBase menu = AppManager.instance.menuManager.GetMenu<MenuWidgetBase>(homeId);
        menu.SetViewType(_viewType);
        menu.Open();
      }
    }

    protected virtual void OnLongClick()
    {
      OnMove();
    }

    protected virtual void OnInitScrollX(PointerEventData pointerEvent)
    {

    }

    protected virtual void OnInitScrollY(PointerEventData pointerEvent)
    {
      if (pointerEvent != null)
      {
        // Redirects pointerDrag to the parent ScrollRect and sends it begin-drag, so the following
        // drag events of this gesture scroll the home list instead of the tile.
        pointerEvent.pointerDrag = gameObject.GetComponentInParent<ScrollRect>().gameObject;
        ExecuteEvents.Execute<IBeginDragHandler>(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.beginDragHandler);
      }
    }

    protected virtual void OnScrollX(float value)
    {

    }

    protected virtual void OnScrollY(float value)
    {

    }

    protected virtual void OnEndScrollX(PointerEventData pointerEvent)
    {

    }

    protected virtual void OnEndScrollY(PointerEventData pointerEvent)
    {

    }

    protected virtual void OnSizeChoosen(MenuHomeViewAssets.EViewSize size)
    {
      // With no owner callback the size is applied locally through SetSize.
      if (_onSizeChanged != null)
        _onSizeChanged(this, size);
      else
        SetSize(size);
    }

    protected void OnMove()
    {
      // Does nothing while no move callback is set; both long-click paths end up here.
      if (_onMoveAsked != null)
        _onMoveAsked(this);
    }

    protected System.Collections.Generic.Dictionary<string, object> GetSizeDic(MenuHomeViewAssets.EViewSize size, string name, bool selected, bool available)
    {
      string szStr = size.ToString();
      // Keys are id (the size enum's name), name, selected and available.
      System.Collections.Generic.Dictionary<string, object> res = new System.Collections.Generic.Dictionary<string, object>
      {
        { "id", szStr },
        { "name", name },
        { "selected", selected },
        { "available", available }
      };
      return res;
    }

    // Can be redefined to do stuff when a view is shown
    public virtual void OnDisplayed()
    {

    }

    // View hiding
    public virtual void OnHide()
    {

    }

    // Hemis is connected
    public virtual void OnHemisConnected()
    {
    }

    // Hemis is unplugged or lost
    public virtual void OnHemisDisconnected()
    {
    }

    public virtual void OnWidgetOptionsChanged(string option, bool value)
    {
    }
  }
}
