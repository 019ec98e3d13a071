/*
 * Lets the user pick a calendar event reminder from five fixed options (none, 15 min, 30 min, 1 h,
 * custom) and turns that pick into reminder web service calls. Init or InitNew fills the choice
 * control and sets the starting index, OnChoiceSelected tracks later picks, and reminderMinutes
 * turns the index plus the custom field into a minute count. SaveEnum compares that count with the
 * reminder loaded by Init to decide whether to delete, replace or create one, so Init or InitNew
 * must run before it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ExternalTools.LangManager;
using App.Managers;
using App.WebServices;
using LangManager = ExternalTools.LangManager;

public class ReminderSectionView : MonoBehaviour
{
    [SerializeField] SkinnedInputChoice _reminderChoice;
    [SerializeField] GameObject _minutesPart;
    [SerializeField] SkinnedInputFieldLabel _minutesInput;
    /// <summary>
    /// Index into the five labels: 0 none, 1 is 15 min, 2 is 30 min, 3 is 1 h, 4 custom.
    /// </summary>
    private int _selectedChoice = 0;
    /// <summary>
    /// Minutes of the current preset or loaded reminder; also used for custom when the typed value
    /// is not usable.
    /// </summary>
    private int _customMinutes = 15;
    private CalendarReminder _existingReminder;
    private string _eventId;
    
    public void Init(CalendarItem item)
    {
        _eventId = item?.id;
        // Only the item's first reminder is loaded and edited here.
        _existingReminder = item?.firstReminder;
        _selectedChoice = 0;
        _customMinutes = 15;
        
        if (_existingReminder != null)
        {
            _customMinutes = _existingReminder.offsetMinutes;
            // Offsets matching a preset pick that option; any other value, e.g. 45, selects custom
            // with 45 kept so UpdateView writes it into the field.
            switch (_customMinutes)
            {
                case 15: _selectedChoice = 1; break;
                case 30: _selectedChoice = 2; break;
                case 60: _selectedChoice = 3; break;
                default: _selectedChoice = 4; break;
            }
        }
        
        var labels = new List<string>
        {
            LangManager.L.Get("PopupCalendarEvent_Reminder_None"),
            LangManager.L.Get("PopupCalendarEvent_Reminder_15min"),
            LangManager.L.Get("PopupCalendarEvent_Reminder_30min"),
            LangManager.L.Get("PopupCalendarEvent_Reminder_1h"),
            LangManager.L.Get("PopupCalendarEvent_Reminder_Custom")
        };
        
        _reminderChoice.Init(LangManager.L.Get("PopupCalendarEvent_Reminder"), labels, _selectedChoice, OnChoiceSelected);
        UpdateView();
    }
    
    public void InitNew()
    {
        _eventId = null;
        _existingReminder = null;
        _selectedChoice = 0;
        _customMinutes = 15;
        
        var labels = new List<string>
        {
            LangManager.L.Get("PopupCalendarEvent_Reminder_None"),
            LangManager.L.Get("PopupCalendarEvent_Reminder_15min"),
            LangManager.L.Get("PopupCalendarEvent_Reminder_30min"),
            LangManager.L.Get("PopupCalendarEvent_Reminder_1h"),
            LangManager.L.Get("PopupCalendarEvent_Reminder_Custom")
        };
        
        _reminderChoice.Init(LangManager.L.Get("PopupCalendarEvent_Reminder"), labels, 0, OnChoiceSelected);
        UpdateView();
    }
    
    public int reminderMinutes
    {
        get
        {
            // Returns -1 for no reminder; SaveEnum treats any value of 0 or less as removal.
            if (_selectedChoice == 0)
                return -1; // No reminder
            
            if (_selectedChoice == 4 && _minutesInput != null)
            {
                // Typed text wins only when it parses to a positive integer; "0" or "abc" falls
                // back to _customMinutes, e.g. 30 if the user picked 30 min before switching to
                // custom.
                if (int.TryParse(_minutesInput.inputField.text, out int customMin) && customMin > 0)
                    return customMin;
            }
            return _customMinutes;
        }
    }
    
    public bool hasReminder => _selectedChoice > 0;
    
    public IEnumerator SaveEnum(string eventId)
    {
        if (string.IsNullOrEmpty(eventId))
            yield break;
            
        var token = AppManager.instance.userManager.token;
        int minutes = reminderMinutes;
        
        if (_existingReminder != null)
        {
            // Has existing reminder
            string scope = string.IsNullOrEmpty(_existingReminder.scope) 
                ? "single" 
                : _existingReminder.scope;
            
            if (minutes <= 0)
            {
                var deleteWS = new WebServiceApiCalendarDeleteReminder(token, eventId, _existingReminder.id, scope);
                yield return deleteWS.Run();
            }
            else if (minutes != _existingReminder.offsetMinutes)
            {
                // A changed offset is saved as delete then create; the create is skipped if the
                // delete failed, so the old reminder stays. An unchanged offset sends no request.
                var deleteWS = new WebServiceApiCalendarDeleteReminder(token, eventId, _existingReminder.id, scope);
                yield return deleteWS.Run();
                
                if (!deleteWS.hasFailed)
                {
                    var createWS = new WebServiceApiCalendarCreateReminder(token, eventId, minutes, scope);
                    yield return createWS.Run();
                }
            }
        }
        else if (minutes > 0)
        {
            // No existing reminder, create new one if enabled
            var createWS = new WebServiceApiCalendarCreateReminder(token, eventId, minutes, "single");
            yield return createWS.Run();
        }
    }

    private void OnChoiceSelected(int choice, string label)
    {
        _selectedChoice = choice;
        
        // Choice 4 leaves _customMinutes as it was, so the custom field starts from the last
        // preset or loaded value.
        switch (choice)
        {
            case 1: _customMinutes = 15; break;
            case 2: _customMinutes = 30; break;
            case 3: _customMinutes = 60; break;
        }
        
        UpdateView();
    }
    
    private void UpdateView()
    {
        bool showCustom = (_selectedChoice == 4);
        
        if (_minutesPart != null)
            _minutesPart.SetActive(showCustom);
            
        // SetTextWithoutNotify writes the field without raising its change events.
        if (showCustom && _minutesInput != null)
            _minutesInput.inputField.SetTextWithoutNotify(_customMinutes.ToString());
    }
}
