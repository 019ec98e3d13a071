/*
 * Opens popups by instantiating a prefab picked from an enum-indexed table under a shared root,
 * wrapping the new popup's content in a safe-area container and adding a title-clearance
 * component. It then either attaches a blur handler or hides the raw background, records the popup
 * in an open list and raises a static opened event. Closing removes the popup from that list and
 * either hands it to its blur handler or destroys it directly. The open list is what topPopup
 * scans, newest first, so popups opened or closed elsewhere are not reflected there.
 */
using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine;

namespace App.Popups
{
	public class PopupManager : MonoBehaviour
	{
		public enum PopupId
		{
			Parameters,
			Profile,
			Lock,
			Confirm,
			Info,
			Emotion,
			AgendaEvent,
			AgendaParam,
			AgendaShowEvent,
			Langs,
			InputField,
			Document,
			Image,
			ColorPicker,
			RollingTimer,
			Calendar,
			AgendaSources,
			AddAgendaSource,
			RecordMic,
			Tags,
			TagCategories,
			EditTagCategory,
			EditTag,
			GraphEnergy,
			Voices,
			EditMessage,
			ShowMessage,
			EditTodoList,
			EditTodoItem,
			EditTodoTemplate,
			EditTodoTemplateItem,
			ChooseTodoTemplate,
			Alert,
			Talk,
			Version,
			Choice,
			AgendaRecurrence,
			AgendaEventSearch,
			AgendaEventGroup,
			GroupedTags,
			Skins,
			NotificationSettings,
			ComposeAmbiance,
			PlayAmbiance,
			DayMoodCheck,
			FallbackVoice,
			RestoreCampusDocs,
			AgendaSubscription,
			AlertRecipients,
			EditContactCategory,
			InviteReferent,
			AlertDefaults,
			ContactDetail,
			HelpVideo,
			HelpTopics,
			AudioSettings,
			Guides
		}

		/// <summary>
		/// A concrete [Serializable] subclass lets Unity serialize the generic enum-keyed table as
		/// an inspector field.
		/// </summary>
		[Serializable]
		public class PopupArray : EnumArray<PopupId, Popup>
		{
		}

		[SerializeField]
		private PopupArray _popupPrefabs;
		[SerializeField]
		private Transform _popupRoot;
		[SerializeField]
		private Material _blurMat;

		/// <summary>
		/// Open popups in opening order, so the last entry is the newest; created in Awake, lazily
		/// recreated in OpenPopup, and set to null in OnDestroy.
		/// </summary>
		private List<Popup> _openedPopups;

		public Transform popupRoot
		{
			get { return _popupRoot; }
		}

		public Popup topPopup
		{
			get
			{
				if (_openedPopups == null)
					return null;

				// Walks backwards so the most recently opened popup wins, skipping destroyed
				// entries and inactive ones; with [A, B, C] where C is inactive, B is returned.
				for (int i = _openedPopups.Count - 1; i >= 0; i--)
				{
					var popup = _openedPopups[i];
					if (popup != null && popup.gameObject.activeInHierarchy)
						return popup;
				}
				return null;
			}
		}

		/// <summary>
		/// Static, so subscribers hear from any manager instance; it is raised only after the popup
		/// is listed and its blur or background is set up.
		/// </summary>
		public static event Action<Popup> onPopupOpened;

		void Awake()
		{
			_openedPopups = new List<Popup>();
		}

		void OnDestroy()
		{
			_openedPopups = null;
			_popupPrefabs = null;
		}

		public Popup OpenPopup(PopupId popupId, bool useBlur = true)
		{
            Popup pref = _popupPrefabs[popupId];
			var popup = Instantiate(pref, _popupRoot);
			// Wrapping is done before any component is added or listener notified, so both see the
			// final hierarchy.
			FitInSafeArea(popup);

            popup.gameObject.AddComponent<PopupTitleClearance>();

			// Covers OpenPopup running before Awake or after OnDestroy has nulled the list.
			if (_openedPopups == null)
			{
				_openedPopups = new List<Popup>();
			}
			_openedPopups.Add(popup);

			if (useBlur)
			{
                // ClosePopup later looks for this BlurManager to route the close through it.
                popup.gameObject.AddComponent<BlurManager>().OnOpenPopup(popup, _blurMat);
			}
			else
			{
				popup.rawBkg.gameObject.SetActive(false);
			}

            if (onPopupOpened != null)
                onPopupOpened(popup);

			return popup;
		}

		public T OpenPopup<T>(PopupId popupId, bool useBlur = true) where T : Popup
		{
			// Returns null when the prefab for that id is not a T, because of the as cast.
			return OpenPopup(popupId, useBlur) as T;
		}

		// Use this when closing a popup from code
		public void ClosePopup(Popup popup)
		{
			// After OnDestroy nothing happens: the popup is neither unlisted nor destroyed.
			if (_openedPopups == null)
				return;

			if (_openedPopups.Contains(popup))
				_openedPopups.Remove(popup);

			// Popups opened with blur close through their BlurManager; all others are destroyed
			// here at once.
			BlurManager blurManager = popup.GetComponent<BlurManager>();
			if (blurManager != null)
				blurManager.OnClosePopup();
			else
				Destroy(popup.gameObject);
		}

		private static void FitInSafeArea(Popup popup)
		{
			var rectTransform = popup.transform as RectTransform;
			// Only RectTransform-based popups get wrapped.
			if (rectTransform == null)
				return;

			// If a SafeArea is already present (e.g. prefab wrapped its content
			// in one), don't double-wrap.
			if (popup.GetComponentInChildren<Crystal.SafeArea>(true) != null)
				return;

			// The popup's background object stays at the root, only the other
			// children are wrapped.
			var bg = popup.backgroundObject;

			// Children are collected first because reparenting them while enumerating the
			// transform would change the collection being walked.
			var children = new List<Transform>();
			foreach (Transform child in rectTransform)
			{
				if (child.gameObject == bg)
					continue;
				children.Add(child);
			}

			// The container takes the popup's layer and stretches over the whole popup rect
			// (anchors 0 to 1, zero offsets) before the SafeArea component is added.
			var safeAreaObj = new GameObject("SafeArea", typeof(RectTransform));
			var safeAreaRect = safeAreaObj.GetComponent<RectTransform>();
			safeAreaObj.layer = popup.gameObject.layer;
			safeAreaRect.SetParent(rectTransform, false);
			safeAreaRect.anchorMin = Vector2.zero;
			safeAreaRect.anchorMax = Vector2.one;
			safeAreaRect.offsetMin = Vector2.zero;
			safeAreaRect.offsetMax = Vector2.zero;

			foreach (var child in children)
			{
				// worldPositionStays false keeps each child's local layout values, now relative to
				// the full-size container.
				child.SetParent(safeAreaRect, false);
			}

			safeAreaObj.AddComponent<Crystal.SafeArea>();
		}
	}
}
