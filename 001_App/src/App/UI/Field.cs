using UnityEngine;

namespace App.UI
{
    /// <summary>
    /// Base of the labeled form fields. ResetField drops whatever the field has in progress (an
    /// open picker, a value); OnDestroy is where a field unhooks its listeners.
    /// </summary>
    public abstract class Field : MonoBehaviour
    {
        public virtual void ResetField()
        {
        }

        protected virtual void OnDestroy()
        {
        }
    }
}
