using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace ProdutividadeArtemis.BuchaLatao
{
    public class BuchaConfig
    {
        public ElementId TipoBuchaId;
        public bool AjustarSentidoExistentes = true;
    }

    public class ResultadoBucha
    {
        public int BuchasInseridas;
        public int BuchasReorientadas;
        public List<string> Avisos = new List<string>();
    }

    /// <summary>Bucha de latão em cada ponta livre de tubo (os últimos pontos da tubulação), de frente para
    /// fora do tubo; as que já estão numa ponta são viradas para fora. A transação fica a cargo de quem chama.</summary>
    public static class BuchaLatraoAction
    {
        const double TOL = 0.05;   // ~15 mm: bucha já posta nesta ponta

        public static ResultadoBucha Executar(Document doc, BuchaConfig cfg)
        {
            var r = new ResultadoBucha();
            var simbolo = doc.GetElement(cfg.TipoBuchaId) as FamilySymbol;
            if (simbolo == null) { r.Avisos.Add("Tipo de bucha nao encontrado no projeto."); return r; }
            if (!simbolo.IsActive) simbolo.Activate();

            var existentes = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(fi => fi.GetTypeId() == cfg.TipoBuchaId).ToList();
            foreach (Pipe tubo in new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>().ToList())
                foreach (Connector c in tubo.ConnectorManager.Connectors)
                {
                    if (c.IsConnected) continue;
                    // Para fora do tubo: da outra ponta para esta
                    XYZ fora = (c.Origin - tubo.ConnectorManager.Connectors.First(o => o != c).Origin).Normalize();
                    var bucha = existentes.FirstOrDefault(b => (b.Location as LocationPoint)?.Point.DistanceTo(c.Origin) < TOL);
                    if (bucha == null)
                    {
                        bucha = doc.Create.NewFamilyInstance(c.Origin, simbolo, StructuralType.NonStructural);
                        _VirarParaFora(doc, bucha, fora);
                        r.BuchasInseridas++;
                    }
                    else if (cfg.AjustarSentidoExistentes && _VirarParaFora(doc, bucha, fora))
                        r.BuchasReorientadas++;
                }
            return r;
        }

        /// <summary>Gira a bucha em torno da vertical pelo seu ponto até ficar de frente para fora; num tubo vertical o giro
        /// não muda a frente, e ela só é virada quando está de frente para dentro. Diz se a bucha mudou.</summary>
        static bool _VirarParaFora(Document doc, FamilyInstance bucha, XYZ fora)
        {
            XYZ f = bucha.FacingOrientation, p = ((LocationPoint)bucha.Location).Point;
            if (Math.Abs(fora.Z) > 1 - 1e-9) return f.DotProduct(fora) < 0 && bucha.flipFacing();
            double giro = Math.Atan2(fora.Y, fora.X) - Math.Atan2(f.Y, f.X);
            if (Math.Abs(Math.Sin(giro / 2)) < 1e-6) return false;
            ElementTransformUtils.RotateElement(doc, bucha.Id, Line.CreateUnbound(p, XYZ.BasisZ), giro);
            return true;
        }
    }
}
