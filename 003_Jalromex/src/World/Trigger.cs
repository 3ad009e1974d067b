/*
 * Models a rectangular region on the level grid that can be switched on and off and carries a list
 * of actions, each an action type number and a target ID. Load and Save move a trigger to and from
 * a trigger XML element: its attributes hold the ID and rectangle, and its action children hold
 * the actions. The rectangle helpers test overlap and containment with inclusive edges.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;

namespace Jalromex.World
{
    /// <summary>
    /// What a trigger does to its target; level files give it as a number, and no code names one.
    /// </summary>
    public enum TriggerActionType
    {
    }

    /// <summary>
    /// Pairs an action type number with the ID of its target.
    /// </summary>
    public class TriggerAction
    {
        public TriggerActionType Type;
        public int TargetID;
    }

    public class Trigger
	{
        int mID;

        // Relevant region on the grid
        Rectangle mArea;

        /// <summary>
        /// Triggers start active.
        /// </summary>
        bool mActive = true;

        // Relevant targets
        public List<TriggerAction> Actions = new List<TriggerAction>();

        public int ID
        {
            get { return mID; }
            set { mID = value; }
        }

        public Rectangle Area
        {
            get { return mArea; }
            set { mArea = value; }
        }

        public bool Active
        {
            get { return mActive; }
            set { mActive = value; }
        }

        #region Save/Load

        /// <summary>
		/// Load the trigger.
		/// </summary>
        private void Load(XmlElement item)
        {
            // Every attribute goes through int.Parse, so a missing or non-numeric ID, rx, ry, rw
            // or rh throws.
            ID = int.Parse(item.GetAttribute("ID"));
            mArea = new Rectangle(int.Parse(item.GetAttribute("rx")), // x
                            int.Parse(item.GetAttribute("ry")), // y
                            int.Parse(item.GetAttribute("rw")), // width
                            int.Parse(item.GetAttribute("rh")));// height

            // Existing actions are cleared first, so loading replaces the list instead of
            // appending to it.
            Actions.Clear();
            XmlNodeList children = item.ChildNodes;
            // Each child element becomes one action, in document order, read from its type and
            // target attributes.
            foreach (XmlElement node in children)
            {
                TriggerAction action = new TriggerAction();
                action.Type = (TriggerActionType)int.Parse(node.GetAttribute("type"));
                action.TargetID = int.Parse(node.GetAttribute("target"));

                Actions.Add(action);
            }
        }

        /// <summary>
        /// Save the trigger.
        /// </summary>
        private void Save( XmlDocument xd, XmlNode triggers)
        {
            XmlElement triggerNode = xd.CreateElement("trigger");
            XmlAttribute idAttrib = xd.CreateAttribute("ID");
            // The attribute names match the ones Load reads, so a saved trigger loads back with
            // the same ID, area and actions.
            idAttrib.Value = string.Format("{0}", ID);
            triggerNode.Attributes.Append(idAttrib);

            idAttrib = xd.CreateAttribute("rx");
            idAttrib.Value = string.Format("{0}", Area.X);
            triggerNode.Attributes.Append(idAttrib);

            idAttrib = xd.CreateAttribute("ry");
            idAttrib.Value = string.Format("{0}", Area.Y);
            triggerNode.Attributes.Append(idAttrib);

            idAttrib = xd.CreateAttribute("rw");
            idAttrib.Value = string.Format("{0}", Area.Width);
            triggerNode.Attributes.Append(idAttrib);

            idAttrib = xd.CreateAttribute("rh");
            idAttrib.Value = string.Format("{0}", Area.Height);
            triggerNode.Attributes.Append(idAttrib);

            foreach(TriggerAction action in Actions)
            {
                XmlElement actionNode = xd.CreateElement("action");
                idAttrib = xd.CreateAttribute("type");
                // The type is written as its integer value, the form that Load casts back.
                idAttrib.Value = string.Format("{0}", (int)action.Type);
                actionNode.Attributes.Append(idAttrib);

                idAttrib = xd.CreateAttribute("target");
                idAttrib.Value = string.Format("{0}", action.TargetID);
                actionNode.Attributes.Append(idAttrib);

                triggerNode.AppendChild(actionNode);
            }

            // Finally append the trigger node to 'triggers'
            triggers.AppendChild(triggerNode);
        }
        #endregion

        #region Rectangle Helpers

        public bool Intersects(Rectangle rect)
        {
            // Edges are inclusive, so rectangles that only touch count as intersecting. With Area
            // at (0, 0, 10, 10), a rectangle whose left edge is at x = 10 intersects it.
            if (rect.Bottom >= Area.Top &&
                rect.Top <= Area.Bottom &&
                rect.Left <= Area.Right &&
                rect.Right >= Area.Left)
            {
                return true;
            }
            return false;
        }

        public bool IsInRect(int x, int y)
        {
            // Both edges are inclusive, and Right and Bottom are X + Width and Y + Height. So for
            // Area (0, 0, 10, 10), the point (10, 10) counts as inside.
            if (x >= Area.Left && x <= Area.Right && y >= Area.Top && y <= Area.Bottom)
                return true;

            return false;
        }

        #endregion

        #region Trigger Helpers

        public bool Toggle()
        {
            // Returns the new state: toggling an active trigger returns false.
            if (mActive)
                Deactivate();
            else
                Activate();

            return mActive;
        }

        public void Activate()
        {
            mActive = true;
        }

        public void Deactivate()
        {
            mActive = false;
        }


        #endregion

        #region Trigger Actions

        public void AddAction(TriggerActionType type, int TargetID)
        {
            // Duplicates are allowed; each call appends a new action.
            TriggerAction action = new TriggerAction();
            action.Type = type;
            action.TargetID = TargetID;

            Actions.Add(action);
        }
        #endregion

    } // class trigger
}
