/*
 * Drives a short microphone-recording popup through its buttons. Start hides every button except
 * stop. Stop reveals play, save and start-again. Save passes the typed name and a timestamped id
 * to RecordMic and to the onSaveClicked listeners, then closes. A nonzero _startTime marks a
 * recording in progress, and Update reads it every frame to refresh the clock. Awake must run
 * before any click, so that only the start button is visible and the clock reads zero.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupRecordMic : Popup
    {
        [Header("PopupConfirm")]
        [SerializeField] Button _startButton;
        [SerializeField] Button _stopButton;
        [SerializeField] Button _playButton;
        [SerializeField] Button _saveButton;
        [SerializeField] Button _startAgainButton;
        [SerializeField] TextMeshProUGUI _body;
        [SerializeField] TMP_InputField _inputName;
        [SerializeField] RecordMic _mic;

        public UnityEvent<string, string> onSaveClicked;

        protected override void Awake()
        {
            base.Awake();

            _startButton.onClick.AddListener(OnStartClicked);
            _stopButton.onClick.AddListener(OnStopClicked);
            _playButton.onClick.AddListener(OnPlayClicked);
            _saveButton.onClick.AddListener(OnSaveClicked);
            // Start-again reuses OnStartClicked, so a new recording starts with the same button
            // layout that the first start produced.
            _startAgainButton.onClick.AddListener(OnStartClicked);
            _playButton.gameObject.SetActive(false);
            _saveButton.gameObject.SetActive(false);
            _stopButton.gameObject.SetActive(false);
            _startAgainButton.gameObject.SetActive(false);
            UpadteChrono(0f);
        }

        protected override void OnDestroy()
        {
            _startButton.onClick.RemoveListener(OnStartClicked);
            _stopButton.onClick.RemoveListener(OnStopClicked);
            _playButton.onClick.RemoveListener(OnPlayClicked);
            _saveButton.onClick.RemoveListener(OnSaveClicked);
            _startAgainButton.onClick.RemoveListener(OnStartClicked);

            // Clears the public event, so listeners attached by whoever opened the popup go away
            // with it.
            onSaveClicked = null;
            
            base.OnDestroy();
        }
        
        void Update()
        {
            // _startTime is set to Time.time on start and reset to 0 on stop, so this test alone
            // tells whether a recording is running.
            if (_startTime > 0)
            {
                float chrono = Time.time - _startTime;

                // Caps a recording at ten seconds. The clock is clamped to 10, and OnStopClicked
                // stops the mic and zeroes _startTime, so later frames skip this block. Example: a
                // recording started at 3.0 s reaches a clock of 10.02 on the frame at 13.02 s;
                // that is clamped to 10 and shown as 0:10:000.
                if (chrono>10)
                {
                    chrono = 10;
                    OnStopClicked();
                }
                UpadteChrono(chrono);
            }
        }

        void UpadteChrono(float time)
        {
            int sec = Mathf.FloorToInt(time);
            // The milliseconds are the fractional part in thousandths. For 4.5678 s, sec is 4 and
            // FloorToInt(4567.8) % 1000 gives 567, so the label reads 0:04:567. The mspace tag
            // keeps the digits at a fixed width.
            int ms = Mathf.FloorToInt(time * 1000) % 1000;

            _body.text = string.Format("<mspace=0.75em>0:{0:00}:{1:000}</mspace>", sec, ms);
        }
        
        void OnStartClicked()
        {
            _mic.StartRecording();
            _startButton.gameObject.SetActive(false);
            _stopButton.gameObject.SetActive(true);
            _playButton.gameObject.SetActive(false);
            _startAgainButton.gameObject.SetActive(false);
            _saveButton.gameObject.SetActive(false);
            _startTime = Time.time;
        }

        void OnStopClicked()
        {
            _mic.StopRecording();
            _stopButton.gameObject.SetActive(false);
            _saveButton.gameObject.SetActive(true);
            _playButton.gameObject.SetActive(true);
            _startAgainButton.gameObject.SetActive(true);
            _startTime = 0;
        }

        void OnPlayClicked()
        {
            _mic.Play();
        }

        void OnSaveClicked()
        {
            string campusUsername = _inputName.text;
            // The id is the typed name, an underscore, then the local date and time as
            // yyyyMMdd_HHmmss. Two saves under one name within the same second therefore produce
            // the same id, and an empty name field gives an id that starts with the underscore.
            string id = $"{campusUsername}_{DateTime.Now:yyyyMMdd_HHmmss}";

            _mic.SaveWav(campusUsername, id);
            // Save is hidden as soon as it is pressed, before the listeners run and the popup
            // closes.
            _saveButton.gameObject.SetActive(false);

            onSaveClicked?.Invoke(campusUsername, id);

            ClosePopup();
        }
        
        private float _startTime;
    }
}
