// Stand-in for the host's ribbon (Autodesk.Windows), not the real product: the tabs the host has
// registered, so a plug-in can look them up.
using System.Collections.Generic;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>Null until the host has built its ribbon.</summary>
        public static RibbonControl Ribbon { get; set; }
    }

    public class RibbonControl
    {
        public RibbonControl() { Tabs = new List<RibbonTab>(); }
        public IList<RibbonTab> Tabs { get; private set; }
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public bool IsVisible { get; set; }
    }
}
