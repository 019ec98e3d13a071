using UnityEngine;
using UnityEngine.SceneManagement;

namespace ExternalTools.Common.Tools {
    /// <summary>
    /// Singleton component kept alive across scene loads
    /// </summary>
    public class PersistentSingleton<T> : MonoBehaviour where T : Component {
        /// <summary>
        /// T Type defined in Generic and return nil by default unless an instance is bind
        /// </summary>
        protected static T _instance;

        /// <summary>
        /// Ensure existing instance has been generate, whatever the way
        /// </summary>
        public static bool existInstance {
            // Unity's overloaded null check makes this false once the instance has been destroyed.
            get { return _instance != null; }
        }

        /// <summary>
        /// If there is no instance, create a new invisible GameObject and adds the according component
        /// </summary>
        public static T Instance {
            get {
                if (_instance == null) {
                    // A scene instance is reused before a new one is created.
                    _instance = FindAnyObjectByType<T>();
                    if (_instance == null) {
                        // When T derives from this class, its Awake runs inside AddComponent and
                        // already claims the instance and DontDestroyOnLoad.
                        _instance = new GameObject().AddComponent<T>();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Set to true when this object becomes the kept instance
        /// </summary>
        protected bool _enabled;

        /// <summary>
        /// On Awaking assigns _instance to himself if not already provided, and flag this GameObject to not be destroyed on load
        /// Destroys all other instances if already exist
        /// </summary>
        protected virtual void Awake() {
            // In edit mode no instance is claimed or destroyed.
            if (!Application.isPlaying) {
                return;
            }

            if (_instance == null) {
                // If this object is not a T, the cast yields null and _instance stays empty.
                _instance = this as T;
                DontDestroyOnLoad(transform.gameObject);
                _enabled = true;
            } else {
                // An extra copy destroys its whole GameObject, including any other components on
                // it.
                if (this != _instance) {
                    Destroy(gameObject);
                } else {
                    DontDestroyOnLoad(transform.gameObject);
                    _enabled = true;
                }
            }
        }

        /// <summary>
        /// True if this object is the current instance
        /// </summary>
        protected bool IsInstance() {
            return (_instance != null) && (this == _instance);
        }

        /// <summary>
        /// True if the given element is the current instance
        /// </summary>
        public static bool IsInstance(T elem) {
            return (_instance != null) && (elem == _instance);
        }
    }
}
