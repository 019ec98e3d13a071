/*
 * One row prefab serves both groups and courses. Each SetData overload builds a name, a subtitle
 * and a closure over its item, and Bind stores the closure for the row button to invoke.
 */
using System;
using App.Academic;
using App.Social;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Menus
{
    public class GroupRow : MonoBehaviour
    {
        [Header("GroupRow")]
        [SerializeField] private Image _typeIcon;
        [SerializeField] private TextMeshProUGUI _nameLabel;
        [SerializeField] private TextMeshProUGUI _subtitleLabel;
        [SerializeField] private Button _rowButton;

        private Action _onClick;

        public void SetData(Group g, Action<Group> onClick)
        {
            // The subtitle is the localized group type, a dash and the member count, for example
            // "<type> — 12".
            Bind(g.Name, $"{L.Get(g.LocKeyForType())} — {g.MemberCount}", () => onClick?.Invoke(g));
        }

        public void SetData(CourseWithDetails c, Action<CourseWithDetails> onClick)
        {
            // "{0}" in the teacher template is replaced by the teacher's name, and the no-teacher
            // text is used when that name is empty.
            string teacher = string.IsNullOrEmpty(c.ResponsibleTeacherName)
                ? L.Get("MenuMyCourses_NoTeacher")
                : L.Get("MenuMyCourses_TeacherLabel").Replace("{0}", c.ResponsibleTeacherName);
            Bind(c.Name, c.SubjectName + " — " + teacher, () => onClick?.Invoke(c));
        }

        private void Bind(string name, string subtitle, Action onClick)
        {
            _onClick = onClick;
            // Bind hides the type icon for both groups and courses.
            if (_typeIcon != null) _typeIcon.gameObject.SetActive(false);
            if (_nameLabel != null) _nameLabel.text = name;
            if (_subtitleLabel != null) _subtitleLabel.text = subtitle;
        }

        void Awake()
        {
            // Wired once; each click calls whichever closure the latest Bind stored.
            if (_rowButton != null) _rowButton.onClick.AddListener(OnRowClicked);
        }

        void OnDestroy()
        {
            if (_rowButton != null) _rowButton.onClick.RemoveListener(OnRowClicked);
        }

        private void OnRowClicked() => _onClick?.Invoke();
    }
}
