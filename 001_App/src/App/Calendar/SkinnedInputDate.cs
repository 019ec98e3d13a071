/*
 * Shows a date as a read-only text field whose day, month and year are formatted in a localized
 * order and separator. Values come from Init, which parses an initial string, or from SetValue.
 * Editing goes through the picker button, which notifies OpenDateCallback listeners. Errors set a
 * localized message and notify ErrorDetectedCallback listeners. Listener lists are cleared and
 * dropped in OnDestroy.
 */
using ExternalTools.Common.Tools;
using ExternalTools.Common.UI;
using System;
using System.Globalization;
using System.Text;
using TMPro;
using Unity.Samples.ScreenReader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace App.Calendar
{
	public class SkinnedInputDate : UIBehaviour 
	{
		public ExternalTools.Common.Tools.InterfaceDelegate<IValueChanged> ValueChangedCallback = new ExternalTools.Common.Tools.InterfaceDelegate<IValueChanged>();
		public ExternalTools.Common.Tools.InterfaceDelegate<IOpenDate> OpenDateCallback = new ExternalTools.Common.Tools.InterfaceDelegate<IOpenDate>();
		public ExternalTools.Common.Tools.InterfaceDelegate<IErrorDetected> ErrorDetectedCallback = new ExternalTools.Common.Tools.InterfaceDelegate<IErrorDetected>();

		/// <summary>
		/// Numeric order matters: TriggerErrorDetected treats NotCompleted through DateTooOld as
		/// having localized text and None as having none.
		/// </summary>
		public enum Error
		{   
			NotCompleted = 0,
			YearNotValid = 1,
			MonthNotValid = 2,
			DayNotValid = 3,
			DateTooOld = 4,
			None = 5,
		}

		[SerializeField]
		TMP_InputField m_dateInputField;
		[SerializeField]
		GameObject m_datePickerRoot;
		[SerializeField]
		Button m_datePickerButton;
		[SerializeField]
		TextMeshProUGUI m_placeHolderTMPro;
		[SerializeField]
		TextMeshProUGUI m_errorTMPro;

		protected int m_nDay;
		protected int m_nMonth;
		protected int m_nYear;

		protected int m_nDateCharInSelection;

		protected string m_sSeparator = "/";
		protected string m_sPlaceHolder = "__/__/____";
		protected string m_sCultureInfo = "fr-FR";

		protected CultureInfo _cultureInfos;
		protected DateTime m_dateMin;

		protected bool m_isInvalid = false;

		/// <summary>
		/// Order of granularity fields display.
		/// </summary>
		protected Granularity[] m_granularityOrder = new Granularity[] { Granularity.Day, Granularity.Month, Granularity.Year };

		public int Day => m_nDay;
		public int Month => m_nMonth;
		public int Year => m_nYear;
		
		public bool OverrideEndEditState{get;set;} = false;

		public TMP_InputField dateInputField=> m_dateInputField;

		public enum Granularity { Day, Month, Year }

		/// <summary>
		/// A null argument falls back to a localized key, and an empty culture name falls back to
		/// the current culture. Order and separator must be set before sDate is parsed, because
		/// parsing depends on both.
		/// </summary>
		public void Init(string sDate, string sCultureInfo = null, string sPlaceHolder = null, string sSeparator = null, string sMonthDayOrder = null, DateTime minDate = default(DateTime))
		{
			m_sCultureInfo = sCultureInfo == null ? ExternalTools.LangManager.L.Get("Global_Date_CultureInfo") : sCultureInfo;
			_cultureInfos = !String.IsNullOrEmpty(m_sCultureInfo) ? new CultureInfo(m_sCultureInfo) : System.Globalization.CultureInfo.CurrentCulture;
			m_sPlaceHolder = sPlaceHolder == null ? ExternalTools.LangManager.L.Get("Global_Date_InputPlaceHolder") : sPlaceHolder;
			m_sSeparator = sSeparator == null ? ExternalTools.LangManager.L.Get("Global_Date_Separator") : sSeparator;
			m_dateMin = minDate;

			if (m_granularityOrder == null)
			{
				m_granularityOrder = new Granularity[] { Granularity.Day, Granularity.Month, Granularity.Year };
			}

			sMonthDayOrder = sMonthDayOrder == null ? ExternalTools.LangManager.L.Get("Global_Date_MonthDayOrder") : sMonthDayOrder;
			// Values other than "MMdd" or "ddMM" leave the previous order unchanged.
			if (sMonthDayOrder == "MMdd")
            {
				m_granularityOrder = new Granularity[] { Granularity.Month, Granularity.Day, Granularity.Year };
			}
            else if(sMonthDayOrder == "ddMM")
            {
				m_granularityOrder = new Granularity[] { Granularity.Day, Granularity.Month, Granularity.Year };
			}

			if (!string.IsNullOrEmpty(sDate) && IsDateValid(sDate, _cultureInfos, out int day, out int month, out int year, false))
            {
				SetValue(day, month, year);
            }

			// The placeholder label is only written when a placeholder is passed in; a localized
			// default is stored but not displayed.
			if (!string.IsNullOrEmpty(sPlaceHolder) && m_placeHolderTMPro != null)
            {
				m_placeHolderTMPro.text = sPlaceHolder;
            }

			if(m_errorTMPro != null)
            {
				m_errorTMPro.gameObject.SetActive(false);
            }
		}
		public void SetValue(int day, int month, int year)
        {
			m_nDay = day;
			m_nMonth = month;
			m_nYear = year;
			// Two-digit years are read as 2000-based, e.g. 24 becomes 2024.
			if (m_nYear < 100)
			{
				m_nYear += 2000;
			}

			RefreshValue();
		}

		public void SetTextColor(Color color)
        {
			m_dateInputField.textComponent.color = color;
		}

		public void SetErrorText(string sText)
        {
			if(m_errorTMPro == null)
            {
				return;
            }

			if (!string.IsNullOrEmpty(sText))
			{
				m_errorTMPro.gameObject.SetActive(true);
				m_errorTMPro.text = sText;
			}
            else
            {
				m_errorTMPro.gameObject.SetActive(false);
			}
        }

		/// <summary>
		/// The text field is made non-interactable and hidden from the screen reader. The picker
		/// button is the only way to edit, and it speaks the formatted date.
		/// </summary>
		protected override void Awake()
		{
			m_datePickerButton.onClick.RemoveAllListeners();
			m_datePickerRoot.SetActive(true);
			m_datePickerButton.onClick.AddListener(OpenDate);
			m_dateInputField.interactable = false;
            m_dateInputField.Ensure<AccessibleInput>().isActive = false;

            m_datePickerButton.Ensure<AccessibleButton>().valueGetter = SpokenDate;
        }

        private string SpokenDate()
        {
            string text = m_dateInputField.text;
            // If the text does not parse in the accessibility culture, the raw text is spoken
            // instead.
            if (!DateTime.TryParse(text, AccessibilityLabels.culture,
                    DateTimeStyles.None, out DateTime date))
                return text;

            return AccessibilityLabels.SpokenDay(date);
        }

        protected override void OnDestroy()
		{
			if(ValueChangedCallback != null)
			{
				ValueChangedCallback.Clear();
				ValueChangedCallback = null;
			}
			if (OpenDateCallback != null)
			{
				OpenDateCallback.Clear();
				OpenDateCallback = null;
			}
			if(ErrorDetectedCallback!=null)
            {
				ErrorDetectedCallback.Clear();
				ErrorDetectedCallback = null;
			}

			m_datePickerButton.onClick.RemoveAllListeners();

			base.OnDestroy();
		}
		/// <summary>
		/// Zero-pads each part in granularity order. Example: day 5, month 3, year 2024, separator
		/// "/" gives "05/03/2024", or "03/05/2024" with MMdd order.
		/// </summary>
		void RefreshValue()
		{
			StringBuilder sb = new StringBuilder();

			for (int i = 0; i < m_granularityOrder.Length; i++)
			{
				switch (m_granularityOrder[i])
				{
					case Granularity.Day:
						sb.Append(m_nDay.ToString("00"));
						break;
					case Granularity.Month:
						sb.Append(m_nMonth.ToString("00"));
						break;
					case Granularity.Year:
						sb.Append(m_nYear.ToString("0000"));
						break;
				}
				if (i < m_granularityOrder.Length - 1)
				{
					sb.Append(m_sSeparator);
				}
			}

			m_dateInputField.text = sb.ToString();
		}

		bool IsDateValid(string sDate, CultureInfo ci, out int nDay, out int nMonth, out int nYear,bool checkYearLength)
		{
			nDay = -1;
			nMonth = -1;
			nYear = -1;
			// Splits on the first character of the separator only.
			string[] parts = sDate.Split(m_sSeparator[0]);
			if (parts.Length == 3)
			{
				// Inverts the order array into a position per granularity. With MMdd order, Day
				// maps to 1, Month to 0 and Year to 2.
				int[] parsedParts = new int[m_granularityOrder.Length];
				for (int i = 0; i < m_granularityOrder.Length; i++)
				{
					parsedParts[(int)m_granularityOrder[i]] = i;
				}
				if(checkYearLength && parts[parsedParts[(int)Granularity.Year]].Length != 4)
                {
					return false;
                }
				if (int.TryParse(parts[parsedParts[(int)Granularity.Day]], out nDay) && int.TryParse(parts[parsedParts[(int)Granularity.Month]], out nMonth) && int.TryParse(parts[parsedParts[(int)Granularity.Year]], out nYear))
				{
					if (nYear < 100)
					{
						nYear = nYear + 2000;
					}
					DateTime outDate;
					// The validity result comes from the culture's own parse of the whole string.
					// The integer parts above only fill the out values, and year 24 is returned as
					// 2024.
					if (DateTime.TryParse(sDate, ci, System.Globalization.DateTimeStyles.None, out outDate))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Marks the field invalid and shows text from the key "Global_Date_Error" plus the enum
		/// name; None shows no text but still notifies listeners.
		/// </summary>
		public void TriggerErrorDetected(Error eError,int nValue)
        {
			m_isInvalid = true;
			if(eError>=Error.NotCompleted && eError<=Error.DateTooOld)
            {
				SetErrorText(ExternalTools.LangManager.L.Get("Global_Date_Error" + eError.ToString()));
            }
			for (int i = 0; i < ErrorDetectedCallback.Count; i++)
			{
				ErrorDetectedCallback[i].OnErrorDetected(this, eError);
			}
		}

		private void OpenDate()
		{
			for (int i = 0; i < OpenDateCallback.Count; i++)
			{
				OpenDateCallback[i].OnDateButtonClicked(this);
			}
		}

		public interface IValueChanged
		{
			void OnDateValueChanged(SkinnedInputDate inputDate, int day, int month, int year);
		}

		public interface IOpenDate
        {
			void OnDateButtonClicked(SkinnedInputDate inputDate);
        }
		public interface IErrorDetected
        {
			void OnErrorDetected(SkinnedInputDate inputDate,Error eError);
        }
	}
}
