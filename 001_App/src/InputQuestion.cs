/*
 * Integer slider whose fill grows outward from the center toward either end. Each change is
 * rounded, used to move the anchors of a left and a right fill rect, and raised through
 * onValueChanged.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class InputQuestion : MonoBehaviour
{
    [SerializeField] private Slider _slider; // Garde le Slider ici
    [SerializeField] private RectTransform _fillRectL;
    [SerializeField] private RectTransform _fillRectR;

    public UnityEvent<int> onValueChanged;

    public int value => Mathf.RoundToInt(_slider.value);
    public int maxValue => Mathf.RoundToInt(_slider.maxValue);
    public int minValue => Mathf.RoundToInt(_slider.minValue);
    public float centerValue => (_slider.maxValue + _slider.minValue) / 2;

    public void SetValue(int value)
    {
        // The slider is set silently and the handler then runs directly, so listeners fire once
        // per call.
        _slider.SetValueWithoutNotify(value);
        int intValue = Mathf.RoundToInt(value);
        OnSliderChanged(intValue);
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
       
        UpdateFill(intValue);
        onValueChanged?.Invoke(intValue);
    }
    
    private void UpdateFill(int val)
    {
        // For range 0..10 and value 7, normalized is 0.4; Lerp clamps the negative t, so the left
        // rect's min anchor stays at 0.5, while the right rect's max anchor moves to 0.7.
        float normalized = Mathf.InverseLerp(_slider.minValue, _slider.maxValue, val) * 2 - 1;

        Vector2 anchorMin = _fillRectL.anchorMin;
        anchorMin.x = Mathf.Lerp(0.5f, 0f, -normalized);
        _fillRectL.anchorMin = anchorMin;

        // The local named anchorMin holds the right rect's anchorMax from here on.
        anchorMin = _fillRectR.anchorMax;
        anchorMin.x = Mathf.Lerp(0.5f, 1f, normalized);
        _fillRectR.anchorMax = anchorMin;

    }
}
