using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ExternalTools.Common.UI
{
    public static class UtilsUI
    {
        private static readonly List<RaycastResult> s_results = new List<RaycastResult>();

        /// <summary>
        /// True when the pointer is over an element that receives UI raycasts.
        /// </summary>
        public static bool IsPointerOverUIObject()
        {
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem == null)
                return false;
            s_results.Clear();
            eventSystem.RaycastAll(new PointerEventData(eventSystem) { position = Input.mousePosition }, s_results);
            return s_results.Count > 0;
        }
    }
}
