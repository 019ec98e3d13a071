using System.Collections;
using System.Collections.Generic;
using App.Help;
using App.Managers;
using App.Menus;
using App.Popups;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Guides {
	/// <summary>
	/// Runs the in-app guides: waits for a screen or popup to settle, then walks the person through its steps.
	/// </summary>
	public class GuideRunner : MonoBehaviour {
		private const string OVERLAY_RESOURCE = "Guides/GuideOverlay";
		private const float SETTLE_SECONDS = 0.6f;
		private const float TAP_ANCHOR_WAIT_SECONDS = 6f;
		private const float NEXT_ANCHOR_WAIT_SECONDS = 2f;
		private const float PENDING_ANCHOR_WAIT_SECONDS = 8f;

		private GuideOverlay _overlay;
		private AppGuide _guide;
		private Popup _host;
		private Popup _inUse;
		private Coroutine _pending;
		private bool _next;
		private bool _acted;
		private bool _skip;
		private int _tuto = -1;

		public bool isRunning => _guide != null;

		public void Replay(AppGuide guide) {
			if (guide == null || isRunning) {
				return;
			}
			if (_pending != null) {
				StopCoroutine(_pending);
			}
			_pending = StartCoroutine(ReplayEnum(guide));
		}

		public void OfferCurrentMenu() {
			OnMenuReady(AppManager.instance.menuManager.CurrentMenu);
		}

		// Tests only - ends whatever is showing.
		private void SkipForTests() {
			_skip = true;
		}

		private void OnEnable() {
			MenuManager.onMenuReady += OnMenuReady;
			PopupManager.onPopupOpened += OnPopupOpened;
		}

		private void OnDisable() {
			MenuManager.onMenuReady -= OnMenuReady;
			PopupManager.onPopupOpened -= OnPopupOpened;
		}

		private void OnMenuReady(Menu menu) {
			if (menu == null || isRunning) {
				return;
			}
			if (_pending != null) {
				StopCoroutine(_pending);
			}
			_pending = StartCoroutine(TryStartEnum(menu));
		}

		private void OnPopupOpened(Popup popup) {
			if (popup == null || isRunning) {
				return;
			}
			// Popup attempts are not kept in _pending, so several can wait at once; the isRunning
			// check in the settle loop stops all but the first.
			StartCoroutine(TryStartPopupEnum(popup));
		}

		// Popups do not pass through MenuManager.onMenuReady, so each popup opening gets its own
		// chance at a guide.
		private IEnumerator TryStartPopupEnum(Popup popup) {
			if (!AppGuideService.languageSupported) {
				yield break;
			}
			yield return AppGuideService.RefreshEnum();
			if (popup == null) {
				yield break;
			}

			AppGuide guide = AppGuideService.NextFor(popup.GetType().Name);
			if (guide == null) {
				yield break;
			}

			float quiet = 0f;
			while (quiet < SETTLE_SECONDS) {
				if (popup == null || isRunning) {
					yield break;
				}
				yield return null;
				// The popup must be on top and no transition running for the whole 0.6 seconds.
				quiet = PopupBusy(popup) ? 0f : quiet + Time.unscaledDeltaTime;
			}

			// A menu attempt still waiting is dropped so it cannot start a second guide on top of
			// this one.
			if (_pending != null) {
				StopCoroutine(_pending);
			}
			_pending = null;
			_host = popup;
			yield return RunEnum(guide);
		}

		private IEnumerator TryStartEnum(Menu menu) {
			if (!AppGuideService.languageSupported) {
				_pending = null;
				yield break;
			}
			yield return AppGuideService.RefreshEnum();

			AppGuide guide = AppGuideService.NextFor(menu.MenuId.ToString());
			if (guide == null) {
				_pending = null;
				yield break;
			}

			// Wait for the screen to stop moving before starting.
			float quiet = 0f;
			while (quiet < SETTLE_SECONDS) {
				// Stop if another menu took over while waiting for the screen to settle.
				if (menu == null || AppManager.instance.menuManager.CurrentMenu != menu) {
					_pending = null;
					yield break;
				}
				yield return null;
				quiet = Busy() ? 0f : quiet + Time.unscaledDeltaTime;
			}

			_pending = null;
			yield return RunEnum(guide);
		}

		private IEnumerator ReplayEnum(AppGuide guide) {
			float quiet = 0f;
			while (quiet < SETTLE_SECONDS) {
				// A replay has no screen to watch and keeps waiting until the screen settles.
				yield return null;
				quiet = Busy() ? 0f : quiet + Time.unscaledDeltaTime;
			}
			_pending = null;
			yield return RunEnum(guide);
		}

		private IEnumerator RunEnum(AppGuide guide) {
			_guide = guide;
			_inUse = null;
			GuideOverlay overlay = Overlay();
			if (overlay == null) {
				_guide = null;
				yield break;
			}

			int shown = 0;
			for (int i = 0; i < guide.steps.Count && !_skip; i++) {
				AppGuide.Step step = guide.steps[i];
				RectTransform[] targets = null;

				if (!string.IsNullOrEmpty(step.anchor)) {
					// The anchor is searched for until it turns up uncovered; the wait starts over
					// whenever the screen is busy.
					float wait = NEXT_ANCHOR_WAIT_SECONDS;
					// A step waits longer when it waits on a tap, or when the step shown before it
					// left the screen to the person (tap or do), since the anchor may only turn up
					// after they act.
					if (step.advance == AppGuide.Advance.Tap || (shown > 0 && guide.steps[i - 1].advance != AppGuide.Advance.Next)) {
						wait = TAP_ANCHOR_WAIT_SECONDS;
					}
					float waited = 0f;
					while (true) {
						if (GuideAnchors.TryFind(step.anchor, out targets) && !Covered(targets)) {
							break;
						}
						targets = null;
						// Anchors reported as pending get the longer limit on every pass, whatever
						// this step would otherwise allow.
						float limit = GuideAnchors.IsPending(step.anchor) ? PENDING_ANCHOR_WAIT_SECONDS : wait;
						if (waited >= limit || _skip || HostClosed()) {
							break;
						}
						yield return null;
						// Any busy frame resets the count, so with a 0.6-second settle a popup
						// opening at 0.5 seconds starts the wait again from zero.
						waited = Busy() ? 0f : waited + Time.unscaledDeltaTime;
					}
					// An anchor that never turned up uncovered skips the step without counting it
					// as shown.
					if (targets == null) {
						continue;
					}
					while (AppManager.instance.menuManager.isInTransition) {
						yield return null;
					}
					ScrollIntoView(targets[0]);
				} else {
					while (InTheWay()) {
						yield return null;
					}
				}

				bool tap = step.advance == AppGuide.Advance.Tap && targets != null;
				bool act = step.advance == AppGuide.Advance.Do && targets != null;
				_acted = false;
				// An empty list means nothing in the targets could be listened to; the release in
				// the hole is then read instead.
				List<System.Action> unhook = (tap || act) ? Hook(targets, used => _acted = used) : new List<System.Action>();
				bool hooked = unhook.Count > 0;
				string nextLabel = tap ? null : LocText.GetOr("Guide_Next", "Suivant");

				Menu startMenu = AppManager.instance.menuManager.CurrentMenu;
				Popup startPopup = AppManager.instance.popupManager.topPopup;
				string title = (shown == 0) ? guide.title : null;
				string skipLabel = LocText.GetOr("Guide_Skip", "Passer le guide");
				// The hole stays open for taps, actions and editable anchors; otherwise it blocks
				// input so the step can only be passed with the next button.
				bool blockHole = !tap && !act && !Editable(targets);
				GuideCharacter.Pose pose = targets != null ? GuideCharacter.Pose.Point
					: (shown == 0 ? GuideCharacter.Pose.Hello : GuideCharacter.Pose.Present);
				overlay.ShowStep(title, step.text, targets, nextLabel, skipLabel, blockHole, pose, tap || act);
				// A do-step keeps its next button off until the person acts.
				overlay.SetNextEnabled(!act);
				shown++;

				_next = false;
				while (!_next && !_skip) {
					// When nothing in the anchor could be hooked, the runner reads the release in
					// the hole itself.
					if ((tap || act) && !hooked && overlay.ReleasedInHole()) {
						_acted = true;
					}
					if (tap && _acted) {
						break;
					}
					if (OpenedAbove(startMenu, startPopup)) {
						// Another popup opened on top - take the guide off screen while it is there
						// and put it back when it closes. Opening it counts as acting.
						if (act) {
							_acted = true;
						}
						overlay.Hide();
						while (!_skip && OpenedAbove(startMenu, startPopup)) {
							yield return null;
						}
						// Leave the step if the popup that opened took the person to another
						// screen, or if opening it already answered a tap-step.
						if (_skip || ScreenChanged(startMenu, startPopup) || (tap && _acted)) {
							break;
						}
						overlay.ShowStep(title, step.text, targets, nextLabel, skipLabel, blockHole, pose, tap || act);
						overlay.SetNextEnabled(!act || _acted);
					} else if (ScreenChanged(startMenu, startPopup)) {
						if (targets != null) {
							// The screen moved underneath an anchored step - leave this step.
							break;
						}
						// An unanchored step is shown again once the new screen has settled.
						overlay.Hide();
						while (!_skip && Busy()) {
							yield return null;
						}
						// The new screen becomes the one this step watches, so the same change
						// does not trigger again.
						startMenu = AppManager.instance.menuManager.CurrentMenu;
						startPopup = AppManager.instance.popupManager.topPopup;
						overlay.ShowStep(title, step.text, null, nextLabel, skipLabel, blockHole, GuideCharacter.Pose.Present, false);
						overlay.SetNextEnabled(true);
					} else {
						if (!overlay.TargetsVisible()) {
							// The targets are not visible: look the anchor up again and point at what
							// is found.
							if (targets == null || !GuideAnchors.TryFind(step.anchor, out RectTransform[] found)) {
								// Nothing to point at - leave this step.
								break;
							}
							// Listeners on the old targets are let go before hooking the new ones,
							// so no listener is left behind.
							foreach (System.Action unhookOne in unhook) {
								unhookOne();
							}
							unhook = (tap || act) ? Hook(found, used => _acted = used) : new List<System.Action>();
							hooked = unhook.Count > 0;
							overlay.SetTargets(found);
						}
						if (act) {
							overlay.SetNextEnabled(_acted);
						}
						yield return null;
					}
				}

				foreach (System.Action unhookOne in unhook) {
					unhookOne();
				}
				overlay.Hide();
				// Later waits through InTheWay do not hold for the popup this step was shown on.
				_inUse = startPopup;
				// Give the screen a frame before the next step.
				yield return null;
			}
			if (shown == 0) {
				// Every step was waiting for something that never came up - stay quiet.
				_guide = null;
				_host = null;
				yield break;
			}

			if (!_skip && !string.IsNullOrEmpty(guide.end)) {
				while (InTheWay()) {
					yield return null;
				}

				var titles = new List<string>();
				foreach (HelpTopic topic in guide.tutos) {
					titles.Add(topic.title);
				}
				_tuto = -1;
				_next = false;
				overlay.ShowEnd(null, guide.end, titles, LocText.GetOr("Guide_Done", "Terminer"));
				while (!_next && !_skip && _tuto < 0) {
					yield return null;
				}
				overlay.Hide();

				// The index is checked against the list so a stray tutorial choice opens nothing.
				if (_tuto >= 0 && _tuto < guide.tutos.Count) {
					OpenTuto(guide.tutos[_tuto]);
				}
			}

			// A skipped guide is marked seen too.
			AppGuideService.MarkSeen(guide.id);
			_guide = null;
			_host = null;
			_inUse = null;
			// The flags are reset only after the guide ends, so a skip pressed during a guide ends
			// all of its remaining steps and the end screen.
			_skip = false;
			_next = false;
			_tuto = -1;
			// The screen may have changed while the guide was running - offer it again.
			OnMenuReady(AppManager.instance.menuManager.CurrentMenu);
		}

		private GuideOverlay Overlay() {
			if (_overlay != null) {
				return _overlay;
			}
			PopupManager manager = AppManager.instance != null ? AppManager.instance.popupManager : null;
			GuideOverlay prefab = Resources.Load<GuideOverlay>(OVERLAY_RESOURCE);
			if (manager == null || prefab == null) {
				// Say why instead of leaving the guide silent.
				Debug.LogWarning("[GuideRunner] No overlay: " + (prefab == null ? "Guides/GuideOverlay missing" : "no popup manager"));
				return null;
			}
			Canvas canvas = manager.popupRoot != null ? manager.popupRoot.GetComponentInParent<Canvas>() : null;
			// The overlay goes onto the popup root's canvas when there is one, otherwise under the
			// popup manager, and is kept for later guides.
			_overlay = Instantiate(prefab, canvas != null ? (Transform)canvas.transform : manager.transform);
			// These handlers only raise flags; the running step reads them every frame.
			_overlay.onNext += () => _next = true;
			_overlay.onSkip += () => _skip = true;
			_overlay.onTuto += i => _tuto = i;
			return _overlay;
		}

		// A popup that opened on top of whatever we were already watching is its own moment - the
		// guide waits for it instead of talking over it.
		private bool Busy() {
			AppManager appManager = AppManager.instance;
			if (appManager == null || appManager.menuManager.isInTransition) {
				return true;
			}
			Popup popup = appManager.popupManager.topPopup;
			return popup != null && popup != _host;
		}

		// Busy with a transition or with a popup other than the one the last step was shown on.
		private bool InTheWay() {
			// A popup shown during the previous step does not count as in the way.
			return Busy() && (AppManager.instance.menuManager.isInTransition || AppManager.instance.popupManager.topPopup != _inUse);
		}

		// The host popup was set and has since been destroyed.
		private bool HostClosed() {
			// Unity's == treats a destroyed object as null, while ReferenceEquals only sees a real
			// null, so this is true only for a host that was set and then destroyed. No host set
			// reads as not closed.
			return !ReferenceEquals(_host, null) && _host == null;
		}

		private static bool PopupBusy(Popup popup) {
			AppManager appManager = AppManager.instance;
			return appManager == null || appManager.menuManager.isInTransition || appManager.popupManager.topPopup != popup;
		}

		// A target that is not inside the top popup is covered by it.
		private static bool Covered(RectTransform[] targets) {
			Popup popup = AppManager.instance.popupManager.topPopup;
			if (popup == null) {
				return false;
			}
			foreach (RectTransform target in targets) {
				// A single target outside the top popup is enough to count the whole anchor as
				// covered.
				if (!target.IsChildOf(popup.transform)) {
					return true;
				}
			}
			return false;
		}

		// Anchors land wherever the scroll happens to be. Move the scroll view holding the anchor so
		// it sits inside the viewport - the hole cannot point at something that is off screen.
		private static void ScrollIntoView(RectTransform target) {
			ScrollRect view = target.GetComponentInParent<ScrollRect>();
			if (view == null || !view.vertical || view.content == null) {
				return;
			}
			RectTransform viewport = view.viewport != null ? view.viewport : (RectTransform)view.transform;
			Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, target);
			Rect rect = viewport.rect;
			float delta = 0f;
			// The target's top above the viewport moves the content down by the overshoot, a
			// bottom below moves it up; e.g. bounds.max.y 120 with rect.yMax 100 gives delta 20.
			if (bounds.max.y > rect.yMax) {
				delta = bounds.max.y - rect.yMax;
			} else if (bounds.min.y < rect.yMin) {
				delta = bounds.min.y - rect.yMin;
			}
			if (delta == 0f) {
				return;
			}
			// The scroll's own motion is stopped first, so it does not carry the content back
			// away.
			view.StopMovement();
			view.content.anchoredPosition -= new Vector2(0f, delta);
		}

		// Listens for what the person does inside the anchored layouts. Returns the way to let go of
		// those listeners.
		private static List<System.Action> Hook(RectTransform[] targets, System.Action<bool> onUsed) {
			var unhook = new List<System.Action>();
			// Typing is judged by what is in the box rather than a change happening - a person who
			// tries a field, clears it and goes to the next one has not given it an answer.
			var fields = new List<TMP_InputField>();
			foreach (RectTransform target in targets) {
				if (target != null) {
					fields.AddRange(target.GetComponentsInChildren<TMP_InputField>());
				}
			}
			foreach (TMP_InputField field in fields) {
				// Clearing a field reports false, which takes back an earlier answer.
				UnityEngine.Events.UnityAction<string> onText = text => onUsed(!string.IsNullOrWhiteSpace(text));
				field.onValueChanged.AddListener(onText);
				unhook.Add(() => {
					if (field != null) {
						field.onValueChanged.RemoveListener(onText);
					}
				});
			}
			UnityEngine.Events.UnityAction onClick = () => onUsed(true);
			UnityEngine.Events.UnityAction<bool> onToggle = on => onUsed(true);
			UnityEngine.Events.UnityAction<float> onSlide = value => onUsed(true);
			UnityEngine.Events.UnityAction<int> onPick = value => onUsed(true);
			foreach (RectTransform target in targets) {
				if (target == null) {
					continue;
				}
				// Only when no field is found in any target are buttons hooked.
				if (fields.Count == 0) {
					// Where there is a field, it judges the answer - buttons are not counted.
					foreach (Button button in target.GetComponentsInChildren<Button>()) {
						button.onClick.AddListener(onClick);
						unhook.Add(() => {
							if (button != null) {
								button.onClick.RemoveListener(onClick);
							}
						});
					}
				}
				// Toggles, sliders and dropdowns count as an answer whenever they are touched.
				foreach (Toggle toggle in target.GetComponentsInChildren<Toggle>()) {
					toggle.onValueChanged.AddListener(onToggle);
					unhook.Add(() => {
						if (toggle != null) {
							toggle.onValueChanged.RemoveListener(onToggle);
						}
					});
				}
				foreach (Slider slider in target.GetComponentsInChildren<Slider>()) {
					slider.onValueChanged.AddListener(onSlide);
					unhook.Add(() => {
						if (slider != null) {
							slider.onValueChanged.RemoveListener(onSlide);
						}
					});
				}
				foreach (TMP_Dropdown dropdown in target.GetComponentsInChildren<TMP_Dropdown>()) {
					dropdown.onValueChanged.AddListener(onPick);
					unhook.Add(() => {
						if (dropdown != null) {
							dropdown.onValueChanged.RemoveListener(onPick);
						}
					});
				}
			}
			return unhook;
		}

		// True when an anchor holds an interactable field, toggle, slider or dropdown - the hole is
		// then left open for the person to use it.
		private static bool Editable(RectTransform[] targets) {
			if (targets == null) {
				return false;
			}
			foreach (RectTransform target in targets) {
				if (target == null) {
					continue;
				}
				foreach (Selectable selectable in target.GetComponentsInChildren<Selectable>()) {
					// Controls that cannot be used do not open the hole.
					if (!selectable.IsInteractable()) {
						continue;
					}
					if (selectable is TMP_InputField || selectable is Toggle
						|| selectable is Slider || selectable is TMP_Dropdown) {
						return true;
					}
				}
			}
			return false;
		}

		private static bool ScreenChanged(Menu menu, Popup popup) {
			AppManager appManager = AppManager.instance;
			return appManager.menuManager.CurrentMenu != menu || appManager.popupManager.topPopup != popup;
		}

		// A popup opened on top of where the guide was waiting - the person is allowed to go and
		// see it, then come back and finish.
		private static bool OpenedAbove(Menu menu, Popup popup) {
			AppManager appManager = AppManager.instance;
			Popup top = appManager.popupManager.topPopup;
			// A popup that was null from the start passes; a starting popup that has since been
			// destroyed fails, so a closed host never counts as something opened above it.
			bool underCorrectHost = ReferenceEquals(popup, null) || popup != null; // false once the starting popup is destroyed
			return appManager.menuManager.CurrentMenu == menu && underCorrectHost
				&& top != null && top != popup;
		}

		// A tutorial with a video opens it in a popup; otherwise its page opens in the browser.
		private static void OpenTuto(HelpTopic tuto) {
			// A page tutorial without a page address does nothing.
			if (!tuto.hasVideo) {
				if (!string.IsNullOrEmpty(tuto.pageUrl)) {
					Application.OpenURL(HelpTopicService.AbsoluteUrl(tuto.pageUrl));
				}
				return;
			}
			// OpenPopup can return null, in which case the video is not started.
			PopupHelpVideo popup = AppManager.instance.popupManager.OpenPopup<PopupHelpVideo>(PopupManager.PopupId.HelpVideo, true);
			if (popup != null) {
				popup.Init(tuto);
			}
		}
	}
}
