using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using App.Garden;
using App.UI;
using App.Managers;
using App.WebServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace App.Menus {
    /// <summary>
    /// Écran de réglages du jardin (custom weights). Permet d'activer/désactiver
    /// certains critères dans le calcul de progression et de pondérer leur poids
    /// relatif. La liste des critères vient du catalogue backend
    /// combinée aux poids courants (réglages du jardin).
    /// </summary>
    public class MenuGardenSettings : Menu {
        const int DEFAULT_PRIORITY = 50;
        const float STATUS_AUTO_HIDE_DELAY = 3f;
        private const float NEUTRAL_SCORE = 50f;
        private const float NEUTRAL_RATIO = 0.5f;

        [Header("MenuGardenSettings")]
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private Transform _rowsParent;
        [SerializeField] private CriterionWeightRow _rowPrefab;
        [SerializeField] private GameObject _saveContainer;          // masqué par défaut ; affiché seulement si un poids a changé
        [SerializeField] private Button _saveButton;
        [SerializeField] private TextMeshProUGUI _saveButtonLabel;
        [SerializeField] private TextMeshProUGUI _statusLabel;
        [SerializeField] private GameObject _statusToast;
        [SerializeField] private TextMeshProUGUI _gardenScoreLabel;
        // Rangée window + slider (parent + slider + label)
        [SerializeField] private GameObject _windowRow;
        [SerializeField] private Slider _windowSlider;
        [SerializeField] private TextMeshProUGUI _windowLabel;
        // Bouton "Recalculer" (affiché seulement si le slider window a changé).
        [SerializeField] private GameObject _recalcContainer;
        [SerializeField] private Button _recalcButton;
        [SerializeField] private TextMeshProUGUI _recalcButtonLabel;
        // Rangée ambiance audio (parent + slider + label), contrôle local.
        [SerializeField] private GameObject _ambientRow;
        [SerializeField] private Slider _ambientSlider;
        [SerializeField] private TextMeshProUGUI _ambientLabel;

        private readonly List<CriterionWeightRow> _rows = new List<CriterionWeightRow>();
        private readonly Dictionary<string, int> _initialPriorities = new Dictionary<string, int>();
        private readonly Dictionary<string, bool> _initialEnabled = new Dictionary<string, bool>();
        private readonly Dictionary<string, string> _criterionBaseDesc = new Dictionary<string, string>();   // desc sans mention durée, pour rafraîchir locale
        private MenuWidget_Top _top;
        private CriterionCatalog _catalog;
        private bool _enabled = true;
        private int _initialWindowDays = 7;
        private GardenSettings _initialSettings;
        private GardenState _gardenState;   // snapshot serveur courant
        private Coroutine _statusHideRoutine;
        private bool _dirty;
        private bool _settingsLoaded;
        private static readonly string[] VISIBLE_KEYS = { "energy.time_above_threshold", "emotions.average", "tasks.completion_ratio" };
        private static readonly System.Text.RegularExpressions.Regex s_durationSuffix =
            new System.Text.RegularExpressions.Regex(@"\s*\([^)]*jours?[^)]*\)\s*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // =====================================================================
        // Lifecycle
        // =====================================================================

        protected override void Awake() {
            base.Awake();
            if (_titleLabel != null) _titleLabel.text = LangManager.L.Get("MenuGardenSettings_Title");
            if (_saveButtonLabel != null) _saveButtonLabel.text = LangManager.L.Get("MenuGardenSettings_Save");
            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null) _top.onBackClicked += OnBackClicked;
            if (_saveButton != null) _saveButton.onClick.AddListener(OnSaveClicked);
            if (_recalcButtonLabel != null) _recalcButtonLabel.text = LangManager.L.Get("MenuGardenSettings_Recalc");
            if (_recalcButton != null) _recalcButton.onClick.AddListener(OnRecalcClicked);
            SetStatusVisible(false);
            if (_saveContainer != null) _saveContainer.SetActive(false);
            if (_recalcContainer != null) _recalcContainer.SetActive(false);
            // Score label masqué tant qu'on n'a pas reçu un GardenState valide.
            if (_gardenScoreLabel != null) _gardenScoreLabel.gameObject.SetActive(false);
            // Wire window slider (assignation auto si pas fourni en Inspector).
            if (_windowSlider == null && _windowRow != null)
                _windowSlider = _windowRow.GetComponentInChildren<Slider>(true);
            if (_windowSlider != null) {
                // The window is limited to whole days from 1 to 14. The same bounds are used when
                // clamping the loaded value.
                _windowSlider.minValue = 1;
                _windowSlider.maxValue = 14;
                _windowSlider.wholeNumbers = true;
                _windowSlider.onValueChanged.AddListener(OnWindowChanged);
            }
            // Wire ambient audio slider (local). Range 0-100 entier.
            if (_ambientSlider == null && _ambientRow != null)
                _ambientSlider = _ambientRow.GetComponentInChildren<Slider>(true);
            if (_ambientSlider != null) {
                _ambientSlider.minValue = 0;
                _ambientSlider.maxValue = 100;
                _ambientSlider.wholeNumbers = true;
                float current = App.Managers.AudioVolumes.Get(App.Managers.AudioVolumes.Channel.Ambiance);
                // The stored volume is on a 0..1 scale and the slider works in whole percent.
                // Setting the value without notification avoids writing the volume back during
                // setup.
                _ambientSlider.SetValueWithoutNotify(Mathf.Clamp(current * 100f, 0f, 100f));
                _ambientSlider.onValueChanged.AddListener(OnAmbientVolumeChanged);
                UpdateAmbientLabel(Mathf.RoundToInt(_ambientSlider.value));
            }
        }

        private void OnAmbientVolumeChanged(float sliderValue) {
            int percent = Mathf.RoundToInt(sliderValue);
            // For example, a slider at 37 stores 0.37.
            float normalized = percent / 100f;
            App.Managers.AudioVolumes.Set(App.Managers.AudioVolumes.Channel.Ambiance, normalized);
            UpdateAmbientLabel(percent);
        }

        private void UpdateAmbientLabel(int percent) {
            if (_ambientLabel == null) return;
            _ambientLabel.text = string.Format(LangManager.L.Get("MenuGardenSettings_AmbientVolume"), percent);
        }

        protected override void OnDestroy() {
            // The handlers added in Awake are removed here, so destroyed screens receive no more
            // events.
            if (_top != null) _top.onBackClicked -= OnBackClicked;
            if (_saveButton != null) _saveButton.onClick.RemoveListener(OnSaveClicked);
            if (_recalcButton != null) _recalcButton.onClick.RemoveListener(OnRecalcClicked);
            if (_windowSlider != null) _windowSlider.onValueChanged.RemoveListener(OnWindowChanged);
            if (_ambientSlider != null) _ambientSlider.onValueChanged.RemoveListener(OnAmbientVolumeChanged);
            base.OnDestroy();
        }

        protected override void Start() {
            base.Start();
            StartCoroutine(FetchEnum());
        }

        private void OnBackClicked() {
            // Si l'utilisateur a des modifications en attente (save, window ou recalc pas faits),
            // confirmation avant de quitter pour éviter la perte de saisie.
            if (_dirty) {
                var popup = App.Managers.AppManager.instance.popupManager.OpenPopup<App.Popups.PopupConfirm>(
                    App.Popups.PopupManager.PopupId.Confirm, true);
                // If no popup could be opened, the screen is left directly so that the back button
                // still works.
                if (popup == null) { Back(); return; }
                popup.SetTitle(LangManager.L.Get("PopupConfirm_QuitGardenSettings_Title"));
                popup.SetBody(LangManager.L.Get("PopupConfirm_QuitGardenSettings_Body"));
                popup.onValidPopup += ConfirmQuit;
            } else {
                Back();
            }
        }

        private void ConfirmQuit() {
            Back();
        }

        // =====================================================================
        // Fetch + build
        // =====================================================================

        private IEnumerator FetchEnum() {
            AppManager.instance.Lock(this);
            string token = AppManager.instance.userManager.token;

            // 1) Catalog des critères disponibles.
            WebServiceApiCriteriaCatalog wsCat = new WebServiceApiCriteriaCatalog(token);
            yield return wsCat.Run();

            if (!wsCat.hasFailed) {
                List<object> listResult = null;
                // The catalog may come back as a list or as a dictionary. The list form is tried
                // first, and any parse exception falls through to the next form. If both fail, the
                // catalog is empty.
                try { listResult = wsCat.GetResultAsList(); } catch { listResult = null; }
                if (listResult != null) {
                    _catalog = new CriterionCatalog(listResult);
                } else {
                    Dictionary<string, object> dicResult = null;
                    try { dicResult = wsCat.GetResultAsDic(); } catch { dicResult = null; }
                    _catalog = dicResult != null ? new CriterionCatalog(dicResult) : new CriterionCatalog((List<object>)null);
                }
            } else {
                _catalog = new CriterionCatalog((List<object>)null);
            }
            // 2) Réglages courants (poids + enabled). GET peut échouer si pas encore de réglages.
            WebServiceApiGardenSettingsGet wsSet = new WebServiceApiGardenSettingsGet(token);
            yield return wsSet.Run();
            // 3) État courant (pour le score global + la pondération appliquée).
            //    Optionnel : en cas d'erreur le score n'est pas affiché.
            WebServiceApiGardenState wsState = new WebServiceApiGardenState(token);
            yield return wsState.Run();
            // Unlocked before parsing, because everything after this point runs without yielding.
            AppManager.instance.Unlock(this);

            GardenSettings settings = null;
            if (!wsSet.hasFailed) {
                Dictionary<string, object> dicSettings = null;
                try { dicSettings = wsSet.GetResultAsDic(); } catch { dicSettings = null; }
                if (dicSettings != null) {
                    settings = new GardenSettings(dicSettings);
                }
            }

            _gardenState = null;
            if (!wsState.hasFailed) {
                Dictionary<string, object> dicState = null;
                try { dicState = wsState.GetResultAsDic(); } catch { dicState = null; }
                if (dicState != null) {
                    _gardenState = new GardenState(dicState);
                }
            }

            _initialSettings = settings;
            // Save and Recalc refuse to run unless the GET returned settings. This keeps the
            // screen from sending a body built on defaults.
            _settingsLoaded = settings != null;
            if (settings != null) {
                // _enabled is never changed on this screen. It is only sent back as it was loaded.
                _enabled = settings.Enabled;
            }

            // When there are no settings, the window is 7 days, and the rows are all enabled at
            // DEFAULT_PRIORITY.
            int windowDays = settings != null ? settings.ScoringWindowDays : 7;
            _initialWindowDays = windowDays;
            if (_windowSlider != null) {
                // SetValueWithoutNotify keeps OnWindowChanged from firing, so loading the stored
                // window does not mark the screen as changed. The value is clamped to the slider's
                // range of 1..14.
                _windowSlider.SetValueWithoutNotify(Mathf.Clamp(windowDays, 1, 14));
            }
            UpdateWindowLabel(windowDays);

            // The order matters here. The rows are built, then normalized to 100, and only then is
            // the baseline taken. This way the normalization itself never counts as a user change,
            // and the Save button stays hidden on open.
            BuildRows(settings);
            NormalizeEnabledTo100();
            SnapshotBaseline();
            RefreshGardenScoreLabel();
            // Cleared explicitly, so leaving right after load never asks for confirmation.
            _dirty = false;
            if (_saveContainer != null) _saveContainer.SetActive(false);
            if (_recalcContainer != null) _recalcContainer.SetActive(false);

            if (!_settingsLoaded) {
                ShowStatus(LangManager.L.Get("Social_Error_Generic"), false);
            }
        }

        /// <summary>
        /// Met à jour le label "score actuel" en haut de l'écran, calculé
        /// en appliquant la pondération LOCALE au score de chaque critère.
        /// Recalcul local — pas de round-trip serveur — donc mis à jour en direct
        /// quand l'user toggle/slide un critère.
        ///
        /// Formule :
        ///   weight_normalized[c] = priority[c] / Σ_enabled(priority)
        ///   score = clamp[0, 100] de Σ_enabled weight_normalized[c] × score[c]
        /// où score[c] = score du critère c (depuis GardenState.Breakdown).
        /// Critères non enabled → non comptés.
        /// Si le critère n'existe pas dans Breakdown (ou sans score), on assume
        /// score = 50 (neutre).
        /// </summary>
        private void RefreshGardenScoreLabel() {
            if (_gardenScoreLabel == null) return;
            if (_gardenState == null) {
                _gardenScoreLabel.gameObject.SetActive(false);
                return;
            }

            int newScore = ComputeLocalScore();
            string tmpl = LangManager.L.Get("MenuGardenSettings_CurrentScore");
            // Templates wrapped in [[ ]] or empty are treated as unresolved and replaced with a
            // plain "N %".
            if (string.IsNullOrEmpty(tmpl) || (tmpl.StartsWith("[[") && tmpl.EndsWith("]]"))) {
                _gardenScoreLabel.text = newScore.ToString() + " %";
            } else {
                _gardenScoreLabel.text = string.Format(tmpl, newScore);
            }
            _gardenScoreLabel.gameObject.SetActive(true);
        }

        /// <summary>
        /// Works only on local row state plus the last breakdown from the server, so no request is
        /// made while sliders move.
        /// </summary>
        private int ComputeLocalScore() {
            if (_gardenState == null) return 0;
            int totalPriority = 0;
            foreach (var row in _rows) {
                if (row != null && row.IsEnabled) totalPriority += row.Priority;
            }
            // With no enabled weight, the label shows the neutral 50 rather than 0.
            if (totalPriority <= 0) return Mathf.RoundToInt(NEUTRAL_SCORE);

            float sum = 0f;
            foreach (var row in _rows) {
                if (row == null || !row.IsEnabled) continue;
                float ratio = NEUTRAL_SCORE;
                foreach (var entry in _gardenState.Breakdown) {
                    if (entry != null && entry.CriterionKey == row.Key) {
                        // A breakdown entry whose Score is null counts as neutral 50, the same as
                        // a missing entry. For example, scores 80 and 40 with weights 60 and 40
                        // give 48 + 16 = 64.
                        ratio = entry.Score ?? NEUTRAL_SCORE;
                        break;
                    }
                }
                sum += ratio * ((float)row.Priority / totalPriority);
            }
            // Clamped to 0..100 before rounding, so out-of-range breakdown scores never show past
            // those bounds.
            return Mathf.RoundToInt(Mathf.Clamp(sum, 0f, 100f));
        }

        private void BuildRows(GardenSettings settings) {
            ClearRows();
            if (_catalog == null || _catalog.Criteria.Count == 0) return;

            var catalogByKey = new Dictionary<string, Criterion>();
            foreach (var c in _catalog.Criteria) {
                if (string.IsNullOrEmpty(c.Key)) continue;
                catalogByKey[c.Key] = c;
            }

            // Only keys in VISIBLE_KEYS get a row, in that order, and only if the catalog has
            // them. Catalog entries with an empty key were dropped above.
            foreach (var key in VISIBLE_KEYS) {
                if (!catalogByKey.TryGetValue(key, out Criterion criterion)) {
                    Debug.LogWarning("[MenuGardenSettings] Catalog missing criterion '" + key + "' — skipped. Backend must register it.");
                    continue;
                }
                bool enabled;
                int priority;
                // When there are no settings, every visible criterion is enabled at
                // DEFAULT_PRIORITY.
                if (settings == null) {
                    enabled = true;
                    priority = DEFAULT_PRIORITY;
                } else if (settings.CriteriaWeights.TryGetValue(key, out int p) && p > 0) {
                    enabled = true;
                    // Clamped to 1..100 so that a stored weight above 100 cannot break the
                    // sum-to-100 rebalancing.
                    priority = Mathf.Clamp(p, 1, 100);
                } else {
                    enabled = false;
                    priority = DEFAULT_PRIORITY;
                }

                // The description is stored without its duration suffix, so the window suffix can
                // be swapped later without adding a second one.
                string baseDesc = StripDurationSuffix(ResolveDescription(key, criterion.Description));
                _criterionBaseDesc[key] = baseDesc;
                string finalDesc = AppendWindowSuffix(baseDesc, CurrentWindowDays);
                // Valeur courante du critère sur la fenêtre — sert à la couleur de progress.
                float currentRatio = _gardenState?.GetCriterionScoreRatio(key) ?? 0.5f;
                CriterionWeightRow row = Instantiate(_rowPrefab, _rowsParent);
                row.SetData(criterion, finalDesc, enabled, priority, currentRatio, OnRowStateChanged);
                _rows.Add(row);
                _initialEnabled[key] = enabled;
                _initialPriorities[key] = priority;
            }

            // Force la rangée ambiance en dernier sibling,
            // même si elle a été placée ailleurs dans la hiérarchie de la scène.
            if (_ambientRow != null) _ambientRow.transform.SetAsLastSibling();
        }

        private static string ResolveDescription(string key, string backendFallback) {
            string locKey = "MenuGardenSettings_Criterion_" + key.Replace('.', '_') + "_Desc";
            string resolved = LangManager.L.Get(locKey);
            // A translation wrapped in [[ ]] is treated as unresolved, the same as an empty one.
            // In that case the description from the backend is used.
            if (string.IsNullOrEmpty(resolved) || (resolved.StartsWith("[[") && resolved.EndsWith("]]"))) return backendFallback;
            return resolved;
        }

        /// <summary>
        /// Nombre de jours actuellement affiché sur le slider (1..14). Utilisé pour
        /// suffixer les descriptions des critères avec "(X derniers jours)" — la
        /// fenêtre est commune à tous les critères.
        /// </summary>
        private int CurrentWindowDays {
            get {
                // Without a slider, the last saved or loaded window is used.
                if (_windowSlider == null) return _initialWindowDays;
                return Mathf.RoundToInt(_windowSlider.value);
            }
        }

        private void OnWindowChanged(float v) {
            int newVal = Mathf.RoundToInt(v);
            UpdateWindowLabel(newVal);
            RefreshCriterionNames(newVal);
            UpdateActionButtons();
        }

        private void UpdateWindowLabel(int n) {
            if (_windowLabel == null) return;
            // Exactly 1 uses the singular key, and every other value uses the plural one.
            string key = (n == 1) ? "MenuGardenSettings_WindowDay" : "MenuGardenSettings_WindowDays";
            string tmpl = LangManager.L.Get(key);
            if (string.IsNullOrEmpty(tmpl) || (tmpl.StartsWith("[[") && tmpl.EndsWith("]]"))) {
                _windowLabel.text = n.ToString() + ((n == 1) ? " jour" : " jours");
                return;
            }
            _windowLabel.text = string.Format(tmpl, n);
        }

        /// <summary>
        /// Met à jour le "(X derniers jours)" sur tous les critères après tweak local
        /// du slider. Garde la description d'origine (sans suffix) en mémoire pour ne
        /// pas empiler les suffixes.
        /// </summary>
        private void RefreshCriterionNames(int n) {
            foreach (var row in _rows) {
                if (row == null || string.IsNullOrEmpty(row.Key)) continue;
                if (!_criterionBaseDesc.TryGetValue(row.Key, out string baseDesc)) continue;
                row.SetDisplayName(AppendWindowSuffix(baseDesc, n));
            }
        }

        /// <summary>
        /// Strip de toute mention pré-existante "(X derniers jours)" /
        /// "(X jours)" dans le desc, pour ne pas accumuler plusieurs suffixes
        /// au fil des changements de slider (ex "(3 derniers jours) (3 derniers jours)" → "(3 derniers jours)").
        /// Style supporté VF — la regex attrape n'importe quelle suffixe entre
        /// parenthèses mentionnant "jour".
        /// </summary>
        private static string StripDurationSuffix(string s) {
            if (string.IsNullOrEmpty(s)) return s;
            // Boucle parce qu'on peut aussi avoir des doublons déjà cuits côté serveur.
            string prev;
            // The regex removes one trailing "(... jour ...)" group per pass, anchored at the end
            // of the string. Looping until nothing changes removes stacked suffixes such as "A (3
            // jours) (3 jours)" down to "A". Matching ignores case.
            do {
                prev = s;
                s = s_durationSuffix.Replace(s, "").TrimEnd();
            } while (s != prev);
            return s;
        }

        private static string AppendWindowSuffix(string baseDesc, int n) {
            string key = (n == 1) ? "MenuGardenSettings_WindowSuffixSingular" : "MenuGardenSettings_WindowSuffix";
            string tmpl = LangManager.L.Get(key);
            string suffix;
            if (string.IsNullOrEmpty(tmpl) || (tmpl.StartsWith("[[") && tmpl.EndsWith("]]"))) {
                suffix = (n == 1) ? "(dernier jour)" : "(" + n.ToString() + " derniers jours)";
            } else {
                suffix = string.Format(tmpl, n);
            }
            // An empty base description yields the suffix alone, with no leading space.
            return string.IsNullOrEmpty(baseDesc) ? suffix : (baseDesc + " " + suffix);
        }

        // =====================================================================
        // Re-équilibrage des priorités (additif, somme toujours == 100)
        // =====================================================================

        private void OnRowStateChanged(CriterionWeightRow row, CriterionWeightRow.ChangeKind kind) {
            if (kind == CriterionWeightRow.ChangeKind.Slider) {
                RebalanceAfterSlider(row);
            } else {
                RebalanceAfterToggle();
            }
            UpdateActionButtons();
            UpdateNoneEnabledStatus();
            RefreshGardenScoreLabel();
        }

        private void UpdateNoneEnabledStatus() {
            if (_statusLabel == null) return;
            // The "none enabled" error stays shown, with no auto-hide, until a row is enabled
            // again. Only then is the status hidden.
            bool anyEnabled = _rows.Any(r => r != null && r.IsEnabled);
            if (!anyEnabled) {
                ShowStatus(LangManager.L.Get("MenuGardenSettings_NoneEnabledError"));
            } else if (IsStatusVisible()) {
                HideStatus();
            }
        }

        /// <summary>
        /// Met à jour la visibilité des containers Save et Recalc en exclusion mutuelle.
        ///
        /// - Save : visible si un poids / enabled a changé MAIS pas la window.
        /// - Recalc : visible si le slider window a changé.
        ///
        /// Les 2 boutons sont désactivés quand la liste est 100% désactivée (aucun
        /// critère coché) — pas de sens à sauvegarder ou recalculer avec 0%.
        /// </summary>
        private void UpdateActionButtons() {
            // The window counts as changed only when the rounded slider value differs from the
            // last saved or recalculated window.
            bool windowDirty = _windowSlider != null && Mathf.RoundToInt(_windowSlider.value) != _initialWindowDays;
            bool weightDirty = ComputeWeightDirty();
            _dirty = windowDirty || weightDirty;

            bool anyEnabled = _rows.Any(r => r != null && r.IsEnabled);

            // Recalc takes priority. When the window has changed, Save is hidden even if weights
            // changed too, and Recalc sends the weights as well.
            if (_recalcContainer != null) _recalcContainer.SetActive(windowDirty);
            if (_saveContainer != null) _saveContainer.SetActive(!windowDirty && weightDirty);

            // Boutons grisés s'il n'y a aucun critère coché
            if (_recalcButton != null) _recalcButton.interactable = anyEnabled;
            // Both buttons stay visible but cannot be pressed while no criterion is enabled.
            if (_saveButton != null) _saveButton.interactable = anyEnabled;
        }

        private bool ComputeWeightDirty() {
            foreach (var row in _rows) {
                if (row == null || string.IsNullOrEmpty(row.Key)) continue;
                if (_initialEnabled.TryGetValue(row.Key, out bool was) && was != row.IsEnabled) return true;
                // A changed priority counts only on an enabled row. Moving a disabled row's stored
                // value does not mark the screen as changed.
                if (_initialPriorities.TryGetValue(row.Key, out int prev) && prev != row.Priority && row.IsEnabled) return true;
            }
            return false;
        }

        private List<CriterionWeightRow> EnabledRows() {
            return _rows.Where(r => r != null && r.IsEnabled && !string.IsNullOrEmpty(r.Key)).ToList();
        }

        /// <summary>Snapshot des priorités/enabled affichées (sans re-normalisation) pour détecter les changements ultérieurs.</summary>
        private void SnapshotBaseline() {
            _initialEnabled.Clear();
            _initialPriorities.Clear();
            foreach (var r in _rows) {
                if (r == null || string.IsNullOrEmpty(r.Key)) continue;
                _initialEnabled[r.Key] = r.IsEnabled;
                _initialPriorities[r.Key] = r.Priority;
            }
        }

        /// <summary>Normalise pour que SUM(priorities des enabled) soit exactement 100, en préservant les ratios relatifs.</summary>
        private void NormalizeEnabledTo100() {
            // Rows that are disabled or have no key keep their priority untouched. Only enabled
            // rows are rescaled.
            var active = EnabledRows();
            if (active.Count == 0) return;
            int sum = 0;
            foreach (var r in active) sum += r.Priority;

            double[] raw = new double[active.Count];
            for (int i = 0; i < active.Count; i++) {
                // For example, three enabled rows at 50 give a sum of 150. Each raw share is
                // 33.33, and the rounded result is 34, 33 and 33.
                raw[i] = sum > 0 ? (100.0 * active[i].Priority / sum) : (100.0 / active.Count);
            }

            int[] rounded = LargestRemainder(raw, 100);
            for (int i = 0; i < active.Count; i++) active[i].SetPercent(rounded[i]);
        }

        /// <summary>
        /// Keeps the moved slider at its value and splits the remaining 100 among the other enabled
        /// rows, in proportion to their current priorities. For example, if the changed row goes to
        /// 60 and the others are at 30 and 20, the remainder is 40 and the raw shares are 24 and
        /// 16.
        /// </summary>
        private void RebalanceAfterSlider(CriterionWeightRow changed) {
            if (changed == null || !changed.IsEnabled) return;

            var others = EnabledRows().Where(r => r != changed).ToList();
            // A single enabled row always holds 100, whatever the slider was moved to.
            if (others.Count == 0) {
                changed.SetPercent(100);
                return;
            }

            int remainder = 100 - changed.Priority;
            int sumOthers = 0;
            foreach (var o in others) sumOthers += o.Priority;

            double[] raw = new double[others.Count];
            for (int i = 0; i < others.Count; i++) {
                // When every other row is at 0, the remainder is split evenly instead, which
                // avoids dividing by zero.
                raw[i] = sumOthers > 0
                    ? remainder * ((double)others[i].Priority / sumOthers)
                    : (double)remainder / others.Count;
            }
            int[] rounded = LargestRemainder(raw, remainder);
            for (int i = 0; i < others.Count; i++) others[i].SetPercent(rounded[i]);
        }

        private void RebalanceAfterToggle() {
            var active = EnabledRows();
            // Si un critère activé était à 0%, lui donner une part initiale équilibrée
            // avant d'ajuster, sinon il resterait à 0 après normalisation.
            foreach (var r in active) {
                // Without this step a row enabled at 0 would have a raw share of 0 and stay at 0%.
                // For example, with 4 active rows it first gets 25 and is then scaled with the
                // others.
                if (r.Priority <= 0) r.SetPercent(Mathf.Max(1, Mathf.RoundToInt(100f / active.Count)));
            }
            NormalizeEnabledTo100();
        }

        /// <summary>Largest-remainder method : applique des quotas fractionnaires en entiers qui somment exactement à <paramref name="total"/>.</summary>
        private static int[] LargestRemainder(double[] raw, int total) {
            // Floors every quota, then hands the missing units one by one to the largest
            // fractional parts. With raw {33.33, 33.33, 33.33} and total 100, the floors sum to
            // 99, so the deficit is 1 and the first index gets it: {34, 33, 33].
            int n = raw.Length;
            int[] result = new int[n];
            int sumFloor = 0;
            for (int i = 0; i < n; i++) {
                result[i] = (int)Math.Floor(raw[i]);
                sumFloor += result[i];
            }
            int deficit = total - sumFloor;
            // A deficit of zero or less means the floors already reach the total, so they are
            // returned as they are.
            if (deficit <= 0) return result;

            // OrderByDescending is a stable sort, so when fractional parts tie, the lower index
            // wins. This keeps the result repeatable for a given row order.
            int[] order = Enumerable.Range(0, n)
                .OrderByDescending(i => raw[i] - Math.Floor(raw[i]))
                .ToArray();
            // The k < n guard stops the loop from reading past the array. In that case some of the
            // deficit is never handed out.
            for (int k = 0; k < deficit && k < n; k++) result[order[k]] += 1;
            return result;
        }

        // =====================================================================
        // Save
        // =====================================================================

        private void OnSaveClicked() {
            if (!_settingsLoaded) {
                ShowStatus(LangManager.L.Get("Social_Error_Generic"), false);
                return;
            }
            StartCoroutine(SaveEnum());
        }

        /// <summary>
        /// Construit le dictionnaire de poids à envoyer au serveur (somme 100).
        /// Inclut TOUS les critères connus comme clés : les coches retirées sont explicitement mises à 0
        /// pour que le serveur retire le critère des poids.
        /// </summary>
        private Dictionary<string, int> ComputeWeightsForSave() {
            // Every key from the loaded settings and from the catalog starts at 0, so criteria
            // without a visible row are still sent as 0. Only the visible enabled rows get a share
            // of the 100.
            var result = new Dictionary<string, int>();
            if (_initialSettings != null) {
                foreach (var kv in _initialSettings.CriteriaWeights) result[kv.Key] = 0;
            }
            if (_catalog != null) {
                foreach (var c in _catalog.Criteria) {
                    if (!string.IsNullOrEmpty(c.Key) && !result.ContainsKey(c.Key)) result[c.Key] = 0;
                }
            }

            int total = 0;
            foreach (var r in _rows) {
                if (r != null && r.IsEnabled) total += r.Priority;
            }
            // Returns null when no enabled row has weight. Both callers treat null as "nothing
            // enabled" and send nothing.
            if (total <= 0) return null;

            var rawList = new List<(string key, double raw)>();
            foreach (var row in _rows) {
                if (row == null || string.IsNullOrEmpty(row.Key)) continue;
                if (!row.IsEnabled) {
                    result[row.Key] = 0;
                    continue;
                }
                // Same largest-remainder rule as LargestRemainder, but keyed by criterion. For
                // example, priorities 50 and 25 give a total of 75 and raw values 66.67 and 33.33.
                // The floors are 66 and 33, and the deficit of 1 goes to the first: 67 and 33.
                double raw = row.Priority * 100.0 / total;
                rawList.Add((row.Key, raw));
                result[row.Key] = (int)Math.Floor(raw);
            }

            int floorSum = 0;
            // Only enabled rows are summed. The zeros set for other keys add nothing.
            foreach (var item in rawList) floorSum += result[item.key];
            int deficit = 100 - floorSum;
            if (deficit > 0) {
                foreach (var item in rawList.OrderByDescending(x => x.raw - Math.Floor(x.raw)).Take(deficit)) {
                    result[item.key] += 1;
                }
            }
            return result;
        }

        private IEnumerator SaveEnum() {
            var weights = ComputeWeightsForSave();
            if (weights == null) {
                ShowStatus(LangManager.L.Get("MenuGardenSettings_NoneEnabledError"), false);
                yield break;
            }
            var weightsObj = new Dictionary<string, object>();
            foreach (var kv in weights) weightsObj[kv.Key] = kv.Value;

            // The window is sent with every save, even when only the weights changed. It falls
            // back to the loaded value when there is no slider.
            int windowDays = _windowSlider != null ? Mathf.RoundToInt(_windowSlider.value) : _initialWindowDays;

            var body = new Dictionary<string, object> {
                { "enabled", _enabled },
                { "criteria_weights", weightsObj },
                { "scoring_window_days", windowDays }
            };

            AppManager.instance.Lock(this);
            WebServiceApiGardenSettingsPut ws = new WebServiceApiGardenSettingsPut(AppManager.instance.userManager.token, body);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            if (ws.hasFailed) {
                ShowStatus(LangManager.L.Get("Social_Error_Generic"), false);
                yield break;
            }
            ShowStatus(LangManager.L.Get("MenuWellnessConsent_Saved"), true);
            // The current rows become the new baseline, and the window sent becomes the new
            // reference. After this, UpdateActionButtons hides both containers.
            SnapshotBaseline();
            _initialWindowDays = windowDays;
            UpdateActionButtons();
        }

        // =====================================================================
        // Recalc (PUT settings + GET state)
        // =====================================================================

        private void OnRecalcClicked() {
            if (!_settingsLoaded) {
                ShowStatus(LangManager.L.Get("Social_Error_Generic"), false);
                return;
            }
            StartCoroutine(RecalcEnum());
        }

        /// <summary>
        /// Recalcul côté serveur en deux requêtes successives :
        ///   1. PUT settings   → applique enabled/criteria_weights/window
        ///   2. GET state      → recalcule la jauge sur cette config
        /// Si l'un des deux échoue, on show erreur et on garde la vue précédente.
        /// </summary>
        private IEnumerator RecalcEnum() {
            var weights = ComputeWeightsForSave();
            if (weights == null) {
                ShowStatus(LangManager.L.Get("MenuGardenSettings_NoneEnabledError"), false);
                yield break;
            }
            var weightsObj = new Dictionary<string, object>();
            foreach (var kv in weights) weightsObj[kv.Key] = kv.Value;

            int windowDays = _windowSlider != null ? Mathf.RoundToInt(_windowSlider.value) : _initialWindowDays;

            var body = new Dictionary<string, object> {
                { "enabled", _enabled },
                { "criteria_weights", weightsObj },
                { "scoring_window_days", windowDays }
            };

            string token = AppManager.instance.userManager.token;
            AppManager.instance.Lock(this);

            // Étape 1 : PUT settings.
            WebServiceApiGardenSettingsPut wsPut = new WebServiceApiGardenSettingsPut(token, body);
            yield return wsPut.Run();
            if (wsPut.hasFailed) {
                // Unlocked on this early exit too. Otherwise the lock taken above would never be
                // released.
                AppManager.instance.Unlock(this);
                ShowStatus(LangManager.L.Get("Social_Error_Generic"), false);
                yield break;
            }

            // Étape 2 : GET state (recalcul).
            WebServiceApiGardenState wsState = new WebServiceApiGardenState(token);
            yield return wsState.Run();
            AppManager.instance.Unlock(this);

            GardenState newState = null;
            if (!wsState.hasFailed) {
                Dictionary<string, object> dicState = null;
                try { dicState = wsState.GetResultAsDic(); } catch { dicState = null; }
                if (dicState != null) newState = new GardenState(dicState);
            }

            // If the PUT succeeded but the state could not be read, the baseline is not updated.
            // Recalc therefore stays offered, and the previous score stays on screen.
            if (newState == null) {
                ShowStatus(LangManager.L.Get("Social_Error_Generic"), false);
                UpdateActionButtons();
                yield break;
            }

            _gardenState = newState;

            // Update des valeurs courantes de chaque critère à partir du nouveau GardenState.
            // Critère non-présent dans le breakdown → ratio neutre 0.5.
            foreach (var row in _rows) {
                if (row == null || string.IsNullOrEmpty(row.Key)) continue;
                // A criterion missing from the breakdown gets NEUTRAL_RATIO, which is 0.5.
                float ratio = newState?.GetCriterionScoreRatio(row.Key) ?? NEUTRAL_RATIO;
                row.SetCurrentValue(ratio);
            }
            ShowStatus(LangManager.L.Get("MenuGardenSettings_Recalculated"), true);
            // The baseline and window are updated only after both requests succeeded. This hides
            // Recalc and Save again.
            SnapshotBaseline();
            _initialWindowDays = windowDays;
            RefreshGardenScoreLabel();
            UpdateActionButtons();
        }

        /// <summary>
        /// Clearing the lookup dictionaries along with the rows keeps stale keys from affecting
        /// dirty checks or description refreshes.
        /// </summary>
        private void ClearRows() {
            foreach (var r in _rows) if (r != null) Destroy(r.gameObject);
            _rows.Clear();
            _initialEnabled.Clear();
            _initialPriorities.Clear();
            _criterionBaseDesc.Clear();
        }

        private void ShowStatus(string text, bool autoHide = false) {
            if (_statusLabel == null) return;
            _statusLabel.text = text;
            SetStatusVisible(true);
            // StartCoroutine cannot run on an inactive object, so in that case the status stays
            // visible with no timer.
            if (autoHide && isActiveAndEnabled) _statusHideRoutine = StartCoroutine(HideStatusAfterDelay());
        }

        private void HideStatus() {
            SetStatusVisible(false);
        }

        private IEnumerator HideStatusAfterDelay() {
            yield return new WaitForSeconds(STATUS_AUTO_HIDE_DELAY);
            _statusHideRoutine = null;
            SetStatusVisible(false);
        }

        private bool IsStatusVisible() {
            // When there is a toast, it is the one visibility flag. Otherwise the label's own
            // object is used.
            if (_statusToast != null) return _statusToast.activeSelf;
            return _statusLabel != null && _statusLabel.gameObject.activeSelf;
        }

        private void SetStatusVisible(bool visible) {
            // Any pending auto-hide is stopped first. Otherwise an older timer could hide a status
            // shown afterwards.
            if (_statusHideRoutine != null) {
                StopCoroutine(_statusHideRoutine);
                _statusHideRoutine = null;
            }
            if (_statusToast != null) {
                _statusToast.SetActive(visible);
                return;
            }
            if (_statusLabel != null) _statusLabel.gameObject.SetActive(visible);
        }
    }
}
