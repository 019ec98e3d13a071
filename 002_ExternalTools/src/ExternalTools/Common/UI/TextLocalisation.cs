using ExternalTools.LangManager;
using TMPro;
using UnityEngine;

namespace ExternalTools.Common.UI
{
    /// <summary>
    /// Puts the translation of its id in the text of its object, and again on each language
    /// change. Without an id the text is left as it is.
    /// </summary>
    [DisallowMultipleComponent]
    public class TextLocalisation : MonoBehaviour, ITextLocalizer
    {
        [SerializeField] private string _id;

        public string Id
        {
            get { return _id; }
        }

        /// <summary>
        /// The text changes at once, even while the object is inactive.
        /// </summary>
        public void SetId(string sId)
        {
            _id = sId;
            OnLanguageChanged();
        }

        private void OnEnable()
        {
            L.AddTextLocalizerListener(this);
            OnLanguageChanged();
        }

        private void OnDisable()
        {
            L.RemoveTextLocalizerListener(this);
        }

        public void OnLanguageChanged()
        {
            TMP_Text text = GetComponent<TMP_Text>();
            if (!string.IsNullOrEmpty(_id) && text != null)
                text.text = L.Get(_id);
        }
    }
}
