/*
 * Keeps child graphics in step with the sibling Selectable's IsInteractable result, which is
 * polled every LateUpdate. When the state changes, each listed image and text switches to its on
 * or off skin. When _autoLook is set and the control is not interactable, every other child
 * Graphic is also collected and altered: skinned labels take _disabledTextSkin, plain TMP labels
 * take _disabledTextColor, and other graphics get a lower renderer alpha, with previous skins and
 * colours saved. While the state stays non-interactable these values are reapplied each frame.
 * Becoming interactable or disabling the component restores the saved values and empties the
 * collected set.
 */
using System;
using System.Collections.Generic;
using ExternalTools.Common.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Switches the skin of the listed child graphics to match the Selectable's <b>interactable</b> state.
/// <para>
/// Optionally fades or greys every other child graphic while the Selectable is not interactable.
/// </para>
/// </summary>
[RequireComponent(typeof(Selectable))]
public class SkinnedInteractable : MonoBehaviour
{
    [Serializable]
    public class SI_Image
    {
        public SkinnedImage _img;
        public UISkinDefinition.SkinColorDefinitions _skinOn;
        public UISkinDefinition.SkinColorDefinitions _skinOff;


        public void SetSkin(bool interactable)
        {
            if (_img == null) return;
            // A null entry is skipped, so a half-filled list item does nothing.
            _img.skin = interactable ? _skinOn : _skinOff;
        }
    }

    [Serializable]
    public class SI_Text
    {
        public SkinnedTMProUGUI _txt;
        public UISkinDefinition.SkinColorDefinitions _skinOn;
        public UISkinDefinition.SkinColorDefinitions _skinOff;


        public void SetSkin(bool interactable)
        {
            if (_txt == null) return;
            _txt.skin = interactable ? _skinOn : _skinOff;
            // UpdateSkin runs only for labels that use skin colours; otherwise only the skin field
            // changes.
            if (_txt.bUseSkinColor) _txt.UpdateSkin();
        }
    }

    [SerializeField] private List<SI_Image> _images;
    [SerializeField] private List<SI_Text> _texts;

    [Tooltip("Fade the other shapes and grey the other labels when disabled.")]
    [SerializeField] private bool _autoLook = true;
    /// <summary>
    /// Applied through the CanvasRenderer, not the Graphic colour, for graphics that are not text.
    /// </summary>
    [SerializeField] private float _disabledAlpha = 0.35f;

    [SerializeField] private UISkinDefinition.SkinColorDefinitions _disabledTextSkin = UISkinDefinition.SkinColorDefinitions.Neutral_500;
    [Tooltip("Labels without a skin colour.")]
    [SerializeField] private Color _disabledTextColor = new Color(0.55f, 0.57f, 0.6f, 1f);


    private Selectable _selectable;

    private bool _isInteractable = true;
    /// <summary>
    /// While false, the next Refresh applies skins even if the state matches _isInteractable;
    /// OnEnable clears it so enabling always reapplies.
    /// </summary>
    private bool _stateApplied;


    private readonly List<Graphic> _autoGraphics = new List<Graphic>();
    /// <summary>
    /// Original skins and colours, filled by ReassertAuto and read back by RestoreAuto, keyed by
    /// the label they came from.
    /// </summary>
    private readonly Dictionary<SkinnedTMProUGUI, UISkinDefinition.SkinColorDefinitions> _savedSkins = new Dictionary<SkinnedTMProUGUI, UISkinDefinition.SkinColorDefinitions>();
    private readonly Dictionary<TMP_Text, Color> _savedColors = new Dictionary<TMP_Text, Color>();


    private void Awake()
    {
        _selectable = GetComponent<Selectable>();
    }

    private void OnEnable()
    {
        _stateApplied = false;
        Refresh();
    }

    private void OnDisable()
    {
        RestoreAuto();
    }

    private void LateUpdate()
    {
        Refresh();
    }


    private void Refresh()
    {
        bool interactable = _selectable.IsInteractable();
        // With an unchanged state, only the non-interactable look is reapplied, covering values
        // that something else reset since the last frame.
        if (_stateApplied && interactable == _isInteractable)
        {
            if (!interactable && _autoLook) ReassertAuto();
            return;
        }

        _stateApplied = true;
        _isInteractable = interactable;

        if (_images != null)
        foreach (SI_Image ci in _images) ci.SetSkin(interactable);

        if (_texts != null)
        foreach (SI_Text ct in _texts) ct.SetSkin(interactable);

        if (!_autoLook) return;

        // Becoming interactable undoes the auto look. Becoming non-interactable gathers the
        // graphics afresh, then applies the look.
        if (interactable) RestoreAuto();
        else
        {
            CollectAuto();
            ReassertAuto();
        }
    }


    private void CollectAuto()
    {
        _autoGraphics.Clear();
        _savedSkins.Clear();
        _savedColors.Clear();
        // The search includes inactive children and graphics on this GameObject itself.
        GetComponentsInChildren(true, _autoGraphics);

        // ColorTint owns its graphic's colour - the disabled tint is its DisabledColor.
        Graphic tinted = _selectable.transition == Selectable.Transition.ColorTint ? _selectable.targetGraphic : null;
        // Listed graphics are also removed, because their skins come from the lists and must not
        // be overridden here.
        _autoGraphics.RemoveAll(g => g == tinted || IsListed(g));
    }

    private bool IsListed(Graphic graphic)
    {
        if (_images != null)
            foreach (SI_Image image in _images)
                if (image._img == graphic) return true;

        if (_texts != null)
            foreach (SI_Text text in _texts)
                if (text._txt == graphic) return true;

        return false;
    }

    private void ReassertAuto()
    {
        foreach (Graphic graphic in _autoGraphics)
        {
            if (graphic == null) continue;

            if (graphic is SkinnedTMProUGUI skinnedText && skinnedText.bUseSkinColor)
            {
                // Skipped when already showing the disabled skin, so a repeat pass never
                // overwrites the saved original with that skin.
                if (skinnedText.skin == _disabledTextSkin) continue;

                _savedSkins[skinnedText] = skinnedText.skin;
                skinnedText.skin = _disabledTextSkin;
                skinnedText.UpdateSkin();
            }
            else if (graphic is TMP_Text text)
            {
                // Same guard as for skins: the original colour is saved only on the first pass.
                if (text.color == _disabledTextColor) continue;

                _savedColors[text] = text.color;
                text.color = _disabledTextColor;
            }
            else
            {
                // The alpha is not saved; RestoreAuto sets it back to 1.
                if (Mathf.Approximately(graphic.canvasRenderer.GetAlpha(), _disabledAlpha)) continue;
                graphic.canvasRenderer.SetAlpha(_disabledAlpha);
            }
        }
    }

    private void RestoreAuto()
    {
        foreach (Graphic graphic in _autoGraphics)
        {
            if (graphic == null) continue;

            // A skin is restored only if one was saved for this label.
            if (graphic is SkinnedTMProUGUI skinnedText && _savedSkins.TryGetValue(skinnedText, out UISkinDefinition.SkinColorDefinitions skin))
            {
                // Only put the skin back if our own value is still in place.
                if (skinnedText.skin != _disabledTextSkin) continue;
                skinnedText.skin = skin;
                skinnedText.UpdateSkin();
            }
            else if (graphic is TMP_Text text && _savedColors.TryGetValue(text, out Color color))
            {
                // A colour that was changed elsewhere since is kept rather than overwritten.
                if (text.color != _disabledTextColor) continue;
                text.color = color;
            }
            else if (!(graphic is TMP_Text))
            {
                // Non-text graphics go back to full alpha, as no earlier alpha was recorded.
                graphic.canvasRenderer.SetAlpha(1f);
            }
        }

        // Clearing here means a later RestoreAuto, for example from OnDisable, finds nothing to
        // restore.
        _autoGraphics.Clear();
        _savedSkins.Clear();
        _savedColors.Clear();
    }
}
