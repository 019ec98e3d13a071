using UnityEngine;
using UnityEngine.UI;

namespace App.UI
{
    /// Swaps a RawImage's texture between the light and dark default
    /// avatars with the effective UI skin, so tiles without a user photo
    /// follow a mid-session reskin instead of freezing on the sprite baked
    /// in the prefab. Anything but one of the two defaults means a photo or
    /// a media cache image is in — left untouched, it is Profiles that own it.
    [RequireComponent(typeof(RawImage))]
    public class DefaultAvatarSkin : MonoBehaviour
    {
        [SerializeField] private Texture _lightDefault;
        [SerializeField] private Texture _darkDefault;

        private RawImage _image;

        private void Awake()
        {
            _image = GetComponent<RawImage>();
        }

        private void OnEnable()
        {
            ExternalTools.Common.UI.UISkinManager.onSkinChanged += Apply;
            // Applied right away, since the skin may have changed while this was disabled.
            Apply();
        }

        private void OnDisable()
        {
            ExternalTools.Common.UI.UISkinManager.onSkinChanged -= Apply;
        }

        /// Profiles resets the fallback to the light default while it
        /// rebuilds a tile (avatar cache pool, unbind on release), after
        /// this component has already woken up — hence the late sweep on
        /// top of the skin listener.
        private void LateUpdate()
        {
            Apply();
        }

        private void Apply()
        {
            if (_image == null || _lightDefault == null || _darkDefault == null)
            {
                return;
            }
            var current = _image.texture;
            // Only a default avatar is swapped; any other texture is left alone.
            if (current != _lightDefault && current != _darkDefault)
            {
                return;
            }
            // The dark avatar follows the dialog message background: a color IsDark judges dark at
            // the 0.4 threshold selects it.
            var dark = ColorExtensions.IsDark(
                ExternalTools.Common.UI.UISkinManager.currentModel.GetColor(ExternalTools.Common.UI.UISkinDefinition.SkinColorDefinitions.dialog_message_background_color), 0.4f);
            var wanted = dark ? _darkDefault : _lightDefault;
            // Assigned only on change, so the per-frame sweep does not reassign the texture every
            // frame.
            if (current != wanted)
            {
                _image.texture = wanted;
            }
        }
    }
}
