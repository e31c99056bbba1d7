// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    /// <summary>Criação de elementos no documento em memória; conexões nascem ligadas aos conectores dados.</summary>
    public partial class Document
    {

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            return _doc.Adicionar(new FamilyInstance
            {
                Name = symbol?.Name ?? "", Symbol = symbol, TipoId = symbol?.Id ?? ElementId.InvalidElementId,
                Category = symbol?.Category, Location = new LocationPoint { Point = location }
            });
        }

        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2) => _Conexao("Luva", connector1, connector2);
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) => _Conexao("Joelho", connector1, connector2);

        /// <summary>A conexão fica no primeiro conector, de frente para fora da peça dona dele.</summary>
        private FamilyInstance _Conexao(string nome, Connector a, Connector b)
        {
            // O tipo vem das conexões carregadas (as "preferências de roteamento"): a primeira com o nome, senão a primeira
            var conexoes = _doc.Elementos.OfType<FamilySymbol>().Where(s => s.Category?.BuiltInCategory == BuiltInCategory.OST_PipeFitting).ToList();
            var simbolo = conexoes.FirstOrDefault(s => s.Name.Contains(nome)) ?? conexoes.FirstOrDefault()
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Nenhuma conexão carregada para " + nome + ".");
            var fi = NewFamilyInstance(a.Origin, simbolo, StructuralType.NonStructural);
            if (a.Owner?.Location is LocationCurve lc) fi.FacingOrientation = (a.Origin - lc.Curve.GetEndPoint(1 - a.Id)).Normalize();
            Connector ca = new Connector(fi, 0, a.Origin), cb = new Connector(fi, 1, b.Origin);
            fi.MEPModel = new MEPModel { ConnectorManager = new ConnectorManager(ca, cb) };
            ca.ConnectTo(a); cb.ConnectTo(b);
            return fi;
        }
    }
}
