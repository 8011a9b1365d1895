// Stand-in for the Navisworks 2026 COM bridge (Autodesk.Navisworks.Api.ComApi and .Interop.ComApi),
// not the real product. The property node keeps each item's user-defined tabs, which the item then
// shows among its PropertyCategories. Tab indexes count user-defined tabs only, from 1.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api.ComApi
{
    public static class ComApiBridge
    {
        public static readonly InwOpState10 State = new InwOpState10();
        public static InwOaPath ToInwOaPath(ModelItem item) { return new InwOaPath(item); }
    }
}

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public enum nwEObjectType { eObjectType_nwOaProperty, eObjectType_nwOaPropertyVec }

    public class InwOaPath
    {
        internal InwOaPath(ModelItem item) { Item = item; }
        internal ModelItem Item { get; private set; }
    }

    public class InwOpState10
    {
        public object GetGUIPropertyNode(InwOaPath path, bool create) { return new InwGUIPropertyNode2(path.Item); }
        public object ObjectFactory(nwEObjectType type, object a, object b)
        {
            // Only a property vector is told apart here, and every other type gives a new
            // InwOaProperty; the Navisworks COM factory builds an object of whichever type is
            // requested.
            if (type == nwEObjectType.eObjectType_nwOaPropertyVec) return new InwOaPropertyVec();
            return new InwOaProperty();
        }
    }

    public class InwGUIAttribute
    {
        internal InwGUIAttribute(string name, bool userDefined) { ClassUserName = name; UserDefined = userDefined; }
        public string ClassUserName { get; private set; }
        public bool UserDefined { get; private set; }
    }

    public class InwGUIAttribute2 : InwGUIAttribute
    {
        internal InwGUIAttribute2(string name, bool userDefined) : base(name, userDefined) { }
    }

    public class InwGUIPropertyNode2
    {
        readonly ModelItem item;
        internal InwGUIPropertyNode2(ModelItem item) { this.item = item; }
        /// <summary>The item's own categories first, then its user-defined tabs.</summary>
        public IEnumerable GUIAttributes()
        {
            return item.Categories.Select(c => new InwGUIAttribute2(c.DisplayName, false)).Concat(item.UserTabs.Select(c => new InwGUIAttribute2(c.DisplayName, true))).ToList();
        }
        public void RemoveUserDefined(int index) { item.UserTabs.RemoveAt(index - 1); }
        /// <summary>Index 0 adds a new user-defined tab; index n from 1 replaces the n-th.</summary>
        public void SetUserDefined(int index, string userName, string internalName, InwOaPropertyVec properties)
        {
            if (index < 0 || index > item.UserTabs.Count) throw new ArgumentOutOfRangeException("index");
            var tab = new PropertyCategory(userName);
            foreach (InwOaProperty p in properties.Properties()) tab.Add(new DataProperty(p.name, p.UserName, new VariantData(Convert.ToString(p.value, System.Globalization.CultureInfo.InvariantCulture))));
            if (index == 0) item.UserTabs.Add(tab); else item.UserTabs[index - 1] = tab;
        }
    }

    public class InwOaPropertyVec
    {
        readonly InwOaPropertyColl properties = new InwOaPropertyColl();
        public InwOaPropertyColl Properties() { return properties; }
    }

    public class InwOaPropertyColl : IEnumerable
    {
        readonly List<InwOaProperty> items = new List<InwOaProperty>();
        public void Add(object property) { items.Add((InwOaProperty)property); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class InwOaProperty
    {
        public string name { get; set; }
        public string UserName { get; set; }
        public object value { get; set; }
    }
}
