using System;
using System.Globalization;
using App.Calendar;
using App.Managers;
using App.Popups;
using UnityEngine;
using UnityEngine.Events;

namespace App.UI
{
    /// <summary>
    /// A labeled date field: its SkinnedInputDate shows the date, and the input's picker button
    /// opens the calendar popup on it. SetValue is silent; each date picked in the calendar is
    /// reported through onValueChanged.
    /// </summary>
    public class FieldLabeledDate : Field, SkinnedInputDate.IOpenDate
    {
        [SerializeField] private SkinnedInputDate _input;

        public UnityEvent<FieldLabeledDate, int, int, int> onValueChanged = new UnityEvent<FieldLabeledDate, int, int, int>();

        /// <summary>Parent of the calendar popup; null leaves it under the popup root.</summary>
        public Transform CalendarParentRoot { get; set; }

        /// <summary>While locked, the picker button opens nothing.</summary>
        public bool Locked { get; set; }

        public SkinnedInputDate input => _input;

        /// <summary>True when the field holds a real calendar date; it holds none before a SetValue.</summary>
        public bool isValid => _input.Year >= 1 && _input.Year <= 9999 && _input.Month >= 1 && _input.Month <= 12
            && _input.Day >= 1 && _input.Day <= DateTime.DaysInMonth(_input.Year, _input.Month);

        /// <summary>The date shown at midnight, or default(DateTime) when it is not valid.</summary>
        public DateTime DateTime => isValid ? new DateTime(_input.Year, _input.Month, _input.Day) : default;

        public void SetValue(int day, int month, int year)
        {
            _input.SetValue(day, month, year);
        }

        /// <summary>
        /// Takes a date as the server writes it, read as its UTC day: "2021-04-14T23:59:59.999Z"
        /// gives 14 April on any device. Text that does not parse leaves the field as it is.
        /// </summary>
        public void SetValue(string isoDate)
        {
            if (DateTime.TryParse(isoDate, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime date))
                SetValue(date.Day, date.Month, date.Year);
        }

        public void SetColor(Color color)
        {
            _input.SetTextColor(color);
        }

        /// <summary>Opens the calendar on the date shown, or on today when there is none.</summary>
        public void OnDateButtonClicked(SkinnedInputDate inputDate)
        {
            if (Locked)
                return;
            var popup = AppManager.instance.popupManager.OpenPopup<PopupCalendar>(PopupManager.PopupId.Calendar, true);
            if (popup == null)
                return;
            if (CalendarParentRoot != null)
                popup.transform.SetParent(CalendarParentRoot, false);
            popup.SetDatePicker(this, isValid ? DateTime : DateTime.Today);
        }

        /// <summary>
        /// The calendar's callback, for each day picked and with the opening date when the popup
        /// is dismissed.
        /// </summary>
        public void OnDateSelect(int day, int month, int year)
        {
            SetValue(day, month, year);
            onValueChanged?.Invoke(this, day, month, year);
        }

        private void Awake()
        {
            _input.OpenDateCallback.AddListener(this);
        }

        protected override void OnDestroy()
        {
            // The input empties its callback list when it is destroyed first.
            if (_input != null && _input.OpenDateCallback != null)
                _input.OpenDateCallback.RemoveListener(this);
            base.OnDestroy();
        }
    }
}
