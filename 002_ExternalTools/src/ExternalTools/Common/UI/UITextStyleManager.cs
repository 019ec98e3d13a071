/*
 * Holds one shared text style model plus global scale and bold settings. Listeners subscribe to
 * onGlobalChanged, which either setter fires only when the stored value changes.
 */
using System;
using UnityEngine;

namespace ExternalTools.Common.UI
{
	/// <summary>
	/// Source partagée des styles typo.
	/// </summary>
	public static class UITextStyleManager
	{
		public const string ResourcePath = "UITextStyle";

		private static UITextStyleModel _model;

		public static UITextStyleModel model
		{
			get
			{
				if (_model == null) _model = Resources.Load<UITextStyleModel>(ResourcePath);
				// If no asset exists at Resources/UITextStyle, a runtime instance is created with
				// the model's field defaults and cached for later calls.
				if (_model == null) _model = ScriptableObject.CreateInstance<UITextStyleModel>();
				return _model;
			}
			set { _model = value; }
		}

		private static float _globalScale = 1f;
		private static bool _globalBold = false;

		public static float globalScale
		{
			get { return _globalScale; }
			set
			{
				if (Mathf.Approximately(_globalScale, value)) return;
				_globalScale = value;
				onGlobalChanged?.Invoke();
			}
		}

		public static bool globalBold
		{
			get { return _globalBold; }
			set
			{
				if (_globalBold == value) return;
				_globalBold = value;
				onGlobalChanged?.Invoke();
			}
		}

		public static event Action onGlobalChanged;
	}
}
