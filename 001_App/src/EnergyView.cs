/*
 * Shows a signed energy change with an icon colour picked by sign, plus an optional alert marker.
 */
using App.Managers;
using ExternalTools.Common.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EnergyView : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI _energyLabel;
    
    [SerializeField]
    private ExternalTools.Common.UI.SkinnedImage _energyIcon;
    
    [SerializeField]
    private GameObject _energyAlert;

    public TextMeshProUGUI label { get { return _energyLabel; } }

    public void Init(int energy, bool showAlert = false)
    {
        // Positive values get an explicit "+" and a green skin, so 3 shows as "+3". Negative
        // values keep their own minus sign and turn orange, and zero shows "0" in grey.
        if (energy != 0)
        {
            if (energy > 0)
            {
                _energyLabel.text = $"+{energy}";
                _energyIcon.skin = ExternalTools.Common.UI.UISkinDefinition.SkinColorDefinitions.GREEN;
            }
            else
            {
                _energyLabel.text = $"{energy}";
                _energyIcon.skin = ExternalTools.Common.UI.UISkinDefinition.SkinColorDefinitions.ORANGE;
            }
        }
        else
        {
            _energyLabel.text = "0";
            _energyIcon.skin = ExternalTools.Common.UI.UISkinDefinition.SkinColorDefinitions.GREY_25;
        }
        
        // Init always sets the alert, so leaving out showAlert hides an alert that was shown
        // before.
        ShowAlert(showAlert);
    }

    public void ShowAlert(bool show)
    {
        // The alert object is optional.
        if (_energyAlert != null)
        {
            _energyAlert.SetActive(show);
        }
    }
}
