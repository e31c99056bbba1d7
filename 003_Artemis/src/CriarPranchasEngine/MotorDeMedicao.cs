using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>Um retângulo medido, em milímetros.</summary>
    public struct RetMm
    {
        public double X0, Y0, X1, Y1;
        public string Nome;
        public double W { get { return X1 - X0; } }
        public double H { get { return Y1 - Y0; } }
        public RetMm(double x0, double y0, double x1, double y1, string nome = null)
        {
            // Corners are normalised, so W and H are never negative whatever order the points come
            // in.
            X0 = Math.Min(x0, x1); Y0 = Math.Min(y0, y1);
            X1 = Math.Max(x0, x1); Y1 = Math.Max(y0, y1);
            Nome = nome;
        }
        public override string ToString()
        {
            return Nome + " " + X0.ToString("0") + ".." + X1.ToString("0") + " x " + Y0.ToString("0") + ".." + Y1.ToString("0");
        }
    }

    /// <summary>Área útil real da FOLHA do papel, em milímetros de papel (canto inferior esquerdo como origem, x à direita, y para cima).</summary>
    public struct AreaUtilFolha
    {
        public double FolhaW, FolhaH;   // tamanho físico da folha do papel (mm)
        public double Esq, Dir, Sup, Inf; // o que sobra de cada lado (mm)
        public bool CarimboConsiderado; // a área foi cortada para ficar fora do carimbo
        public string Fonte;            // como a área foi obtida ("sem a coluna do carimbo", "sem a faixa do carimbo"...)
        public List<RetMm> Ocupado;     // o que foi tratado como reservado, em milímetros de papel
        public const double FOLGA_MM = 5.0; // folga a respeitar ao lado do carimbo
        private const double MIN_INVASAO_MM = 5.0; // só conta como obstáculo o que invade a área interna ao menos isto

        public double XMm { get { return Esq; } }
        public double YMm { get { return Inf; } }
        /// <summary>
        /// Never below 1 mm, even when the margins together exceed the sheet.
        /// </summary>
        public double WMm { get { return Math.Max(1, FolhaW - Esq - Dir); } }
        public double HMm { get { return Math.Max(1, FolhaH - Sup - Inf); } }
        public bool Valida { get { return FolhaW > 0 && FolhaH > 0; } }

        /// <summary>Monta a área útil de uma folha: parte das margens do layout e, se o que está ocupado invade essa área,
        /// tenta cortar fora a coluna do carimbo (à direita), a faixa do carimbo (embaixo) ou as duas juntas. Entre os cortes
        /// que deixam a área livre de obstáculos e com mais de 50 mm em cada lado, ganha o de maior área. Se nenhum serve,
        /// ficam as margens do layout.</summary>
        public static AreaUtilFolha De(double folhaW, double folhaH, double mEsq, double mDir, double mSup, double mInf, IList<RetMm> ocupado)
        {
            var r = new AreaUtilFolha {
                FolhaW = folhaW, FolhaH = folhaH,
                Esq = Math.Max(0, mEsq), Dir = Math.Max(0, mDir), Sup = Math.Max(0, mSup), Inf = Math.Max(0, mInf),
                Fonte = "margens do layout", Ocupado = new List<RetMm>()
            };
            // Without a usable size or any occupied boxes, the layout margins stand as given, with
            // negatives clamped to zero.
            if (folhaW <= 0 || folhaH <= 0 || ocupado == null || ocupado.Count == 0) return r;

            var interna = new RetMm(r.Esq, r.Inf, folhaW - r.Dir, folhaH - r.Sup);
            var obst = new List<RetMm>();
            // Only boxes reaching at least MIN_INVASAO_MM into the margin rectangle count; a box
            // brushing the margin by 2 mm is ignored.
            foreach (var o in ocupado) if (_Invasao(o, interna) >= MIN_INVASAO_MM) obst.Add(o);
            r.Ocupado = obst;
            if (obst.Count == 0)
            {
                r.Fonte = "margens do layout (carimbo fora da area)";
                return r;
            }

            // Obstacles are split by centre: a centre right of the sheet's middle counts as the
            // title-block column, a centre below the middle counts as the strip; one obstacle can
            // fall in both.
            var coluna = obst.Where(o => (o.X0 + o.X1) / 2 > folhaW / 2).ToList();
            var faixa = obst.Where(o => (o.Y0 + o.Y1) / 2 < folhaH / 2).ToList();

            // The cut sits FOLGA_MM outside the nearest obstacle edge. Example: column starting at
            // x=390 gives colunaX=385.
            double colunaX = coluna.Count > 0 ? coluna.Min(o => o.X0) - FOLGA_MM : interna.X1;
            double faixaY = faixa.Count > 0 ? faixa.Max(o => o.Y1) + FOLGA_MM : interna.Y0;

            var candidatas = new List<KeyValuePair<string, RetMm>>();
            if (coluna.Count > 0) candidatas.Add(new KeyValuePair<string, RetMm>("coluna do carimbo", new RetMm(interna.X0, interna.Y0, Math.Min(interna.X1, colunaX), interna.Y1)));
            if (faixa.Count > 0) candidatas.Add(new KeyValuePair<string, RetMm>("faixa do carimbo", new RetMm(interna.X0, Math.Max(interna.Y0, faixaY), interna.X1, interna.Y1)));
            if (coluna.Count > 0 && faixa.Count > 0) candidatas.Add(new KeyValuePair<string, RetMm>("coluna e faixa do carimbo", new RetMm(interna.X0, Math.Max(interna.Y0, faixaY), Math.Min(interna.X1, colunaX), interna.Y1)));

            // A candidate is kept only if every obstacle overlaps it by less than 1 mm and both
            // sides exceed 50 mm; the largest area wins, so a combined cut wins only when nothing
            // smaller is clear.
            var viaveis = candidatas
                .Where(c => c.Value.W > 50 && c.Value.H > 50 && obst.All(o => _Invasao(o, c.Value) < 1))
                .OrderByDescending(c => c.Value.W * c.Value.H)
                .ToList();
            if (viaveis.Count == 0)
            {
                r.Fonte = "margens do layout (o carimbo ocupa a folha de um jeito que nao da para cortar em coluna/faixa)";
                return r;
            }

            var escolhida = viaveis[0].Value;
            // Margins are rewritten from the chosen rectangle, so WMm and HMm then give its exact
            // size.
            r.Esq = escolhida.X0; r.Inf = escolhida.Y0;
            r.Dir = folhaW - escolhida.X1; r.Sup = folhaH - escolhida.Y1;
            r.CarimboConsiderado = true;
            r.Fonte = "sem a " + viaveis[0].Key + " (" + ((folhaW - r.Dir)).ToString("0") + " mm)";
            if (viaveis[0].Key == "faixa do carimbo")
                r.Fonte = "sem a faixa do carimbo (acima de " + r.Inf.ToString("0") + " mm)";
            return r;
        }

        /// <summary>
        /// Overlap depth is the smaller side of the intersection, so a long thin sliver counts by
        /// its thickness. Example: a 100 x 3 mm overlap gives 3. Zero when there is no overlap.
        /// </summary>
        private static double _Invasao(RetMm o, RetMm r)
        {
            double iw = Math.Min(o.X1, r.X1) - Math.Max(o.X0, r.X0);
            double ih = Math.Min(o.Y1, r.Y1) - Math.Max(o.Y0, r.Y0);
            if (iw <= 0 || ih <= 0) return 0;
            return Math.Min(iw, ih);
        }

        public override string ToString()
        {
            return "area util x " + XMm.ToString("0") + ".." + (XMm + WMm).ToString("0")
                 + " y " + YMm.ToString("0") + ".." + (YMm + HMm).ToString("0") + " mm (" + Fonte + ")";
        }
    }

    /// <summary>Mede o carimbo das folhas, em milímetros de papel: a caixa de cada subcomponente da instância do
    /// carimbo, vista na prancha onde ela está. Fica em cache por tipo de carimbo.</summary>
    public static class MedidorDeCarimbo
    {
        private const double FT_MM = 304.8;
        /// <summary>
        /// Keyed by the title-block type id and never invalidated on its own; LimparCache must be
        /// called when the family or sheets change. Only successful measurements are stored, so a
        /// failed lookup is retried next time.
        /// </summary>
        private static readonly Dictionary<long, List<RetMm>> _cache = new Dictionary<long, List<RetMm>>();

        public static void LimparCache()
        {
            _cache.Clear();
        }

        /// <summary>Os retângulos do carimbo do tipo dado, em milímetros de papel (origem no canto inferior esquerdo da folha). null se não der pra saber (nada do tipo na pasta).</summary>
        public static List<RetMm> Ocupacao(Document doc, ElementId tipoId, ElementId sheetIdPreferida = null)
        {
            if (doc == null || tipoId == null) return null;
            long key;
            try { key = ElementIdCompat.ValorId(tipoId); } catch { return null; }
            if (key < 0) return null;
            List<RetMm> cache;
            if (_cache.TryGetValue(key, out cache)) return cache;

            List<RetMm> r = null;
            try
            {
                FamilyInstance fi = null;
                // The preferred sheet is searched first; otherwise any instance of the type placed
                // on a sheet is used, so the measurement holds for every sheet with that type only
                // if the title block sits at the same place on all of them.
                if (sheetIdPreferida != null && sheetIdPreferida != ElementId.InvalidElementId)
                    fi = new FilteredElementCollector(doc, sheetIdPreferida).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().OfType<FamilyInstance>()
                            .FirstOrDefault(i => ElementIdCompat.ValorId(i.GetTypeId()) == key);
                if (fi == null)
                    fi = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().OfType<FamilyInstance>()
                            .FirstOrDefault(i => ElementIdCompat.ValorId(i.GetTypeId()) == key && doc.GetElement(i.OwnerViewId) is ViewSheet);
                if (fi != null) r = DaInstancia(doc, fi);
            }
            catch { r = null; }
            if (r != null) _cache[key] = r;
            return r;
        }

        /// <summary>Os retângulos dos subcomponentes de uma instância de carimbo, na vista onde ela está. Lista vazia se a instância não está numa vista.</summary>
        public static List<RetMm> DaInstancia(Document doc, FamilyInstance inst)
        {
            var ret = new List<RetMm>();
            var vista = doc.GetElement(inst.OwnerViewId) as View;
            if (vista == null) return ret;
            var fm = MedidorDeFolha.MedirInstancia(doc, vista.Id);
            // Boxes are shifted by the measured sheet origin so they read from the paper's
            // lower-left corner; with no origin measured they stay in view coordinates.
            double ox = fm != null && fm.OrigemMedida ? fm.OrigemXMm : 0, oy = fm != null && fm.OrigemMedida ? fm.OrigemYMm : 0;
            foreach (ElementId cid in inst.GetSubComponentIds())
            {
                try
                {
                    var el = doc.GetElement(cid);
                    var b = el?.get_BoundingBox(vista);
                    if (b == null) continue;
                    var fi = el as FamilyInstance;
                    string nome = fi != null && fi.Symbol != null ? fi.Symbol.FamilyName : el.Name;
                    // Revit internal units are feet; 304.8 turns them into millimetres, e.g. 0.5
                    // ft gives 152.4 mm.
                    var rt = new RetMm(b.Min.X * FT_MM - ox, b.Min.Y * FT_MM - oy, b.Max.X * FT_MM - ox, b.Max.Y * FT_MM - oy, nome);
                    // Degenerate subcomponents under 1 mm on a side are dropped so they cannot
                    // become obstacles.
                    if (rt.W < 1 || rt.H < 1) continue;
                    ret.Add(rt);
                }
                catch { }
            }
            return ret;
        }
    }
}
