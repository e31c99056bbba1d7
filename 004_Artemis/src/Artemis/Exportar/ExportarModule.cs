/*
 * Adds the export buttons to a ribbon panel named "Exportar" in the given tab: one large button,
 * then three small buttons stacked vertically. Each button runs a command class from this same
 * assembly and gets its icons from the img callback, which picks them by the dark-theme flag and
 * an icon name. Each ribbon item that is created is passed to AcessoManager.Registrar with its own
 * key.
 */
using System;
using System.Windows.Media;

using Autodesk.Revit.UI;

namespace Artemis.Exportar
{
    public class ExportarModule
    {
        public void RegistrarRibbon(UIControlledApplication app, string tab, string dll, bool isDark, Func<bool, string, ImageSource> img)
        {
            var panel = _GetOrCreate(app, tab, "Exportar");
            // Every button loads its command from this assembly's file path, so each class name
            // given below must exist in this assembly.
            string location = typeof(ExportarModule).Assembly.Location;

            var btnPranchas = new PushButtonData(
                "cmdExportarPranchas", "Pranchas\n ",
                location, "ExportarPranchas.Exportar")
            {
                ToolTip = "Exporte as pranchas do projeto (PDF / DWG)!",
                Image = img(isDark, "PranchasIcon16"),
                LargeImage = img(isDark, "PranchasIcon32")
            };
            Artemis.Acesso.AcessoManager.Registrar(panel.AddItem(btnPranchas), "botao_pranchas");

            // Hub "Lista Materiais", IFC Colorido e Sketchfab num stack vertical de 3 itens.
            var btnMateriaisHub = new PushButtonData(
                "cmdMaterialListHub", "Lista Materiais",
                location, "ListaMateriaisHub.ListaMateriaisHubCommand")
            {
                ToolTip = "Hub de Lista de Materiais: Excel/PDF, Completa ou por Pavimento.",
                Image = img(isDark, "ListaMateriaisIcon16"),
            };

            var btnIfc = new PushButtonData(
                "cmdExportarIFCColorido", "IFC Colorido",
                location, "ExportarIFCColorido.Exportar")
            {
                ToolTip = "Exporte o IFC Colorizado do Projeto!",
                Image = img(isDark, "IFCColoridoIcon16")
            };

            var btnSketchfab = new PushButtonData(
                "cmdExportarSketchfab", "Sketchfab",
                location, "ExportarSketchfab.Exportar")
            {
                ToolTip = "Exporte um arquivo mais leve para abrir no Sketchfab!",
                Image = img(isDark, "SketchfabIcon16")
            };

            // AddStackedItems returns the items in the order the three data objects are passed.
            // That is why indices 0, 1 and 2 pair with the materials, IFC and Sketchfab keys, and
            // reordering the arguments means reordering the keys too.
            var stackedItems = panel.AddStackedItems(btnMateriaisHub, btnIfc, btnSketchfab);
            Artemis.Acesso.AcessoManager.Registrar(stackedItems[0], "botao_materiais");
            Artemis.Acesso.AcessoManager.Registrar(stackedItems[1], "botao_ifc_colorido");
            Artemis.Acesso.AcessoManager.Registrar(stackedItems[2], "sketchfab");
        }

        /// <summary>
        /// Returns the first panel in the tab whose name matches and creates a new one only when
        /// none matches, so a panel already in the tab is reused.
        /// </summary>
        private static RibbonPanel _GetOrCreate(UIControlledApplication app, string tab, string name)
        {
            foreach (var panel in app.GetRibbonPanels(tab))
                if (panel.Name == name) return panel;
            return app.CreateRibbonPanel(tab, name);
        }
    }
}
