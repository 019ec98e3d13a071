using ExternalTools.Common.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.UI
{
	/// <summary>
	/// A labeled slider that can work in whole steps: with a step above zero the underlying Slider
	/// holds step counts and callers see step times count.
	/// </summary>
	public class FieldLabeledSlider : Field
	{
		
		public interface IValueChanged
		{
			void OnValueChanged(FieldLabeledSlider field, float value);
		}
		public interface IValueChangedInt
		{
			void OnValueChanged(FieldLabeledSlider field, int value);
		}

		public float Value;
		public float MinValue;
		public float MaxValue;
		
		public string Unit;
		public bool Decimal = true;

		public bool ShowValue;
		public float ValueShownOffet = 15.0f;

		public InterfaceDelegate<IValueChanged> ValueChanged = new InterfaceDelegate<IValueChanged>();
		public InterfaceDelegate<IValueChangedInt> ValueChangedInt = new InterfaceDelegate<IValueChangedInt>();

		[SerializeField] private TextMeshProUGUI LabelObject;
		[SerializeField] private Slider ValueObject;
		[SerializeField] private TextMeshProUGUI ValueTextObject;
		[SerializeField] private float _updateTextAfterDelay = 0.1f;

		private float _currentStep;
		private string _textFormat;
		
		private void Awake()
		{
			// Clearing first keeps a single OnValueChanged listener even if listeners were set up
			// elsewhere.
			ValueObject.onValueChanged.RemoveAllListeners();
			ValueObject.onValueChanged.AddListener(OnValueChanged);
		}

		public void SetValue(float value)
		{
			// With a step the slider holds counts, so 0.75 with step 0.25 is stored as 3.
			if (_currentStep > 0)
			{
				Value = value / _currentStep;
			}
			else
			{
				Value = value;
			}
			// Detached while writing so a programmatic set updates the text but never notifies
			// listeners.
			ValueObject.onValueChanged.RemoveListener(OnValueChanged); 
			ValueObject.value = Value;
			UpdateText();
			ValueObject.onValueChanged.AddListener(OnValueChanged);
		}

		/// <summary>
		/// Takes the int as-is with no step division, so with a step it sets the count directly.
		/// </summary>
		public void SetValue(int value)
		{
			Value = value;
			ValueObject.onValueChanged.RemoveListener(OnValueChanged); 
			ValueObject.value = value;
			UpdateText();
			ValueObject.onValueChanged.AddListener(OnValueChanged);
		}
		
		/// <summary>
		/// Must run before SetValue, because SetValue divides by the step set here; min 0, max 1,
		/// step 0.25 gives a 0..4 whole-number slider.
		/// </summary>
		public void InitSlider(float min = 0, float max = 1, float step = 0, string textFormat = null)
		{
			ValueObject.onValueChanged.RemoveListener(OnValueChanged);
			if (step > 0)
			{
				ValueObject.minValue = min / step;
				ValueObject.maxValue = max / step;
                ValueObject.wholeNumbers = true;
                _textFormat = string.IsNullOrEmpty(textFormat) ? "F2" : textFormat;
			}
			else
			{
				ValueObject.minValue = min;
				ValueObject.maxValue = max;
                ValueObject.wholeNumbers = false;
            }			
			ValueObject.onValueChanged.AddListener(OnValueChanged);
			// Stored after the range is set; with step 0 or below the slider stays continuous.
			_currentStep = step;
		}
		
		public void SetLabel(string label)
		{
			LabelObject.text = label;
		}

		public override void ResetField()
		{
			SetValue(0);
		}

		private float tmpValue;
		
		/// <summary>
		/// Repeated changes within the delay restart the timer, so listeners hear only the value
		/// the drag settles on.
		/// </summary>
		private void OnValueChanged(float value)
		{
			tmpValue = value;
			if (_updateTextAfterDelay > 0)
			{
				CancelInvoke("ChangingValue");
				Invoke("ChangingValue", _updateTextAfterDelay);
			}
			else
			{
				ChangingValue();
			}
		}

		private void ChangingValue()
		{
			Value = tmpValue;
			UpdateText();
			// In step mode only the float listeners are told; the int listeners hear only without
			// a step.
			if (_currentStep > 0)
			{
				for (int i = 0; i < ValueChanged.Count; i++)
				{
					ValueChanged[i].OnValueChanged(this, Value * _currentStep);
				}
			}
			else
			{
				for (int i = 0; i < ValueChanged.Count; i++)
				{
					ValueChanged[i].OnValueChanged(this, Value);
				}
				for (int i = 0; i < ValueChangedInt.Count; i++)
				{
					ValueChangedInt[i].OnValueChanged(this, (int)Value);
				}
			}
		}

		private void UpdateText()
		{
			if (ValueTextObject)
			{
				if (_currentStep > 0)
				{
					ValueTextObject.text = (Value * _currentStep).ToString(_textFormat);
				}
				else
				{
					// Without a step the text shows the truncated integer, so 2.9 reads as 2.
					ValueTextObject.text = ((int)Value).ToString();
				}
				if (!string.IsNullOrEmpty(Unit))
				{
					ValueTextObject.text += " " + Unit;
				}
			}
		}

		protected override void OnDestroy()
		{
			ValueChanged.Clear();
			ValueChangedInt.Clear();
		}
	}
}
