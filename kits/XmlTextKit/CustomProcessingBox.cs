/*
 * Lets a caller attach an action to an XML element before layout and run it later from the box
 * built for that element. AssignProcessingAction stores the action in a static table under a new
 * numeric id and writes that id into an attribute of the element. HasAction tests for that
 * attribute. Process reads the id back and invokes the stored action, taking the same lock.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TELTATRO.CssKit;

namespace TELTATRO.XmlTextKit
{
    /// <summary>A box that runs an action assigned to its source node when the compiler reaches it.</summary>
    public partial class CustomProcessingBox : Box
    {
        const string kAttrActionId = "customProcessingId";
        static readonly Dictionary<string, Action<CustomProcessingBox>> mActions = new Dictionary<string, Action<CustomProcessingBox>>();

        public CustomProcessingBox(BoxLayout layout, XmlNode node, BoxStyle style) : base(layout, node, style, CssDisplayType.Block)
        {
        }

        public static void AssignProcessingAction(XmlNode node, Action<CustomProcessingBox> action)
        {
            lock (mActions)
            {
                string id = (mActions.Count + 1).ToString();
                mActions[id] = action;
                ((XmlElement)node).SetAttribute(kAttrActionId, id);
            }
        }

        internal static bool HasAction(XmlNode node)
        {
            return node is XmlElement element && element.HasAttribute(kAttrActionId);
        }

        public void Process()
        {
            Action<CustomProcessingBox> action;
            lock (mActions)
            {
                mActions.TryGetValue(((XmlElement)SourceNode).GetAttribute(kAttrActionId), out action);
            }
            // A missing or unknown id leaves action null, so nothing runs.
            action?.Invoke(this);
        }
    }
}
