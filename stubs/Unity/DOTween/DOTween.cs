// Stand-in for DOTween (Demigiant, DG.Tweening): tweens, sequences, eases and the shortcut/settings extensions the
// app calls. A tween reads its start value on its first step, moves the value to the end value over its duration
// with its ease, then calls OnComplete and (auto-kill) OnKill. Tweens live in a static list advanced by
// TweenManager.Step, which the player loop calls once per frame.
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening.Plugins.Options
{
	public interface IPlugOptions { void Reset(); }
	public struct FloatOptions : IPlugOptions { public bool snapping; public void Reset() { snapping = false; } }
	public struct VectorOptions : IPlugOptions { public bool snapping; public void Reset() { snapping = false; } }
}

namespace DG.Tweening.Core
{
	public delegate T DOGetter<out T>();
	public delegate void DOSetter<in T>(T pNewValue);

	public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct, IPlugOptions
	{
		public T2 startValue, endValue;
		public DOGetter<T1> getter;
		public DOSetter<T1> setter;
		internal Func<T2, T2, float, T1> lerp;
		internal Func<T1, T2> toT2;

		internal override void Startup() { startValue = toT2(getter()); }
		internal override void Apply(float eased) { setter(lerp(startValue, endValue, eased)); }
	}

	/// Keeps the playing tweens and advances them.
	public static class TweenManager
	{
		internal static readonly List<Tween> s_Tweens = new List<Tween>();

		/// Advances every playing tween by the frame's time (unscaled time for SetUpdate(true) tweens).
		internal static void Step(float deltaTime) => Step(deltaTime, deltaTime);
		internal static void Step(float deltaTime, float unscaledDeltaTime)
		{
			foreach (var t in s_Tweens.ToArray())
			{
				if (!t.active) continue;
				if (t.target is UnityEngine.Object o && o == null) { t.Kill(); continue; }
				t.Advance(t.isIndependentUpdate ? unscaledDeltaTime : deltaTime);
			}
		}
	}
}

namespace DG.Tweening
{
	public delegate void TweenCallback();

	public enum Ease
	{
		Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic, InQuart, OutQuart, InOutQuart,
		InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo, InCirc, OutCirc, InOutCirc, InElastic, OutElastic, InOutElastic,
		InBack, OutBack, InOutBack, InBounce, OutBounce, InOutBounce, Flash, InFlash, OutFlash, InOutFlash, INTERNAL_Zero, INTERNAL_Custom
	}

	public abstract class Tween
	{
		public object id;
		public object target;
		public bool isIndependentUpdate;
		public TweenCallback onComplete, onKill;
		internal Ease ease = Ease.OutQuad;
		internal float duration, elapsed;
		internal bool active = true, started, completed, nested;

		internal virtual void Startup() { }
		internal abstract void Apply(float eased);

		/// Moves to the given time from the start (first call reads the start value).
		internal void Goto(float time)
		{
			if (!started) { started = true; Startup(); }
			elapsed = Mathf.Min(time, duration);
			Apply(EaseManager.Evaluate(ease, duration <= 0 ? 1 : elapsed / duration));
		}

		internal void Advance(float dt)
		{
			Goto(elapsed + dt);
			if (elapsed >= duration) Finish();
		}

		internal void Finish()
		{
			if (completed) return;
			completed = true;
			onComplete?.Invoke();
			if (!nested) Kill();
		}

		internal void Kill(bool complete = false)
		{
			if (!active) return;
			if (complete) { Goto(duration); Finish(); if (!active) return; }
			active = false;
			TweenManager.s_Tweens.Remove(this);
			onKill?.Invoke();
		}

		internal void Register() => TweenManager.s_Tweens.Add(this);
	}

	public abstract class Tweener : Tween { }

	public sealed class Sequence : Tween
	{
		private readonly List<(float start, Tween tween)> _items = new List<(float, Tween)>();
		private float _lastStart;

		internal Sequence Add(float start, Tween t)
		{
			TweenManager.s_Tweens.Remove(t);
			t.nested = true;
			_items.Add((start, t));
			duration = Mathf.Max(duration, start + t.duration);
			return this;
		}
		internal Sequence Append(Tween t) { _lastStart = duration; return Add(duration, t); }
		internal Sequence Join(Tween t) => Add(_lastStart, t);
		internal Sequence Insert(float atPosition, Tween t) => Add(atPosition, t);

		/// <summary>
		/// The eased argument is ignored: nested tweens are driven by the raw elapsed time, so
		/// SetEase on a Sequence has no effect here. In DOTween, a sequence's ease reshapes its
		/// whole timeline.
		/// </summary>
		internal override void Apply(float eased)
		{
			float time = elapsed;
			foreach (var (start, t) in _items)
			{
				if (time < start || !t.active || t.completed) continue;
				t.Goto(time - start);
				if (t.elapsed >= t.duration) t.Finish();
			}
		}

	}

	internal static class EaseManager
	{
		/// Ease value for t in [0, 1]; an unknown ease is OutQuad (DOTween's default).
		internal static float Evaluate(Ease ease, float t)
		{
			t = Mathf.Clamp01(t);
			const float s = 1.70158f, s2 = s * 1.525f;
			switch (ease)
			{
				case Ease.Linear: return t;
				case Ease.InSine: return 1 - Mathf.Cos(t * Mathf.PI / 2);
				case Ease.OutSine: return Mathf.Sin(t * Mathf.PI / 2);
				case Ease.InOutSine: return -(Mathf.Cos(Mathf.PI * t) - 1) / 2;
				case Ease.InQuad: return t * t;
				case Ease.InOutQuad: return t < 0.5f ? 2 * t * t : 1 - Mathf.Pow(-2 * t + 2, 2) / 2;
				case Ease.InCubic: return t * t * t;
				case Ease.OutCubic: return 1 - Mathf.Pow(1 - t, 3);
				case Ease.InOutCubic: return t < 0.5f ? 4 * t * t * t : 1 - Mathf.Pow(-2 * t + 2, 3) / 2;
				case Ease.InQuart: return t * t * t * t;
				case Ease.OutQuart: return 1 - Mathf.Pow(1 - t, 4);
				case Ease.InOutQuart: return t < 0.5f ? 8 * t * t * t * t : 1 - Mathf.Pow(-2 * t + 2, 4) / 2;
				case Ease.InQuint: return t * t * t * t * t;
				case Ease.OutQuint: return 1 - Mathf.Pow(1 - t, 5);
				case Ease.InOutQuint: return t < 0.5f ? 16 * t * t * t * t * t : 1 - Mathf.Pow(-2 * t + 2, 5) / 2;
				case Ease.InExpo: return t == 0 ? 0 : Mathf.Pow(2, 10 * t - 10);
				case Ease.OutExpo: return t == 1 ? 1 : 1 - Mathf.Pow(2, -10 * t);
				case Ease.InOutExpo: return t == 0 ? 0 : t == 1 ? 1 : t < 0.5f ? Mathf.Pow(2, 20 * t - 10) / 2 : (2 - Mathf.Pow(2, -20 * t + 10)) / 2;
				case Ease.InCirc: return 1 - Mathf.Sqrt(1 - t * t);
				case Ease.OutCirc: return Mathf.Sqrt(1 - (t - 1) * (t - 1));
				case Ease.InOutCirc: return t < 0.5f ? (1 - Mathf.Sqrt(1 - 4 * t * t)) / 2 : (Mathf.Sqrt(1 - (-2 * t + 2) * (-2 * t + 2)) + 1) / 2;
				case Ease.InBack: return (s + 1) * t * t * t - s * t * t;
				case Ease.OutBack: return 1 + (s + 1) * Mathf.Pow(t - 1, 3) + s * Mathf.Pow(t - 1, 2);
				case Ease.InOutBack: return t < 0.5f ? Mathf.Pow(2 * t, 2) * ((s2 + 1) * 2 * t - s2) / 2 : (Mathf.Pow(2 * t - 2, 2) * ((s2 + 1) * (t * 2 - 2) + s2) + 2) / 2;
				// Every ease without a case above lands here and follows the OutQuad curve: the
				// Elastic, Bounce and Flash eases, Unset, INTERNAL_Zero and INTERNAL_Custom. For
				// example, OutBounce at t = 0.5 gives 1 - 0.25 = 0.75. DOTween instead computes
				// each of these eases with its own formula.
				default: return 1 - (1 - t) * (1 - t);
			}
		}
	}

	public class DOTween
	{
		internal static TweenerCore<T, T, TO> Create<T, TO>(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, float, T> lerp, object target = null)
			where TO : struct, IPlugOptions
		{
			var t = new TweenerCore<T, T, TO> { getter = getter, setter = setter, endValue = endValue, duration = duration, lerp = lerp, toT2 = v => v, target = target };
			t.Register();
			return t;
		}
		internal static Vector2 Lerp(Vector2 a, Vector2 b, float e) => Vector2.LerpUnclamped(a, b, e);
		internal static float Lerp(float a, float b, float e) => a + (b - a) * e;

		public static TweenerCore<Vector2, Vector2, VectorOptions> To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration)
			=> Create<Vector2, VectorOptions>(getter, setter, endValue, duration, Lerp);
		public static TweenerCore<float, float, FloatOptions> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
			=> Create<float, FloatOptions>(getter, setter, endValue, duration, Lerp);
		public static Sequence Sequence() { var s = new Sequence(); s.Register(); return s; }

		/// Kills the playing tweens whose target or id is the given object.
		public static int Kill(object targetOrId, bool complete = false)
		{
			int n = 0;
			foreach (var t in TweenManager.s_Tweens.ToArray())
				if (t.active && (Equals(t.target, targetOrId) || Equals(t.id, targetOrId))) { t.Kill(complete); n++; }
			return n;
		}
	}

	/// Hidden object that runs the WaitForCompletion coroutines.
	internal class DOTweenComponent : MonoBehaviour
	{
		private static DOTweenComponent s_Instance;
		internal static DOTweenComponent Instance
		{
			get
			{
				if (s_Instance == null)
				{
					var go = new GameObject("[DOTween]");
					DontDestroyOnLoad(go);
					s_Instance = go.AddComponent<DOTweenComponent>();
				}
				return s_Instance;
			}
		}
		internal IEnumerator WaitForCompletion(Tween t) { while (t.active && !t.completed) yield return null; }
	}

	public static class TweenSettingsExtensions
	{
		public static T SetEase<T>(this T t, Ease ease) where T : Tween { if (t != null) t.ease = ease; return t; }
		public static T SetId<T>(this T t, object objectId) where T : Tween { if (t != null) t.id = objectId; return t; }
		public static T SetTarget<T>(this T t, object target) where T : Tween { if (t != null) t.target = target; return t; }
		public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { if (t != null) t.isIndependentUpdate = isIndependentUpdate; return t; }
		public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { if (t != null) t.onComplete = action; return t; }
		public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { if (t != null) t.onKill = action; return t; }
		public static Sequence Append(this Sequence s, Tween t) => s == null || t == null ? s : s.Append(t);
		public static Sequence Join(this Sequence s, Tween t) => s == null || t == null ? s : s.Join(t);
		public static Sequence Insert(this Sequence s, float atPosition, Tween t) => s == null || t == null ? s : s.Insert(atPosition, t);
	}

	public static class TweenExtensions
	{
		public static void Kill(this Tween t, bool complete = false) => t?.Kill(complete);
		public static void Complete(this Tween t) => t?.Kill(true);
		public static bool IsActive(this Tween t) => t != null && t.active;
		/// A coroutine (on DOTween's hidden object) that ends when the tween completes or is killed.
		public static YieldInstruction WaitForCompletion(this Tween t) => DOTweenComponent.Instance.StartCoroutine(DOTweenComponent.Instance.WaitForCompletion(t));
	}

	public static class ShortcutExtensions
	{
		public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
	}

	public static class DOTweenModuleUI
	{
		private static Vector2 Snap(Vector2 v, bool snapping) => snapping ? new Vector2(Mathf.Round(v.x), Mathf.Round(v.y)) : v;

		public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
			=> DOTween.Create<Vector2, VectorOptions>(() => target.anchoredPosition, x => target.anchoredPosition = Snap(x, snapping), endValue, duration, DOTween.Lerp, target);
		public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false)
			=> DOTween.Create<Vector2, VectorOptions>(() => target.anchoredPosition, x => target.anchoredPosition = Snap(new Vector2(x.x, target.anchoredPosition.y), snapping), new Vector2(endValue, 0), duration, DOTween.Lerp, target);
		public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
			=> DOTween.Create<Vector2, VectorOptions>(() => target.anchoredPosition, x => target.anchoredPosition = Snap(new Vector2(target.anchoredPosition.x, x.y), snapping), new Vector2(0, endValue), duration, DOTween.Lerp, target);
		public static TweenerCore<Vector2, Vector2, VectorOptions> DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
			=> DOTween.Create<Vector2, VectorOptions>(() => target.sizeDelta, x => target.sizeDelta = Snap(x, snapping), endValue, duration, DOTween.Lerp, target);
		public static TweenerCore<float, float, FloatOptions> DOFade(this CanvasGroup target, float endValue, float duration)
			=> DOTween.Create<float, FloatOptions>(() => target.alpha, x => target.alpha = x, endValue, duration, DOTween.Lerp, target);
		public static Tweener DOHorizontalNormalizedPos(this ScrollRect target, float endValue, float duration, bool snapping = false)
			=> DOTween.Create<float, FloatOptions>(() => target.horizontalNormalizedPosition, x => target.horizontalNormalizedPosition = snapping ? Mathf.Round(x) : x, endValue, duration, DOTween.Lerp, target);
	}
}
