/*
 * Integer slider for an energy value. Every change, whether from the user or from SetValue, is
 * rounded, shown on the EnergyView, split into left and right fills around the midpoint and raised
 * through onValueChanged.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

public class InputEnergy : MonoBehaviour
{
    [SerializeField] private Slider _slider;
    [SerializeField] private Image _fillL;
    [SerializeField] private Image _fillR;
    [SerializeField] private EnergyView _energyView;
    [SerializeField] private GameObject _locked;
    
    public UnityEvent<int> onValueChanged;
    
    public int value => Mathf.RoundToInt(_slider.value);
    public bool locked => _locked.activeSelf;
    
    public void SetLocked(bool locked)
    {
        _locked.SetActive(locked);
    }

    public void SetValue(int value)
    {
        // The value is set without notifying, then the handler is called directly, so listeners
        // fire exactly once per call.
        _slider.SetValueWithoutNotify(value);
        OnSliderChanged(_slider.value);
    }

    public void SetRange(int min, int max)
    {
        _slider.minValue = min;
        _slider.maxValue = max;
    }

    private void Awake()
    {
        _slider.onValueChanged.AddListener(OnSliderChanged);
    }

    private void OnDestroy()
    {
        _slider.onValueChanged.RemoveListener(OnSliderChanged);
    }

    private void OnSliderChanged(float value)
    {
        int intValue = Mathf.RoundToInt(value);
        _energyView.Init(intValue, false);
        UpdateFill(intValue);
        onValueChanged?.Invoke(intValue);
    }

    private void UpdateFill(int val)
    {
        // The value is mapped to -1..1 around the middle of the range; in 0..10 a value of 2 gives
        // -0.6, so the left fill is 0.6 and the right one 0.
        float normalized = Mathf.InverseLerp(_slider.minValue, _slider.maxValue, val) * 2 - 1;
        _fillL.fillAmount = Mathf.Max(-normalized, 0f);
        _fillR.fillAmount = Mathf.Max(normalized, 0f);
    }
}
