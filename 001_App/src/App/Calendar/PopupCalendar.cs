/*
 * Runs a popup calendar tied to one date field and scales it to fit its container. SetDatePicker
 * must be called after the popup exists: it stores the field and the starting date, and forwards
 * calendar selections to the field. The Valid button closes and keeps the chosen date. Closing or
 * tapping the background first writes the starting date back into the field. OnDestroy removes
 * both subscriptions.
 */
using App.Popups;
using CustomDatePicker;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace App.Calendar
{
	public class PopupCalendar : Popup
	{

		const float SCREEN_MARGIN = 0.05f;

		[SerializeField]
		Transform _calendarRoot;
		[SerializeField]
		CalendarController _calendarCtrl;
		[SerializeField]
		Button _validButton;

		App.UI.FieldLabeledDate _datePicker;
		DateTime _initialDate;

		/// <summary>
		/// Each call adds another OnDateSelect subscription. AutoCloseOnSelect is off, so a
		/// selection only updates the field and the popup stays open until it is confirmed or
		/// dismissed.
		/// </summary>
		public void SetDatePicker(App.UI.FieldLabeledDate datePicker, DateTime dateTime, bool useTime = false)
        {
			_datePicker = datePicker;
			_initialDate = dateTime;
			_calendarCtrl.date = _datePicker.input.dateInputField.textComponent as TMPro.TextMeshProUGUI;
			_calendarCtrl.OnDateSelect += datePicker.OnDateSelect;
			_calendarCtrl.AutoCloseOnSelect = false;
			_calendarCtrl.SetDateTime(dateTime,useTime);
        }

        protected override void Awake()
        {
            base.Awake();
			if(_validButton!=null)
            {
				_validButton.onClick.AddListener(OnValidClicked);
            }
        }

		protected virtual void Start()
		{
			UpdateScale();
		}

        private void OnValidClicked()
        {
			ClosePopup();
		}

        protected override void OnCloseClicked()
        {
			RestoreInitial();
			base.OnCloseClicked();
        }

        protected override void OnBackgroundClicked()
        {
			RestoreInitial();
			base.OnBackgroundClicked();
        }

		/// <summary>
		/// The calendar writes to the field on every selection, so a cancelled popup would
		/// otherwise leave the last tapped date behind.
		/// </summary>
		void RestoreInitial()
        {
			if(_datePicker!=null)
            {
				_datePicker.OnDateSelect(_initialDate.Day, _initialDate.Month, _initialDate.Year);
			}
        }

        protected override void OnDestroy()
        {
			if (_validButton != null)
			{
				_validButton.onClick.RemoveListener(OnValidClicked);
			}
			if (_datePicker != null&&_calendarCtrl!=null)
            {
				_calendarCtrl.OnDateSelect -= _datePicker.OnDateSelect;
			}

			 base.OnDestroy();
		}

		protected void OnRectTransformDimensionsChange()
		{
			UpdateScale();
		}

		/// <summary>
		/// Fits the calendar plus its month/year picker into the grandparent rect with a 5% margin
		/// per side. Example: parent 1000x2000, calendar 800x900, inactive picker 300 high: total
		/// 1200, scale min(1.25, 1.667)*0.9 = 1.125, offset max(506.25, 1350-900) = 506.25.
		/// </summary>
		private void UpdateScale()
		{
			RectTransform rtParent = _calendarRoot.parent.parent as RectTransform;
			RectTransform rtScaled = _calendarRoot.GetRT();

			// Forces layout first so that rect sizes are current for this frame.
			LayoutRebuilder.ForceRebuildLayoutImmediate(rtScaled);
			GameObject monthAndYearPicker = _calendarCtrl.monthAndYearPicker;
			float monthAndYearPickerHeight = monthAndYearPicker!=null?((RectTransform)monthAndYearPicker.transform).rect.height:0;
			// An active picker is already inside the calendar's height, so it is subtracted here.
			// The total adds it back, so the scale leaves room for the picker whether it is shown
			// or not.
			float fHeight = rtScaled.rect.height - ((monthAndYearPicker!=null&&monthAndYearPicker.activeSelf)?monthAndYearPickerHeight:0);
			float fHeightTotal = fHeight + monthAndYearPickerHeight;
			float f = rtParent.rect.height;

			float scale = Mathf.Min(rtParent.rect.width / rtScaled.rect.width, f / (fHeightTotal)) * (1f - 2f * SCREEN_MARGIN);
			_calendarRoot.localScale = Vector3.one * scale;

			float fMax =f * 0.45f;

			// The calendar is pinned by its top edge and raised by at least half its scaled
			// height. It goes higher when its total height would pass 45% of the parent.
			float fOffset = Mathf.Max(fHeight * scale * 0.5f, fHeightTotal * scale - fMax);

			rtScaled.pivot = new Vector2(0.5f, 1f);
			rtScaled.anchoredPosition = new Vector2(0, fOffset);
		}
	}
}
