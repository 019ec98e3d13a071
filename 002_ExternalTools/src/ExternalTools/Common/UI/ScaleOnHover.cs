/*
 * Scales a target RectTransform uniformly when the pointer enters and back when it leaves, either
 * at once or by a linear tween over _animDuration seconds.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ExternalTools.Common.UI
{
    /// <summary>
    /// Component responsible of scaling given RectTransform when hovering
    /// </summary>
    public class ScaleOnHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Tooltip("The RectTransform target you want to scale on hover")]
        [SerializeField] private RectTransform _target;
        [SerializeField] private float _scaleAmountOnEnter = 1.5f;
        [SerializeField] private float _scaleAmountOnExit = 1f;
        
        [Header("Animation")]
        [SerializeField] private bool  _animated = true;
        [SerializeField] private float _animDuration = .2f;

        private Coroutine _scalingCo;

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
        {
            SetScale(_scaleAmountOnEnter);
        }

        void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
        {
            SetScale(_scaleAmountOnExit);
        }

        private void SetScale(float value)
        {
            if (_animated)
            {
                // Stopping the running tween means a quick enter and exit never leaves two
                // coroutines writing the scale; the new tween starts from wherever the old one
                // stopped.
                if(_scalingCo != null)
                    StopCoroutine(_scalingCo);
                
                _scalingCo = StartCoroutine(SetScaleEnum(value));
            }
            else
            {
                _target.localScale = Vector3.one * value;
            }
        }

        private System.Collections.IEnumerator SetScaleEnum(float value)
        {
            // Only the x scale is read as the start value. The tween is linear: going from 1 to
            // 1.5 over 0.2 s gives 1.25 at 0.1 s.
            float startScale = _target.localScale.x;
            float delta      = value - startScale;
            
            float startTime = Time.time;
            while (Time.time - startTime < _animDuration)
            {
                float per = (Time.time - startTime) / _animDuration;
                _target.localScale = Vector3.one * (startScale + delta * per);
                yield return null;
            }

            // The exact target is set after the loop because the last frame usually ends before
            // the full duration.
            _target.localScale = Vector3.one * value;
        }
    }
}
