/*
 * Defers work to at most once per frame. Code may call SetDirty any number of times, and the
 * manager's Update then runs the callback once and clears the flag. The first runner that
 * auto-registers while no manager exists creates the manager GameObject, whose Awake publishes it
 * as the static instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExternalTools.Common.Tools
{
    public class DirtyRunner
    {
        public DirtyRunner(Action onDirtyCallback, bool autoRegister = true)
        {
            _onDirty = onDirtyCallback;

            if (autoRegister)
            {
                // AddComponent runs Awake on the newly created active object straight away, so
                // instance is already set when Register runs.
                if (DirtyRunnerManager.instance == null)
                {
                    var go = new GameObject("DirtyRunnerManager");
                    go.AddComponent<DirtyRunnerManager>();
                }
                Register();
            }
        }

        public void Register()
        {
            DirtyRunnerManager.instance.Register(this);
        }

        public void Unregister()
        {
            DirtyRunnerManager.instance.Unregister(this);
        }

        private Action _onDirty;
        private bool _isDirty;

        public void CheckDirty()
        {
            if (_isDirty)
            {
                _onDirty?.Invoke();
                // The flag is cleared after the callback, so a SetDirty made inside the callback
                // is lost rather than deferred to the next frame.
                _isDirty = false;
            }
        }

        public void SetDirty() => _isDirty = true;
    }

    public class DirtyRunnerManager : MonoBehaviour
    {
        /// <summary>
        /// Set by whichever manager ran Awake most recently.
        /// </summary>
        public static DirtyRunnerManager instance;

        private List<DirtyRunner> _runners = new List<DirtyRunner>();

        private void Awake()
        {
            instance = this;
        }

        private void Update()
        {
            CheckAllDirtyRunners();
        }

        public void Register(DirtyRunner runner)
        {
            // Registering the same runner twice keeps only one entry, so its callback runs once
            // per frame.
            if (!_runners.Contains(runner))
            {
                _runners.Add(runner);
            }
        }

        public void Unregister(DirtyRunner runner)
        {
            if (_runners.Contains(runner))
            {
                _runners.Remove(runner);
            }
        }

        public void CheckAllDirtyRunners()
        {
            // A runner callback that registers or unregisters during this loop changes the list;
            // the loop walks a copy taken before it starts.
            foreach (var runner in _runners.ToArray())
            {
                runner.CheckDirty();
            }
        }
    }
}
