using System;
using ExternalTools.Common.UI;
using ExternalTools.LangManager;
using TMPro;
using App.Social;
using UnityEngine;
using UnityEngine.UI;
using Unity.Samples.ScreenReader;

namespace App.Menus
{
	/// <summary>
	/// Prefab item of the categories list. Holds no state: captures an <see cref="ISocialCategory"/> and
	/// four action callbacks (up / down / rename / delete) in <see cref="SetData"/>. The container (a
	/// menu) owns the callbacks; the row never touches the category itself. Up/down, rename and delete
	/// buttons are all wired here and are shown according to the category kind.
	/// </summary>
	public class CategoryRow : MonoBehaviour
	{
		public class Callbacks
		{
			public Action<ISocialCategory> OnUp;
			public Action<ISocialCategory> OnDown;
			public Action<ISocialCategory> OnRename;
			public Action<ISocialCategory> OnDelete;
		}

		// Kind of the referents category.
		private const string KIND_REFERENT = "role:referent";
		// Swatch colour used when the category colour can't be parsed.
		private static readonly Color DEFAULT_COLOR = new Color(0.36f, 0.45f, 0.85f);
		// Skin slot drawn as the swatch frame.
		private const UISkinDefinition.SkinColorDefinitions BORDER_SKIN = UISkinDefinition.SkinColorDefinitions.COLOR_44;

		[SerializeField] TextMeshProUGUI _nameLabel;
		[SerializeField] TextMeshProUGUI _countLabel;
		[SerializeField] TextMeshProUGUI _noticeLabel;
		[SerializeField] Image _swatchBorder;
		[SerializeField] Image _colorSwatch;
		[SerializeField] Image _swatchOffIcon;
		[SerializeField] Button _upButton;
		[SerializeField] Button _downButton;
		[SerializeField] Button _renameButton;
		[SerializeField] Button _deleteButton;

		private ISocialCategory _category;
		private Callbacks _callbacks;

		/// <summary>True when the swatch of the category is covered by the off icon: a category that
		/// is neither All nor pending and shows no badge.</summary>
		public static bool ShowsOffIcon(ISocialCategory cat)
			=> cat != null && !cat.IsAll && cat.Kind != "pending" && !cat.ShowBadge;

		public void SetData(ISocialCategory cat, Callbacks callbacks)
		{
			_category = cat;
			_callbacks = callbacks;

			// Expects a non-null category; its members are read without a null check.
			if (_nameLabel != null) _nameLabel.text = cat.DisplayName;
			if (_countLabel != null) _countLabel.text = cat.Count.ToString();
			// Notice shown only for the referents / emergency and pending kinds.
			if (_noticeLabel != null)
			{
				var notice = NoticeFor(cat.Kind);
				_noticeLabel.gameObject.SetActive(!string.IsNullOrEmpty(notice));
				if (!string.IsNullOrEmpty(notice)) _noticeLabel.text = notice;
			}

			// Map the category's Color (or default blue when unset) to a swatch.
			bool showColor = !cat.IsAll && cat.Kind != "pending";
			if (_colorSwatch != null)
			{
				// An unparsable or empty Color falls back to DEFAULT_COLOR.
				var c = UtilsColor.FromHTML(cat.Color, DEFAULT_COLOR);
				// Forced opaque so a colour string carrying alpha can't fade the swatch.
				c.a = 1f;   // always opaque
				_colorSwatch.color = c;
				// The off icon covers the swatch when ShowsOffIcon holds.
				SetOffIcon(c, !ShowsOffIcon(cat));
			}
			// Skinned frame around the swatch.
			if (_swatchBorder != null)
				_swatchBorder.color = UISkinManager.currentModel.GetColor(BORDER_SKIN);
			// Swatch and frame are hidden for All and pending.
			if (_colorSwatch != null)
				_colorSwatch.enabled = showColor;
			if (_swatchBorder != null)
				_swatchBorder.enabled = showColor;

			// Reorder: only categories other than All with a positive id. Rename follows the swatch,
			// delete is refused for system categories. Buttons are collapsed through a CanvasGroup
			// instead of toggling their GameObject.
			bool reorderable = !cat.IsAll && cat.Id > 0;
			SetBtn(_upButton, reorderable);
			SetBtn(_downButton, reorderable);
			SetBtn(_renameButton, showColor);
			SetBtn(_deleteButton, !cat.IsSystem);
		}

		void Awake()
		{
			if (_upButton != null) _upButton.onClick.AddListener(OnUp);
			if (_downButton != null) _downButton.onClick.AddListener(OnDown);
			if (_renameButton != null) _renameButton.onClick.AddListener(OnRename);
			if (_deleteButton != null) _deleteButton.onClick.AddListener(OnDelete);
		}

		void OnDestroy()
		{
			if (_upButton != null) _upButton.onClick.RemoveListener(OnUp);
			if (_downButton != null) _downButton.onClick.RemoveListener(OnDown);
			if (_renameButton != null) _renameButton.onClick.RemoveListener(OnRename);
			if (_deleteButton != null) _deleteButton.onClick.RemoveListener(OnDelete);
		}

		// Collapses a button in place: invisible, not interactable and without raycasts while hidden.
		// Its AccessibleElement is disabled too, so a screen reader doesn't announce a control that
		// isn't there.
		private static void SetBtn(Button b, bool visible)
		{
			if (b == null) return;
			var cg = b.GetComponent<CanvasGroup>();
			// Adds a CanvasGroup on first use; later calls reuse it.
			if (cg == null) cg = b.gameObject.AddComponent<CanvasGroup>();
			cg.alpha = visible ? 1f : 0f;
			cg.interactable = visible;
			cg.blocksRaycasts = visible;
			// A hidden button keeps its layout slot, so rows stay the same width and alignment.
			if (b.TryGetComponent<AccessibleElement>(out var ae))
				ae.enabled = visible;   // flag flip only - no GameObject toggle
		}

		// Shows the off icon over the swatch and colours it after the swatch's darkness.
		private void SetOffIcon(Color swatch, bool showBadge)
		{
			if (_swatchOffIcon == null) return;
			// The icon shows when the badge is off; its colour is only set when shown.
			_swatchOffIcon.gameObject.SetActive(!showBadge);
			if (showBadge) return;
			// One skin colour on a dark swatch, another otherwise.
			_swatchOffIcon.color = UISkinManager.currentModel.GetColor(
				swatch.IsDark(0.4f) ? UISkinDefinition.SkinColorDefinitions.COLOR_57
				                    : UISkinDefinition.SkinColorDefinitions.COLOR_67);
		}

		private static string NoticeFor(string kind)
		{
			// Referent and emergency categories share the same notice text.
			if (kind == KIND_REFERENT || kind == "emergency")
				return L.Get("MenuContactCategories_Notice_Referents");
			if (kind == "pending")
				return L.Get("MenuContactCategories_Notice_Pending");
			// Null hides the notice label in SetData.
			return null;
		}

		/// <summary>
		/// Both the callback set and each callback may be null; a missing one makes the click do
		/// nothing.
		/// </summary>
		void OnUp() => _callbacks?.OnUp?.Invoke(_category);
		void OnDown() => _callbacks?.OnDown?.Invoke(_category);
		void OnRename() => _callbacks?.OnRename?.Invoke(_category);
		void OnDelete() => _callbacks?.OnDelete?.Invoke(_category);
	}
}
