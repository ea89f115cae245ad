// Stand-in for Revit's API (RevitAPIUI.dll), written here from the add-in's calls: not Revit.
// The start-up application records the ribbon tabs, panels and buttons the add-in creates.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.UI
{
    public partial interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public partial class UIControlledApplication
    {
        /// <summary>Name of the built-in tab used by CreateRibbonPanel(name).</summary>
        public const string AddInsTab = "Add-Ins";
        private readonly List<string> _tabs = new List<string> { AddInsTab };
        private readonly List<RibbonPanel> _panels = new List<RibbonPanel>();

        public UIControlledApplication() : this(new ControlledApplication()) { }
        public UIControlledApplication(ControlledApplication controlledApplication) { ControlledApplication = controlledApplication; }

        public ControlledApplication ControlledApplication { get; }

        /// <summary>Tabs created so far (the built-in Add-Ins tab first).</summary>
        public IReadOnlyList<string> Tabs => _tabs;
        /// <summary>All panels created so far, in order.</summary>
        public IReadOnlyList<RibbonPanel> Panels => _panels;

        /// <summary>
        /// Real Revit also caps the number of custom tabs and throws once that limit is passed.
        /// This stub adds tabs without any limit.
        /// </summary>
        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(tabName));
            if (_tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("A tab with this name already exists.");
            _tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab does not exist.");
            if (_panels.Any(p => p.TabName == tabName && p.Name == panelName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A panel with this name already exists in the tab.");
            var panel = new RibbonPanel(tabName, panelName);
            _panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            if (!_tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab does not exist.");
            return _panels.Where(p => p.TabName == tabName).ToList();
        }

        /// <summary>
        /// This stub declares the event but never raises it. Real Revit raises ViewActivated
        /// whenever a view becomes active.
        /// </summary>
        public event EventHandler<Autodesk.Revit.UI.Events.ViewActivatedEventArgs> ViewActivated;
    }

    // ---------------- ribbon ----------------

    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        internal RibbonPanel(string tabName, string name) { TabName = tabName; Name = name; Title = name; }
        public string Name { get; }
        /// <summary>Stand-in helper: the tab holding this panel.</summary>
        public string TabName { get; }
        public string Title { get; set; }
        public bool Enabled { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (_items.Any(i => i.Name == itemData.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("An item with this name already exists in the panel.");
            var item = itemData.CreateItem();
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public enum RibbonItemType { PushButton = 0 }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public System.Windows.Media.ImageSource ToolTipImage { get; set; }
        internal abstract RibbonItem CreateItem();
    }

    public abstract partial class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName; ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
        internal override RibbonItem CreateItem() => new PushButton(this);
    }

    public partial class RibbonItem
    {
        internal RibbonItem(RibbonItemData data, RibbonItemType type)
        {
            Name = data.Name; ItemType = type; ToolTip = data.ToolTip; LongDescription = data.LongDescription; ToolTipImage = data.ToolTipImage;
        }
        public string Name { get; }
        public RibbonItemType ItemType { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public System.Windows.Media.ImageSource ToolTipImage { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public partial class RibbonButton : RibbonItem
    {
        internal RibbonButton(ButtonData data, RibbonItemType type) : base(data, type) { ItemText = data.Text; Image = data.Image; LargeImage = data.LargeImage; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }

    public partial class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data, RibbonItemType.PushButton)
        {
            AssemblyName = data.AssemblyName; ClassName = data.ClassName; AvailabilityClassName = data.AvailabilityClassName;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class ViewActivatedEventArgs : Autodesk.Revit.DB.Events.RevitAPIEventArgs
    {
        public ViewActivatedEventArgs(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.View previous, Autodesk.Revit.DB.View current)
        {
            Document = document; PreviousActiveView = previous; CurrentActiveView = current;
        }
        public Autodesk.Revit.DB.Document Document { get; }
        public Autodesk.Revit.DB.View PreviousActiveView { get; }
        public Autodesk.Revit.DB.View CurrentActiveView { get; }
    }
}
