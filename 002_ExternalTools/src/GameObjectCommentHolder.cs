using UnityEngine;

[AddComponentMenu("")]
[ExecuteAlways]  // so it runs in Edit Mode too
public class GameObjectCommentHolder : MonoBehaviour {
    [HideInInspector] public string text;     // the actual note

    void OnEnable() {
        // Hides the whole GameObject, not only this component, and reapplies on every enable.
        gameObject.hideFlags = HideFlags.HideInHierarchy | HideFlags.HideInInspector;
    }
}
