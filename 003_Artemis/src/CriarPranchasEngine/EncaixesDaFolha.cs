using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>
    /// As linhas de encaixe da folha (os trilhos do carimbo onde um elo pode encostar), em mm
    /// com origem no carimbo. Fonte é o arquivo da imagem quando vieram de lá; nulo quando vieram
    /// do modelo.
    /// </summary>
    public sealed class EncaixesDaFolha
    {
        public long TipoCarimboId = -1;
        public List<LinhaDeEncaixe> Linhas = new List<LinhaDeEncaixe>();
        public string Fonte;
        public long Ms;
    }

    /// <summary>Uma linha de encaixe: as pontas (0 e 1) e o meio (qualquer outro ponto).</summary>
    public sealed class LinhaDeEncaixe
    {
        public int Indice;
        public string Origem = "modelo";    // "modelo" | "imagem"
        public double X0, Y0, X1, Y1;
        public double PX(int ponto) => ponto == 0 ? X0 : ponto == 1 ? X1 : (X0 + X1) / 2;
        public double PY(int ponto) => ponto == 0 ? Y0 : ponto == 1 ? Y1 : (Y0 + Y1) / 2;
    }

    public static class LeitorDeEncaixes
    {
        const double MM = 304.8;

        /// <summary>
        /// As linhas retas de detalhe da folha, com o tipo do carimbo; a origem é a do carimbo
        /// medido (<see cref="MedidorDeFolha.MedirInstancia"/>).
        /// </summary>
        public static EncaixesDaFolha Ler(Document doc, long sheetId)
        {
            var sw = Stopwatch.StartNew();
            var r = new EncaixesDaFolha();
            var id = ElementIdCompat.DeId(sheetId);
            var car = new FilteredElementCollector(doc, id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType()
                .FirstOrDefault(e => e.OwnerViewId == id);
            if (car != null) r.TipoCarimboId = ElementIdCompat.ValorId(car.GetTypeId());
            double ox = 0, oy = 0;
            var med = MedidorDeFolha.MedirInstancia(doc, id);
            if (med != null && med.OrigemMedida) { ox = med.OrigemXMm; oy = med.OrigemYMm; }
            foreach (var ce in new FilteredElementCollector(doc, id).OfClass(typeof(CurveElement)).Cast<CurveElement>())
            {
                if (ce.OwnerViewId != id || !(ce.GeometryCurve is Line ln)) continue;
                XYZ a = ln.GetEndPoint(0), b = ln.GetEndPoint(1);
                r.Linhas.Add(new LinhaDeEncaixe
                {
                    Indice = r.Linhas.Count, X0 = a.X * MM - ox, Y0 = a.Y * MM - oy, X1 = b.X * MM - ox, Y1 = b.Y * MM - oy,
                });
            }
            r.Ms = sw.ElapsedMilliseconds;
            return r;
        }
    }
}
