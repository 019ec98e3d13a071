using UnityEngine;

namespace App.Managers
{
    /// <summary>
    /// Drives an AudioSource's volume from one <see cref="AudioVolumes.Channel"/>.
    /// The source volume is a local base multiplier times the channel amplitude.
    /// On the first Bind the source's current value is captured as the base;
    /// SetBaseVolume replaces it and re-applies.
    /// </summary>
    public class AudioChannelVolume : MonoBehaviour
    {
        private AudioSource _source;
        [SerializeField] private AudioVolumes.Channel _channel = AudioVolumes.Channel.Ambiance;
        private float _baseVolume = 1f;
        private bool _bound;

        /// <summary>
        /// Attaches the source and channel, capturing the source's current value as
        /// the base on the first Bind. Re-applies immediately.
        /// </summary>
        public void Bind(AudioSource source, AudioVolumes.Channel channel)
        {
            _channel = channel;
            // The base is captured only on the first Bind; a later Bind with another source keeps
            // the earlier base.
            if (!_bound && source != null)
                _baseVolume = Mathf.Clamp01(source.volume);
            _source = source;
            _bound = true;
            ApplyNow();
        }

        /// <summary>
        /// Sets the local base multiplier and re-applies.
        /// </summary>
        public void SetBaseVolume(float baseVolume)
        {
            _baseVolume = Mathf.Clamp01(baseVolume);
            ApplyNow();
        }

        private void OnEnable()
        {
            AudioVolumes.onChanged += OnChannelChanged;
            // Reapplied on enable because channel changes made while disabled were not received.
            ApplyNow();
        }

        private void Start()
        {
            if (_bound) return;
            AudioSource source = GetComponent<AudioSource>();
            if (source != null)
                Bind(source, _channel);
        }

        private void OnDisable()
        {
            AudioVolumes.onChanged -= OnChannelChanged;
        }

        private void OnChannelChanged(AudioVolumes.Channel channel, float volume01)
        {
            if (channel != _channel) return;
            ApplyNow();
        }

        private void ApplyNow()
        {
            if (_source == null) return;
            // Setting the source volume replaces its value each time; for example a base of 0.8
            // with a channel amplitude of 0.5 gives 0.4.
            _source.volume = _baseVolume * AudioVolumes.Amplitude(_channel);
        }
    }
}
