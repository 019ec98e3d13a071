using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;

namespace ExternalTools.Common.Tools {
    public class CommonToolsBase { }

    /// <summary>
    /// Base MonoBehavior with basical methods for common usage
    /// </summary>
    public class CommonToolsBaseMonoBehaviour : MonoBehaviour {
        #region Unity Functions
        /// <summary>
        /// Empty and virtual, so derived classes can override Awake and OnDestroy and still call
        /// the base method.
        /// </summary>
        protected virtual void Awake() {
        }

        protected virtual void OnDestroy() {
        }
        #endregion // Unity Functions
    }

    /// <summary>
    /// Base UIBehaviour for common usage
    /// </summary>
    public class CommonToolsBaseUIBehaviour : UIBehaviour {}
}
