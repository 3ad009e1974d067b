/*
 * Groups several actions into one named undoable step. Each action runs as it is added, Undo
 * reverses them last to first, and Do and Redo replay them first to last.
 */
using System;
using System.Collections.Generic;

namespace Jalromex.Editors
{
    internal class Operation : Action
    {
        List<Action> mActions;

        string mName = "";

        public Operation(string name)
        {
            mName = name;
            mActions = new List<Action>();
        }

        /// <summary>
        /// The action runs here before it is recorded, so a later call to Do runs it a second time.
        /// </summary>
        public void AddAction(Action action)
        {
            action.Do();
            mActions.Add(action);
        }

        public void Do()
        {
            int count = mActions.Count;
            for (int i = 0; i < count; i++)
            {
                mActions[i].Do();
            }
        }

        public void Undo()
        {
            int count = mActions.Count;
            // Reverse order undoes the latest action first, so each Undo sees the state its own Do
            // left behind.
            for (int i = count-1; i >=0; i--)
            {
                mActions[i].Undo();
            }
        }

        public void Redo()
        {
            int count = mActions.Count;
            for (int i = 0; i < count; i++)
            {
                mActions[i].Redo();
            }
        }

        public string GetName()
        {
            return mName;
        }

        public int Count
        {
            get
            {
                return mActions.Count;
            }
        }
    }
}
