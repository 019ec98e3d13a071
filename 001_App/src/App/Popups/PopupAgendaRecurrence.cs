/*
 * Shows and edits the repeat rule of one calendar event in a popup. Init builds a working
 * CalendarRecurrence from the given rule's data, or from a fresh data dictionary when none is
 * passed. It fills the interval, frequency and end-type choices, the end date or count field and
 * the weekday toggles from it. Each control callback writes straight into that working object. OK
 * stores the checked weekdays and hands the object to the result callback. Close and background
 * clicks call only the cancel callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Managers;
using App.UI;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using UnityEngine;
using UnityEngine.UI;

//-----------------------------------------------------------------------
namespace App.Popups
{
    //-----------------------------------------------------------------------
    public class PopupAgendaRecurrence : Popup
    {
        //-------------------------------------------------------
        #region Serialized vars

        [Header( "PopupAgendaRecurrence" )]
        [SerializeField] private Button   _okButton       = null;
        [SerializeField] private SkinnedInputChoice _intervalChoice  = null;
        [SerializeField] private SkinnedInputChoice _frequencyChoice = null;
        [SerializeField] private SkinnedInputChoice _endChoice       = null;
        [SerializeField] private FieldLabeledDate   _endDate         = null;
        [SerializeField] private SkinnedInputFieldLabel   _countInput      = null;

        [SerializeField] private GameObject         _daysToSelectPart    = null;
        [SerializeField] private List<SkinnedToggleDay> _daysToSelectToggles = null;

        #endregion
        //-------------------------------------------------------
        #region Private vars

        private Action<CalendarRecurrence> _onResult	  = null;

        private Action _onCancel;

        private CalendarRecurrence      _recurrence;
        private bool                    _isInEdition = false;

        private CalendarRecurrence.EndType _endType;
        private DateTime                        _eventDate;

        #endregion
        //-------------------------------------------------------
        #region Init

        public void Init(CalendarRecurrence recurrence = null, Action<CalendarRecurrence> onResult = null, DateTime eventDate = default(DateTime), Action onCancel = null)
        {
            // A non-null rule means edit mode: controls start from its values instead of the
            // defaults.
            _isInEdition  = recurrence != null;
            _onCancel     = onCancel;
            _recurrence   = new CalendarRecurrence(_isInEdition ? recurrence.GetDataAsDic() : CalendarRecurrence.CreateNewDataDic());
            _onResult     = onResult;
            _eventDate    = eventDate;

            // Choices are "1".."30" at indices 0..29, so interval 3 selects index 2;
            // OnCountChoiceResult adds the 1 back.
            int intervalSelection = _isInEdition ? _recurrence.interval - 1 : 0;

            string everyString    = LangManager.L.Get("PopupAgendaRecurrence_AllThe_" + _recurrence.frequency);

            List<string> possibleIntervals = new List<string>();
            for (int i = 1; i <= 30; i++)
            {
                possibleIntervals.Add(i.ToString());
            }

            _intervalChoice.Init(everyString, possibleIntervals, intervalSelection, OnCountChoiceResult, LangManager.L.Get("PopupAgendaRecurrence_Interval"));

            int frequencyIndex = 0;
            var possibleFrequencies      = new List<string>();
            // Adds one entry per FrequencyType from DAILY up to value 3. The list position is used
            // as the enum value here and is cast back in OnFrequencyChoiceResult, so the order of
            // the entries must follow the enum.
            for (var i = CalendarRecurrence.FrequencyType.DAILY; (int)i <= 3; i++)
            {
                possibleFrequencies.Add(LangManager.L.Get("PopupAgendaRecurrence_Frequency_" + i));
                // frequency is stored as a string, so it is matched against the enum name.
                if (i.ToString() == _recurrence.frequency)
                {
                    frequencyIndex = (int)i;
                }
            }
            _frequencyChoice.Init("", possibleFrequencies, frequencyIndex, OnFrequencyChoiceResult, LangManager.L.Get("PopupAgendaRecurrence_Frequency"));

            CalendarRecurrence.EndType endTypeSelection = CalendarRecurrence.EndType.NEVER;
            // The order Never, Date, Count must match EndType, because (int)endTypeSelection picks
            // the entry and OnEndChoiceResult casts the index back.
            List<string> possibleEndTypes = new List<string>()
            {
                LangManager.L.Get("PopupAgendaRecurrence_End_Never"),
                LangManager.L.Get("PopupAgendaRecurrence_End_Date"),
                LangManager.L.Get("PopupAgendaRecurrence_End_Count")
            };

            bool endDateEnabled  = false;
            bool endCountEnabled = false;
            if (_isInEdition)
            {
                // until takes priority over count. A rule with neither, or with count 0, shows as
                // Never.
                if (_recurrence.until != null)
                {
                    endTypeSelection     = CalendarRecurrence.EndType.DATE;
                    _endDate.SetValue(_recurrence.until);
                    endDateEnabled	     = true;
                }
                else if (_recurrence.count > 0)
                {
                    endTypeSelection      = CalendarRecurrence.EndType.COUNT;
                    _countInput.inputField.text = _recurrence.count.ToString();
                    endCountEnabled       = true;
                }
            }

            _endDate.gameObject.SetActive(endDateEnabled);
            _countInput.gameObject.SetActive(endCountEnabled);

            _endChoice.Init(LangManager.L.Get("PopupAgendaRecurrence_End_Title"), possibleEndTypes, (int)endTypeSelection, OnEndChoiceResult);

            UpdateDaysToSelectPart();

            var initDate = DateTime.Today;
            int numDay = 0;
            foreach (var toggle in _daysToSelectToggles)
            {
                if (toggle.label != null)
                {
                    // Toggle index 0 is Monday: (0+1)%7 = 1 = DayOfWeek.Monday, and index 6 gives
                    // 0 = Sunday. GetDayFromIndex uses the same order.
                    toggle.label.text = LangManager.L.Get("Global_Date_Init_" + ((DayOfWeek)((numDay + 1) % 7)));
                }
                // A stored weekday list checks exactly the listed days. Otherwise only the weekday
                // of the event date (or today) is checked.
                if (_recurrence.byWeekDay != null && _recurrence.byWeekDay.Length > 0)
                {
                    toggle.toggle.isOn = Array.Exists(_recurrence.byWeekDay, day => day == GetDayFromIndex(numDay));
                }
                else
                {
                    // Init toggles with the event day. If no event date was provided, default to today.
                    var referenceDate = eventDate == default(DateTime) ? initDate : eventDate;
                    // Example: an event on a Wednesday has DayOfWeek 3, which matches numDay 2
                    // because (2+1)%7 = 3.
                    toggle.toggle.isOn = (int)referenceDate.DayOfWeek == (numDay + 1) % 7;
                }
                numDay++;
            }

            _endDate.CalendarParentRoot = AppManager.instance.popupManager.popupRoot;

            // The date field always gets a value, even when the end type is not DATE, so switching
            // to DATE later shows a date.
            if (!string.IsNullOrEmpty(_recurrence.until))
            {
                _endDate.SetValue(_recurrence.until);
            }
            else
            {
                var defaultEndDate = DefaultEndDate();
                _endDate.SetValue(defaultEndDate.Day, defaultEndDate.Month, defaultEndDate.Year);
            }
        }

        #endregion
        //-------------------------------------------------------
        #region Popup

        protected override void Awake()
        {
            base.Awake();
            // Listeners are added once here and removed in OnDestroy, so Init can be called
            // without adding them again.
            _okButton.onClick.AddListener(OnOkClicked);
            _endDate.onValueChanged.AddListener(OnEndDateChanged);
            _countInput.inputField.onValueChanged.AddListener(OnCountInputChanged); 
        }

        protected override void OnDestroy()
        {
            _okButton.onClick.RemoveListener(OnOkClicked);
            _endDate.onValueChanged.RemoveListener(OnEndDateChanged);
            _countInput.inputField.onValueChanged.RemoveListener(OnCountInputChanged);
            _recurrence = null;
            _onCancel = null;
            base.OnDestroy();
        }

        protected override void OnCloseClicked()
        {
            // Dismissing reports cancel before closing. The OK path calls _onResult instead.
            _onCancel?.Invoke();
            base.OnCloseClicked();
        }

        protected override void OnBackgroundClicked()
        {
            _onCancel?.Invoke();
            base.OnBackgroundClicked();
        }

        private DateTime DefaultEndDate()
        {
            // With no event date passed, today is used. The time of day is dropped in both cases.
            // Example: an event on 10 March at 14:00 gives 11 March at 00:00.
            var baselineDate = _eventDate == default(DateTime) ? DateTime.Today : _eventDate.Date;
            return baselineDate.AddDays(1);
        }

        #endregion
        //-------------------------------------------------------
        #region ButtonClick

        private void OnOkClicked()
        {
            // Only weekly rules keep weekdays. If no toggle is checked, an empty array is stored.
            // Other frequencies clear the list with null.
            if (_recurrence.frequency == CalendarRecurrence.FrequencyType.WEEKLY.ToString())
            {
                var days = new List<string>();
                for (var index = 0; index < _daysToSelectToggles.Count; index++)
                {
                    if (_daysToSelectToggles[index].toggle.isOn)
                        days.Add(GetDayFromIndex(index));
                }
                _recurrence.SetByWeekDay(days.ToArray());
            }
            else
            {
                _recurrence.SetByWeekDay(null);
            }
            _onResult?.Invoke(_recurrence);
            ClosePopup();
        }

        private string GetDayFromIndex(int idx)
        {
            // Maps toggle index 0..6 to two-letter weekday codes, Monday first. Any index out of
            // range falls back to "MO".
            switch (idx)
            {
                case 0:
                    return "MO";
                case 1:
                    return "TU";
                case 2:
                    return "WE";
                case 3:
                    return "TH";
                case 4:
                    return "FR";
                case 5:
                    return "SA";
                case 6:
                    return "SU";
            }

            return "MO";
        }

        #endregion
        //-------------------------------------------------------
        #region Callback

        private void OnCountChoiceResult(int index, string choice)
        {
            _recurrence.SetInterval(index + 1);
        }

        private void OnFrequencyChoiceResult(int index, string choice)
        {
            _recurrence.SetFrequency((CalendarRecurrence.FrequencyType)index);
            // The interval title names the unit of the new frequency, so it is reloaded from the
            // matching localization key.
            _intervalChoice.SetTitle(LangManager.L.Get("PopupAgendaRecurrence_AllThe_" + _recurrence.frequency));

            UpdateDaysToSelectPart();
        }

        private void UpdateDaysToSelectPart()
        {
            // The weekday toggles are visible only for weekly rules.
            _daysToSelectPart.SetActive(_recurrence.frequency == CalendarRecurrence.FrequencyType.WEEKLY.ToString());
        }

        private void OnEndChoiceResult(int index, string choice)
        {
            // Only one end condition is kept: each branch clears the other one (until reset or
            // count set to 0).
            _endType = (CalendarRecurrence.EndType)index;
            switch (_endType)
            {
                case CalendarRecurrence.EndType.NEVER:
                    _endDate.gameObject.SetActive(false);
                    _countInput.gameObject.SetActive(false);
                    _recurrence.ResetUntil();
                    _recurrence.SetCount(0);
                    break;

                case CalendarRecurrence.EndType.DATE:
                    _endDate.gameObject.SetActive(true);
                    _countInput.gameObject.SetActive(false);
                    var defaultEndDate = DefaultEndDate();
                    // until is set here directly from the default end date, and then the field is
                    // set to show the same date.
                    OnEndDateChanged(_endDate, defaultEndDate.Day, defaultEndDate.Month, defaultEndDate.Year);
                    _endDate.SetValue(defaultEndDate.Day, defaultEndDate.Month, defaultEndDate.Year);
                    _recurrence.SetCount(0);
                    break;

                case CalendarRecurrence.EndType.COUNT:
                    _endDate.gameObject.SetActive(false);
                    _countInput.gameObject.SetActive(true);
                    _recurrence.ResetUntil();
                    // Count mode starts at 1 occurrence. The count field's text is not changed
                    // here.
                    _recurrence.SetCount(1);
                    break;
            }
        }

        private void OnEndDateChanged(FieldLabeledDate field, int day, int month, int year)
        {
            // Builds UTC midnight of the following day and then subtracts 1 ms, so until is the
            // last instant of the chosen day. Example: 11 March gives 11 March 23:59:59.999 UTC.
            // An impossible day or month makes the DateTime constructor throw.
            var rDate = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc).AddDays(1);
            var date  = rDate.AddMilliseconds(-1);
            _recurrence.SetUntil(date);
        }

        private void OnCountInputChanged(string count)
        {
            // Empty or non-numeric text leaves the count unchanged. Any integer that parses,
            // including 0 or a negative value, is stored as is.
            if (int.TryParse(count, out int countInt))
            {
                _recurrence.SetCount(countInt);
            }
        }

        #endregion
    }
}
