// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    /// <summary>A fita (abas, painéis e botões) em memória, como o host a monta.</summary>
    public partial class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _abas = new Dictionary<string, List<RibbonPanel>>();
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; } = new Autodesk.Revit.ApplicationServices.ControlledApplication();
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;
        public IEnumerable<string> Abas => _abas.Keys;

        public void CreateRibbonTab(string tabName)
        {
            if (_abas.ContainsKey(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("Aba já existe: " + tabName);
            _abas[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_abas.TryGetValue(tabName, out var paineis)) throw new Autodesk.Revit.Exceptions.ArgumentException("Aba inexistente: " + tabName);
            if (paineis.Any(p => p.Name == panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException("Painel já existe: " + panelName);
            var painel = new RibbonPanel(panelName);
            paineis.Add(painel);
            return painel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) =>
            _abas.TryGetValue(tabName, out var p) ? p.ToList() : throw new Autodesk.Revit.Exceptions.ArgumentException("Aba inexistente: " + tabName);
    }
}
