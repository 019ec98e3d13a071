/*
 * Turns mouse input over this camera into ordered raycast events for registered listeners, handled
 * one layer group at a time. Each Update first makes click records from button press and release
 * pairs, using time and screen distance to spot single and double clicks. Stale hit data is then
 * dropped, and unless the pointer is over UI, RayCastMouse casts a ray for each PrioritizedLayer
 * in executeOrder order. Listeners are called in executeOrder order for hover, hover-end, press,
 * release, click, double-click and right-click, and one returning true stops listeners with a
 * larger executeOrder. Repeated clicks on the same spot cycle through stacked hits using a
 * per-group roll counter.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using System.Linq;
using ExternalTools.Common.UI;

namespace ExternalTools.Common.Tools
{
    /// <summary>
    /// Unity runs this component's Update before scripts left at the default order of 0, so
    /// listeners see this frame's events before their own Update runs.
    /// </summary>
    [DefaultExecutionOrder(-90)]
    [RequireComponent(typeof(Camera))]
    public class PrioritizedRaycaster : CommonToolsBaseMonoBehaviour
    {
        /// <summary>
        /// A group of layer indices raycast together, with per-group memory of the last hover and
        /// click hits; that memory is used to send hover-end events and to cycle clicks through
        /// stacked objects.
        /// </summary>
        [System.Serializable]
        public class PrioritizedLayer
        {
            /// <summary>
            /// Unity layer indices for this group; GetLayerMask turns them into the mask passed to
            /// Physics.RaycastAll.
            /// </summary>
            [SerializeField]
            public int[] layers;
            /// <summary>
            /// Groups are sorted by this value in Awake and handled lowest first; the attribute
            /// keeps values saved under the old field name.
            /// </summary>
            [FormerlySerializedAs("priority")]
            public int executeOrder;
            /// <summary>
            /// Mouse position recorded at the last single click; CheckMouseDistanceFromLastClick
            /// measures from here to decide when the click cycle restarts.
            /// </summary>
            [HideInInspector]
            public Vector2 lastClickPosition = Vector2.zero;
            /// <summary>
            /// Pairs sent mouseHover on the last hover pass; compared with the next pass to work
            /// out who gets mouseHoverEnded.
            /// </summary>
            [HideInInspector]
            public List<ListenerHitPair> _lastHovered = null;
            /// <summary>
            /// Sorted, container-collapsed hits of the last single click; null means no click cycle
            /// is in progress.
            /// </summary>
            [HideInInspector]
            public RaycastHit[] _lastSortedHits = null;
            /// <summary>
            /// Copy of the click hits, rotated so that index 0 is the first hit offered to
            /// listeners on the current click.
            /// </summary>
            [HideInInspector]
            public List<RaycastHit> _hitsClickOrder = null;
            /// <summary>
            /// Count of consecutive similar single clicks; reset to 0 when a click lands on a
            /// different set of hits.
            /// </summary>
            [HideInInspector]
            public int _rollCount = 0;


            /// <summary>
            /// Converts each index to its layer name and builds the mask from the names; null or
            /// empty input gives mask 0, which hits nothing. Example: layers {8, 9}, both named,
            /// give bits 8 and 9, which is 768.
            /// </summary>
            public static LayerMask GetLayerMask(int[] layers)
            {
                if (layers == null || layers.Length == 0)
                    return 0;
                string[] layerNames = new string[layers.Length];
                for (int i = 0; i < layers.Length; i++)
                {
                    layerNames[i] = LayerMask.LayerToName(layers[i]);
                }
                return LayerMask.GetMask(layerNames);
            }
            public LayerMask GetLayerMask()
            {
                return GetLayerMask(layers);
            }
            /// <summary>
            /// Both distance and threshold are squared, so no square root is taken; moving too far
            /// from the last click ends the click cycle, and the next click starts over at the
            /// nearest hit.
            /// </summary>
            public void CheckMouseDistanceFromLastClick(Vector2 mousePos, float squaredMaxAcceptedDistance)
            {
                if (_lastSortedHits != null)
                {
                    if (Vector2.SqrMagnitude(mousePos - lastClickPosition) > squaredMaxAcceptedDistance)
                    {
                        ClearLastClickRayCastData();
                    }
                }
            }
            /// <summary>
            /// Decides whether a new click hit the same stack as the last one: null and empty count
            /// as the same; otherwise lengths must match and each index must hold the same
            /// transform or two transforms under one RaycastedCollidersContainer. Example: last [A,
            /// B], new [A, C], with B and C under one container, gives true.
            /// </summary>
            public bool SortedRayCastSimilar(RaycastHit[] sortedRayCasts)
            {
                if (sortedRayCasts == null || sortedRayCasts.Length < 1)
                {
                    return _lastSortedHits == null || _lastSortedHits.Length < 1;
                }
                if (_lastSortedHits == null || _lastSortedHits.Length < 1)
                {
                    return false;
                }
                if (sortedRayCasts.Length != _lastSortedHits.Length)
                {
                    return false;
                }
                for (int i = 0; i < sortedRayCasts.Length; i++)
                {
                    if (sortedRayCasts[i].transform != _lastSortedHits[i].transform)
                    {
                        // A hit with no container never matches a different transform, because a
                        // null currentContainer returns false.
                        RaycastedCollidersContainer currentContainer = sortedRayCasts[i].transform.GetComponentInParent<RaycastedCollidersContainer>();
                        RaycastedCollidersContainer lastContainer = null;
                        // The earlier hit's object may since have been destroyed; lastContainer
                        // then stays null and cannot equal a non-null container.
                        if (_lastSortedHits[i].transform != null)
                        {
                            lastContainer = _lastSortedHits[i].transform.GetComponentInParent<RaycastedCollidersContainer>();
                        }
                        if (currentContainer == null || currentContainer != lastContainer)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            /// <summary>
            /// A null transform means the hit object was destroyed. With clearUnconsistantList
            /// true, the matching cache is cleared so later comparisons and hover-end calls skip
            /// dead objects. Click and hover data are checked separately, and each flag reports
            /// only its own list.
            /// </summary>
            public void TestLastRaycastsConsistancy(out bool clickDataValid, out bool hoverDataValid, bool clearUnconsistantList=true)
            {
                clickDataValid = true;
                if (_lastSortedHits != null && _lastSortedHits.Length > 0)
                {
                    for (int i = 0; i < _lastSortedHits.Length; i++)
                    {
                        if (_lastSortedHits[i].transform == null)
                        {
                            if (clearUnconsistantList)
                                ClearLastClickRayCastData();
                            clickDataValid = false;
                            break;
                        }
                    }
                }
                hoverDataValid = true;
                if (_lastHovered != null && _lastHovered.Count > 0)
                {
                    for (int i = 0; i < _lastHovered.Count; i++)
                    {
                        if (_lastHovered[i] == null || _lastHovered[i].hit.transform == null)
                        {
                            if (clearUnconsistantList)
                                ClearLastHoverRayCastData();
                            hoverDataValid = false;
                            return;
                        }
                    }
                }
            }
            /// <summary>
            /// Clearing both lists makes the next click that hits anything count as a new click and
            /// reset _rollCount.
            /// </summary>
            private void ClearLastClickRayCastData()
            {
                _lastSortedHits = null;
                _hitsClickOrder = null;
            }
            private void ClearLastHoverRayCastData()
            {
                _lastHovered = null;
            }
            /// <summary>
            /// Rotates the order one step to the left, e.g. [A, B, C] becomes [B, C, A]; does
            /// nothing on null or empty.
            /// </summary>
            public void HitClickRoll()
            {
                if (_hitsClickOrder != null && _hitsClickOrder.Count > 0)
                {
                    RaycastHit first = _hitsClickOrder[0];
                    _hitsClickOrder.RemoveAt(0);
                    _hitsClickOrder.Add(first);
                }
            }
            /// <summary>
            /// Sends mouseHoverEnded to each previous pair missing from newList, or to all of them
            /// when newList is null or empty, then stores newList. Pairs whose objects were
            /// destroyed are skipped.
            /// </summary>
            public void CallOnHoverEndAndUpdateLastHovered(List<ListenerHitPair> newList)
            {
                //previous frame there was something hovered
                if (_lastHovered != null && _lastHovered.Count > 0)
                {
                    //no hovered this frame we gave end of hover to all last
                    if (newList == null || newList.Count < 1)
                    {
                        foreach (ListenerHitPair lhp in _lastHovered)
                        {
                            if (lhp.hit.transform != null)
                                lhp.listener.listener.OnPrioritizedRaycast(lhp.layers, lhp.hit,
                                    PrioritizedRayCasterEventType.mouseHoverEnded, new RaycastHit[] { lhp.hit });
                        }
                    }
                    //else we test if something hovered isn't still hovered
                    else
                    {
                        for (int i = 0; i < _lastHovered.Count; i++)
                        {
                            // List.Contains ends up in the Equals override, so a pair counts as
                            // still hovered when layers, listener wrapper and hit GameObject
                            // match, even if the hit point moved.
                            if (!newList.Contains(_lastHovered[i]) && _lastHovered[i].hit.transform != null)
                                _lastHovered[i].listener.listener.OnPrioritizedRaycast(_lastHovered[i].layers, _lastHovered[i].hit,
                                    PrioritizedRayCasterEventType.mouseHoverEnded, new RaycastHit[] { _lastHovered[i].hit });
                        }
                    }
                }
                // Stores null too, so an empty pass leaves no hover state to end on the next pass.
                _lastHovered = newList;
            }
        }
        /// <summary>
        /// Pairs a listener with its executeOrder; the raycaster keeps its list of these sorted
        /// ascending.
        /// </summary>
        public class PrioritizedListener<T>
        {
            public T listener;
            public int executeOrder;
        }
        /// <summary>
        /// Records one mouseHover delivery so that the next pass can tell which listener and object
        /// pairs stopped being hovered.
        /// </summary>
        public class ListenerHitPair
        {
            public int[] layers;
            public PrioritizedListener<IPrioritizedRaycastListener> listener;
            public RaycastHit hit;

            public ListenerHitPair(int[] layers, PrioritizedListener<IPrioritizedRaycastListener> listener, RaycastHit hit)
            {
                // The layers are copied, so later edits to the group's array do not change a pair
                // that was already recorded.
                this.layers = new int[layers.Length];
                for (int i = 0; i < layers.Length; i++)
                {
                    this.layers[i] = layers[i];
                }
                this.listener = listener;
                this.hit = hit;
            }
            /// <summary>
            /// Equal length plus each value of t1 found somewhere in t2, so order does not matter:
            /// {8, 9} equals {9, 8}. Repeats are not counted, so {8, 8} also equals {8, 9}.
            /// </summary>
            public static bool LayersEquals(int[] t1, int[] t2)
            {
                if (t1 == t2) return true;
                if (t1 == null) return false;
                if (t2 == null) return false;
                if (t1.Length != t2.Length) return false;
                for (int i = 0; i < t1.Length; i++)
                {
                    if (!System.Array.Exists(t2, x => x == t1[i]))
                        return false;
                }
                return true;
            }
            /// <summary>
            /// After the reference and null checks, listener wrappers are compared by reference,
            /// since PrioritizedListener does not overload ==.
            /// </summary>
            public static bool operator ==(ListenerHitPair lhp1, ListenerHitPair lhp2)
            {
                if (ReferenceEquals(lhp1, lhp2))
                    return true;
                if (ReferenceEquals(lhp1, null))
                    return false;
                if (ReferenceEquals(lhp2, null))
                    return false;
                return LayersEquals(lhp1.layers, lhp2.layers)
                    && lhp1.listener == lhp2.listener
                    && lhp1.hit.transform.gameObject == lhp2.hit.transform.gameObject;
            }
            public static bool operator !=(ListenerHitPair lhp1, ListenerHitPair lhp2)
            {
                return !(lhp1 == lhp2);
            }
            /// <summary>
            /// Returns false whenever either hit's transform is null, before the reference check,
            /// so even a pair compared with itself is unequal once its object is gone.
            /// </summary>
            public bool Equals(ListenerHitPair other)
            {
                if (other is null || other.hit.transform is null)
                    return false;
                if (ReferenceEquals(this, other))
                    return true;
                if (hit.transform is null)
                    return false;
                return LayersEquals(layers, other.layers) && listener.Equals(other.listener) && hit.transform.gameObject.Equals(other.hit.transform.gameObject);
            }
            public override bool Equals(object obj)
            {
                if (obj is null) return false;
                if (ReferenceEquals(this, obj)) return true;
                // The runtime types must match exactly, so an instance of a derived type is never
                // equal to a base instance.
                return obj.GetType() == this.GetType() && Equals((ListenerHitPair)obj);
            }
            public override int GetHashCode()
            {
                return (layers, listener, hit).GetHashCode();
            }
        }
        /// <summary>
        /// Each value is its own bit so event types can be combined into masks; the raycaster
        /// itself sends one type per call.
        /// </summary>
        [System.Flags]
        public enum PrioritizedRayCasterEventType
        {
            None = 0,
            mouseHoverEnded = 1 << 0,
            mouseHover = 1 << 1,
            clickDown = 1 << 2,
            clickUp = 1 << 3,
            click = 1 << 4,
            doubleClick = 1 << 5,
            rightClick = 1 << 6
        }
        /// <summary>
        /// Picks which squared pixel threshold MouseInRange uses.
        /// </summary>
        public enum ScreenDistanceType
        {
            click,
            doubleClickDistance,
            nextClickDistance
        }
        /// <summary>
        /// One finished left or right click, or a merged double click; position and clickTime come
        /// from the mouse-down, not the release.
        /// </summary>
        public class ClickData
        {
            public bool isDoubleClick;
            public Vector2 position;
            public float clickTime;

            public ClickData(bool isDoubleClick,Vector2 position,float clickTime)
            {
                this.isDoubleClick = isDoubleClick;
                this.position = position;
                this.clickTime = clickTime;
            }
            /// <summary>
            /// Merges two clicks by averaging. Example: (100, 200) at 1.00 s and (104, 200) at 1.15
            /// s give (102, 200) at 1.075 s with isDoubleClick true. A null argument logs a warning
            /// and gives a non-double click at the default position and time 0.
            /// </summary>
            public ClickData(ClickData firstClick, ClickData secondClick)
            {
                if (firstClick == null || secondClick == null)
                {
                    Debug.LogWarning("One of the given click for double click is null, this constructor  will not work as expected !");
                    isDoubleClick = false;
                    this.position = default;
                    this.clickTime = 0;
                }
                else
                {
                    isDoubleClick = true;
                    this.position = (firstClick.position + secondClick.position) * 0.5f;
                    this.clickTime = (firstClick.clickTime + secondClick.clickTime) * 0.5f;
                }
            }
        }
        [SerializeField]
        protected bool _blockGUI=true;
        /// <summary>
        /// Fixed order of group processing, sorted once in Awake.
        /// </summary>
        [SerializeField]
        protected List<PrioritizedLayer> _layers = new List<PrioritizedLayer>();
        /// <summary>
        /// Notified at the start of each RayCastMouse call, before the viewport check, so it also
        /// fires when the mouse is outside the camera rect.
        /// </summary>
        public InterfaceDelegate<IBeginRaycastListener> IDOnBeginRaycast = new InterfaceDelegate<IBeginRaycastListener>();
        /// <summary>
        /// Kept sorted by executeOrder in AddListener; every delivery loop walks it in this order.
        /// </summary>
        protected List<PrioritizedListener<IPrioritizedRaycastListener>> _listeners = new List<PrioritizedListener<IPrioritizedRaycastListener>>();
        protected List<PrioritizedListener<IPrioritizedRaycastListener>> _lastMouseovers = new List<PrioritizedListener<IPrioritizedRaycastListener>>();
        protected List<PrioritizedListener<IPrioritizedRaycastListener>> _clicksSort = new List<PrioritizedListener<IPrioritizedRaycastListener>>();
        protected Camera _camera;
        /// <summary>
        /// Squared pixel distances, computed from the camera size and recomputed when it changes.
        /// </summary>
        protected float _squaredMaxMouseDistanceBeforeReset;
        protected float _squaredMaxMouseDistanceForClick;
        protected float _squaredMaxMouseDistanceForDoubleClick;

        /// <summary>
        /// Camera size at the last threshold calculation; HasCameraResized compares against it.
        /// </summary>
        private int _lastCameraPixelWidth;
        private int _lastCameraPixelHeight;

        /// <summary>
        /// -1 and null mark no pending press; a release only counts while both are set.
        /// </summary>
        private float _lastMouseDownTime = -1;
        private Vector2? _lastMouseDownPosition = null;

        private float _lastRightMouseDownTime = -1;
        private Vector2? _lastRightMouseDownPosition = null;

        /// <summary>
        /// Queue of completed left clicks; GetClickState hands out one per call, so clicks
        /// finishing on the same frame go out on later frames.
        /// </summary>
        private List<ClickData> _bufferedClick = new List<ClickData>();
        /// <summary>
        /// Last left click produced, used as the first half of a possible double click.
        /// </summary>
        private ClickData _lastLeftClick = null;

        public interface IBeginRaycastListener
        {
            void OnBeginRaycast(ClickData leftEventClick, ClickData rightEventClick, bool mouseDown, bool mouseUp, Vector3 mousePos);
        }

        /// <summary>
        /// Listeners with the same executeOrder as the one that returned true still get the event,
        /// because delivery stops only at a strictly larger executeOrder.
        /// </summary>
        public interface IPrioritizedRaycastListener
        {
            /// <summary>
            /// Return true if this event is block the following events from
            /// going to other listener.
            /// </summary>
            bool OnPrioritizedRaycast(int[] layer, RaycastHit raycast, PrioritizedRayCasterEventType eventType, RaycastHit[] raycastsList);
        }
        
        /// <summary>
        /// Layer groups are sorted and thresholds computed here, before the first Update needs
        /// them.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            _camera = GetComponent<Camera>();
            _layers.Sort(SortLayers);
            CalculateMaxMouseDistanceBeforeReset();
        }
        /// <summary>
        /// Clears begin listeners and drops references.
        /// </summary>
        protected override void OnDestroy()
        {
            if (IDOnBeginRaycast != null)
            {
                IDOnBeginRaycast.Clear();
                IDOnBeginRaycast = null;
            }
            _listeners = null;
            _lastMouseovers = null;
            _clicksSort = null;
            _camera = null;
            _layers = null;
            _bufferedClick = null;
            _lastMouseDownPosition = null;
            _lastRightMouseDownPosition = null;
            base.OnDestroy();
        }
        /// <summary>
        /// The consistency checks run each frame, even while the pointer is over UI, so hit data
        /// for destroyed objects is dropped either way.
        /// </summary>
        protected virtual void Update()
        {
            if (HasCameraResized())
                CalculateMaxMouseDistanceBeforeReset();
            ClickData[] clicks = GetClickState();
            if (_layers != null && _layers.Count > 0)
            {
                foreach (PrioritizedLayer layer in _layers)
                {
                    layer.TestLastRaycastsConsistancy(out bool clickValid, out bool hoverValid);
                    // Ends the click cycle of any group once the mouse has moved past the
                    // next-click threshold from that group's last click.
                    layer.CheckMouseDistanceFromLastClick(Input.mousePosition, _squaredMaxMouseDistanceBeforeReset);
                }
            }
            // Returning here sends no hover-end, so hover state stays as it was until the pointer
            // leaves the UI.
            if (ExternalTools.Common.UI.UtilsUI.IsPointerOverUIObject())
            {
                return;
            }
            // clicks[0] is the left click record and clicks[1] the right; the raw button-down and
            // button-up flags drive the press and release events.
            RayCastMouse(clicks[0], clicks[1], Input.GetMouseButtonDown(0), Input.GetMouseButtonUp(0));
        }
        /// <summary>
        /// Add a new listener for prioritized raycast,
        /// the lower the value of executeOrder is the higher
        /// priority your listener on the execution order will have.
        /// </summary>
        /// <param name="listener">An IPrioritizedRaycastListener</param>
        /// <param name="executeOrder">Priority of the execution of your listener (the lower the earlier)</param>
        public void AddListener(IPrioritizedRaycastListener listener,int executeOrder = 0)
        {
            // The whole list is sorted again after each add; List.Sort is not stable, so listeners
            // sharing an executeOrder may change order relative to each other.
            _listeners.Add(new PrioritizedListener<IPrioritizedRaycastListener>
            {
                listener = listener,
                executeOrder = executeOrder
            });
            _listeners.Sort(SortListeners);
        }
        /// <summary>
        /// Removes every entry that wraps this listener; i-- keeps the element moved into slot i
        /// from being skipped.
        /// </summary>
        public void RemoveListener(IPrioritizedRaycastListener listener)
        {
            for (int i = 0; i < _listeners.Count; i++)
            {
                if (_listeners[i].listener == listener)
                {
                    _listeners.RemoveAt(i); 
                    i--;
                }
            }
        }
        private int SortLayers(PrioritizedLayer x, PrioritizedLayer y)
        {
            return x.executeOrder.CompareTo(y.executeOrder);
        }
        private int SortListeners(PrioritizedListener<IPrioritizedRaycastListener> x, PrioritizedListener<IPrioritizedRaycastListener> y)
        {
            return x.executeOrder.CompareTo(y.executeOrder);
        }
        protected bool HasCameraResized()
        {
            return _lastCameraPixelHeight != _camera.pixelHeight || _lastCameraPixelWidth != _camera.pixelWidth;
        }
        /// <summary>
        /// Each radius is a fraction of both screen dimensions, kept squared. Example at 1920x1080:
        /// next-click 96² + 54² = 12132 (about 110 px); click and double-click 38.4² + 21.6² =
        /// 1941.12 (about 44 px).
        /// </summary>
        protected void CalculateMaxMouseDistanceBeforeReset()
        {
            float nextClickProportion = 0.05f;
            float clickDistanceProportion = 0.02f;
            float doubleClickDistanceProportion = 0.02f;
            _squaredMaxMouseDistanceBeforeReset = _camera.pixelWidth * nextClickProportion * (_camera.pixelWidth * nextClickProportion)
                + _camera.pixelHeight * nextClickProportion * (_camera.pixelHeight * nextClickProportion);
            _squaredMaxMouseDistanceForClick = _camera.pixelWidth * clickDistanceProportion * (_camera.pixelWidth * clickDistanceProportion)
                + _camera.pixelHeight * clickDistanceProportion * (_camera.pixelHeight * clickDistanceProportion);
            _squaredMaxMouseDistanceForDoubleClick = _camera.pixelWidth * doubleClickDistanceProportion * (_camera.pixelWidth * doubleClickDistanceProportion)
                + _camera.pixelHeight * doubleClickDistanceProportion * (_camera.pixelHeight * doubleClickDistanceProportion);
            _lastCameraPixelWidth = _camera.pixelWidth;
            _lastCameraPixelHeight = _camera.pixelHeight;
        }
        /// <summary>
        /// The default case leaves the threshold at 0, so only identical positions count as in
        /// range.
        /// </summary>
        protected bool MouseInRange(Vector2 a, Vector2 b, ScreenDistanceType screenDistance)
        {
            float maxAcceptedDistance = 0;
            switch (screenDistance)
            {
                case ScreenDistanceType.click: maxAcceptedDistance = _squaredMaxMouseDistanceForClick; break;
                case ScreenDistanceType.doubleClickDistance: maxAcceptedDistance = _squaredMaxMouseDistanceForDoubleClick; break;
                case ScreenDistanceType.nextClickDistance: maxAcceptedDistance = _squaredMaxMouseDistanceBeforeReset; break;
                default: Debug.LogWarning("Not implement case !"); break;
            }
            return MouseInRange(a, b, maxAcceptedDistance);
        }
        /// <summary>
        /// Inclusive: a distance exactly equal to the threshold is in range.
        /// </summary>
        protected bool MouseInRange(Vector2 a, Vector2 b, float maxSquaredScreenDistance)
        {
            return (a - b).sqrMagnitude <= maxSquaredScreenDistance;
        }
        /// <summary>
        /// A left click needs press and release within 0.18 s and within the click distance. Two
        /// clicks whose press times are within 0.18 s and whose positions are within the
        /// double-click distance merge into a double click. Right clicks bypass the queue and come
        /// back in ret[1] on the frame of release.
        /// </summary>
        protected ClickData[] GetClickState()
        {
            ClickData[] ret = new ClickData[2];
            float clickMaxDelay = 0.18f;
            float doubleClickMaxDelay = 0.18f;
            if (!UtilsUI.IsPointerOverUIObject())
            {
                if (Input.GetMouseButtonDown(0))
                {
                    _lastMouseDownPosition = Input.mousePosition;
                    _lastMouseDownTime = Time.time;
                }
                else if (Input.GetMouseButtonUp(0))
                {
                    // The check on _lastMouseDownTime > 0 means a press recorded while Time.time
                    // is 0 is not counted.
                    if (_lastMouseDownPosition != null && _lastMouseDownTime > 0)
                    {
                        // Example at 1920x1080: press at 2.00 s at (500, 300), release at 2.15 s
                        // at (510, 300); 0.15 s is within 0.18 s and 100 is within 1941.12, so a
                        // click is recorded.
                        if (Time.time <= _lastMouseDownTime + clickMaxDelay &&
                                MouseInRange(Input.mousePosition, _lastMouseDownPosition.Value, ScreenDistanceType.click))
                        {
                            ClickData click = new ClickData(false, _lastMouseDownPosition.Value, _lastMouseDownTime);
                            // A merged click has isDoubleClick true and becomes _lastLeftClick, so
                            // a third quick click cannot chain into another double click. Example:
                            // previous click pressed at 2.00 s, new one at 2.12 s, which is within
                            // 2.18 s.
                            if (_lastLeftClick != null && !_lastLeftClick.isDoubleClick
                                && click.clickTime <= _lastLeftClick.clickTime + doubleClickMaxDelay
                                && MouseInRange(click.position, _lastLeftClick.position, ScreenDistanceType.doubleClickDistance))
                            {
                                click = new ClickData(_lastLeftClick, click);
                            }
                            _lastLeftClick = click;
                            _bufferedClick.Add(click);
                        }
                        // The pending press is cleared whether or not the release made a click.
                        _lastMouseDownPosition = null;
                        _lastMouseDownTime = -1;
                    }
                }
                if (Input.GetMouseButtonDown(1))
                {
                    _lastRightMouseDownPosition = Input.mousePosition;
                    _lastRightMouseDownTime = Time.time;
                }
                else if (Input.GetMouseButtonUp(1))
                {
                    if (_lastRightMouseDownPosition != null && _lastRightMouseDownTime > 0)
                    {
                        // Right clicks use the same 0.18 s window and click distance, but are
                        // never merged into double clicks.
                        if (Time.time <= _lastRightMouseDownTime + doubleClickMaxDelay
                            && MouseInRange(Input.mousePosition, _lastRightMouseDownPosition.Value, ScreenDistanceType.click))
                        {
                            ret[1] = new ClickData(false, _lastRightMouseDownPosition.Value, _lastRightMouseDownTime);
                        }
                        _lastRightMouseDownPosition = null;
                        _lastRightMouseDownTime = -1;
                    }
                }
            }
            // Only one buffered left click is handed out per call.
            if (_bufferedClick.Count > 0)
            {
                ret[0] = _bufferedClick[0];
                _bufferedClick.RemoveAt(0);
            }
            return ret;
        }
        /// <summary>
        /// Uses the current mouse position for the hover ray.
        /// </summary>
        protected void RayCastMouse(ClickData leftEventClick, ClickData rightEventClick, bool mouseDown, bool mouseUp)
        {
            RayCastMouse(leftEventClick, rightEventClick, mouseDown, mouseUp, Input.mousePosition);
        }
        /// <summary>
        /// Three passes follow: hover plus press and release at mousePos for each group, then the
        /// left click and the right click, each at its recorded press position.
        /// </summary>
        protected void RayCastMouse(ClickData leftEventClick, ClickData rightEventClick, bool mouseDown, bool mouseUp, Vector3 mousePos)
        {
            if (IDOnBeginRaycast != null)
            {
                for (int j = 0; j < IDOnBeginRaycast.Count; j++)
                {
                    IDOnBeginRaycast[j].OnBeginRaycast(leftEventClick, rightEventClick, mouseDown, mouseUp, mousePos);
                }
            }
            if (_camera != null)
            {
                // Outside the camera's pixel rect nothing is raycast, and hover state stays
                // unchanged.
                Rect pixRect = _camera.pixelRect;
                // Mouse out of game window.
                if (!pixRect.Contains(mousePos)) return;

                Ray rayMouse = _camera.ScreenPointToRay(mousePos);
                foreach (PrioritizedLayer prLayer in _layers)
                {
                    // Hits reach up to the far clip plane and are sorted with
                    // RayCastTools.SortRaycastHit; ClearHitList then keeps one hit per
                    // RaycastedCollidersContainer.
                    RaycastHit[] hits = Physics.RaycastAll(rayMouse, _camera.farClipPlane, prLayer.GetLayerMask());
                    System.Array.Sort(hits, new System.Comparison<RaycastHit>(RayCastTools.SortRaycastHit));
                    hits = ClearHitList(hits);
                    if (hits != null && hits.Length > 0)
                    {
                        // doHit holds the executeOrder of the first listener that returned true;
                        // listeners with a larger order are skipped, and the remaining hits are
                        // not offered.
                        int doHit = -1;
                        List<ListenerHitPair> objListenerPairs = new List<ListenerHitPair>();
                        for (int i = 0; i < hits.Length; i++)
                        {
                            for (int j = 0; j < _listeners.Count; j++)
                            {
                                // Setting i to hits.Length also ends the outer hit loop.
                                if (doHit != -1 && doHit < _listeners[j].executeOrder)
                                {
                                    i = hits.Length;
                                    break;
                                }
                                if (_listeners[j].listener.OnPrioritizedRaycast(prLayer.layers, hits[i],
                                    PrioritizedRayCasterEventType.mouseHover, hits))
                                {
                                    doHit = _listeners[j].executeOrder;
                                }
                                // A pair is recorded for every listener called, whether or not it
                                // returned true; these pairs become the group's hover state.
                                objListenerPairs.Add(new ListenerHitPair(prLayer.layers, _listeners[j], hits[i]));
                            }
                            if (doHit != -1)
                                break;
                        }
                        prLayer.CallOnHoverEndAndUpdateLastHovered(objListenerPairs);

                        // Press and release go only to hits[0], the first hit after sorting. If a
                        // listener returns true, later groups get no hover, hover-end, press or
                        // release on this pass.
                        if (mouseDown)
                        {
                            int doHit2 = -1;
                            for (int l = 0; l < _listeners.Count; l++)
                            {
                                if (doHit2 != -1 && doHit2 < _listeners[l].executeOrder)
                                    break;
                                if (_listeners[l].listener.OnPrioritizedRaycast(prLayer.layers, hits[0],
                                    PrioritizedRayCasterEventType.clickDown, hits))
                                {
                                    doHit2 = _listeners[l].executeOrder;
                                }
                            }
                            if (doHit2 != -1)
                                break;
                        }
                        else if (mouseUp)
                        {
                            int doHit3 = -1;
                            for (int m = 0; m < _listeners.Count; m++)
                            {
                                if (doHit3 != -1 && doHit3 < _listeners[m].executeOrder)
                                    break;
                                if (_listeners[m].listener.OnPrioritizedRaycast(prLayer.layers, hits[0],
                                    PrioritizedRayCasterEventType.clickUp, hits))
                                {
                                    doHit3 = _listeners[m].executeOrder;
                                }
                            }
                            if (doHit3 != -1)
                                break;
                        }
                    }
                    else
                    {
                        // No hits in this group: every pair hovered before receives
                        // mouseHoverEnded.
                        prLayer.CallOnHoverEndAndUpdateLastHovered(null);
                    }
                }
                if (leftEventClick != null)
                {
                    // The click ray uses the press position stored in the click record, not the
                    // current mouse position.
                    Ray rayClick = _camera.ScreenPointToRay(leftEventClick.position);
                    foreach (PrioritizedLayer prLayer in _layers)
                    {
                        RaycastHit[] hits = Physics.RaycastAll(rayClick, _camera.farClipPlane, prLayer.GetLayerMask());
                        System.Array.Sort(hits, new System.Comparison<RaycastHit>(RayCastTools.SortRaycastHit));
                        hits = ClearHitList(hits);
                        if (!leftEventClick.isDoubleClick)
                        {
                            // The rays show in the editor's Scene view: green for 20 s for groups
                            // with more than one layer, red for 2 s otherwise.
                            if(prLayer.layers.Length > 1)
                                Debug.DrawRay(rayClick.origin, rayClick.direction * 100, Color.green, 20);
                            else
                                Debug.DrawRay(rayClick.origin, rayClick.direction * 100, Color.red, 2);
                            // Same stack as last time, so clicks cycle through it. Example with
                            // hits [A, B, C]: the first click is not similar, so the order is [A,
                            // B, C]; the next similar clicks get rollCount 1, 2 and 3, giving [B,
                            // C, A], then [C, A, B], then [A, B, C] again.
                            if (prLayer.SortedRayCastSimilar(hits))
                            {
                                int hitRoll = ++prLayer._rollCount;
                                // The modulo uses the previous list's length; when there was none,
                                // hitRoll keeps the raw count.
                                if (prLayer._hitsClickOrder != null && prLayer._hitsClickOrder.Count > 0)
                                    hitRoll %= prLayer._hitsClickOrder.Count;
                                prLayer._hitsClickOrder = new List<RaycastHit>(hits);
                                for (int i = 0; i < hitRoll; i++)
                                {
                                    prLayer.HitClickRoll();
                                }
                                prLayer._lastSortedHits = hits;
                            }
                            else
                            {
                                // A new stack resets the cycle so the next click starts from
                                // hits[0].
                                prLayer._rollCount = 0;
                                prLayer._lastSortedHits = hits;
                                prLayer._hitsClickOrder = new List<RaycastHit>(hits);
                            }
                            // The current mouse position is stored for the distance check that
                            // ends the cycle.
                            prLayer.lastClickPosition = mousePos;
                        }
                        // Double clicks leave the roll state alone and go only to hits[0]; a
                        // listener returning true here does not stop later groups.
                        if (hits != null && hits.Length > 0)
                        {
                            //double click
                            if (leftEventClick.isDoubleClick)
                            {
                                int doHit = -1;
                                for (int i = 0; i < _listeners.Count; i++)
                                {
                                    if (doHit != -1 && doHit < _listeners[i].executeOrder)
                                        break;
                                    if (_listeners[i].listener.OnPrioritizedRaycast(prLayer.layers, hits[0],
                                        PrioritizedRayCasterEventType.doubleClick, hits))
                                    {
                                        doHit = _listeners[i].executeOrder;
                                    }
                                }
                            }
                            else if (prLayer._hitsClickOrder != null && prLayer._hitsClickOrder.Count > 0)
                            {
                                // Each hit in rolled order is offered to the listeners in turn
                                // until one returns true, which also stops later groups through
                                // the break below.
                                int doHit = -1;
                                for (int i = 0; i < prLayer._hitsClickOrder.Count; i++)
                                {
                                    for (int j = 0; j < _listeners.Count; j++)
                                    {
                                        if (doHit != -1 && doHit < _listeners[j].executeOrder)
                                        {
                                            i = hits.Length;
                                            break;
                                        }
                                        // The hit argument follows the rolled order, while the
                                        // list argument is still the sorted hits.
                                        if (_listeners[j].listener.OnPrioritizedRaycast(prLayer.layers, prLayer._hitsClickOrder[i],
                                            PrioritizedRayCasterEventType.click, hits))
                                        {
                                            doHit = _listeners[j].executeOrder;
                                        }
                                    }
                                    if (doHit != -1)
                                        break;
                                }
                                if (doHit != -1)
                                    break;
                            }
                        }
                        else
                        {
                            // A left click that hits nothing in a group also ends that group's
                            // hover state.
                            prLayer.CallOnHoverEndAndUpdateLastHovered(null);
                        }
                    }
                }
                if (rightEventClick != null)
                {
                    // Right clicks go only to the nearest hit, and a listener returning true does
                    // not stop later groups.
                    Ray rayClick = _camera.ScreenPointToRay(rightEventClick.position);
                    foreach (PrioritizedLayer prLayer in _layers)
                    {
                        RaycastHit[] hits = Physics.RaycastAll(rayClick, _camera.farClipPlane, prLayer.GetLayerMask());
                        System.Array.Sort(hits, new System.Comparison<RaycastHit>(RayCastTools.SortRaycastHit));
                        hits = ClearHitList(hits);
                        if (hits != null && hits.Length > 0)
                        {
                            int doHit = -1;
                            for (int i = 0; i < _listeners.Count; i++)
                            {
                                if (doHit != -1 && doHit < _listeners[i].executeOrder)
                                    break;
                                if (_listeners[i].listener.OnPrioritizedRaycast(prLayer.layers, hits[0],
                                    PrioritizedRayCasterEventType.rightClick, hits))
                                {
                                    doHit = _listeners[i].executeOrder;
                                }
                            }
                        }
                        else
                        {
                            // As with left clicks, a miss ends this group's hover state.
                            prLayer.CallOnHoverEndAndUpdateLastHovered(null);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Keeps, in the given order, the first hit under each RaycastedCollidersContainer plus
        /// every hit with no container. Example: [A(c1), B(c1), D(none), E(c2)] becomes [A, D, E].
        /// </summary>
        protected RaycastHit[] ClearHitList(RaycastHit[] rhs)
        {
            List<RaycastHit> ret = new List<RaycastHit>();
            List<RaycastedCollidersContainer> testContainers = new List<RaycastedCollidersContainer>();
            for (int i = 0; i < rhs.Length; i++)
            {
                RaycastedCollidersContainer container = rhs[i].transform.GetComponentInParent<RaycastedCollidersContainer>();
                if (container != null)
                {
                    int containerIndex = -1;
                    for (int j = 0; j < testContainers.Count; j++)
                    {
                        if (container == testContainers[j])
                        {
                            containerIndex = j;
                            break;
                        }
                    }
                    // Only the first hit of a container is kept, so after sorting the container is
                    // represented by its first hit.
                    if (containerIndex < 0)
                    {
                        testContainers.Add(container);
                        ret.Add(rhs[i]);
                    }
                }
                else
                {
                    // A null entry is added for hits without a container, but the lookup above
                    // never runs with a null container.
                    testContainers.Add(null);
                    ret.Add(rhs[i]);
                }
            }
            return ret.ToArray();
        }
        /// <summary>
        /// Formats a group's layer indices for logging, e.g. {8, 9} becomes "[8, 9]".
        /// </summary>
        private string PrintLayers(PrioritizedLayer layer)
        {
            System.Text.StringBuilder ret = new System.Text.StringBuilder("[");
            for (int i = 0; i < layer.layers.Length; i++)
            {
                ret.Append(layer.layers[i]);
                if (i < layer.layers.Length - 1)
                    ret.Append(", ");
            }
            ret.Append("]");
            return ret.ToString();
        }
    }
}
