using System;
using System.Collections.Generic;
using App.Managers;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupChooseTodoTemplate : Popup
    {
        /// <summary>
        /// isStandaloneTask tells which field is filled: templateId for a template, taskTemplate
        /// for a standalone task, and the other field keeps its default.
        /// </summary>
        public struct Choice
        {
            public bool isStandaloneTask;
            public string templateId;
            public UserTodoLists.TodoItem taskTemplate;
        }

        [Header("PopupChooseTodoTemplate")]
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private TextMeshProUGUI _emptyLabel;
        [SerializeField] private Transform       _listParent;
        [SerializeField] private TodoTemplatePickerItemView _itemPrefab;
        [SerializeField] private Button          _createTemplateButton;

        private Action<Choice> _onChosen;
        private List<TodoTemplatePickerItemView> _rows;

        public void Init(Action<Choice> onChosen)
        {
            _onChosen = onChosen;

            if (_titleLabel != null)
                _titleLabel.text = L.Get("PopupChooseTodoTemplate_Title");

            // Kept so OnDestroy can dispose each row.
            _rows = new List<TodoTemplatePickerItemView>();

            UserTodoTemplates todoTemplates = AppManager.instance.userManager.todoTemplates;
            // With no templates object, this is null and no rows are built.
            UserTodoTemplates.TodoTemplate standaloneTask = todoTemplates?.GetStandaloneTasksTemplate();
            int choiceCount = 0;

            if (todoTemplates != null)
            {
                foreach (UserTodoTemplates.TodoTemplate template in todoTemplates.todoTemplates)
                {
                    // Hidden templates get no row and are not counted.
                    if (UserTodoTemplates.IsHiddenTemplate(template)) continue;

                    // Local copy captured by the click lambda.
                    UserTodoTemplates.TodoTemplate t = template;
                    var button = Instantiate(_itemPrefab, _listParent);
                    button.Init(t, () =>
                    {
                        Choose(new Choice
                        {
                            isStandaloneTask = false,
                            templateId = t.id,
                        });
                    });
                    _rows.Add(button);
                    choiceCount++;
                }
            }

            // Each item of the standalone-tasks template becomes its own row.
            if (standaloneTask?.items != null)
            {
                foreach (UserTodoLists.TodoItem t in standaloneTask.items)
                {
                    UserTodoLists.TodoItem it = t;
                    var button = Instantiate(_itemPrefab, _listParent);
                    button.InitAsTask(it, () =>
                    {
                        Choose(new Choice
                        {
                            isStandaloneTask = true,
                            taskTemplate = it,
                        });
                    });
                    _rows.Add(button);
                    choiceCount++;
                }
            }

            // For example, when every template is hidden and there are no standalone items, the
            // count is 0 and the empty state shows.
            bool hasChoices = choiceCount > 0;
            if (_emptyLabel != null)
                _emptyLabel.gameObject.SetActive(!hasChoices);

            if (_listParent != null)
                _listParent.gameObject.SetActive(hasChoices);

            if (_createTemplateButton != null)
                _createTemplateButton.gameObject.SetActive(!hasChoices);
        }

        protected override void Awake()
        {
            base.Awake();
            if (_createTemplateButton != null)
                _createTemplateButton.onClick.AddListener(OnCreateTemplateClicked);
        }

        private void Choose(Choice choice)
        {
            // The callback runs before the popup closes.
            _onChosen?.Invoke(choice);
            ClosePopup();
        }

        private void OnCreateTemplateClicked()
        {
            // Closes first, then calls InitNewTodoTemplate only if the editor popup was returned.
            ClosePopup();
            var popup = AppManager.instance.popupManager.OpenPopup<PopupEditTodoTemplate>(PopupManager.PopupId.EditTodoTemplate, true);
            if (popup != null)
                popup.InitNewTodoTemplate();
        }

        protected override void OnDestroy()
        {
            _onChosen = null;
            if (_createTemplateButton != null)
                _createTemplateButton.onClick.RemoveListener(OnCreateTemplateClicked);

            if (_rows != null)
            {
                foreach (var row in _rows)
                {
                    // Rows already destroyed are skipped.
                    if (row != null) row.Dispose();
                }
                _rows = null;
            }

            base.OnDestroy();
        }
    }
}
