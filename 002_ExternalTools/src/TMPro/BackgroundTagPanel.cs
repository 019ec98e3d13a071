/*
 * Panel drawn behind a span of TextMeshPro text, sized and placed from two corner points, and
 * optionally clickable. SetParameters takes a list of strings. When at least four entries parse as
 * floats under en-US rules, the first four set the background colour. The entry count picks the
 * click parameter: with one entry it is that entry, with four there is none, and with five it is
 * the fifth. The child Button is interactable only when a click parameter is present, and a click
 * is forwarded to the owning TextMeshProUGUIBackgroundStyle given through SetOwner.
 */
using System.Collections.Generic;
using ExternalTools.Common.Pooling;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class BackgroundTagPanel : MonoBehaviour
    {
        [Header("BackgroundTagPanel")]
        [SerializeField] private Image backgroundImage = null;

        private RectTransform rt;
        protected List<string> parameters;
        private Button buttonTag;
        private string clickParameter;
        private TextMeshProUGUIBackgroundStyle parentTMProBackgroundStyle = null;
        /// <summary>
        /// Set by SetPosition from the span between the corners; -1 until then.
        /// </summary>
        private float totalWidth = -1;
        private string initialTag;

        public RectTransform RT
        {
            get
            {
                // The RectTransform is looked up on first use and cached.
                if (rt == null)
                {
                    rt = GetComponent<RectTransform>();
                }
                return rt;
            }
        }
        public float TotalWidth { get { return totalWidth; } }
        /// <summary>
        /// The rect width rounded down, e.g. 120.7 becomes 120.
        /// </summary>
        public int TotalPxWidth => Mathf.FloorToInt(RT.rect.width);

        public Button ButtonTag
        {
            get
            {
                if (buttonTag == null)
                {
                    // Finds the first Button on this object or its children and caches it.
                    buttonTag = GetComponentInChildren<Button>();
                }
                return buttonTag;
            }
        }
        public string ClickParameter { get { return clickParameter; } }
        public string InitialTag
        {
            get { return initialTag; }
        }

        public void Start()
        {
        }


        public void OnDestroy()
        {
            parentTMProBackgroundStyle = null;
        }
        public void OnClickTagButton()
        {
            // Without an owner, a click does nothing.
            if (parentTMProBackgroundStyle != null)
            {
                parentTMProBackgroundStyle.OnClickBackground(this);
            }
        }

        public void SetInitialTag(string initialTag)
        {
            this.initialTag = initialTag;
        }

        private void SetColorFromParam()
        {
            // Colour is set only when at least four entries parse; non-numeric entries, such as a
            // click parameter, are skipped by the parse.
            if (parameters != null && parameters.Count > 2)
            {
                List<float> scalarValues = new List<float>();

                // A fixed culture makes "0.5" read the same on every device locale.
                System.Globalization.CultureInfo floatCulture = System.Globalization.CultureInfo.GetCultureInfo("EN-us");

                foreach (string param in parameters)
                {
                    float value = 0;
                    if (float.TryParse(param, System.Globalization.NumberStyles.Any, floatCulture, out value))
                    {
                        scalarValues.Add(value);
                    }
                }

                if (scalarValues.Count > 3)
                {
                    // Example: entries "2", "0.5", "-1", "0.8" give the colour (1, 0.5, 0, 0.8),
                    // since each channel is clamped to 0..1.
                    Color backColor = new Color(Mathf.Clamp01(scalarValues[0]), Mathf.Clamp01(scalarValues[1]), Mathf.Clamp01(scalarValues[2]), Mathf.Clamp01(scalarValues[3]));

                    backgroundImage.color = backColor;
                }
            }
        }

        public virtual void SetOwner(TextMeshProUGUIBackgroundStyle owner)
        {
            parentTMProBackgroundStyle = owner;
        }

        public virtual void SetParameters(List<string> parameters)
        {
            this.parameters = parameters;

            // Reset first, so any count other than 1, 4 or 5 leaves an empty click parameter.
            clickParameter = "";
            if (this.parameters != null)
            {
                SetColorFromParam();

                switch (this.parameters.Count)
                {
                    case 1:
                        clickParameter = this.parameters[0];
                        break;

                    case 4:
                        // Null and empty both leave the button non-interactable below.
                        clickParameter = null;
                        break;
                    case 5:
                        clickParameter = this.parameters[4];
                        break;

                    default:
                        Debug.LogError("Error : TMPBackgroundStyle needs to have either 1, 4 or 5 parameters ; color, alpha, parameter");
                        break;
                }

                // An empty or null click parameter disables the button, so no click reaches the
                // owner.
                ButtonTag.interactable = !string.IsNullOrEmpty(clickParameter);
            }
        }

        public void SetPosition(RectTransform parentRT, Vector3 bottomLeft, Vector3 topRight)
        {
            RT.SetParent(parentRT);
            RT.SetHeight(topRight.y - bottomLeft.y);
            // The width is kept so TotalWidth reports the span between the corners.
            totalWidth = topRight.x - bottomLeft.x;
            RT.SetWidth(totalWidth);

            // The z is zeroed first. Assigning bottomLeft to anchoredPosition converts it to a
            // Vector2, so its z is dropped.
            RT.position = new Vector3(RT.position.x, RT.position.y, 0);
            RT.anchoredPosition = bottomLeft;
        }
    }
}
