using System;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.Notifications;
using App.WebServices;
using ExternalTools.Common.Tools;
using TMPro;
using UnityEngine;

namespace App.UI
{
    /// Red dot + count of pending friend requests received.
    /// Refreshed on enable, every <see cref="_refreshSeconds"/> while
    /// enabled, when a push arrives, and on every <see cref="RefreshAll"/>.
    public class SocialPendingBadge : MonoBehaviour
    {
        [Header("SocialPendingBadge")]
        [SerializeField] private GameObject _badgeContainer;
        [SerializeField] private TextMeshProUGUI _countLabel;
        [Tooltip("How often to re-poll the friend-requests count, in seconds. 0 disables the loop.")]
        [SerializeField] private float _refreshSeconds = 60f;

        private Coroutine _loopRoutine;

        /// <summary>
        /// Static, so RefreshAll reaches every enabled badge; OnDisable must unsubscribe.
        /// </summary>
        private static event Action s_refreshRequested;

        public static void RefreshAll()
        {
            s_refreshRequested?.Invoke();
        }

        public void Refresh()
        {
            // Each call starts its own fetch; overlapping fetches are not merged, so the last to
            // finish wins.
            StartCoroutine(FetchOnceEnum());
        }

        private void OnEnable()
        {
            // Hidden until a count arrives, so a stale number from before disabling never shows.
            if (_badgeContainer != null)
            {
                _badgeContainer.SetActive(false);
            }
            if (_refreshSeconds > 0f)
            {
                // The loop fetches immediately, so no extra Refresh is needed here.
                _loopRoutine = StartCoroutine(LoopEnum());
            }
            else
            {
                Refresh();
            }
            PushDispatcher.OnIncoming += OnPushIncoming;
            s_refreshRequested += Refresh;
        }

        private void OnDisable()
        {
            PushDispatcher.OnIncoming -= OnPushIncoming;
            s_refreshRequested -= Refresh;
            if (_loopRoutine != null)
            {
                StopCoroutine(_loopRoutine);
            }
            _loopRoutine = null;
        }

        private void OnPushIncoming()
        {
            Refresh();
        }

        private IEnumerator LoopEnum()
        {
            while (true)
            {
                yield return FetchOnceEnum();
                // Scaled time, so the polling slows or stops while the timescale is reduced.
                yield return new WaitForSeconds(_refreshSeconds);
            }
        }

        private IEnumerator FetchOnceEnum()
        {
            if (AppManager.instance == null || AppManager.instance.userManager == null)
            {
                yield break;
            }
            string token = AppManager.instance.userManager.token;
            if (string.IsNullOrEmpty(token))
            {
                yield break;
            }

            // per_page=1: we only need the count.
            var ws = new WebServiceApiMyFriendRequestsList(token, "incoming", 1, 0);
            yield return ws.Run();
            // A failed call leaves the badge as it was rather than hiding it.
            if (ws.hasFailed)
            {
                yield break;
            }
            Dictionary<string, object> dic = null;
            try
            {
                dic = ws.GetResultAsDic();
            }
            catch
            {
                // A response that cannot be parsed counts as zero and hides the badge.
                dic = null;
            }
            int total = dic != null ? DicTools.GetValueInt32(dic, "total") : 0;
            ApplyCount(total);
        }

        private void ApplyCount(int total)
        {
            bool visible = total > 0;
            if (_badgeContainer != null)
            {
                _badgeContainer.SetActive(visible);
            }
            if (_countLabel != null && visible)
            {
                // Capped so a large count fits: 150 shows as "99+".
                _countLabel.text = total > 99 ? "99+" : total.ToString();
            }
        }
    }
}
