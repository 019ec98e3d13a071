/*
 * Shows a list of saved messages, each either text-only or tied to a recorded WAV file, and lets
 * the user add, edit and delete them through popups. Messages are kept in memory in _messages and
 * persisted as a JSON list in PlayerPrefs: they are loaded in Awake, and SaveMessages followed by
 * DisplayViews runs after each change. DisplayViews destroys and rebuilds every row. Text-only
 * messages get a TTS row immediately, while sound messages get a row only after their WAV file
 * finishes loading in a coroutine. A generation counter discards loads that finish after a newer
 * rebuild has started.
 */
using App;
using App.Managers;
using App.Popups;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using ExternalTools.Common.Tools;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using static UnityEngine.Networking.UnityWebRequest;

public class MenuWidgetPreRecordedMessages : MenuWidgetBase
{
    [Header("MenuWidgetPreRecordedMessages")]
    [SerializeField]
    private Button _recordButton;
    [SerializeField]
    private Button _voiceButton;
    [SerializeField]
    private Button _writeButton;
    [SerializeField]
    private SoundMessageView _viewPrefab;
    [SerializeField]
    private TTSView _viewTTSPrefab;
    [SerializeField]
    private Transform _viewsParent;
    [SerializeField]
    private TextMeshProUGUI _emptyLabel;

    /// <summary>
    /// Rows for sound messages, filled in asynchronously as clips load; OnDestroy unsubscribes them
    /// before clearing.
    /// </summary>
    private List<SoundMessageView> _views;
    private List<TTSView> _ttsViews;
    /// <summary>
    /// Source of truth for all rows; every add, edit or delete changes this list, then saves it and
    /// rebuilds the rows.
    /// </summary>
    private List<Message> _messages;
    /// <summary>
    /// Start delay handed to each loaded sound row; it grows by 0.5 per loaded clip, so three clips
    /// get 0.2, 0.7 and 1.2 seconds.
    /// </summary>
    private float _delayToShowGraph = 0.2f;
    /// <summary>
    /// Incremented at the start of each DisplayViews() call.
    /// Coroutines capture the generation they were started with and bail out
    /// on completion if the generation has already advanced (i.e. views were
    /// rebuilt by a save or delete while the clip was still downloading).
    /// </summary>
    private int _displayGeneration;

    /// <summary>
    /// Recomputed on each access; sound messages store only a file name, and full paths are rebuilt
    /// as this folder + "/" + name + ".wav".
    /// </summary>
    private string _folderPath { get { return Path.Combine(Application.persistentDataPath, "RecordedWaves"); } }

    protected override void Awake()
    {
        base.Awake();

        App.Guides.GuideAnchors.Register(this, "Add", _writeButton, _recordButton);
        _recordButton.onClick.AddListener(OnRecordClicked);
        _voiceButton.onClick.AddListener(OnVoiceClicked);
        _writeButton.onClick.AddListener(OnWriteClicked);
        // Hidden until DisplayViews knows whether any messages exist.
        if (_emptyLabel != null) _emptyLabel.gameObject.SetActive(false);

        // Loads data early so _messages is filled before OnMenuReady calls DisplayViews.
        LoadMessages();
    }

    protected override void OnDestroy()
    {
        _recordButton.onClick.RemoveListener(OnRecordClicked);
        _voiceButton.onClick.RemoveListener(OnVoiceClicked);
        _writeButton.onClick.RemoveListener(OnWriteClicked);
        if (_views != null)
        {
            foreach (SoundMessageView view in _views)
            {
                view.onSoundViewEvents.RemoveListener(OnSoundViewEvents);
            }
            _views.Clear();
        }
        _views = null;

        base.OnDestroy();
    }

    public override void OnMenuReady()
    {
        base.OnMenuReady();

        DisplayViews();
    }

    private void DisplayViews()
    {
        // Bumped before anything else so loads still pending from the previous call see a stale
        // generation and drop their result.
        _displayGeneration++;

        // Every call rebuilds all rows from _messages, so old rows are destroyed first to avoid
        // duplicates.
        if (_ttsViews != null && _ttsViews.Count > 0)
        {
            foreach (var item in _ttsViews)
            {
                Destroy(item.gameObject);
            }
            _ttsViews.Clear();
        }

        if (_views != null && _views.Count > 0)
        {
            foreach (SoundMessageView view in _views)
            {
                Destroy(view.gameObject);
            }
            _views.Clear();
        }

        if (_ttsViews == null) _ttsViews = new List<TTSView>();
        if (_messages == null) _messages = new List<Message>();

        //load default messages once
        if (PlayerPrefs.GetString("messages_default", "0") == "0")
        {
            // Runs only while the "messages_default" flag is "0", adding six text-only messages
            // with ids "default_001" to "default_006". They are saved before the flag is set to
            // "1".
            for (int i = 0; i < 6; i++)
            {
                string num = (i + 1).ToString("000"); //e.g. "001" -> key "MenuWidgetPreRecordedMessages_TTS_001"
                string loadedText = LangManager.L.Get("MenuWidgetPreRecordedMessages_TTS_" + num);
                Message beta = new Message("default_" + num, loadedText, null);
                _messages.Add(beta);
            }
            SaveMessages();
            PlayerPrefs.SetString("messages_default", "1");
            PlayerPrefsExt.SetDirty();
        }

        foreach (Message message in _messages)
        {
            // A null or empty sound marks a text-only message, shown at once as a TTS row.
            if (string.IsNullOrEmpty(message.sound))
            {
                TTSView tts = GameObject.Instantiate(_viewTTSPrefab, _viewsParent);
                tts.Init(message.id, message.text);
                tts.onViewEvent.AddListener(OnTTSViewEvent);
                _ttsViews.Add(tts);
            }
            else
            {
                // Copies the counter into a local so the callback compares against the value from
                // when this load started, not the current one.
                int generation = _displayGeneration;
                StartCoroutine(GetClipFromPath(_folderPath + "/" + message.sound + ".wav", (clip, path) =>
                {
                    // A stale result is not shown, and its clip is destroyed so it does not stay
                    // in memory unused.
                    if (generation == _displayGeneration)
                        OnClipLoaded(clip, path);
                    else if (clip != null)
                        Destroy(clip);
                }));
            }
        }

        // Based on the message list, not on loaded rows, so a sound message whose file is still
        // loading already counts as non-empty.
        bool isEmpty = _messages.Count == 0;
        if (_emptyLabel != null)
        {
            if (isEmpty)
            {
                // The label text is only assigned when the list is empty; otherwise the label is
                // just hidden.
                _emptyLabel.text = LocText.GetOr("MenuWidgetPreRecordedMessages_Empty",
                    "Aucun message enregistré. Ajoute ton premier message.");
            }

            _emptyLabel.gameObject.SetActive(isEmpty);
        }
    }

    private void OnTTSViewEvent(TTSView view, TTSView.ViewEvent viewEvent, object data)
    {
        switch (viewEvent)
        {
            case TTSView.ViewEvent.DELETE_VIEW:
                PopupConfirm popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
                popup.SetTitle(LangManager.L.Get("PopupConfirm_DeleteMessage_Title"));
                popup.SetBody(LangManager.L.Get("PopupConfirm_DeleteMessage_Body"));
                // Deletion happens only after the user confirms in the popup.
                popup.onValidPopup += () => OnConfirmDeleteMessage(view);
                break;
            case TTSView.ViewEvent.EDIT_VIEW:
                PopupEditMessage edit = AppManager.instance.popupManager.OpenPopup<PopupEditMessage>(PopupManager.PopupId.EditMessage, true);
                edit.EditMessage(view.id, view.text);
                // The same callback handles edits and new messages; the id passed to EditMessage
                // lets OnMessageValidated tell them apart.
                edit.onMessageValidated.AddListener(OnMessageValidated);
                break;
        }
    }

    private void OnConfirmDeleteMessage(TTSView view)
    {
        DeleteMessageFromId(view.id);
    }

    private void LoadMessages()
    {
        // Replaces any previous list; with no stored JSON, the list stays empty.
        _messages = new List<Message>();
        string json = PlayerPrefs.GetString("messages_key");
        if (!string.IsNullOrEmpty(json))
        {
            // Expects a top-level JSON array of objects, each holding the keys written by
            // Message.GetDataAsDic.
            List<object> dics = ExternalTools.Common.Tools.JSON.Deserialize(json) as List<object>;
            if (dics != null && dics.Count > 0)
            {
                foreach (var item in dics)
                {
                    _messages.Add(new Message(item as Dictionary<string, object>));
                }
            }
        }
    }

    private void SaveMessages()
    {
        // An empty or null list still saves "[]"-style JSON, so deleting the last message clears
        // the stored data.
        List<object> dics = new List<object>();
        if (_messages != null && _messages.Count > 0)
        {
            foreach (Message message in _messages)
            {
                dics.Add(message.GetDataAsDic());
            }
        }
        string json = ExternalTools.Common.Tools.JSON.Serialize(dics);
        PlayerPrefs.SetString("messages_key", json);
        PlayerPrefsExt.SetDirty();
    }

    private void OnClipLoaded(AudioClip clip, string fullpath)
    {
        // Matches the loaded path back to its message; if the message was removed meanwhile, the
        // clip is discarded.
        Message message = GetMessageFromSoundPath(fullpath);

        if (message == null)
        {
            if (clip != null)
                Destroy(clip);
            return;
        }

        // A clip that loaded becomes a row. A failed load removes the message only when its WAV
        // file no longer exists on disk.
        if (clip != null && message != null)
        {
            SoundMessageView view = GameObject.Instantiate(_viewPrefab, _viewsParent);
            view.onSoundViewEvents.AddListener(OnSoundViewEvents);
            view.SetAudioClip(fullpath, message.text, clip, _delayToShowGraph);
            if (_views == null) _views = new List<SoundMessageView>();
            _views.Add(view);
            _delayToShowGraph += 0.5f;
        }
        else if (!File.Exists(fullpath))
        {
            DeleteMessageFromSoundPath(fullpath);
        }
    }

    private IEnumerator GetClipFromPath(string fullPath, System.Action<AudioClip, string> onClipLoaded = null)
    {
        string url = "file://" + fullPath.Replace("\\", "/");

        // The using block disposes the request after the callback has run on both paths.
        using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.WAV))
        {
            yield return req.SendWebRequest();

            if (req.result != Result.Success)
            {
                Debug.LogError("Load error: " + fullPath + "\n" + req.error);
                // The callback still gets a null clip on failure, so OnClipLoaded can drop
                // messages whose file is gone.
                onClipLoaded?.Invoke(null, fullPath);
            }
            else
            {

                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                // Names the clip after the file, e.g. ".../abc.wav" gives "abc".
                clip.name = Path.GetFileNameWithoutExtension(fullPath);

                onClipLoaded?.Invoke(clip, fullPath);

            }
        }
    }

    private void OnRecordClicked()
    {
        PopupRecordMic popup = AppManager.instance.popupManager.OpenPopup<PopupRecordMic>(PopupManager.PopupId.RecordMic, true);
        // The popup reports a display name and a bare file name, which OnWaveSaved turns into a
        // new message.
        popup.onSaveClicked.AddListener(OnWaveSaved);
    }

    private void OnVoiceClicked()
    {
        PopupVoices popup = AppManager.instance.popupManager.OpenPopup<PopupVoices>(PopupManager.PopupId.Voices, true);
    }

    private void OnWriteClicked()
    {
        PopupEditMessage popup = AppManager.instance.popupManager.OpenPopup<PopupEditMessage>(PopupManager.PopupId.EditMessage, true);
        popup.onMessageValidated.AddListener(OnMessageValidated);
    }

    private void OnWaveSaved(string name, string filename)
    {
        // The id is the full WAV path and sound is the bare file name. GetMessageFromSoundPath
        // rebuilds the same full path to find it, and DeleteView deletes the file at the row's id.
        _messages.Add(new Message(_folderPath + "/" + filename + ".wav", name, filename));
        SaveMessages();
        DisplayViews();
    }

    private void OnMessageValidated(string id, string text)
    {
        // A non-empty id updates the first message with that id; if no message has it, nothing is
        // saved or redrawn. An empty id adds a new message.
        if (!string.IsNullOrEmpty(id))
        {
            //update existing
            foreach (Message message in _messages)
            {
                if (message.id == id)
                {
                    message.text = text;
                    SaveMessages();
                    DisplayViews();
                    break;
                }
            }
        }
        else
        {
            // New written messages get "write_" plus a 32-hex-digit GUID without hyphens and no
            // sound, so they show as TTS rows.
            _messages.Add(new Message("write_" + System.Guid.NewGuid().ToString("N"), text, null));
            SaveMessages();
            DisplayViews();
        }
    }

    private void OnSoundViewEvents(SoundView view, SoundView.SoundViewEvent viewEvent)
    {
        switch (viewEvent)
        {
            case SoundView.SoundViewEvent.DELETE:
                PopupConfirm popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
                popup.SetTitle(LangManager.L.Get("PopupConfirm_DeleteMessage_Title"));
                popup.SetBody(LangManager.L.Get("PopupConfirm_DeleteMessage_Body"));
                popup.onValidPopup += () => DeleteView(view);
                break;
            case SoundView.SoundViewEvent.EDIT:
                PopupEditMessage edit = AppManager.instance.popupManager.OpenPopup<PopupEditMessage>(PopupManager.PopupId.EditMessage, true);
                edit.EditMessage(view.id, view.text);
                edit.onMessageValidated.AddListener(OnMessageValidated);
                break;
            case SoundView.SoundViewEvent.PLAY:

                // Stops every other sound row so only the one just started keeps playing.
                foreach (SoundMessageView soundMessageView in _views)
                {
                    if (soundMessageView != view)
                        soundMessageView.StopAudio();
                }
                break;
        }
    }

    private void DeleteView(SoundView view)
    {
        string path = view.id;
        // Only when the file exists is it deleted, and the message removed (which saves and
        // rebuilds the rows). The row is destroyed afterwards.
        if (File.Exists(path))
        {
            File.Delete(path);
            DeleteMessageFromSoundPath(path);
            Destroy(view.gameObject);
        }
    }

    private Message GetMessageFromSoundPath(string soundPath)
    {
        if (_messages != null)
        {
            foreach (Message message in _messages)
            {
                // Plain string comparison, so it matches only paths built the same way as in
                // DisplayViews.
                if (_folderPath + "/" + message.sound + ".wav" == soundPath)
                {
                    return message;
                }
            }
        }
        return null;
    }

    private void DeleteMessageFromSoundPath(string soundPath)
    {
        Message messageToDelete = GetMessageFromSoundPath(soundPath);
        if (messageToDelete != null)
        {
            _messages.Remove(messageToDelete);
            SaveMessages();
            DisplayViews();
        }
    }

    private void DeleteMessageFromId(string id)
    {
        if (_messages != null)
        {
            Message messageToDelete = null;
            // No break, so if several messages share the id, the last one is the one removed.
            foreach (Message message in _messages)
            {
                if (message.id == id)
                {
                    messageToDelete = message;
                }
            }

            if (messageToDelete != null)
            {
                _messages.Remove(messageToDelete);
                SaveMessages();
                DisplayViews();
            }
        }
    }

    /// <summary>
    /// Plain data record; a null or empty sound means a text-only message, otherwise sound is a WAV
    /// file name inside the recordings folder.
    /// </summary>
    public class Message
    {
        public const string KEY_ID = "id";
        public const string KEY_TEXT = "text";
        public const string KEY_SOUND = "sound";

        public string id;
        public string text;
        public string sound;

        public Message(string i, string t, string s)
        {
            id = i;
            text = t;
            sound = s;
        }

        /// <summary>
        /// Reads the same three keys that GetDataAsDic writes, so saving and then loading gives
        /// back the same field values.
        /// </summary>
        public Message(Dictionary<string, object> dic)
        {
            id = ExternalTools.Common.Tools.DicTools.GetValueString(dic, KEY_ID);
            text = ExternalTools.Common.Tools.DicTools.GetValueString(dic, KEY_TEXT);
            sound = ExternalTools.Common.Tools.DicTools.GetValueString(dic, KEY_SOUND);
        }

        public Dictionary<string, object> GetDataAsDic()
        {
            return new Dictionary<string, object>()
            {
                [KEY_ID] = id,
                [KEY_TEXT] = text,
                [KEY_SOUND] = sound,
            };
        }
    }
}
