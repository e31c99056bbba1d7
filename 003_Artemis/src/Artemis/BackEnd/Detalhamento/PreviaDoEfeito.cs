/*
 * Builds, in one pass before any step draws, the effect items for every tag type planned for the
 * current view and hands them to EfeitoTentativas.RegistrarPrevia. Preparar resolves the view and
 * derives the ordered type list from the view's steps. It then sweeps the pipes once, turning
 * near-vertical ones into columns and dropping ones too short on paper. For each type it picks a
 * tag symbol, samples up to MAX_POR_TIPO elements and turns each into an item whose candidate head
 * points come from CandidatasNoTubo or CandidatasEmVolta. LembrarSimbolo and SimboloDoTipo share a
 * lock-guarded dictionary keyed by document and type, so a remembered symbol wins later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using Artemis.FrontEnd.Shared;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>PRE-PASSADA do efeito Tentativas: monta, de uma vez, os itens de efeito de TODOS os
    /// tipos do plano da vista (uma varredura por tipo) e os registra em EfeitoTentativas, para que
    /// o efeito pisque desde o inicio, sem esperar cada etapa desenhar.</summary>
    public static class PreviaDoEfeito
    {
        /// <summary>
        /// Config flag read by Ativa; when it is unset the pre-pass counts as on.
        /// </summary>
        public const string CHAVE = "efeito_tentativas_previa";
        public const string MOTOR_FLUXO = "fluxo";
        /// <summary>
        /// Per-type cap; above it Espalhar picks evenly spread elements instead of the first ones.
        /// </summary>
        public const int MAX_POR_TIPO = 5000;
        /// <summary>
        /// Paper distance in millimetres between the element and a candidate head; Preparar
        /// converts it to model feet using the view scale.
        /// </summary>
        public const double DIST_MM = 6.0;
        /// <summary>
        /// Minimum paper length, in millimetres, that a pipe's projection on the view must have to
        /// get an item.
        /// </summary>
        public const double TUBO_MIN_MM = 4.0;

        /// <summary>
        /// True only when the effect itself is active and the config flag is not turned off.
        /// </summary>
        public static bool Ativa
        {
            get { return EfeitoTentativas.Ativo && CfgLeitura.LerBoolCfg(CHAVE, true); }
        }

        /// <summary>Os tipos cujo MOTOR a etapa usa. A etapa "sentido de fluxo" usa o motor de
        /// FLUXO; a etapa do motor "tubo" usa tambem o "fluxo". Qualquer outra etapa usa um motor so.</summary>
        public static List<string> TiposDaEtapa(string etapa)
        {
            var t = new List<string>();
            // A null or empty step contributes no type.
            if (string.IsNullOrEmpty(etapa)) return t;
            string e = etapa.ToLowerInvariant();
            // Lowercasing makes the match case-insensitive, and the early return means
            // PlanoTentativas is never asked about a flow-direction step.
            if (e.Contains("sentido de fluxo"))
            {
                t.Add(MOTOR_FLUXO);
                return t;
            }
            string m = PlanoTentativas.MotorDaEtapa(etapa);
            if (m != null) t.Add(m);
            // A step whose motor is "tubo" yields ["tubo", "fluxo"] in that order; Preparar later
            // feeds both from the same pipe list.
            if (m == "tubo") t.Add(MOTOR_FLUXO);
            return t;
        }

        /// <summary>Os tipos de TODO o plano da vista, na ORDEM em que aparecem, cada tipo uma vez.
        /// O fluxo so entra se o fluxo do tubo estiver ligado ou se alguma etapa for de sentido de fluxo.</summary>
        public static List<string> TiposDoPlano(IList<string> etapas, bool fluxoDoTubo)
        {
            var r = new List<string>();
            if (etapas == null) return r;
            // First pass: any flow-direction step anywhere forces "fluxo" in, whatever fluxoDoTubo
            // says.
            bool itensEmFluxo = false;
            foreach (string e in etapas)
                if (e != null && e.ToLowerInvariant().Contains("sentido de fluxo")) itensEmFluxo = true;
            // Example: if the steps yield [tubo, fluxo] and then [peca], the result is [tubo,
            // peca] with fluxoDoTubo false and no flow step, or [tubo, fluxo, peca] otherwise;
            // Contains keeps the first appearance.
            foreach (string e in etapas)
                foreach (string p in TiposDaEtapa(e))
                    if (p == MOTOR_FLUXO && !fluxoDoTubo && !itensEmFluxo) continue;
                    else if (!r.Contains(p)) r.Add(p);
            return r;
        }

        /// <summary>Candidatas a distancia d fora da caixa do item: cada aresta e depois cada canto
        /// (ate k delas).</summary>
        public static List<double[]> CandidatasEmVolta(double u, double v, double meiaU, double meiaV, double d, int k)
        {
            var r = new List<double[]>();
            // Example: meiaU=2, meiaV=1, d=0.5 gives a=2.5, b=1.5. With k=4 that is (u+2.5,v),
            // (u,v+1.5), (u-2.5,v), (u,v-1.5). Corners use (u±a, v±b), so each sits d beyond the
            // box corner along both axes.
            double a = Math.Max(0, meiaU) + d, b = Math.Max(0, meiaV) + d;
            double[][] dirs = new double[][]
            {
                new double[] { 1, 0 }, new double[] { 0, 1 }, new double[] { -1, 0 }, new double[] { 0, -1 },
                new double[] { 1, 1 }, new double[] { -1, 1 }, new double[] { -1, -1 }, new double[] { 1, -1 },
            };
            // k is clamped to 1..8, so k of zero or less still returns the right-hand candidate.
            int t = Math.Max(1, Math.Min(k, dirs.Length));
            for (int i = 0; i < t; i++) r.Add(new double[] { u + dirs[i][0] * a, v + dirs[i][1] * b });
            return r;
        }

        /// <summary>Candidatas ao longo do tubo: no meio, a 1/4 e a 3/4 do comprimento, cada uma
        /// deslocada d para um lado e para o outro da normal. Tubo sem comprimento cai em
        /// CandidatasEmVolta.</summary>
        public static List<double[]> CandidatasNoTubo(double u0, double v0, double u1, double v1, double d)
        {
            double du = u1 - u0, dv = v1 - v0;
            double len = Math.Sqrt(du * du + dv * dv);
            // A zero-length pipe falls back to the four edge candidates at distance d around its
            // start point.
            if (len < 1e-9) return CandidatasEmVolta(u0, v0, 0, 0, d, 4);
            du /= len;
            dv /= len;
            // The normal is the unit direction turned a quarter-turn counterclockwise in the view
            // plane.
            double nu = -dv, nv = du;
            // Flipping keeps nv >= 0 (and nu > 0 when nv is about 0), so the +1 offset lands on
            // the same side whichever end the pipe was drawn from.
            if (nv < 0 || (Math.Abs(nv) < 1e-12 && nu < 0)) { nu = -nu; nv = -nv; }
            var r = new List<double[]>();
            // Example: pipe (0,0)-(4,0), d=1 gives normal (0,1) and six points (2,1), (2,-1),
            // (1,1), (1,-1), (3,1), (3,-1): middle first, then the quarters.
            foreach (double t in new double[] { 0.5, 0.25, 0.75 })
                foreach (double sinal in new double[] { 1.0, -1.0 })
                    r.Add(new double[] { u0 + du * len * t + nu * d * sinal, v0 + dv * len * t + nv * d * sinal });
            return r;
        }

        /// <summary>Indices espalhados cobrindo [0..n) com ate max itens.</summary>
        public static List<int> Espalhar(int n, int max)
        {
            var r = new List<int>();
            // A non-positive count or limit yields an empty list.
            if (n <= 0 || max <= 0) return r;
            if (n <= max)
            {
                for (int i = 0; i < n; i++) r.Add(i);
                return r;
            }
            for (int i = 0; i < max; i++)
            {
                // The long product keeps i*n from overflowing int. Example: n=10, max=4 gives 0,
                // 2, 5, 7.
                int idx = (int)((long)i * n / max);
                if (r.Count == 0 || r[r.Count - 1] != idx) r.Add(idx);
            }
            return r;
        }

        /// <summary>Registra o ultimo simbolo que a etapa posicionou em cada tipo, por documento;
        /// SimboloDoTipo da prioridade a ele.</summary>
        public static void LembrarSimbolo(Document doc, string tipo, ElementId simbolo)
        {
            try
            {
                if (doc == null || string.IsNullOrEmpty(tipo) || simbolo == null) return;
                // Stores the id's numeric value under "documentKey|type"; a later call for the
                // same pair overwrites it, and any exception is swallowed.
                lock (_lk) { _ultimoSimbolo[ChaveDoc(doc) + "|" + tipo] = ElementIdCompat.ValorId(simbolo); }
            }
            catch { }
        }

        private static string ChaveDoc(Document doc)
        {
            // Saved documents are keyed by their lowercased path, unsaved ones by "titulo:" plus
            // the title. Any exception gives "?", which puts all such documents under one key.
            try { return string.IsNullOrEmpty(doc.PathName) ? "titulo:" + doc.Title : doc.PathName.ToLowerInvariant(); }
            catch { return "?"; }
        }

        /// <summary>Categoria do TAG de cada tipo (o que o leque do efeito desenha).</summary>
        public static BuiltInCategory CategoriaDaTag(string tipo)
        {
            // Any type other than peca, acessorio or conexao, including tubo, coluna and fluxo,
            // uses pipe tags.
            switch (tipo)
            {
                case "peca": return BuiltInCategory.OST_PlumbingFixtureTags; // -2005010
                case "acessorio": return BuiltInCategory.OST_PipeAccessoryTags; // -2008056
                case "conexao": return BuiltInCategory.OST_PipeFittingTags; // -2008060
                default: return BuiltInCategory.OST_PipeTags; // -2008047
            }
        }

        /// <summary>O simbolo de tag do tipo, em ordem: ultimo simbolo lembrado para o documento;
        /// simbolo de FAMILIA Artemis melhor pontuado da categoria; o tipo padrao da categoria;
        /// a melhor da categoria. Nao encontrado = null.</summary>
        public static ElementId SimboloDoTipo(Document doc, string tipo, out string origem)
        {
            origem = "-";
            BuiltInCategory cat = CategoriaDaTag(tipo);
            long lembrado;
            bool tem;
            // Only the dictionary read is under the lock; resolving the element happens outside
            // it.
            lock (_lk) { tem = _ultimoSimbolo.TryGetValue(ChaveDoc(doc) + "|" + tipo, out lembrado); }
            if (tem)
            {
                FamilySymbol bm = doc.GetElement(ElementIdCompat.DeId(lembrado)) as FamilySymbol;
                // A remembered symbol is reused only if it still resolves to a FamilySymbol whose
                // category is the type's tag category or the multi-category tag; otherwise scoring
                // runs.
                if (bm != null && bm.Category != null && (ElementIdCompat.ValorId(bm.Category.Id) == (long)cat
                    || ElementIdCompat.ValorId(bm.Category.Id) == (long)BuiltInCategory.OST_MultiCategoryTags))
                { origem = "o do motor (vista anterior)"; return bm.Id; }
            }
            FamilySymbol melhor = null;
            int sobre = -1;
            foreach (Element el in new FilteredElementCollector(doc).OfCategory(cat).OfClass(typeof(FamilySymbol)))
            {
                FamilySymbol s = el as FamilySymbol;
                if (s == null) continue;
                string fam = "", nome = "";
                try { fam = (s.FamilyName ?? "").ToUpperInvariant(); nome = (s.Name ?? "").ToUpperInvariant(); }
                catch { }
                // Example: for "fluxo", a family containing ARTEMIS with no COLUNA and a name
                // containing FLECHA scores 4+2+3 = 9.
                int score = 0;
                if (fam.Contains("ARTEMIS")) score += 4;
                bool temColuna = fam.Contains("COLUNA") || nome.Contains("COLUNA");
                if (tipo == "coluna") score += temColuna ? 3 : 0;
                else if (tipo == "tubo" || tipo == MOTOR_FLUXO) score += temColuna ? 0 : 2;
                if (tipo == MOTOR_FLUXO)
                    if (nome.Contains("↑") || nome.Contains("→") || nome.Contains("FLUXO") || nome.Contains("FLECHA")) score += 3;
                if (tipo == "tubo")
                    if (nome.Contains("Ø") || nome.Contains("DN")) score += 1;
                // sobre starts at -1, so the first symbol always becomes melhor; the strict >
                // keeps the earliest one among ties.
                if (score > sobre) { sobre = score; melhor = s; }
            }
            // A score of 4 needs ARTEMIS in the family name, except for fluxo, where a non-column
            // name with an arrow or flow marker reaches 2+3 = 5 on its own.
            if (melhor != null && sobre >= 4)
            { origem = "familia RaltaTix '" + melhor.FamilyName + " | " + melhor.Name + "'"; return melhor.Id; }
            try
            {
                // Second choice: the category's default tag type; exceptions here just fall
                // through.
                ElementId dft = doc.GetDefaultFamilyTypeId(new ElementId(cat));
                if (dft != null && dft != ElementId.InvalidElementId) { origem = "o padrao da categoria"; return dft; }
            }
            catch { }
            // Last resort: the best scorer even below 4.
            if (melhor != null) { origem = "a 1a da categoria '" + melhor.FamilyName + "'"; return melhor.Id; }
            return null;
        }

        /// <summary>A PRE-PASSADA comum a todo o plano — uma vez (itens de todos os tipos, simbolos,
        /// tempo no log).</summary>
        public static void Preparar(UIDocument uidoc)
        {
            // The elapsed time goes into the summary log line.
            Stopwatch sw = Stopwatch.StartNew();
            View vista = null;
            try
            {
                // Returns silently when there is no document or the pre-pass is off; the effect
                // then waits for each step.
                if (uidoc == null || !Ativa) return;
                vista = VistaDoLote.Resolver(uidoc);
                string jM;
                // The reason returned in jM is not used here.
                if (!EfeitoTentativas.PodeMostrar(uidoc, vista, out jM)) return;
                Document doc = uidoc.Document;
                var tipos = TiposDoPlano(EfeitoTentativas.EtapasDaVista, FluxoDoTuboLigado(vista));
                if (tipos.Count == 0) return;
                // Example at scale 50: d = 6*50/304.8 ≈ 0.98 ft of model space; at scale 100, dTub
                // ≈ 1.31 ft.
                double ftPorMm = Math.Max(1, vista.Scale), d = DIST_MM * ftPorMm / 304.8,
                    dTub = TUBO_MIN_MM * ftPorMm / 304.8;
                // Dot products with these axes give a model point's horizontal and vertical
                // position on the view.
                XYZ right = vista.RightDirection, up = vista.UpDirection;
                // The pipe sweep runs only when a pipe-based type (tubo, fluxo or coluna) is
                // planned.
                bool temFixacao = tipos.Contains("tubo") || tipos.Contains(MOTOR_FLUXO) || tipos.Contains("coluna");
                var tubosViaveis = new List<Element>();
                var colunasViaveis = new List<Element>();
                // UMA varredura dos tubos da vista: verticais viram colunas, curtos demais ficam de fora
                if (temFixacao)
                {
                    foreach (Element el in new FilteredElementCollector(doc, vista.Id).OfCategory(BuiltInCategory.OST_PipeCurves).WhereElementIsNotElementType())
                    {
                        LocationCurve lc = el.Location as LocationCurve;
                        if (lc == null || lc.Curve == null) continue;
                        XYZ p0 = lc.Curve.GetEndPoint(0), ax = lc.Curve.GetEndPoint(1) - p0;
                        double len = ax.GetLength();
                        if (len < 1e-9) continue;
                        // A pipe running more than 95% along Z becomes a column, regardless of its
                        // projected length.
                        if (Math.Abs(ax.Z) / len > 0.95) { colunasViaveis.Add(el); continue; }
                        double au = ax.DotProduct(right), av = ax.DotProduct(up);
                        // Pipes whose on-view length is shorter than dTub get no item.
                        if (Math.Sqrt(au * au + av * av) < dTub) continue;
                        tubosViaveis.Add(el);
                    }
                }
                var sb = new List<string>();
                foreach (string tipo in tipos)
                {
                    string origem;
                    ElementId sym = SimboloDoTipo(doc, tipo, out origem);
                    // A type with no tag symbol is logged with 0 items and registers nothing.
                    if (sym == null) { sb.Add(tipo + " 0 (sem simbolo de tag)"); continue; }
                    List<Element> elems;
                    // tubo and fluxo share the same list of viable pipes.
                    if (tipo == "tubo" || tipo == MOTOR_FLUXO) elems = tubosViaveis;
                    else if (tipo == "coluna") elems = colunasViaveis;
                    else
                    {
                        // The remaining types are collected from the view by their element
                        // category.
                        BuiltInCategory c = tipo == "peca" ? BuiltInCategory.OST_PlumbingFixtures
                            : tipo == "acessorio" ? BuiltInCategory.OST_PipeAccessory : BuiltInCategory.OST_PipeFitting;
                        elems = new List<Element>();
                        foreach (Element el in new FilteredElementCollector(doc, vista.Id).OfCategory(c).WhereElementIsNotElementType()) elems.Add(el);
                    }
                    var itens = new List<ItemTentativa>();
                    // Elements without a bounding box in the view yield null, so the item count
                    // can be lower than the sample.
                    foreach (int i in Espalhar(elems.Count, MAX_POR_TIPO))
                    {
                        ItemTentativa it = ItemDoElemento(elems[i], vista, tipo, sym, right, up, d);
                        if (it != null) itens.Add(it);
                    }
                    // Registered even when the list is empty.
                    EfeitoTentativas.RegistrarPrevia(tipo, itens);
                    // Each summary entry reads "type items of total (symbol: origin)".
                    sb.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} de {2} (simbolo: {3})", tipo, itens.Count, elems.Count, origem));
                }
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  [EFEITO] vista '{0}': PRE-PASSADA (D-364: todos os tipos piscam desde o inicio) | {1} | {2} ms | o leque de cada tipo pisca a vista inteira (pulso da VISTA, pisca-1810); "
                    + "sai quando a etapa do tipo acaba com as finais VISIVEIS",
                    vista.Name, string.Join("; ", sb), sw.ElapsedMilliseconds));
            }
            catch (Exception x)
            {
                string v = "?";
                try { v = vista != null ? vista.Name : "?"; } catch { }
                // Only the exception's type name is logged; reading the view name is guarded so
                // this line cannot throw.
                Log("  [EFEITO] vista '" + v + "': PRE-PASSADA falhou (" + x.GetType().Name + ") - os quadros seguem so com os motores que ja calcularam");
            }
        }

        private static ItemTentativa ItemDoElemento(Element e, View vista, string tipo, ElementId sym, XYZ dirU, XYZ dirV, double d)
        {
            BoundingBoxXYZ bb = null;
            try { bb = e.get_BoundingBox(vista); } catch { }
            // No bounding box in this view means no item.
            if (bb == null) return null;
            XYZ centro = (bb.Min + bb.Max) * 0.5;
            var lc = e.Location as LocationCurve;
            // Pipe types with a curve centre on the curve midpoint instead of the box centre.
            if ((tipo == "tubo" || tipo == MOTOR_FLUXO) && lc != null && lc.Curve != null)
            {
                XYZ ini = lc.Curve.GetEndPoint(0), fin = lc.Curve.GetEndPoint(1);
                centro = (ini + fin) * 0.5;
                List<double[]> d2 = CandidatasNoTubo(
                    ini.DotProduct(dirU), ini.DotProduct(dirV),
                    fin.DotProduct(dirU), fin.DotProduct(dirV), d);
                double cu = centro.DotProduct(dirU), cv = centro.DotProduct(dirV);
                var cand = new List<XYZ>();
                // Candidates are found in 2D view coordinates and then lifted back by adding the
                // offsets to the 3D centre, which keeps the centre's depth.
                foreach (double[] pr in d2) cand.Add(centro + dirU * (pr[0] - cu) + dirV * (pr[1] - cv));
                return Item(e, tipo, sym, cand);
            }
            // Half extents of the box measured along the view's right and up axes.
            double meiaU = Math.Abs((bb.Max - bb.Min).DotProduct(dirU)) * 0.5;
            double meiaV = Math.Abs((bb.Max - bb.Min).DotProduct(dirV)) * 0.5;
            // Columns are treated as points, so candidates sit exactly d from the centre.
            if (tipo == "coluna") { meiaU = 0; meiaV = 0; }
            // Eight candidates: the four sides, then the four corners.
            List<double[]> d3 = CandidatasEmVolta(0, 0, meiaU, meiaV, d, 8);
            var cand2 = new List<XYZ>();
            foreach (double[] pr in d3) cand2.Add(centro + dirU * pr[0] + dirV * pr[1]);
            return Item(e, tipo, sym, cand2);
        }

        /// <summary>Item de tentativa da PRE-PASSADA: Hospedeiro + Simbolo + Cabeca no k-esimo
        /// candidato, marcado DaPrevia com o seu Tipo.</summary>
        private static ItemTentativa Item(Element e, string tipo, ElementId sym, List<XYZ> pts)
        {
            // No candidates means no item.
            if (pts == null || pts.Count == 0) return null;
            return new ItemTentativa
            {
                Tamanho = pts.Count, IdxFinal = -1, Tipo = tipo, DaPrevia = true,
                Colocar = (int k) =>
                {
                    // An out-of-range k falls back to the first candidate rather than failing.
                    int i = (k >= 0 && k < pts.Count) ? k : 0;
                    return new ColocacaoTentativa { Hospedeiro = e, Simbolo = sym, Cabeca = pts[i], ComLeader = false };
                },
            };
        }
        /// <summary>O motor de FLUXO vai aos tubos? Ligado quando alguma sessao de tag de tubo cujo
        /// nome contem "fluxo" esta marcada nos tubos desta vista.</summary>
        private static bool FluxoDoTuboLigado(View vista)
        {
            try
            {
                // View kinds without a prefix never turn flow on.
                string pre = PrefixoDaVista(vista);
                if (pre == null) return false;
                int n;
                // A missing or non-numeric session total means flow stays off.
                if (!int.TryParse(ArtemisConfig.GetRaw("tag_tubo_sessao_total", "0"),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return false;
                // At most 100 sessions are scanned; keys use two digits, e.g. tag_tubo_sessao_03.
                for (int i = 0; i < n && i < 100; i++)
                {
                    string k = "tag_tubo_sessao_" + i.ToString("00", CultureInfo.InvariantCulture);
                    string nome = ArtemisConfig.GetRaw(k + "_nome", "") ?? "";
                    string id = ArtemisConfig.GetRaw(k + "_id", "") ?? "";
                    // Sessions with an empty id, or whose name does not contain "fluxo" ignoring
                    // case, are skipped.
                    if (id.Length == 0 || nome.ToLowerInvariant().IndexOf(MOTOR_FLUXO, StringComparison.Ordinal) < 0) continue;
                    // Checks the per-view flag, e.g. "det_pb_tubos_" plus the session id; the
                    // first true one wins.
                    if (CfgLeitura.LerBoolCfg(pre + "tubos_" + id, false)) return true;
                }
            }
            catch { }
            return false;
        }

        private static string PrefixoDaVista(View v)
        {
            if (v == null) return null;
            // View3D is tested first and ViewPlan last, so sections and elevations get their own
            // prefixes.
            if (v is View3D) return "det_3d_";
            if (v.ViewType == ViewType.Section) return "det_corte_";
            if (v.ViewType == ViewType.Elevation) return "det_elev_";
            if (v is ViewPlan) return "det_pb_";
            return null;
        }

        private static void Log(string s)
        {
            // Logging errors are swallowed so the caller never fails because of them.
            try { BatchLog.Log(s); }
            catch { }
        }

        /// <summary>
        /// Guards _ultimoSimbolo, which LembrarSimbolo writes and SimboloDoTipo reads.
        /// </summary>
        private static readonly object _lk = new object();
        /// <summary>
        /// Maps "documentKey|type" to the numeric id of the last symbol placed; comparison is
        /// ordinal and case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, long> _ultimoSimbolo = new Dictionary<string, long>(StringComparer.Ordinal);
    }
}
