/*
 * Keeps a named, linear undo/redo history of executed commands. Watchers live in a static registry
 * keyed by a string id, and a command's Execute reports to the watcher named by its id through
 * OnCommandExecuted when Do succeeds. The list and a cursor index form the history: entries up to
 * the cursor are done, and entries after it are undone and can be redone. New commands, Undo, Redo
 * and the clear methods move the cursor and then notify every registered ICommandExecuted
 * listener.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using ExternalTools.Common.Tools;

namespace ExternalTools.CommandPattern
{
    public class CommandWatcher
    {
        public interface ICommandExecuted
        {
            void HasDoneCommand();
        }

        /// <summary>
        /// Registry shared by all watchers; an id stays registered until Free is called.
        /// </summary>
        static private Dictionary<string, CommandWatcher> _Instances = new Dictionary<string, CommandWatcher>();
        static public CommandWatcher Get(string uID)
        {
            if (!_Instances.ContainsKey(uID)) return null;

            return _Instances[uID];
        }

        /// <summary>
        /// Returns the existing watcher for a known id instead of creating a second one, so
        /// repeated calls share one history.
        /// </summary>
        static public CommandWatcher Allocate(string uID)
        {
            if (_Instances.ContainsKey(uID)) return _Instances[uID];

            _Instances.Add(uID, new CommandWatcher());
            return _Instances[uID];
        }

        static public void Free(string uID)
        {
            if (_Instances.ContainsKey(uID))
            {
                _Instances.Remove(uID);
            }
            else
            {
                Debug.LogError("CommandWatcher " + uID + " doesn't exist");
            }
        }
        #region public methods

        #region delegates

        public InterfaceDelegate<ICommandExecuted> IDCommandExecuted = new InterfaceDelegate<ICommandExecuted>();

        #endregion

        #region callbacks

        /// <summary>
        /// Puts the command just after the cursor and drops everything beyond it. Example: with
        /// list [A,B,C] and cursor 0 after two undos, D gets nCommandId 0, the cursor moves to 1, B
        /// and C are removed, D is appended and the cursor ends at 1. The id is the cursor value
        /// before the push, so the first command gets -1 and ids can repeat after undos.
        /// </summary>
        internal void OnCommandExecuted(BaseCommand command)
        {
           
            command.nCommandId = nCurrentCommandIndex;
            
            // clears all commands above our current index
            nCurrentCommandIndex++;
            while(nCurrentCommandIndex <= commands.Count-1)
            {
                commands.RemoveAt(nCurrentCommandIndex);
            }

            commands.Add(command);
            nCurrentCommandIndex = commands.Count - 1;

            for(int i = 0; i < IDCommandExecuted.Count; ++i)
            {
                IDCommandExecuted[i].HasDoneCommand();
            }

        }

        #region Management of listener

        public void AddListener(CommandWatcher.ICommandExecuted commandExecutedInterface)
        {
            IDCommandExecuted.AddListener(commandExecutedInterface);
        }

        public void RemoveListener(CommandWatcher.ICommandExecuted commandExecutedInterface)
        {
            IDCommandExecuted.RemoveListener(commandExecutedInterface);
        }

        #endregion

        #endregion
        #region Undo

        /// <summary>
        /// Indicates if the Last command can be undone.
        /// </summary>
        public bool CanUndo()
        {
            // A cursor of -1 means nothing is done, and the command under the cursor can also
            // refuse through its own CanUndo.
            return nCurrentCommandIndex > -1 && commands[nCurrentCommandIndex].CanUndo();
        }

        /// <summary>
        /// Precondition: the cursor must be 0 or more, as CanUndo checks, because the list is
        /// indexed directly.
        /// </summary>
        public string GetUndoName()
        {
            return commands[nCurrentCommandIndex].GetName();
        }

        /// <summary>
        /// Do the Undo on the last command
        /// </summary>
        public void Undo()
        {
            if (CanUndo())
            {
                commands[nCurrentCommandIndex].Undo();
                // The cursor moves back only after Undo returns, and the entry stays in the list
                // so Redo can reach it.
                nCurrentCommandIndex--;
                for (int i = 0; i < IDCommandExecuted.Count; ++i)
                {
                    IDCommandExecuted[i].HasDoneCommand();
                }
            }
        }

        #endregion

        #region Redo

        /// <summary>
        /// Indicates if the last undone command can be redone.
        /// </summary>
        public bool CanRedo()
        {
            // The entry right after the cursor is the one to redo; at the end of the list nothing
            // can be redone.
            return nCurrentCommandIndex < commands.Count - 1 && commands[nCurrentCommandIndex + 1].CanRedo();
        }

        public string GetRedoName()
        {
            return commands[nCurrentCommandIndex+1].GetName();
        }


        /// <summary>
        /// Do the Redo on the last command
        /// </summary>
        public void Redo()
        {
            if (CanRedo())
            {
                // Advances the cursor before calling Do with isRedo true, so the cursor already
                // points at the redone entry.
                nCurrentCommandIndex++;
                commands[nCurrentCommandIndex].Do(true);
                for (int i = 0; i < IDCommandExecuted.Count; ++i)
                {
                    IDCommandExecuted[i].HasDoneCommand();
                }

            }
        }

        #endregion

        #region History

        /// <summary>
        /// Removes only the first entry whose nCommandId matches and keeps the cursor on the same
        /// command: with [A,B,C] and cursor 2, removing B gives [A,C] with cursor 1, still on C.
        /// Listeners are notified whether or not a match was found.
        /// </summary>
        public void ClearCommand(int nCommandId,bool triggerDelegate = true)
        {
            for(int i = 0; i < commands.Count; ++i)
            {
                if(commands[i].nCommandId == nCommandId)
                {
                    commands.RemoveAt(i);
                    // check if we've removed a command previous or equal to
                    // our current command index
                    if(i <= nCurrentCommandIndex)
                    {
                        nCurrentCommandIndex--;
                    }
                    break;
                }
            }
            for (int i = 0; i < IDCommandExecuted.Count; ++i)
            {
                IDCommandExecuted[i].HasDoneCommand();
            }
        }

        /// <summary>
        /// Each ClearCommand call notifies listeners as well, and one more notification follows
        /// here.
        /// </summary>
        public void ClearCommands(int[] commandIdList)
        {
            for(int i = 0; i < commandIdList.Length; ++i)
            {
                ClearCommand(commandIdList[i],false);
            }

            for (int i = 0; i < IDCommandExecuted.Count; ++i)
            {
                IDCommandExecuted[i].HasDoneCommand();
            }
        }

        public void ClearHistory()
        {
            // Each command is told it is leaving the history before the list is emptied, so it can
            // release what it allocated.
            foreach (BaseCommand command in commands)
            {
                command.OnRemovedFromHistory();
            }
            commands.Clear();
            nCurrentCommandIndex = -1;
            for (int i = 0; i < IDCommandExecuted.Count; ++i)
            {
                IDCommandExecuted[i].HasDoneCommand();
            }

        }

        public int GetCommandsCount()
        {
            return commands.Count;
        }

        #endregion

        #endregion

        #region private members

        private List<BaseCommand> commands = new List<BaseCommand>();
        private int nCurrentCommandIndex = -1;

        #endregion

        #region private methods

        private CommandWatcher() { } 


        #endregion
    }
}
