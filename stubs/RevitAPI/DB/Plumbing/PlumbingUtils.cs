// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB.Plumbing
{
    public static partial class PlumbingUtils
    {
        /// <summary>Parte o tubo no ponto: o original fica de ponta 0 ao ponto, o novo (devolvido) do ponto à ponta 1,
        /// levando as ligações dessa ponta; os dois não ficam ligados entre si.</summary>
        public static ElementId BreakCurve(Document document, ElementId pipeId, XYZ ptBreak)
        {
            var tubo = document.GetElement(pipeId) as Pipe;
            var lc = tubo?.Location as LocationCurve;
            if (lc == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Elemento não é um tubo.");
            XYZ p0 = lc.Curve.GetEndPoint(0), p1 = lc.Curve.GetEndPoint(1);
            var novo = document.Adicionar(new Pipe
            {
                Name = tubo.Name, Category = tubo.Category, TipoId = tubo.TipoId, LevelId = tubo.LevelId,
                Diameter = tubo.Diameter, MEPSystem = tubo.MEPSystem,
                Location = new LocationCurve { Curve = Line.CreateBound(ptBreak, p1) }
            });
            foreach (var p in tubo.ParametrosLista) novo.DefinirParametro(p.Definition.Name, p.StorageType, p.BuiltIn).CopiarValor(p);
            Connector fim = tubo.ConnectorManager.Lookup(1), fimNovo = novo.ConnectorManager.Lookup(1);
            foreach (var c in fim.AllRefs) { fim.DisconnectFrom(c); fimNovo.ConnectTo(c); }
            lc.Curve = Line.CreateBound(p0, ptBreak);
            return novo.Id;
        }
    }
}
