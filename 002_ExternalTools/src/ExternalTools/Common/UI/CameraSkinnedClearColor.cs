/*
 * Keeps the attached camera's background color in step with the current UI skin, reapplying it
 * when the object is enabled, when the skin changes and when another color entry is chosen.
 */
using UnityEngine;

namespace ExternalTools.Common.UI
{
    [RequireComponent(typeof(Camera))]
    public class CameraSkinnedClearColor : MonoBehaviour, ISkinned
    {
        [SerializeField] private UISkinDefinition.SkinColorDefinitions _skin;

        public UISkinDefinition.SkinColorDefinitions skin
        {
            get { return _skin; }
            set { _skin = value; UpdateSkin(); }
        }

        private void OnEnable()
        {
            UISkinManager.onSkinChanged += UpdateSkin;
            UpdateSkin();
        }

        private void OnDisable()
        {
            UISkinManager.onSkinChanged -= UpdateSkin;
        }

        public void UpdateSkin()
        {
            // With no skin model loaded, the camera keeps its current color until the next skin
            // change event.
            if(UISkinManager.currentModel == null)
                return;

            GetComponent<Camera>().backgroundColor = UISkinManager.currentModel.GetColor(_skin);
        }
    }
}
