/*
 * Abstract base for the app's UI menus, which a menu manager drives through the onMenuEvent
 * callback. Opening takes two phases: Open only sets bStartOpening and raises an Open event, while
 * ManagedOpen runs a coroutine that moves the menu into Opening, runs the start hook and refresh,
 * and then calls Activation. Activation shows the object, draws it on top and registers it with
 * the menu manager as the current menu. Close and Back raise Close events instead. IsMenuShowable
 * stays false from the moment Open is called until the coroutine has finished, and it also stays
 * false until FinalizeInit has run.
 */
using ExternalTools;
using UnityEngine;
using UnityEngine.Events;

using App.Managers;

namespace App.Menus
{
	public abstract class Menu : MonoBehaviour
	{
		[Header("Menu")]
		[Tooltip("Is this menu a root menu ? If false, it will be added in the pile")]
		public bool IsRoot;
		[Tooltip("Is this menu a bootable menu when the use open the app")]
		public bool IsBootable;
		[Tooltip("Is this menu slideable")]
		public bool IsSlideable = true;
		[Tooltip("Is open this menu with cross fade")]
		public bool UseCrossFade = true;
		[Tooltip("Allow this menu to show navbar")]
		public bool ShowNavBar = true;
		[System.NonSerialized]
		public bool SkipSlideOnClose;
		protected bool hasSettings;
		protected virtual bool isInsideHemis => true;

		protected bool CanCheat;

		protected bool MustQuitOnBack;

        public bool HasSettings => hasSettings;

        protected bool ActivatesParentOnBack = true;

        public bool m_useValidateBackPopup { get; protected set; } = false;
        protected string backPopupId = "BackValidationPopup";
        protected bool activated = false;

		public static bool useFastBack;
        private bool repainted = false;

        public bool Repainted => repainted;

        private RectTransform _rectTransform;
		public RectTransform rectTransform => _rectTransform;

		public enum MenuEvent { Open, Close }
		public System.Action<Menu, MenuEvent, object> onMenuEvent;

		public event System.Action OnOpenMenu;

		protected Camera _bkgCamera;

		/// <summary>
		/// Parses with UtilsEnum.FromString and falls back to MenuIntro only when that throws
		/// ArgumentException; any other exception still propagates.
		/// </summary>
		public static MenuId GetMenuIdFromString(string menuId)
		{
			try
			{
				return UtilsEnum.FromString<MenuId>(menuId);
			}
			catch (System.ArgumentException)
			{
				return MenuId.MenuIntro;
			}
		}

		public bool IsInited { get; private set; }

		MenuId m_menuId;
		public MenuId MenuId => m_menuId;
		public void SetMenuId(MenuId menuId)
		{
			m_menuId = menuId;
		}

		protected virtual void Awake()
		{
			_rectTransform = GetComponent<RectTransform>();
		}
		protected virtual void Start()
		{}
		protected virtual void OnDestroy()
		{
			_rectTransform = null;
			_bkgCamera = null;
		}

		public virtual GameObject GetGameObject()
		{
			return gameObject;
		}

		public void SetBkgCamera(Camera cam)
		{
			_bkgCamera = cam;
		}

		public void FinalizeInit()
		{
			IsInited = true;
		}

		bool m_bOpening = false;
		public bool Opening { get => m_bOpening; private set => m_bOpening = value; }

		public bool bStartOpening { get; private set; } = false;

		bool m_bCancelOpening = false;
		public bool CancelOpening { get => m_bCancelOpening; protected set => m_bCancelOpening = value; }

		public virtual bool IsMenuShowable()
		{
			return IsInited && !bStartOpening && !Opening;
		}

		protected virtual void OnMenuStartOpening()
		{ }

		public virtual void OnMenuReady()
		{ }

		public virtual void OnMenuLeft()
		{ }

		/// <summary>
		/// Once CancelOpening is set, Open returns at once and OpenEnum stops at its next check,
		/// until the protected setter clears the flag again.
		/// </summary>
		public void CancelOpen()
		{
			CancelOpening = true;
			onMenuEvent?.Invoke(this, MenuEvent.Close, false);
		}

		public void CancelStartOpening()
		{
			bStartOpening = false;
		}

		/// <summary>
		/// Does not run the opening coroutine itself; it only flags the start phase and hands the
		/// parent to whatever handles onMenuEvent.
		/// </summary>
		public void Open(Menu parent = null)
		{
			if (CancelOpening)
				return;

			bStartOpening = true;

			onMenuEvent?.Invoke(this, MenuEvent.Open, parent);
		}

		public Coroutine ManagedOpen()
		{
			return ManagedOpen(null);
		}

        public Coroutine ManagedOpen(Menu parent)
        {
			return StartCoroutine(OpenEnum(parent));
        }

        /// <summary>
        /// The first yield delays the work by one frame. Close can clear Opening during the yields,
        /// and CancelOpen can set CancelOpening, so both flags are checked again after each waiting
        /// point.
        /// </summary>
        private System.Collections.IEnumerator OpenEnum(Menu parent)
		{
            yield return null;

            bStartOpening = false;

            Opening = true;

			OnMenuStartOpening();

			if (CancelOpening || !Opening)
				yield break;

			SetDirty();
			// Refresh returns null in this class, so no extra wait happens here.
			if (Refresh(parent) is { } refreshId)
				yield return refreshId;

            yield return null;

			if (CancelOpening || !Opening)
				yield break;

            yield return null;

			OnOpenMenu?.Invoke();

            Activation();

            // Cleared last, so IsMenuShowable stays false for the whole sequence.
            Opening = false;
		}

		/// <summary>
		/// As an iterator, none of this body runs until the enumerator is advanced, for example by
		/// StartCoroutine.
		/// </summary>
		public System.Collections.IEnumerator Close(bool bUnloadUnusedAssets = true)
		{
			// Unity's overloaded equality makes a destroyed menu compare equal to null.
			if (this == null)
				yield break;

			// Clearing Opening also makes a running OpenEnum stop at its next check.
			Opening = false;

			Desactivation();

			onMenuEvent?.Invoke(this, MenuEvent.Close, bUnloadUnusedAssets);

		}

		public void UseValidationPopupOnBack(string localisationString = "BackValidationPopup")
		{
			backPopupId = localisationString;
			m_useValidateBackPopup = true;
		}

        public void DontUsePopupOnBack()
        {
			m_useValidateBackPopup = false;
        }

        /// <summary>
        /// The confirmation path is used only for non-root menus; root menus ignore Back entirely,
        /// because InternalBack checks IsRoot.
        /// </summary>
        public virtual void Back()
		{
			if(m_useValidateBackPopup && !IsRoot)
			{
				ShowValidateBackPopup(() => InternalBack());
				return;
			}

			InternalBack();
		}

		public void ShowValidateBackPopup(UnityAction onValidate)
		{
        }

		/// <summary>
		/// Closes the settings before raising Close, and passes false as the event argument.
		/// </summary>
		void InternalBack()
		{
			if (!IsRoot)
			{
				CloseSettings();
				onMenuEvent?.Invoke(this, MenuEvent.Close, false);
			}
		}

		public void Activate()
		{
			Activation();
		}

		/// <summary>
		/// SetAsLastSibling makes this menu render above its siblings before the manager records it
		/// as current.
		/// </summary>
		protected virtual void Activation()
		{
			if (this == null || gameObject == null )
				return;

			gameObject.SetActive(true);
			activated = true;

			Refresh();

			transform.SetAsLastSibling();

			AppManager.instance.menuManager.SetCurrentMenu(this);
			AppManager.instance.menuManager.ShowNavBar(ShowNavBar);
        }

		protected virtual void Desactivation()
		{
			if(gameObject != null)
			gameObject.SetActive(false);
		}

		bool isDirty;
		public bool IsDirty { get => isDirty; private set => isDirty = value; }

		public void SetDirty()
		{
			SetDirty(false);
		}

		protected void SetDirty(bool parents)
		{
			if (!parents)
			{
				IsDirty = true;
				OnDirtied();
			}
		}

		protected virtual void OnDirtied()
		{ }

		/// <summary>
		/// Only clears the dirty flag; the parent argument is not used.
		/// </summary>
		Coroutine Refresh(Menu parent)
		{
			if (IsDirty)
			{
				isDirty = false;
			}

			return null;
		}
		public Coroutine Refresh()
		{
			return Refresh(null);
		}

		#region sizes
		public virtual void RefreshScreenSize()
		{}
		#endregion

		protected void PlaceForeground()
		{
			// With 5 siblings this gives index 4, the last slot, which is drawn on top. This
			// requires a parent transform.
			SetLayer(transform.parent.childCount - 1);
		}
		protected void PlaceBackground()
		{
			SetLayer(0);
		}


		void SetLayer(int id)
		{
			transform.SetSiblingIndex( id );
		}

		public bool AreSettingsOpened => areSettingsOpened;

		bool areSettingsOpened = false;
		/// <summary>
		/// Toggles through the virtual methods so that subclass overrides run.
		/// </summary>
		protected void SwitchSettings()
		{
			if (areSettingsOpened)
			{
				CloseSettings();
			}
			else
			{
				OpenSettings();
			}
		}

		public virtual void OpenSettings()
		{
			areSettingsOpened = true;
		}

		public virtual void CloseSettings()
		{
			areSettingsOpened = false;
		}
	}
}
