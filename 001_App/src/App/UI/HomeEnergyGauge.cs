using App.Guides;
using App.Managers;
using static App.Menus.NavBar;
using App.WebServices;
using ExternalTools.Common.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Samples.ScreenReader;
using UnityEngine;
using UnityEngine.UI;

namespace App.UI
{
  /// <summary>
  /// The energy jauge drawn on the menu home, from those of today's calendar items that carry an energy.<br/>
  /// It fetches today's items itself and does not rely on the main calendar fetch.<br/>
  /// Amount = max per day + for every day item carrying an energy, its energy reached already (all of it when the end is past now).
  /// Tap = Agenda. Saving or reordering a calendar item does not refresh it.
  /// </summary>
  public class HomeEnergyGauge : MonoBehaviour
  {
    [SerializeField] private Button _button;
    /// <summary>Hidden until today's items are loaded, so an empty jauge does not sit there meanwhile.</summary>
    [SerializeField] private RectTransform _visual;
    [SerializeField] private RectTransform _fill;
    [SerializeField] private SkinnedImage _fillImage;
    [SerializeField] private TMP_Text _value;
    [SerializeField] private TMP_Text _caption;

    /// <summary>Id the guide resolves to point at this gauge.</summary>
    public const string GUIDE_ANCHOR = "MenuHome/Energy";

    /// <summary>How long the displayed amount is kept before fetching again.</summary>
    private const float REFRESH_SECONDS = 60f;

    private DateTime _loadedDay = DateTime.MinValue;
    private float _lastFetch = -REFRESH_SECONDS;
    private float _nextRecompute;
    private bool _loading;
    // Read by the screen reader, on demand only, so they need no refresh of their own.
    private int _shown;
    private int _max;

    /// <summary>The reader gets pointed at this while navigating the home.</summary>
    public RectTransform visual => _visual;

    /// <summary>
    /// Energy at a time of day: the full allowance, plus for each of today's items its energy scaled by the share of it
    /// elapsed now, all of it once the item is over.
    /// </summary>
    public static float EnergyAt(DateTime now, int maxPerDay)
    {
      // The allowance is the starting amount; each item's energy is added by elapsed share, so
      // negative energies lower it over the day.
      float total = maxPerDay;
      List<CalendarItem> items = AppManager.instance.calendarManager.GetItemsForDay(now.Date);
      if (items == null)
        return total;
      foreach (CalendarItem item in items)
      {
        if (item == null)
          continue;
        // Example: an item of -6 from 9:00 to 11:00 at 10:00 adds -6 * 0.5 = -3.
        total += item.effectiveEnergy * ElapsedShare(item.startDateWithOverride, item.endDateWithOverride, now);
      }
      return total;
    }

    /// <summary>External entry, refreshes as soon as it is shown.</summary>
    public void Refresh()
    {
      UserEnergySettings settings = AppManager.instance.userManager.energySettings;
      // Hiding the whole object also stops Update and any fetch until enabled again.
      bool enabled = settings != null && settings.displayInAgenda;
      gameObject.SetActive(enabled);
      if (!enabled)
        return;
      Recompute();
      if (Time.unscaledTime - _lastFetch >= REFRESH_SECONDS)
        StartFetch();
    }

    /// <summary>Share of [start; end] elapsed at now, before it 0, once it 1.</summary>
    private static float ElapsedShare(DateTime start, DateTime end, DateTime now)
    {
      if (now <= start)
        return 0f;
      if (now >= end)
        return 1f;
      // Only reached when start < now < end, so the divisor is positive and the share stays
      // between 0 and 1.
      return (float)((now - start).TotalSeconds / (end - start).TotalSeconds);
    }

    private void Awake()
    {
      _button.onClick.AddListener(OnClicked);

      // Reads as "Your energy: 4 out of 21", the grading follows the same value, so they match.
      AccessibleButton a = AccessibleElement.Ensure<AccessibleButton>(_button);
      a.runtimeLabel = LocText.GetOr("MenuHome_Energy_A11y", "Ton énergie du moment");
      a.valueGetter = () => string.Format(LocText.GetOr("MenuHome_Energy_A11yValue", "{0} sur {1}"), _shown, _max);
      a.hint = LocText.GetOr("MenuHome_Energy_A11yHint", "Ouvre l'Agenda.");
      LocText.Apply(_caption, "MenuHome_Energy_Label", "Énergie du moment");
      _visual.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
      _button.onClick.RemoveListener(OnClicked);
    }

    private void OnDisable()
    {
      // A coroutine stopped by disabling never reaches its own reset, so the flag and the guide
      // wait are cleared here.
      _loading = false;
      GuideAnchors.SetPending(GUIDE_ANCHOR, false);
    }

    private void OnApplicationPause(bool paused)
    {
      if (paused || !isActiveAndEnabled)
        return;
      // Coming back to the app forces a fresh fetch, since the day or the items may have changed
      // meanwhile.
      _lastFetch = -REFRESH_SECONDS;
      Refresh();
    }

    private void Update()
    {
      if (Time.unscaledTime >= _nextRecompute)
        Recompute();
    }

    private void Recompute()
    {
      _nextRecompute = Time.unscaledTime + REFRESH_SECONDS;
      // Data is only shown for the day it was fetched for, so after midnight the gauge hides and
      // fetches again.
      bool hasData = _loadedDay == DateTime.Today;
      _visual.gameObject.SetActive(hasData);
      if (!hasData)
      {
        if (Time.unscaledTime - _lastFetch >= REFRESH_SECONDS)
          StartFetch();
        return;
      }
      UserEnergySettings settings = AppManager.instance.userManager.energySettings;
      // At least 1 so the fill ratio below never divides by zero.
      _max = Mathf.Max(settings.maxPerDay, 1);
      float total = EnergyAt(DateTime.Now, _max);
      _shown = Mathf.RoundToInt(total);
      _value.text = string.Format("{0}/{1}", _shown, _max);
      // Only the top anchor moves; a total above the allowance fills fully and below zero shows
      // empty.
      _fill.anchorMax = new Vector2(_fill.anchorMax.x, Mathf.Clamp01(total / _max));
      if (_shown <= 0)
        _fillImage.skin = UISkinDefinition.SkinColorDefinitions.ENERGY_EMPTY;
      else if (_shown <= settings.thresholdPerDay)
        _fillImage.skin = UISkinDefinition.SkinColorDefinitions.ENERGY_LOW;
      else
        _fillImage.skin = UISkinDefinition.SkinColorDefinitions.ENERGY_OK;
    }

    private void StartFetch()
    {
      if (_loading || !isActiveAndEnabled)
        return;
      StartCoroutine(FetchToday());
    }

    private IEnumerator FetchToday()
    {
      _loading = true;
      _lastFetch = Time.unscaledTime;
      // The guide waits on this anchor only while no data for today is shown yet.
      GuideAnchors.SetPending(GUIDE_ANCHOR, _loadedDay != DateTime.Today);
      DateTime day = DateTime.Today;
      WebServiceApiCalendarGetEvents ws = new WebServiceApiCalendarGetEvents(AppManager.instance.userManager.token, day, day.AddDays(1));
      yield return ws.Run();
      if (!ws.hasFailed)
      {
        // includePastEvents, so the items already written today count too.
        AppManager.instance.calendarManager.InitItems(ws.GetResultAsList(), day, day.AddDays(1), true);
        // On failure _loadedDay is left as it was, so the next try comes after the refresh delay.
        _loadedDay = day;
      }
      _loading = false;
      GuideAnchors.SetPending(GUIDE_ANCHOR, false);
      Recompute();
    }

    private void OnClicked()
    {
      AppManager.instance.menuManager.SelectNavBarElem(NavBarElemType.Agenda);
    }
  }
}
