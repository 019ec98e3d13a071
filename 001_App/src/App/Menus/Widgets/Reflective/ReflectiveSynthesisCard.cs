/*
 * Displays one synthesis as a tappable card with title, period, local date, preview and a row of
 * topic chips. SetSynthesis fills the labels, with null strings shown as empty, and rebuilds the
 * chips. RebuildChips destroys every chip this card spawned earlier, then instantiates one chip
 * prefab per non-blank topic under the topics parent. Tapping the card passes the stored synthesis
 * to the callback.
 */
using System;
using System.Collections.Generic;
using App.Reflective;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Menus.Widgets.Reflective
{
    /// <summary>
    /// A card displaying a single session synthesis in the synthesis card list.
    /// Shows topic chips, period, date and a short preview. Tap fires onTap.
    /// </summary>
    public class ReflectiveSynthesisCard : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private TextMeshProUGUI _periodLabel;
        [SerializeField] private TextMeshProUGUI _dateLabel;
        [SerializeField] private TextMeshProUGUI _previewLabel;
        [SerializeField] private Transform _topicsParent;
        [SerializeField] private ReflectiveSynthesisChip _chipPrefab;
        [SerializeField] private Button _cardButton;

        private ReflectiveSynthesis _synthesis;
        private Action<ReflectiveSynthesis> _onTap;

        /// <summary>
        /// Only chips spawned by this card are tracked, so a rebuild never destroys other children
        /// of the topics parent.
        /// </summary>
        private readonly List<ReflectiveSynthesisChip> _spawnedChips = new List<ReflectiveSynthesisChip>();

        public void SetSynthesis(ReflectiveSynthesis synthesis, Action<ReflectiveSynthesis> onTap)
        {
            _synthesis = synthesis;
            _onTap = onTap;

            // A null synthesis returns before RebuildChips, so the labels and chips from the
            // previous call remain.
            if (synthesis == null)
                return;

            if (_titleLabel != null)
                _titleLabel.text = synthesis.title ?? string.Empty;

            if (_periodLabel != null)
                _periodLabel.text = synthesis.periodLabel ?? string.Empty;

            if (_dateLabel != null)
                _dateLabel.text = synthesis.createdAt.ToLocalTime().ToString("dd/MM/yyyy");

            if (_previewLabel != null)
                _previewLabel.text = synthesis.preview ?? string.Empty;

            RebuildChips(synthesis.topics);
        }

        private void RebuildChips(List<string> topics)
        {
            foreach (var chip in _spawnedChips)
            {
                // A chip destroyed elsewhere compares equal to null under Unity's object rules, so
                // it is skipped here.
                if (chip != null)
                    Destroy(chip.gameObject);
            }

            _spawnedChips.Clear();

            // Visibility counts raw entries, so a list holding only blank strings keeps the parent
            // shown with no chips in it.
            if (_topicsParent != null)
                _topicsParent.gameObject.SetActive(topics != null && topics.Count > 0);

            // Without a prefab or parent, the old chips are still cleared but no new ones are
            // created.
            if (topics == null || _chipPrefab == null || _topicsParent == null)
                return;

            foreach (var topic in topics)
            {
                // Empty or whitespace-only topics produce no chip.
                if (string.IsNullOrWhiteSpace(topic))
                    continue;

                var chip = Instantiate(_chipPrefab, _topicsParent);
                chip.SetText(topic);
                _spawnedChips.Add(chip);
            }
        }

        private void Awake()
        {
            if (_cardButton != null)
                _cardButton.onClick.AddListener(OnCardClicked);
        }

        private void OnDestroy()
        {
            if (_cardButton != null)
                _cardButton.onClick.RemoveListener(OnCardClicked);
        }

        private void OnCardClicked()
        {
            _onTap?.Invoke(_synthesis);
        }
    }
}
