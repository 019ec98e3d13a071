#region Using Directives

using UnityEngine;

#endregion // Using Directives.

namespace ExternalTools.Common.Tools {
    /// <summary>
    /// Change Layer of Object and children
    /// This code can be added like Generic Code
    /// </summary>
    public static class LayerSetterInHierarchy {
        /// <summary>
        /// SetLayer by name of layer
        /// </summary>
        /// <param name="go">Object to setup</param>
        /// <param name="layer">Name of layer's object</param>
        public static void SetLayerInGameObjectAndChildren(GameObject go, string layer) {

            // NameToLayer gives -1 when no layer has that name, and that value is passed on as the
            // layer index.
            SetLayerInGameObjectAndChildren(go, LayerMask.NameToLayer(layer));
        }

        /// <summary>
        /// Set Layer Only if object has a component
        /// </summary>
        /// <param name="go">Object to setup</param>
        /// <param name="layer">Name of layer's object</param>
        /// <typeparam name="T">Type of Component in GameObject and children</typeparam>
        public static void SetLayerInGameObjectAndChildrenWithComponent<T>(GameObject go, string layer) where T : Component {

            SetLayerInGameObjectAndChildrenWithComponent<T>(go, LayerMask.NameToLayer(layer));

    	}

        /// <summary>
        /// SetLayer by integer of layer
        /// </summary>
        /// <param name="go">Object to setup</param>
        /// <param name="layer">Index of layer's object</param>
        public static void SetLayerInGameObjectAndChildren(GameObject go, int layer)
    	{
        	// Every GameObject has a Transform, so filtering on Transform reaches the root and
        	// every descendant.
        	SetLayerInGameObjectAndChildrenWithComponent<Transform>(go, layer);
    	}

        /// <summary>
        /// Set Layer Only if object has a component
        /// </summary>
        /// <typeparam name="T">Type of Component in GameObject and children</typeparam>
        /// <param name="go">Object to setup</param>
        /// <param name="layer">Index of layer's object</param>
    	public static void SetLayerInGameObjectAndChildrenWithComponent<T>(GameObject go, int layer) where T : Component {

        	// Passing true includes inactive children, and the root itself is included when it
        	// holds a T.
        	T[] trs = go.GetComponentsInChildren<T>(true);
        	if (trs == null || trs.Length == 0) {
                return;
            }
	
            // Only objects holding a T change layer, so a parent without one keeps its layer while
            // its children change.
            for (int i = 0; i < trs.Length; ++i) {
	           trs[i].gameObject.layer = layer;
            }

    	}
    }
}
