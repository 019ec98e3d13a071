using System;
using UnityEngine;

namespace ExternalTools.CommandPattern
{
	/// <summary>
	/// Represents a command abstract (execute/undo/redo concept).
	/// </summary>
	public abstract class BaseCommand
	{
		public BaseCommand(string commandWatcherID)
		{
			this.commandWatcherID = commandWatcherID;
		}

		/// <summary>
		/// Gets the name of the command for message window ("Carve heightmap", "Lift brush", ...).
		/// </summary>
		/// <returns>The name of the command.</returns>
		public abstract string GetName();



		/// <summary>
		/// Execute the command.
		/// </summary>
		/// <returns>True if command is executed.</returns>
		public bool Execute()
		{
            // A thrown exception is logged and counts as failure, so the command is never recorded
            // in the history.
            bool bResult = false;

            try
            {
                bResult = Do();
            }
            catch (Exception Except)
            {
                Debug.LogError(Except);
            }

            // Only successful first executions enter the history; Redo calls Do(true) directly and
            // does not go through here.
            if (bResult)
            {
                CommandWatcher watcher = CommandWatcher.Get(commandWatcherID);
                if (watcher != null)
                    watcher.OnCommandExecuted(this);
            }

            return bResult;
        }

		/// <summary>
		/// Undo the command.
		/// </summary>
		public abstract void Undo();
		
		/// <summary>
		/// Redo the command.
		/// </summary>
		/// <param name="isRedo">True if command is re-executed by Redo() from CommandWatcher, false if it is the first execution.</param>
		/// <returns>True if redo despite internal command errors.</returns>
		public abstract bool Do(bool isRedo = false);



		/// <summary>
		/// Can command can be canceled?
		/// Can be overiden to prevent undo.
		/// </summary>
		/// <returns>True if undo is possible.</returns>
		virtual public bool CanUndo() { return true; }

		/// <summary>
		/// Can command can be repeated? The case where a command can't be repeated
		/// is when command execution prevents any redo.
		/// Can be overiden to prevent redo.
		/// </summary>
		/// <returns>True if redo is possible.</returns>
		virtual public bool CanRedo() { return true; }

		/// <summary>
		/// Called when the command is removed from history. The command can then 
		/// release some data it has allocated to avoid leaks.
		/// </summary>
		virtual public void OnRemovedFromHistory() { }



		/// <summary>
		/// Get command debug information.
		/// </summary>
		/// <returns>Command debug information.</returns>
		virtual public string DebugInfos() { return this.GetType().Name; }

		/// <summary>
		/// Identifier for the command watcher, to send back the command result.
		/// </summary>
		protected string commandWatcherID;


        /// <summary>
        /// Set by CommandWatcher to the history position at execution; ClearCommand finds commands
        /// by this value.
        /// </summary>
        public int nCommandId = -1;
    }
}
