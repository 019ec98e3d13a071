// Stand-in for CalendarController of the CustomDatePicker date-picker asset: it keeps the date it shows, and a day
// picked (SelectDate, what a tap on one of the asset's day cells does) is written into the linked text, reported
// through OnDateSelect(day, month, year) and, with AutoCloseOnSelect, closes the picker.
using System;
using TMPro;
using UnityEngine;

namespace CustomDatePicker
{
	public class CalendarController : MonoBehaviour
	{
		/// <summary>Text the picked date is written into.</summary>
		public TextMeshProUGUI date;
		public GameObject monthAndYearPicker;
		public bool AutoCloseOnSelect = true;

		public event Action<int, int, int> OnDateSelect;

		private DateTime _shown = DateTime.Today;
		private bool _useTime;

		public void SetDateTime(DateTime dateTime, bool useTime)
		{
			_shown = dateTime;
			_useTime = useTime;
		}

		public void SelectDate(DateTime day)
		{
			_shown = _useTime ? day.Date + _shown.TimeOfDay : day.Date;
			if (date != null)
				date.text = _useTime ? _shown.ToString("g") : _shown.ToShortDateString();
			OnDateSelect?.Invoke(_shown.Day, _shown.Month, _shown.Year);
			if (AutoCloseOnSelect)
				gameObject.SetActive(false);
		}
	}
}
