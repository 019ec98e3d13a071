using UnityEngine.UI;

namespace App.UI
{
    // VerticalLayoutGroup qui garde la position de défilement lorsqu'il est le
    // viewport d'une ScrollRect.
    public class ScrollViewportVerticalLayout : VerticalLayoutGroup
    {
        public override void SetLayoutHorizontal() => ScrollViewportLayout.KeepScroll(this, base.SetLayoutHorizontal);
        public override void SetLayoutVertical() => ScrollViewportLayout.KeepScroll(this, base.SetLayoutVertical);
    }
}
