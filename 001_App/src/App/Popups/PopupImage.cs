/*
 * Popup that shows a title and either a picture or a text body, plus a button that opens an http
 * or https link in the browser. Awake hides the button until SetUrl accepts a url. SetBody hides
 * the picture when it has text.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupImage : Popup
    {
        [Header("PopupImage")]
        [SerializeField] private TextMeshProUGUI _title;
        [SerializeField] private TextMeshProUGUI _body;
        [SerializeField] private RawImage _picture;
        [SerializeField] private GameObject _openUrlGo;
        [SerializeField] private Button _openUrlButton;

        private string _url;

        public void SetUrl(string url)
        {
            // A relative path or any other scheme, such as mailto, fails this test and leaves _url
            // null.
            bool isValidUrl = Uri.TryCreate(url, UriKind.Absolute, out Uri uriResult) && (uriResult.Scheme == Uri.UriSchemeHttps || uriResult.Scheme == Uri.UriSchemeHttp);
            // Only http(s) urls show the open button.
            _url = isValidUrl ? url : null;
            // Showing the button follows _url, so a rejected url hides a button shown by an
            // earlier call.
            _openUrlGo.SetActive(_url != null);
        }

        public void SetTitle(string title)
        {
            _title.text = title;
        }

        /// <summary>Optional text panel shown instead of the picture.</summary>
        public void SetBody(string body)
        {
            if (_body == null)
                return;
            bool hasBody = !string.IsNullOrEmpty(body);
            _body.text = body ?? string.Empty;
            // Empty text hides the body panel but leaves the picture as it was.
            _body.gameObject.SetActive(hasBody);
            if (_picture != null && hasBody)
                _picture.gameObject.SetActive(false);
        }

        public void SetTexture(Texture tex)
        {
            _picture.texture = tex;
        }

        protected override void Awake()
        {
            base.Awake();
            _openUrlButton.onClick.AddListener(OnOpenUrlClicked);
            // Hidden until SetUrl accepts a url.
            _openUrlGo.SetActive(false);
        }

        protected override void OnDestroy()
        {
            _openUrlButton.onClick.RemoveListener(OnOpenUrlClicked);
            base.OnDestroy();
        }

        private void OnOpenUrlClicked()
        {
            // Guards against a click arriving while no url is set.
            if (!string.IsNullOrEmpty(_url))
                Application.OpenURL(_url);
        }
    }
}
