using UnityEngine.UI;

namespace App.UI
{
    // HorizontalLayoutGroup qui garde la position de défilement lorsqu'il est
    // le viewport d'une ScrollRect.
    public class ScrollViewportHorizontalLayout : HorizontalLayoutGroup
    {
        /// <summary>
        /// Both layout passes are wrapped, because either one can move or resize the content.
        /// </summary>
        public override void SetLayoutHorizontal() => ScrollViewportLayout.KeepScroll(this, base.SetLayoutHorizontal);
        public override void SetLayoutVertical() => ScrollViewportLayout.KeepScroll(this, base.SetLayoutVertical);
    }
}
