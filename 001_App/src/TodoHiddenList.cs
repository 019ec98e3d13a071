using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.WebServices;

/// <summary>
/// Helpers pour initialiser (ou retrouver) la liste "tâches globales" et le template
/// "standalone" cachés.
/// </summary>
public static class TodoHiddenList
{
    /// <summary>
    /// Délai en secondes passé le déclenchement d'une création pour réessayer si le front
    /// reçoit un nouvel appel pendant qu'une création est en cours (même scope). Évite la
    /// course où deux appels simultanés envoient chacun une création POST distincte.
    /// </summary>
    const float CREATE_WAIT_SECONDS = 15f;

    // Verrous par event_id (ou "" pour global) : pendant qu'une création existe pour un scope,
    // un second appel attend que la première termine, puis relit le cache local.
    static readonly Dictionary<string, float> _creating = new Dictionary<string, float>();

    /// <summary>
    /// Retourne la liste globale d'un event (ou de l'envi global si eventId == null). La crée
    /// côté serveur si elle n'existe pas encore. Le TodoList est ajouté au cache local.
    /// </summary>
    public static IEnumerator EnsureEnum(string eventId, System.Action<UserTodoLists.TodoList> onResult)
    {
        // A null eventId shares the "" lock key with the global scope.
        string scope = eventId ?? "";
        // Waits while another call is creating for the same scope, but for at most
        // CREATE_WAIT_SECONDS from when that creation started, so a stuck creation cannot block
        // forever.
        while (_creating.TryGetValue(scope, out float t) && UnityEngine.Time.realtimeSinceStartup - t < CREATE_WAIT_SECONDS)
            yield return null;

        UserTodoLists lists = AppManager.instance.userManager.todoLists;
        // Read only after the wait, so a list just created by a concurrent call is found here
        // instead of being posted twice.
        var existing = lists?.GetGlobalTodoListForEvent(eventId);
        if (existing != null)
        {
            onResult?.Invoke(existing);
            yield break;
        }

        // Timestamped with realtimeSinceStartup, which is unaffected by timeScale, matching the
        // check in the wait loop.
        _creating[scope] = UnityEngine.Time.realtimeSinceStartup;
        try
        {
            yield return CreateEnum(eventId, lists, onResult);
        }
        finally
        {
            // finally releases the lock even when the coroutine is stopped early, which disposes
            // the iterator.
            _creating.Remove(scope);
        }
    }

    static IEnumerator CreateEnum(string eventId, UserTodoLists lists, System.Action<UserTodoLists.TodoList> onResult)
    {
        string token = AppManager.instance.userManager.token;
        var ws = new WebServiceApiTodoCreateList(token,
                                                 "__global_tasks__",
                                                 null,
                                                 eventId,
                                                 null,
                                                 false);
        yield return ws.Run();
        // Reports null on failure or when no local cache exists; the list is not cached in that
        // case.
        if (ws.hasFailed || lists == null) { onResult?.Invoke(null); yield break; }

        var newList = new UserTodoLists.TodoList(ws.GetResultAsDic());
        // Added to the local cache so the next EnsureEnum call finds it without a request.
        lists.todoLists.Add(newList);
        onResult?.Invoke(newList);
    }
}

/// <summary>
/// Helpers pour le template "standalone" caché.
/// </summary>
public static class TodoHiddenTemplate
{
    public static IEnumerator EnsureEnum(System.Action<UserTodoTemplates.TodoTemplate> onResult)
    {
        UserTodoTemplates templates = AppManager.instance.userManager.todoTemplates;
        var existing = templates?.GetStandaloneTasksTemplate();
        if (existing != null) { onResult?.Invoke(existing); yield break; }

        string token = AppManager.instance.userManager.token;
        var ws = new WebServiceApiTodoCreateTemplate(token,
                                                     "__standalone_task_templates__",
                                                     null,
                                                     null);
        yield return ws.Run();
        // Reports null on failure or when no template cache exists.
        if (ws.hasFailed || templates == null) { onResult?.Invoke(null); yield break; }

        var newT = new UserTodoTemplates.TodoTemplate(ws.GetResultAsDic());
        templates.todoTemplates.Add(newT);
        onResult?.Invoke(newT);
    }
}
