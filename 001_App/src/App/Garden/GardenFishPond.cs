using UnityEngine;

namespace App.Garden
{
    /// <summary>
    /// The stage 4 pond: one fish variant per slot, shown in array order as the count grows, like
    /// GardenAnimals. Every few seconds one shown fish plays its jump state from the start, and its
    /// FishArcMotion draws the arc from the Animator. The debug overlay can loop one variant.
    /// </summary>
    public class GardenFishPond : MonoBehaviour
    {
        [SerializeField] private Animator[] _variants = new Animator[0];
        [SerializeField] private string _jumpState = "Jump";
        [SerializeField] private Vector2 _intervalRangeSec = new Vector2(6f, 14f);

        private int _visibleCount;
        private int _debugLoop = -1;
        private float _nextJumpTime;

        public int VariantSlots => _variants == null ? 0 : _variants.Length;

        public void SetVariantCount(int count)
        {
            _visibleCount = count;
            for (int i = 0; i < VariantSlots; i++)
            {
                // The looped variant stays shown even when the count would hide it.
                if (_variants[i] != null)
                    _variants[i].gameObject.SetActive(i < count || i == _debugLoop);
            }
        }

        /// <summary>
        /// Debug overlay: a 0-based index makes that variant alone jump, back to back; -1 (or an
        /// index past the slots) goes back to the normal random jumps.
        /// </summary>
        public void SetDebugLoop(int index)
        {
            _debugLoop = index < VariantSlots ? index : -1;
            _nextJumpTime = 0f;
            SetVariantCount(_visibleCount);
        }

        private void Awake()
        {
            _nextJumpTime = Time.time + Random.Range(_intervalRangeSec.x, _intervalRangeSec.y);
        }

        private void Update()
        {
            if (_debugLoop >= 0)
            {
                // A new jump starts as soon as the last one has played to its end.
                var looped = _variants[_debugLoop];
                if (looped != null && looped.isActiveAndEnabled && looped.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f)
                    looped.Play(_jumpState, 0, 0f);
                return;
            }
            int shown = Mathf.Min(_visibleCount, VariantSlots);
            if (shown <= 0 || Time.time < _nextJumpTime)
                return;
            var fish = _variants[Random.Range(0, shown)];
            if (fish != null && fish.isActiveAndEnabled)
                fish.Play(_jumpState, 0, 0f);
            _nextJumpTime = Time.time + Random.Range(_intervalRangeSec.x, _intervalRangeSec.y);
        }
    }
}
