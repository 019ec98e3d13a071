/*
 * Builds the guide figure at runtime and animates it each frame. Create makes a bottom-pivoted
 * rect under the parent. Build loads one sprite per Pose and adds a stretched Body child that
 * carries the Image. SetPose swaps the sprite and starts a hop; LateUpdate then moves and scales
 * only Body, so the outer rect keeps the position its owner gives it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace App.Guides
{
    /// <summary>
    /// Yui, le personnage du guide, posé à côté de la cible. Image non cliquable
    /// (Image.raycastTarget = false), animée par de petits mouvements.
    /// </summary>
    public class GuideCharacter : MonoBehaviour
    {
        /// <summary>Quatre attitudes, une image chacune sous Assets/Resources/Guides/Character/ ;
        /// repli sur Present si l'image manque.</summary>
        public enum Pose { Hello, Point, Present, Happy }

        /// <summary>
        /// Anchored at the parent's centre; with the bottom-centre pivot, anchoredPosition places
        /// the feet.
        /// </summary>
        public static readonly Vector2 SIZE = new Vector2(540, 360);
        private const string SPRITE_PREFIX = "Guides/Character/Guide_";
        private const float HOP_SECONDS = 0.35f;
        private const float HOP_HEIGHT = 22f;
        private const float BREATH_SECONDS = 2.8f;
        private const float BREATH_SCALE = 0.012f;

        private readonly Dictionary<Pose, Sprite> _sprites = new Dictionary<Pose, Sprite>();
        private RectTransform _rect;
        private RectTransform _body;
        private Image _image;
        private Pose _pose;
        private bool _posed;
        /// <summary>
        /// A value of -1 means no hop is playing; otherwise it holds the unscaled time of the last
        /// pose change.
        /// </summary>
        private float _hopAt = -1f;

        public RectTransform rect => _rect;
        public bool hasSprites => _sprites.Count > 0;

        public static GuideCharacter Create(RectTransform parent)
        {
            var go = new GameObject("GuideCharacter", typeof(RectTransform));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0f); // les pieds : elle pose sur le sol
            rt.sizeDelta = SIZE;
            GuideCharacter gc = go.AddComponent<GuideCharacter>();
            gc.Build(rt);
            return gc;
        }

        public void SetPose(Pose pose)
        {
            // _posed lets the first call through even when it asks for Hello, the default value
            // _pose already holds.
            if (_posed && pose == _pose) return;
            _posed = true;
            _pose = pose;
            _image.sprite = SpriteOf(pose);
            _hopAt = Time.unscaledTime; // elle saute en se posant
        }

        private void Build(RectTransform rt)
        {
            _rect = rt;
            foreach (Pose pose in Enum.GetValues(typeof(Pose)))
            {
                // Builds paths such as Guides/Character/Guide_Point from the enum name; missing
                // sprites are simply left out of the map.
                Sprite sprite = Resources.Load<Sprite>(SPRITE_PREFIX + pose);
                if (sprite != null) _sprites[pose] = sprite;
            }
            // Enfant pour les micro-mouvements (respiration, saut) :
            // _rect reste ancré sur le point visé.
            _body = new GameObject("Body", typeof(RectTransform)).GetComponent<RectTransform>();
            _body.SetParent(rt, false);
            _body.anchorMin = Vector2.zero;
            _body.anchorMax = Vector2.one;
            _body.pivot = new Vector2(0.5f, 0f);
            _body.offsetMin = _body.offsetMax = Vector2.zero;
            _image = _body.gameObject.AddComponent<Image>();
            _image.preserveAspect = true;
            _image.raycastTarget = false;
            // Hello is shown without setting _posed or starting a hop.
            _image.sprite = SpriteOf(Pose.Hello);
        }

        private void LateUpdate()
        {
            // Respiration continue ; petit saut à chaque changement de pose.
            float breath = 1f + BREATH_SCALE * Mathf.Sin(Time.unscaledTime * 2f * Mathf.PI / BREATH_SECONDS);
            float hop = 0f;
            float sway = 0f;
            if (_hopAt >= 0f)
            {
                float t = (Time.unscaledTime - _hopAt) / HOP_SECONDS;
                // The hop lasts 0.35 s. At t = 0.5 the body is 22 units up and sway is back to 0;
                // once t reaches 1, _hopAt resets and both stay at 0.
                if (t >= 1f) _hopAt = -1f;
                else
                {
                    hop = HOP_HEIGHT * Mathf.Sin(Mathf.PI * t);
                    sway = 0.04f * Mathf.Sin(2f * Mathf.PI * t);
                }
            }
            _body.anchoredPosition = new Vector2(0f, hop);
            // Negative x mirrors the sprite, and sway widens it while flattening it by the same
            // amount: at t = 0.25, x is -1.04 and y is breath - 0.04.
            _body.localScale = new Vector3(-(1f + sway), breath - sway, 1f); // miroir horizontal
        }

        private Sprite SpriteOf(Pose pose)
            => _sprites.TryGetValue(pose, out Sprite s) ? s : (_sprites.TryGetValue(Pose.Present, out s) ? s : null);
    }
}
