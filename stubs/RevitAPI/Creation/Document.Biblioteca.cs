// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        /// <summary>Agrupa os elementos: a origem do grupo é o centro da base da caixa dos membros.</summary>
        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            _doc._ExigirTransacao();
            var membros = elementIds.Select(_doc.GetElement).Where(e => e != null).ToList();
            if (membros.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("Grupo sem elementos.");
            var pts = membros.SelectMany(_Pontos).ToList();
            var origem = pts.Count == 0 ? XYZ.Zero
                : new XYZ((pts.Min(p => p.X) + pts.Max(p => p.X)) / 2, (pts.Min(p => p.Y) + pts.Max(p => p.Y)) / 2, pts.Min(p => p.Z));
            var gt = _doc.Adicionar(new GroupType { Name = "Grupo " + (_doc.Elementos.OfType<GroupType>().Count() + 1) });
            var paraOrigem = Transform.CreateTranslation(-origem);
            foreach (var m in membros) gt.Membros.Add(ElementTransformUtils.Copiar(m, paraOrigem));
            var g = _doc.Adicionar(new Group { GroupType = gt, TipoId = gt.Id, Name = gt.Name, Location = new LocationPoint { Point = origem } });
            foreach (var m in membros) m.GroupId = g.Id;
            return g;
        }

        /// <summary>Uma cópia nova da definição do tipo, com a origem no ponto.</summary>
        public Group PlaceGroup(XYZ location, GroupType groupType)
        {
            _doc._ExigirTransacao();
            var g = _doc.Adicionar(new Group { GroupType = groupType, TipoId = groupType.Id, Name = groupType.Name, Location = new LocationPoint { Point = location } });
            var t = Transform.CreateTranslation(location);
            foreach (var m in groupType.Membros) _doc.Adicionar(ElementTransformUtils.Copiar(m, t)).GroupId = g.Id;
            return g;
        }

        private static IEnumerable<XYZ> _Pontos(Element e)
        {
            if (e.Caixa != null) { yield return e.Caixa.Min; yield return e.Caixa.Max; }
            else if (e.Location is LocationPoint lp) yield return lp.Point;
        }
    }
}
