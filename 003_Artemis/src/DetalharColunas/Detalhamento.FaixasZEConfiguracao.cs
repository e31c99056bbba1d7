using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.Attributes;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Writes every parameter of el to log for diagnosis. Each As* accessor is tried separately
        /// so a wrong storage type leaves "-" instead of dropping the line; a failure on one
        /// parameter logs its index and the loop continues.
        /// </summary>
        private static void DumparTodosParams(Element el, string rotulo, Action<string> log)
        {
            int i = 0;
            try
            {
                foreach (Parameter p in el.Parameters)
                {
                    i++;
                    try
                    {
                        string name = p.Definition?.Name ?? "(null)";
                        string bipName = "";
                        string guidStr = "";
                        if (p.Definition is InternalDefinition id) bipName = id.BuiltInParameter.ToString();
                        // GUID is read only for external (shared) definitions; a throw there
                        // leaves the field empty.
                        try { if (p.Definition is ExternalDefinition ed) guidStr = ed.GUID.ToString(); } catch { }
                        
                        string isrd = "-", isri = "-", asStr = "-", idVal = "-", vs = "-";
                        try { isrd = p.AsDouble().ToString("R"); } catch { }
                        try { isri = p.AsInteger().ToString(); } catch { }
                        try { asStr = p.AsString() ?? "(null)"; } catch { }
                        try { ElementId v = p.AsElementId(); idVal = v != null ? ElementIdCompat.ValorId(v).ToString() : "(null)"; } catch { }
                        try { vs = p.AsValueString() ?? "(null)"; } catch { }

                        log($"        [{rotulo}] '{name}' bip={bipName} guid={guidStr} StorageType={p.StorageType}\n" +
                            $"             AsDouble={isrd}  AsInteger={isri}  AsString='{asStr}'\n" +
                            $"             AsElementId={idVal}  AsValueString='{vs}'\n" +
                            $"             HasValue={p.HasValue}  ReadOnly={p.IsReadOnly}  IsShared={p.IsShared}\n");
                    }
                    catch (Exception ex) { log($"        [{rotulo}] param #{i} excecao: {ex.Message}\n"); }
                }
                // i counts parameters visited, including ones whose line failed.
                log($"      --- {i} params lidos ({rotulo}) ---\n");
            }
            catch (Exception ex) { log($"      DumparTodosParams ({rotulo}) falhou geral: {ex.Message}\n"); }
        }
        /// <summary>
        /// Z in feet from an element's level parameter plus its offset parameter. Returns null when
        /// either parameter is missing, the level is Unlimited or cannot be resolved, or any API
        /// call throws.
        /// </summary>
        private double? LerZViaParametros(Element el, BuiltInParameter bipLevel, BuiltInParameter bipOffset, ViewPlan vp)
        {
            try
            {
                Parameter pLevel = el.get_Parameter(bipLevel);
                Parameter pOffset = el.get_Parameter(bipOffset);
                if (pLevel == null || pOffset == null) return null;
                ElementId idLevel = pLevel.AsElementId();
                double offset = pOffset.AsDouble();
                if (idLevel == null) return null;

                // Tratar sentinelas Revit Current / LevelAbove / LevelBelow /
                // Unlimited.
                if (idLevel == PlanViewRange.Unlimited) return null;
                Level lvlResolvido = null;
                // The Current, LevelAbove and LevelBelow sentinels are relative to the view's
                // GenLevel, so they are resolved against it rather than looked up in the document.
                if (idLevel == PlanViewRange.Current) lvlResolvido = vp.GenLevel;
                else if (idLevel == PlanViewRange.LevelAbove) lvlResolvido = ObterLevelAcima(vp.GenLevel);
                else if (idLevel == PlanViewRange.LevelBelow) lvlResolvido = ObterLevelAbaixo(vp.GenLevel);
                else lvlResolvido = _doc.GetElement(idLevel) as Level;
                if (lvlResolvido == null) return null;
                return lvlResolvido.Elevation + offset;
            }
            catch { return null; }
        }

        /// <summary>Resolve um plano do PlanViewRange em Z absoluto:
        /// Level.Elevation + range.GetOffset(plano). Trata sentinelas
        /// Current/LevelAbove/LevelBelow; Unlimited ou nivel nao resolvido → null.</summary>
        private double? ResolverZPlano(PlanViewRange range, PlanViewPlane plano, ViewPlan vp)
        {
            try
            {
                ElementId idLevel = range.GetLevelId(plano);
                double offset = range.GetOffset(plano);
                if (idLevel == PlanViewRange.Unlimited) return null;
                Level lvlResolvido = null;
                if (idLevel == PlanViewRange.Current) lvlResolvido = vp.GenLevel;
                else if (idLevel == PlanViewRange.LevelAbove) lvlResolvido = ObterLevelAcima(vp.GenLevel);
                else if (idLevel == PlanViewRange.LevelBelow) lvlResolvido = ObterLevelAbaixo(vp.GenLevel);
                else lvlResolvido = _doc.GetElement(idLevel) as Level;
                if (lvlResolvido == null) return null;
                return lvlResolvido.Elevation + offset;
            }
            catch { return null; }
        }

        /// <summary>Procura o Level imediatamente ACIMA (maior Z) do informado.
        /// Null se for o maior.</summary>
        private Level ObterLevelAcima(Level atual)
        {
            if (atual == null) return null;
            try
            {
                Level melhor = null;
                foreach (Level lv in new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>())
                {
                    // The 1e-6 ft margin skips the current level and any level at the same
                    // elevation, so the result is strictly higher.
                    if (lv.Elevation <= atual.Elevation + 1e-6) continue;
                    if (melhor == null || lv.Elevation < melhor.Elevation) melhor = lv;
                }
                return melhor;
            }
            catch { return null; }
        }

        /// <summary>Procura o Level imediatamente ABAIXO (menor Z) do informado.
        /// Null se for o menor.</summary>
        private Level ObterLevelAbaixo(Level atual)
        {
            if (atual == null) return null;
            try
            {
                Level melhor = null;
                foreach (Level lv in new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>())
                {
                    // Same margin as ObterLevelAcima, so the result is strictly lower.
                    if (lv.Elevation >= atual.Elevation - 1e-6) continue;
                    if (melhor == null || lv.Elevation > melhor.Elevation) melhor = lv;
                }
                return melhor;
            }
            catch { return null; }
        }

        /// <summary>
        /// Faixa Z (topo, bot) efetiva em XY do ponto. Se o ponto cai em alguma
        /// PlanRegion da view, retorna a faixa DESSA region. Se nao cai em
        /// nenhuma, usa _planZMax/_planZMin (sem valor = +/-infinito).
        /// </summary>
        private (double topo, double bot) FaixaZEfetivaEm(XYZ pt)
        {
            var r = FaixaZEfetivaEmComOrigem(pt);
            return (r.topo, r.bot);
        }

        /// Igual a <see cref="FaixaZEfetivaEm"/>, mas devolve tambem QUAL PlanRegion
        /// deu a faixa (Id) — -1 = fora de todas.
        private (double topo, double bot, long planregionId) FaixaZEfetivaEmComOrigem(XYZ pt)
        {
            // The first region containing the point wins, so with overlapping regions the order of
            // _planRegions decides the range.
            foreach (var pr in _planRegions)
            {
                if (pr.Boundary == null) continue;
                if (PontoDentroDePlanRegion(pr.Boundary, pt))
                    return (pr.ZTop, pr.ZBot, pr.Id);
            }
            // Outside every region the view's own range applies; a missing limit becomes an
            // infinity so the Z comparison in ConectorVisivel always passes on that side.
            return (_planZMax ?? double.PositiveInfinity,
                    _planZMin ?? double.NegativeInfinity, -1L);
        }

        /// <summary>
        /// Indica se a faixa da PlanRegion de Id prId foi lida. -1 (fora de
        /// todas) ou prId desconhecido → true.
        /// </summary>
        private bool FaixaDaPlanRegionLida(long prId)
        {
            // Negative ids mean the point came from the view range rather than a region, so
            // nothing needs to be checked and true is returned.
            if (prId < 0) return true;
            foreach (var pr in _planRegions)
            {
                if (pr.Id == prId) return pr.FaixaLida;
            }
            // An id not found in _planRegions is also treated as read.
            return true;
        }

        /// <summary>Ponto dentro da faixa Z efetiva da planta. So na
        /// planta; nao-planta sempre visivel.</summary>
        private bool ConectorVisivel(XYZ pt)
        {
            if (!_ehPlanta) return true;
            var (topo, bot) = FaixaZEfetivaEm(pt);
            // The 1e-4 ft tolerance keeps points lying exactly on the cut or bottom plane visible
            // despite rounding.
            return pt.Z <= topo + 1e-4 && pt.Z >= bot - 1e-4;
        }

        /// <summary>Ponto-em-região em XY: o ponto esta dentro se cair num
        /// número ímpar dos CurveLoops do contorno.</summary>
        private static bool PontoDentroDePlanRegion(IList<CurveLoop> loops, XYZ pt)
        {
            int contornos = 0;
            foreach (var loop in loops)
            {
                if (loop == null) continue;
                if (PontoDentroDeCurveLoopXY(loop, pt)) contornos++;
            }
            // A point inside an outer loop and also inside a hole loop counts 2, which is even, so
            // it falls outside.
            return (contornos % 2) == 1; // ímpar = dentro
        }

        private static bool PontoDentroDeCurveLoopXY(CurveLoop loop, XYZ pt)
        {
            try
            {
                int cruz = 0;
                foreach (Curve c in loop)
                {
                    // Lines use just their two endpoints; arcs and other curves are tessellated
                    // into a polyline, so membership near a curved edge follows the tessellation.
                    var pts = (c is Line)
                        ? (IList<XYZ>)new[] { c.GetEndPoint(0), c.GetEndPoint(1) }
                        : c.Tessellate();
                    for (int i = 0; i < pts.Count - 1; i++)
                    {
                        var a = pts[i]; var b = pts[i + 1];
                        // Crossing test in XY: an edge counts only when its endpoints lie strictly
                        // on opposite sides of the point's Y, so a vertex exactly at pt.Y is
                        // counted once, not twice, across its two edges.
                        bool aba = a.Y > pt.Y, abb = b.Y > pt.Y;
                        if (aba == abb) continue;
                        double dy = b.Y - a.Y;
                        if (Math.Abs(dy) < 1e-12) continue;
                        // X where the edge meets the horizontal through pt; a crossing counts only
                        // to the right of pt. Example: a=(0,0), b=(2,4), pt=(0.5,2) gives x=1, so
                        // this edge counts.
                        double x = a.X + (pt.Y - a.Y) / dy * (b.X - a.X);
                        if (x > pt.X) cruz++;
                    }
                }
                return (cruz % 2) == 1;
            }
            catch { return false; }
        }

        private static double? MenorZ(double? a, double? b)
        {
            // Either value missing makes the result missing; unlike LimiteInferiorEfetivo, no side
            // is preferred.
            if (!a.HasValue || !b.HasValue) return null;
            return Math.Min(a.Value, b.Value);
        }

        /// <summary>
        /// Lower limit from the bottom plane and the view depth: null only when both are missing,
        /// otherwise the lower of those present. Example: 3.0 and 2.5 give 2.5.
        /// </summary>
        private static double? LimiteInferiorEfetivo(double? zInferior, double? zProfundidade)
        {
            if (!zInferior.HasValue && !zProfundidade.HasValue) return null;
            if (!zInferior.HasValue) return zProfundidade;
            if (!zProfundidade.HasValue) return zInferior;
            return Math.Min(zInferior.Value, zProfundidade.Value);
        }

        /// <summary>Coordenada (u, v) de um ponto no plano da vista: projeta nos
        /// vetores right/up da base da vista ativa.</summary>
        private (double u, double v) UvDePt(XYZ pt)
        {
            // right/up unitarios (ortonormais): projecao = dot
            double u = pt.X * _right.X + pt.Y * _right.Y + pt.Z * _right.Z;
            double v = pt.X * _up.X + pt.Y * _up.Y + pt.Z * _up.Z;
            return (u, v);
        }

        /// <summary>Inverso de <see cref="UvDePt"/>: reconstroi o ponto 3D no plano
        /// da vista no UV dado. A componente FORA do plano vem do ponto de REFERENCIA
        /// (refPt).</summary>
        private XYZ PtDeUv(double uAlvo, double vAlvo, XYZ refPt)
        {
            // Only the in-plane offset (du, dv) is added to refPt, so refPt's depth along the view
            // direction is kept. This relies on _right and _up being unit and orthogonal.
            var refUV = UvDePt(refPt);
            double du = uAlvo - refUV.u, dv = vAlvo - refUV.v;
            return new XYZ(
                refPt.X + _right.X * du + _up.X * dv,
                refPt.Y + _right.Y * du + _up.Y * dv,
                refPt.Z + _right.Z * du + _up.Z * dv);
        }

        /// <summary>Conversao mm ↔ pes.</summary>
        private static double M2Ft(double mm) { return mm / FT_MM; }           // e-445
        private static double Ft2Mm(double ft) { return ft * FT_MM; }          // e-445

        /// <summary>Medida de papel (mm da folha) → pes no modelo. Usa o memo
        /// pre-lido (_mmPMemoNego) quando houver; senao calcula pela escala da
        /// vista e, dentro da tarefa de coluna, conta a leitura (interlocked).</summary>
        private double MmP(double mmFolha)
        {
            // A memo hit returns before the counter is touched, so _apiNaTarefaColuna counts only
            // the conversions computed inside a column task.
            if (_mmPMemoNego != null && _mmPMemoNego.TryGetValue(mmFolha, out double memo))
                return memo;
            if (_tsCtxColuna != null)
                System.Threading.Interlocked.Increment(ref _apiNaTarefaColuna);
            // Sheet millimetres times the view scale give model millimetres, then feet. Example:
            // 2.5 mm at scale 50 is 125 mm, about 0.41 ft.
            return M2Ft(mmFolha * _escala);
        }

        public int TagsInseridas { get; private set; } = 0;
        public int TagsFalhadas { get; private set; } = 0;

        /// <summary>
        /// e-745: lê família + mapa de tipos do painel Artemis (cfg) e popula
        /// _famExterna/_tiposExternos, e a partir deles _famEfetiva/_tiposEfetivos.
        /// </summary>
        private void ResolverConfiguracao()
        {
            try
            {
                // Le o cfg MAIS RECENTE a cada execucao.
                Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar();
                // Diario de depuracao: chaves que este botao le →
                // debug_detalhar.txt.
                try
                {
                    string _dpCfg = System.IO.Path.Combine(
                        System.Environment.GetFolderPath(
                            System.Environment.SpecialFolder.ApplicationData),
                        "Artemis", "debug_detalhar.txt");
                    var _sb = new System.Text.StringBuilder();
                    _sb.AppendLine("=== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        + " — ResolverConfiguracao ===");
                    _sb.AppendLine("selfam_coluna=" + Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("selfam_coluna", "<VAZIO>"));
                    _sb.AppendLine("metodo_coluna_Vista3D=" + Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("metodo_coluna_Vista3D", "<VAZIO>"));
                    var _seldiscAll = Artemis.FrontEnd.Shared.ArtemisConfig.GetPrefixEntries("seldisc_coluna_");
                    _sb.AppendLine("seldisc_coluna_* count=" + _seldiscAll.Count);
                    foreach (var _e in _seldiscAll)
                        _sb.AppendLine("  [" + _e.Key + "] = " + _e.Value);
                    Artemis.BackEnd.Detalhamento.DiarioDepuracao.Anexar(_dpCfg, _sb.ToString());
                }
                catch { }
                // Condicoes das Colunas.
                CarregarCondicoesColuna();
                // D-340: selfam_coluna com o padrao de fabrica antigo (sem a marca
                // coluna_padrao_fabrica) e substituido pelo padrao atual.
                bool coluna19kPadrao = Artemis.Shared.TagConexaoPadrao.TemMarcaColunaD340(Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("coluna_padrao_fabrica", null));
                string _selCol = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("selfam_coluna", "");
                string _famCfg = Artemis.Shared.TagConexaoPadrao.FamiliaColunaDoCfg(_selCol, coluna19kPadrao);
                // Logged only when the factory-default rule replaced the stored value.
                if (!string.Equals(_famCfg ?? "", _selCol ?? "", StringComparison.Ordinal))
                {
                    try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [CFG] selfam_coluna='" + _selCol + "' e o padrao de fabrica antigo (sem a marca coluna_padrao_fabrica): vale '" + _famCfg + "' (D-340)"); } catch { }
                }
                // An empty family from the config leaves any existing _famExterna as it was.
                if (!string.IsNullOrEmpty(_famCfg))
                    _famExterna = _famCfg;
                var seldisc = Artemis.FrontEnd.Shared.ArtemisConfig.GetPrefixEntries("seldisc_coluna_");
                if (seldisc.Count > 0)
                {
                    _tiposExternos = new Dictionary<string, string>();
                    foreach (var kv in seldisc)
                    {
                        // A chave "seldisc_coluna_modo" do quadro "Organizar"
                        // (Etapa 06) guarda o MODO de leiaute (coluna/linha/split/
                        // cascata) — NAO eh mapa de tipo. Vira _modoOrganizacao;
                        // nao entra em _tiposExternos.
                        if (kv.Key.Equals("modo", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.IsNullOrEmpty(kv.Value)) _modoOrganizacao =
                                kv.Value.Trim().ToLowerInvariant();
                        }
                        else
                        {
                            // e-301: chave "<id>|__familia__" guarda a familia;
                            // D-340 vale tambem para ela.
                            string val = kv.Key.EndsWith("|__familia__", StringComparison.Ordinal)
                                ? Artemis.Shared.TagConexaoPadrao.FamiliaColunaDoCfg(kv.Value, coluna19kPadrao)
                                : kv.Value;
                            // Empty values are dropped, so an entry with no type never overrides
                            // the defaults.
                            if (string.IsNullOrEmpty(val)) continue;
                            _tiposExternos[kv.Key] = val;
                        }
                    }
                    // A null map means "no map" for the checks below, same as an empty one.
                    if (_tiposExternos.Count == 0) _tiposExternos = null;
                }
                // Etapa 06 "Organizar": metodos de leiaute ativos na chave
                // metodo_coluna_<tipoVista> = CSV (Coluna,Linha,Split,Cascata,Escalonado).
                // Chave ausente ou vazia → mantem os defaults; "NENHUM" → nenhum ativo.
                try
                {
                    string _viewTipo = _ehPlanta ? "Planta"
                        : (_view is ViewSection vs2
                            ? (vs2.ViewType == ViewType.Elevation ? "Elevacao" : "Corte")
                            : (_view is View3D ? "Vista3D" : "Vista3D"));
                    string chMetodo = "metodo_coluna_" + _viewTipo;
                    string raw = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw(chMetodo, "");
                    bool metodoSemPref = string.Equals(
                        (raw ?? "").Trim(), "NENHUM", StringComparison.OrdinalIgnoreCase);
                    try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [CFG] Lendo metodos de layout: chave='" + chMetodo + "' valor='" + raw + "'" + (metodoSemPref ? " (NENHUM — usuario desmarcou todos: SO lancamento individual, sem agrupar)" : String.IsNullOrEmpty(raw)?" (vazio → usa todos os defaults=true)":"")); } catch { }
                    // "NENHUM" = usuario desmarcou TODOS: nada ativo (solo).
                    if (metodoSemPref)
                    {
                        // "NENHUM" turns every grouping method off; an absent or empty key leaves
                        // the current flags untouched.
                        _et06Coluna = _et06Linha = _et06Split = _et06Cascata = _et06Escalonado = false;
                    }
                    else if (!string.IsNullOrEmpty(raw))
                    {
                        // Names are trimmed and matched case-insensitively; unknown names are
                        // ignored.
                        var _ativos = new HashSet<string>(
                            raw.Split(',').Select(s => s.Trim()),
                            StringComparer.OrdinalIgnoreCase);
                        _et06Coluna      = _ativos.Contains("Coluna");
                        _et06Linha       = _ativos.Contains("Linha");
                        _et06Split       = _ativos.Contains("Split");
                        _et06Cascata     = _ativos.Contains("Cascata");
                        _et06Escalonado  = _ativos.Contains("Escalonado");
                        // Guardrail (Mit nº14): se NENHUM nome bateu — CSV pre-Mit14 com nomes antigos — cai no SOLO (zero agrupamento, so lancamento individual por unidade), e o diario ANUNCIA o erro.
                        if (!_et06Coluna && !_et06Linha && !_et06Split && !_et06Cascata && !_et06Escalonado)
                        { try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [CFG] AVISO: '" + chMetodo + "'='" + raw + "' sem metodo valido (Coluna/Linha/Split/Cascata/Escalonado) -> SO lancamento individual (sem agrupar)"); } catch { } }
                    }
                    // (chave ausente → defaults true de antes; não altera)
                }
                catch { }
            }
            catch { }

            // Reached even when reading the config threw, with whatever fields were set before the
            // failure.
            bool temFamExterna = !string.IsNullOrEmpty(_famExterna);
            bool temMapaExterno = _tiposExternos != null && _tiposExternos.Count > 0;

            // So MAPA de tipo, sem a familia configurada: reusa a familia de
            // qualquer entrada "|__familia__" do mapa.
            if (!temFamExterna && temMapaExterno)
            {
                // With a map but no family, the first non-empty "|__familia__" entry supplies the
                // family.
                string deMapa = _tiposExternos
                    .Where(kv => kv.Key.EndsWith("|__familia__", StringComparison.Ordinal)
                              && !string.IsNullOrEmpty(kv.Value))
                    .Select(kv => kv.Value)
                    .FirstOrDefault();
                if (!string.IsNullOrEmpty(deMapa)) _famExterna = deMapa;
                temFamExterna = !string.IsNullOrEmpty(_famExterna);
            }

            // Config is used only when both family and map exist; a family alone without a map
            // falls back to the defaults below, and _famExterna does not become _famEfetiva.
            if (temFamExterna && temMapaExterno)
            {
                // Familia e mapa configurados: valem eles.
                _famEfetiva = _famExterna;
                _tiposEfetivos = _tiposExternos;
                return;
            }

            // Sem configuracao suficiente → 1ª familia presente entre
            // FAM_PADRAO_ARTEMIS, FAM_COLUNA_LEGADA e FAM_PREFERIDA (nenhuma →
            // FAM_PADRAO_ARTEMIS), com o mapa TIPOS_TAG.
            _famEfetiva = _PrimeiraFamiliaPresente(FAM_PADRAO_ARTEMIS, FAM_COLUNA_LEGADA,
                                                   FAM_PREFERIDA) ?? FAM_PADRAO_ARTEMIS;
            // The default family always goes with the TIPOS_TAG map, never with a partial config
            // map.
            _tiposEfetivos = TIPOS_TAG;
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(
                "  [CFG] sem familia configurada — usando padrao \"" + _famEfetiva
                + "\""); } catch { }
        }

        /// <summary>Nome (como esta no doc) da 1ª familia candidata PRESENTE no
        /// doc, comparando sem acento e sem diferenciar maiusculas.</summary>
        private string _PrimeiraFamiliaPresente(params string[] candidatos)
        {
            // The document's family names are collected once, then candidates are tried in
            // argument order, so an earlier candidate wins even if a later one matches first in
            // the document.
            if (candidatos == null) return null;
            var nomes = new List<string>();
            try
            {
                foreach (Family f in new FilteredElementCollector(_doc)
                    .OfClass(typeof(Family)).Cast<Family>())
                {
                    try { if (!string.IsNullOrEmpty(f.Name)) nomes.Add(f.Name); } catch { }
                }
            }
            catch { return null; }
            foreach (string cand in candidatos)
            {
                // Blank candidates are skipped rather than matched against every name.
                if (string.IsNullOrWhiteSpace(cand)) continue;
                foreach (string nome in nomes)
                    if (_MesmoNomeSemAcento(nome, cand)) return nome;
            }
            return null;
        }

        /// <summary>Comparação de nome de FAMÍLIA ignorando acentos e
        /// maiusculas.</summary>
        private static bool _MesmoNomeSemAcento(string a, string b)
        {
            return string.Equals(_SemAcento(a), _SemAcento(b), StringComparison.OrdinalIgnoreCase);
        }
        private static string _SemAcento(string s)
        {
            // Null becomes an empty string, so null and empty names compare equal.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            try
            {
                // FormD splits accented letters into base letter plus combining mark; dropping the
                // NonSpacingMark characters strips the accents, so "Coluna" and "Colúna" compare
                // equal.
                var d = s.Normalize(NormalizationForm.FormD);
                var sb = new System.Text.StringBuilder(d.Length);
                foreach (char c in d)
                {
                    if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                        != System.Globalization.UnicodeCategory.NonSpacingMark)
                        sb.Append(c);
                }
                return sb.ToString().Normalize(NormalizationForm.FormC);
            }
            catch { return s; }
        }


    }
}
