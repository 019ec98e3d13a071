/*
 * Batches PlayerPrefs writes: callers mark them dirty through PlayerPrefsExt.SetDirty, and the
 * tracker saves at most once per LateUpdate, plus once on destruction.
 */
using UnityEngine;

namespace ExternalTools.Common.Tools
{
	public class PlayerPrefsDirtyTracker : SingletonMonoBehaviour<PlayerPrefsDirtyTracker>
	{
		private bool _saveRequested;

		public void SetDirtyPlayerPrefs() => _saveRequested = true;

		void LateUpdate() => SaveIfNeeded();

		void OnDestroy() => SaveIfNeeded();

		void SaveIfNeeded()
		{
			if (_saveRequested) {
				PlayerPrefs.Save();
				_saveRequested = false;
			}
		}
	}

	public static class PlayerPrefsExt
	{
		public static void SetDirty() => PlayerPrefsDirtyTracker.instance.SetDirtyPlayerPrefs();
	}
}
