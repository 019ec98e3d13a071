// Stand-in for SimpleScrollSnap (Daniel Lochner, DanielLochner.Assets.SimpleScrollSnap): a paged scroll view.
// Plain: going to a panel selects and centres it at once (no snapping animation) and fires the panel events;
// the previous/next buttons go one panel back/forward.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DanielLochner.Assets.SimpleScrollSnap
{
	[RequireComponent(typeof(ScrollRect))]
	public class SimpleScrollSnap : MonoBehaviour
	{
		[SerializeField] private int startingPanel;
		[SerializeField] private Selectable previousButton, nextButton;
		[SerializeField] private UnityEvent<int> onPanelSelecting = new UnityEvent<int>(), onPanelSelected = new UnityEvent<int>();
		[SerializeField] private UnityEvent<int, int> onPanelCentering = new UnityEvent<int, int>();
		[SerializeField] private UnityEvent<int> onPanelCentered = new UnityEvent<int>();

		public UnityEvent<int> OnPanelSelected => onPanelSelected;
		public Selectable PreviousButton => previousButton;
		public Selectable NextButton => nextButton;
		public ScrollRect ScrollRect => GetComponent<ScrollRect>();
		public RectTransform Content => ScrollRect != null ? ScrollRect.content : null;
		public int NumberOfPanels => Content != null ? Content.childCount : 0;
		public int SelectedPanel { get; private set; }
		public int CenteredPanel { get; private set; }

		private void Start()
		{
			if (previousButton is Button prev) prev.onClick.AddListener(GoToPreviousPanel);
			if (nextButton is Button next) next.onClick.AddListener(GoToNextPanel);
			SelectedPanel = CenteredPanel = startingPanel;
		}

		public void GoToPanel(int panelNumber)
		{
			if (NumberOfPanels > 0) panelNumber = Mathf.Clamp(panelNumber, 0, NumberOfPanels - 1);
			onPanelSelecting.Invoke(panelNumber);
			SelectedPanel = panelNumber;
			onPanelSelected.Invoke(panelNumber);
			onPanelCentering.Invoke(panelNumber, CenteredPanel);
			CenteredPanel = panelNumber;
			var scroll = ScrollRect;
			if (scroll != null && NumberOfPanels > 1)
			{
				// The stub spreads panels evenly over the normalized scroll range, so with 5
				// panels panel 2 gives t = 2/4 = 0.5, while the library moves the content to the
				// chosen panel's own position.
				float t = panelNumber / (float)(NumberOfPanels - 1);
				if (scroll.horizontal) scroll.horizontalNormalizedPosition = t;
				else scroll.verticalNormalizedPosition = 1f - t;
			}
			onPanelCentered.Invoke(panelNumber);
		}
		public void GoToPreviousPanel() => GoToPanel(SelectedPanel - 1);
		public void GoToNextPanel() => GoToPanel(SelectedPanel + 1);
	}
}
