/*
 * Restricts a 3D view to the checked levels. The checked levels are read on the UI thread, and the
 * plan extent is the union of the bounding boxes of host and linked elements. Z runs from the
 * lowest level minus the lower offset to the highest level plus the upper offset. The section box
 * is applied to the active 3D view or to the "3D Artemis" view, which is created when missing, and
 * that view is then activated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CheckBox = System.Windows.Controls.CheckBox;

namespace FuracaoPlugin
{
    public partial class FuracaoWindow
    {
        /// <summary>
        /// Mostra no "3D Artemis" só os pavimentos marcados: a caixa de corte vai da faixa inferior
        /// do mais baixo (elevação − afastamento inferior) à faixa superior do mais alto, e cobre em
        /// planta tudo o que o modelo e os vínculos têm.
        /// </summary>
        private void IsolarNiveisNo3D()
        {
            var nodes = new List<NivelNode>();
            // The list box is a WPF control, so it is read through the dispatcher; Invoke is
            // synchronous, so nodes is filled before the count check.
            this.Dispatcher.Invoke(() =>
            {
                foreach (var item in _lstNiveis.Items)
                    if (item is CheckBox cb && cb.IsChecked == true && cb.Tag is NivelNode n) nodes.Add(n);
            });
            if (nodes.Count == 0)
            {
                TaskDialog.Show("RaltaTix", "Selecione ao menos um pavimento.");
                return;
            }

            // Caixas do modelo e dos vínculos (levadas ao modelo) dão a extensão em planta.
            var caixas = new FilteredElementCollector(_doc).WhereElementIsNotElementType().Where(e => !(e is View))
                .Select(e => e.get_BoundingBox(null)).Where(bb => bb != null).Select(bb => new Outline(bb.Min, bb.Max)).ToList();
            // Linked boxes are brought into host coordinates with the link's total transform;
            // links without a loaded document are skipped.
            foreach (var l in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                var linkDoc = l.GetLinkDocument();
                if (linkDoc == null) continue;
                foreach (var e in new FilteredElementCollector(linkDoc).WhereElementIsNotElementType())
                {
                    var bb = e.get_BoundingBox(null);
                    if (bb != null) caixas.Add(TransformBoxBBox(bb, l.GetTotalTransform()));
                }
            }
            // Without any bounding box there is no extent, so the method returns without a
            // message.
            if (caixas.Count == 0) return;

            // The offsets are in metres and are divided by 0.3048 to get feet. With levels at 0
            // and 10 ft and the defaults 0.5 and 3.0, Z runs from about −1.64 ft to about 19.84
            // ft.
            XYZ min = new XYZ(caixas.Min(c => c.MinimumPoint.X), caixas.Min(c => c.MinimumPoint.Y), nodes.Min(n => n.Elevation) - Config.LevelOffsetDown / 0.3048);
            XYZ max = new XYZ(caixas.Max(c => c.MaximumPoint.X), caixas.Max(c => c.MaximumPoint.Y), nodes.Max(n => n.Elevation) + Config.LevelOffsetUp / 0.3048);

            // An active 3D view is used whatever its name; otherwise the first non-template "3D
            // Artemis" view is used, with the name matched case-insensitively.
            var view3D = _uidoc.ActiveView as View3D ?? new FilteredElementCollector(_doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => v.Name.Equals("3D Artemis", StringComparison.OrdinalIgnoreCase) && !v.IsTemplate);
            using (Transaction t = new Transaction(_doc, "Isolar Pavimentos"))
            {
                t.Start();
                if (view3D == null)
                {
                    var type = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                    view3D = View3D.CreateIsometric(_doc, type.Id);
                    // If renaming fails, the new view keeps its default name.
                    try { view3D.Name = "3D Artemis"; } catch { }
                }
                // Temporary hide/isolate is turned off so that the section box alone decides what
                // is shown.
                if (view3D.IsTemporaryHideIsolateActive()) view3D.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                view3D.SetSectionBox(new BoundingBoxXYZ { Min = min, Max = max });
                t.Commit();
            }
            // The view is switched after the commit, because Revit does not allow changing the
            // active view while a transaction is open.
            if (_uidoc.ActiveView.Id != view3D.Id) _uidoc.ActiveView = view3D;
        }
    }
}
