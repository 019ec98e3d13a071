/*
 * Shows one calendar item as a row holding its title, its start time and a thumb selector, and
 * reports each thumb change to the caller together with the item.
 */
using System;
using TMPro;
using UnityEngine;

namespace App.Views {

    public class AgendaEventThumbRow : MonoBehaviour {

        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private TextMeshProUGUI _timeLabel;
        [SerializeField] private ThumbsDisplay   _thumbsDisplay;

        public ThumbsDisplay thumbsDisplay => _thumbsDisplay;
        public string currentThumb => _thumbsDisplay != null ? _thumbsDisplay.thumb : null;

        private CalendarItem            _item;
        private Action<CalendarItem, string> _onThumbChanged;

        public void Init(CalendarItem item, Action<CalendarItem, string> onThumbChanged) {
            _item = item;
            _onThumbChanged = onThumbChanged;

            _titleLabel.text = item.titleWithOverride;
            // All-day items show a localized label; other items convert their override start
            // minute to seconds for formatting, so 570 minutes becomes 34200 seconds.
            _timeLabel.text  = item.allDayWithOverride
                ? ExternalTools.LangManager.L.Get("PopupCalendarEvent_AllDay")
                : CalendarManager.ConvertTimeInSecond(item.startMinuteWithOverride * 60f, false);

            // The null-conditional chain yields null when the item has no annotation or extra
            // data, and that null is passed as the initial thumb.
            var corrThumb = item.annotation?.extra?.thumb;
            _thumbsDisplay.Init(corrThumb, OnThumbToggle, false);
        }

        private void OnThumbToggle(string newThumb) {
            // _item is stored in Init so the callback can tell which row's thumb changed.
            _onThumbChanged?.Invoke(_item, newThumb);
        }
    }
}
