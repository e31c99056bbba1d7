/*
 * Holds the tag-offset summary log, a per-view cache that stores and restores tag placement plans
 * for pipes, and the per-run setup and per-pipe decisions of the flow logic. GuardarTubo writes
 * each plan as a signature plus a pipe-separated Extra string, and ReaplicarTuboTudo reads it back
 * in the same field order, so the two must change together. Both use the view key and
 * TipoReaplicaTubo, so any setting folded into that type string makes older entries unreachable.
 * CarregarFluxoBordaD247 re-reads the flow switches and creates the counters and the D-282 sets
 * that the later per-pipe methods and the log summary read, so it has to run first in each
 * execution.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using Artemis.BackEnd.Detalhamento;
using Artemis.Core;
using Artemis.FrontEnd.Shared;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        // D-217: resumo do offset por tipo e por sentido (+ e -): o valor e quantas tags
        // de cada tipo, em cada lista, ficaram com ou sem o offset.
        private void LogResumoD217Tubo()
        {
            // Any exception here drops the whole summary silently, so logging can never stop the
            // placement.
            try
            {
                var c = CultureInfo.InvariantCulture;
                // vistos removes repeated rows; chaves remembers every list-qualified and bare key
                // already described, and its Add results are passed to TextoTagsD217Tubo as
                // first-occurrence flags.
                var vistos = new HashSet<string>(StringComparer.Ordinal);
                var chaves = new HashSet<string>(StringComparer.Ordinal);
                var linhas = new List<string>();

                // Agrupa por lista (COM / SEM inclinacao); a mesma lista entra uma vez so.
                var gruposLL = new List<List<ModeloResolvidoTubo>>();
                // Both fields may point to the same list object; ReferenceEquals keeps one entry,
                // so a shared list is reported once instead of twice.
                foreach (var ml in new[] { _modelosComIncTubo, _modelosSemIncTubo })
                {
                    if (ml == null) continue;
                    if (!gruposLL.Any(g => ReferenceEquals(g, ml))) gruposLL.Add(ml);
                }
                foreach (var modelosLL in gruposLL)
                {
                    string listaLL = RotuloDaListaD217Tubo(modelosLL);
                    foreach (var m in modelosLL)
                    {
                        if (m == null) continue;
                        // Offsets are taken once per direction, 1 for the "+" side and -1 for the
                        // "-" side, matching the two halves of the log line.
                        double perp = OffsetDoSentidoTubo(m, 1);
                        double para = OffsetDoSentidoTubo(m, -1);
                        string chavePerp = ChaveD217Tubo(m.Nome, 1, perp);
                        string chavePara = ChaveD217Tubo(m.Nome, -1, para);
                        // A model with the same name and the same two offsets in the same list as
                        // an earlier one adds no second row.
                        if (!vistos.Add(listaLL + " || " + chavePerp + " || " + chavePara)) continue;

                        int tagPerp = 0, tagPara = 0, tagPerpCom = 0, tagParaCom = 0;
                        // When the dictionary is null the call is skipped and the count stays 0;
                        // on a missing key TryGetValue also writes 0.
                        _d217TagsPorModelo?.TryGetValue(chavePerp, out tagPerp);
                        _d217TagsPorModelo?.TryGetValue(chavePara, out tagPara);
                        // Keys prefixed with the list label give the count for this list only,
                        // while the bare keys give the count across both lists.
                        _d217TagsPorModelo?.TryGetValue(listaLL + " || " + chavePerp, out tagPerpCom);
                        _d217TagsPorModelo?.TryGetValue(listaLL + " || " + chavePara, out tagParaCom);
                        // These Adds run before the bare-key Adds below, so the bare flags are
                        // true only the first time that key appears in any list.
                        bool perpEhNova = chaves.Add(listaLL + " || " + chavePerp);
                        bool paraEhNova = chaves.Add(listaLL + " || " + chavePara);

                        string perpDesc = TextoTagsD217Tubo(tagPerpCom, tagPerp, perpEhNova, chaves.Add(chavePerp));
                        string paraDesc = TextoTagsD217Tubo(tagParaCom, tagPara, paraEhNova, chaves.Add(chavePara));

                        // The list label goes first through placeholder {7}; each side shows the
                        // mm text and the offset converted with _escala.
                        linhas.Add(string.Format(c,
                            "{7} '{0}' + {1} = {2:0.0000} pes: {3} / - {4} = {5:0.0000} pes: {6}",
                            m.Nome, PosicaoTagTubo.TextoOffsetMm(perp), PosicaoTagTubo.OffsetFolhaParaModelo(perp, _escala),
                            perpDesc,
                            PosicaoTagTubo.TextoOffsetMm(para), PosicaoTagTubo.OffsetFolhaParaModelo(para, _escala),
                            paraDesc, listaLL));
                    }
                }

                // All rows become one log line joined by " | ", followed by the overall
                // with-offset and without-offset tag totals.
                LogTubo(string.Format(c,
                    "  [TUBO-OFFSET] escala 1:{0} | {1} | tags sem leader: {2} com offset, {3} sem (D-217/D-218: mm de FOLHA x escala; + = para cima na previa; D-236: um valor por sentido, o do tipo da tag; so a tag colada - a afastada com linha de chamada nao usa)",
                    _escala,
                    linhas.Count == 0 ? "sem lista de modelos" : string.Join(" | ", linhas),
                    _d217TagsComOffset, _d217TagsSemOffset));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the type part of the store key: "tubo-principal" without a session, otherwise
        /// "tubo-s" plus the session id, e.g. "tubo-s3", with "tubo-?" if reading the id throws.
        /// </summary>
        private string TipoReaplicaTubo()
        {
            string t; try { t = _sessaoTubo == null ? "tubo-principal" : "tubo-s" + _sessaoTubo.Id; } catch { t = "tubo-?"; }
            string aj = SufixoAjustesDaVistaTubo();
            // The session's density setting is appended only when view adjustments are on and a
            // session exists, so changing it also changes the key.
            if (aj.Length > 0 && _sessaoTubo != null)
                try { aj += "|" + ArtemisConfig.GetRaw(SessoesTagTubo.ChaveDensidade(_sessaoTubo.Id), ""); } catch { }
            return t + aj;
        }

        // Ajuste manual da vista (dv_ajustes_vista=1 + ajustes gravados) entra na assinatura.
        private static string SufixoAjustesDaVistaTubo()
        {
            try
            {
                // Only a trimmed value of exactly "1" turns the suffix on; anything else returns
                // "" and the type string ignores the four settings below.
                if ((ArtemisConfig.GetRaw("dv_ajustes_vista", "") ?? "").Trim() != "1") return "";
                var s = new StringBuilder("|aj");
                // With adjustments on, the suffix is "|aj" followed by the four raw values each
                // behind "|", so editing any of them sends the lookup to a different type.
                foreach (string k in new[] { "poluicao_tubo", "poluicao_tubo_cominc", "poluicao_tubo_seminc", "dv_subareas" })
                    s.Append('|').Append(ArtemisConfig.GetRaw(k, "") ?? "");
                return s.ToString();
            }
            catch { return ""; }
        }

        // Reposicionamento do tubo: coordenadas das duas pontas + diametro. So dados do tubo.
        private static string SigReaplicaTubo(Element pipe)
        {
            // "-" stays in place when there is no curve or no diameter parameter, so such pipes
            // still get a comparable signature.
            string geo = "-", dem = "-";
            try
            {
                Curve cv = (pipe.Location as LocationCurve)?.Curve;
                if (cv != null)
                {
                    XYZ p = cv.GetEndPoint(0), q = cv.GetEndPoint(1);
                    // Both endpoints and the diameter make up the signature, so moving either end
                    // or resizing the pipe makes ReaplicarTuboTudo count it as changed.
                    geo = string.Join(",", new[] { p.X, p.Y, p.Z, q.X, q.Y, q.Z }.Select(ReaplicacaoDeTags.A));
                }
            }
            catch { }
            try
            {
                var dm = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (dm != null) dem = ReaplicacaoDeTags.A(dm.AsDouble());
            }
            catch { }
            return geo + ";" + dem;
        }

        private static string Fx(double x) => ReaplicacaoDeTags.F(x);
        /// <summary>
        /// Px turns the literal "NaN" back into NaN; any other text that is not a number throws,
        /// which ReaplicarTuboTudo reports as "erro:".
        /// </summary>
        private static double Px(string s) => s == "NaN" ? double.NaN : double.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// All-or-nothing restore: it returns plans only when every pipe is either restored or
        /// recorded as untagged; otherwise null, with como explaining why.
        /// </summary>
        private List<Plano> ReaplicarTuboTudo(List<Element> tubos, out string como)
        {
            como = "";
            if (!ReaplicacaoDeTags.Ligada) { como = "desligada"; return null; }
            try
            {
                var mem = ReaplicacaoDeTags.Buscar(ReaplicacaoRevit.ChaveVista(_doc, _view), TipoReaplicaTubo());
                if (mem.Count == 0) { como = "nada guardado desta vista"; return null; }
                var planos = new List<Plano>();
                int semReg = 0, mudou = 0, ruins = 0, semT = 0;
                foreach (var pipe in tubos)
                {
                    // Each pipe that cannot be restored falls into one counter: no record, changed
                    // signature, or unreadable record.
                    if (!mem.TryGetValue(ReaplicacaoRevit.Id(pipe.Id), out var g)) { semReg++; continue; }
                    if (g.Sig != SigReaplicaTubo(pipe)) { mudou++; continue; }
                    // "-" is what GuardarTubo writes for pipes that had no plan; they count as
                    // reproduced without creating a plan.
                    if (g.Extra == "-") { semT++; continue; }
                    var f = (g.Extra ?? "").Split('|');
                    // Field order: 0 symbol id, 1–2 pipe U/V, 3–5 reference point, 6–7 box half
                    // sizes, 8–9 tag size, 10–11 direction, 12–13 head offset, 14 leader flag, 15
                    // offset mm, 16 direction sign, 17 and up model name.
                    if (f.Length < 17) { ruins++; continue; }
                    // The stored symbol id must still resolve to a FamilySymbol in this document;
                    // if it does not, the record is counted unreadable.
                    var sym = (_doc.GetElement(ReaplicacaoRevit.IdDe(long.Parse(f[0], CultureInfo.InvariantCulture))) as FamilySymbol);
                    if (sym == null) { ruins++; continue; }
                    // Leader flag: "n" is null, "1" is true, any other text is false; the model
                    // name is rejoined with "|" so a name that contains "|" survives the Split.
                    planos.Add(new Plano
                    {
                        Pipe = pipe, Sym = sym,
                        UTag = g.UTag, VTag = g.VTag, UPipe = Px(f[1]), VPipe = Px(f[2]),
                        RefPt = new XYZ(Px(f[3]), Px(f[4]), Px(f[5])),
                        AabbHalfU = Px(f[6]), AabbHalfV = Px(f[7]), TagW = Px(f[8]), TagH = Px(f[9]),
                        DuDir = Px(f[10]), DvDir = Px(f[11]), HeadOffU = Px(f[12]), HeadOffV = Px(f[13]),
                        ForcarLeader = f[14] == "n" ? (bool?)null : f[14] == "1",
                        OffsetMm = Px(f[15]), OffsetSentido = int.Parse(f[16], CultureInfo.InvariantCulture),
                        Modelo = f.Length > 17 ? string.Join("|", f.Skip(17)) : null,
                    });
                }

                // For example, 10 pipes with 7 plans and 2 "-" records give 9 < 10, so null is
                // returned and the full pass runs; the message then always says 0 reapplied.
                if (planos.Count + semT < tubos.Count)
                {
                    como = string.Format(CultureInfo.InvariantCulture,
                        "0 de {0} reaplicado(s): {1} sem registro, {2} por assinatura diferente, {3} registro ilegivel - a passada roda inteira",
                        tubos.Count, semReg, mudou, ruins);
                    return null;
                }
                como = string.Format(CultureInfo.InvariantCulture,
                    "{0} de {1} reaplicado(s) ({2} sem tag como antes): pula planejamento e negociacao",
                    planos.Count + semT, tubos.Count, semT);
                return planos;
            }
            catch (Exception ex) { como = "erro: " + ex.Message; return null; }
        }

        /// <summary>
        /// Skips plans that lack a pipe, symbol or reference point, and writes Extra in exactly the
        /// field order ReaplicarTuboTudo parses.
        /// </summary>
        private string GuardarTubo(IEnumerable<Plano> planos, List<Element> todos = null)
        {
            if (!ReaplicacaoDeTags.Ligada) return "desligada";
            try
            {
                var pos = new List<PosicaoGuardada>();
                foreach (var p in planos)
                {
                    if (p == null || p.Pipe == null || p.Sym == null || p.RefPt == null) continue;
                    pos.Add(new PosicaoGuardada
                    {
                        ElemId = ReaplicacaoRevit.Id(p.Pipe.Id), Sig = SigReaplicaTubo(p.Pipe), UTag = p.UTag, VTag = p.VTag,
                        Extra = string.Join("|", new[] { ReaplicacaoRevit.Id(p.Sym.Id).ToString(CultureInfo.InvariantCulture), Fx(p.UPipe), Fx(p.VPipe),
                            Fx(p.RefPt.X), Fx(p.RefPt.Y), Fx(p.RefPt.Z), Fx(p.AabbHalfU), Fx(p.AabbHalfV), Fx(p.TagW), Fx(p.TagH), Fx(p.DuDir), Fx(p.DvDir),
                            Fx(p.HeadOffU), Fx(p.HeadOffV), p.ForcarLeader == null ? "n" : (p.ForcarLeader.Value ? "1" : "0"), Fx(p.OffsetMm), p.OffsetSentido.ToString(CultureInfo.InvariantCulture), p.Modelo ?? "" }),
                    });
                }
                if (todos != null)
                {
                    var com = new HashSet<long>(pos.Select(x => x.ElemId));
                    foreach (var e in todos)
                    {
                        if (e == null) continue;
                        long id = ReaplicacaoRevit.Id(e.Id);
                        if (com.Contains(id)) continue;
                        pos.Add(new PosicaoGuardada { ElemId = id, Sig = SigReaplicaTubo(e), UTag = double.NaN, VTag = double.NaN, Extra = "-" });
                    }
                }
                // Same view key and type string as the read path, so a later run with unchanged
                // settings finds these entries.
                return ReaplicacaoDeTags.Gravar(ReaplicacaoRevit.ChaveVista(_doc, _view), TipoReaplicaTubo(), pos);
            }
            catch (Exception ex) { return "erro: " + ex.Message; }
        }
        // D-247: rele as travas do fluxo a cada execucao e zera todo o relatorio do fluxo.
        private void CarregarFluxoBordaD247()
        {
            // Every switch is read again on each run, so a config change takes effect without
            // restarting the command.
            TUBO_FLUXO_BORDA = LerBoolCfgTubo("tubo_fluxo_borda", true);
            TUBO_VERTICAL_FORA_PLANTA = LerBoolCfgTubo("tubo_vertical_fora_planta", true);
            TUBO_FLUXO_ANEL = LerBoolCfgTubo("tubo_fluxo_anel", true);
            TUBO_FLUXO_MISTURADOR_RAMAL = LerBoolCfgTubo("tubo_fluxo_misturador_ramal", false);
            TUBO_FLUXO_VOTOS = LerBoolCfgTubo("tubo_fluxo_votos", true);
            TUBO_FLUXO_PONTA_CONEXAO = LerBoolCfgTubo("tubo_fluxo_ponta_conexao_final", true);
            // Cached flow state is cleared to null here, so each run loads it again instead of
            // reusing the previous run's data.
            ZerarFluxoProjeto(); ZerarGravidade(); _anelAneis = _anelArestas = 0; _fluxoDentro = null;
            _fluxoVolume = null; _fluxoFiltroCat = null; _fluxoFiltroCatPronto = false;
            _fluxoDesfecho = new Dictionary<long, string>();
            TUBO_FLUXO_MEDIDA = LerBoolCfgTubo("tubo_fluxo_medida", true);
            // Both notes need tubo_fluxo_conservacao as well as their own switch; with conservacao
            // set to false both are off whatever their own values are.
            TUBO_FLUXO_CLASSE_NOTA = LerBoolCfgTubo("tubo_fluxo_conservacao", true)
                && LerBoolCfgTubo("tubo_fluxo_classe_nota", true);
            TUBO_FLUXO_FONTE_NOTA = LerBoolCfgTubo("tubo_fluxo_conservacao", true)
                && LerBoolCfgTubo("tubo_fluxo_fonte_nota", true);
            ZerarFase3a6(); _fluxoGrauRegra = new Dictionary<long, string[]>();
            _d247EntradasLog = new List<string>(); _d247EntradasOmitidas = 0;
            _d247Redes = _d247SemBorda = _d247Bordas = _d247BordasFora = _d247BordasVao = _d247BordasOlha = 0;
            _pontaLivreFinais = _pontaLivreTubos = 0;
            _d247Vaos = _d247Virtuais = _d247Recusas = _d247Misturadores = _d247Desempates = _d247SemPreferida = 0;
            _d247Dentro = 0;
            _d247Incompletos = _d247Lidos = 0; _d247EquipConsome = _d247RedeInteira = _d247RedeInteiraTubos = 0;
            _d247Mistos = _d247PorSistema = 0; TUBO_FLUXO_POR_SISTEMA = LerBoolCfgTubo("tubo_fluxo_por_sistema", true);
            // These counters are raised by TuboEntraNaVistaD245 and LadoMontanteVerticalD245 and
            // start from zero on each run.
            _d245VertLinha = _d245SetaRede = _d245SetaZGravidade = _d245SetaZSemRede = _d245SetaZSemClasse = 0;
            // New sets each run; RegistrarVerticalNoSemD282 fills them and
            // ResumoVerticalSemInclinacaoD282 reads them, so neither works before this method.
            _d282Verticais = new HashSet<long>();
            _d282ComPeloRevit = new HashSet<long>();
            _d282ForaDaPassada = 0;
            _d247Ticks = 0;
        }

        // Regra do fluxo desta vista, montada com as travas lidas da configuracao.
        private RedeFluxoVista.Regra RegraFluxoD247() => new RedeFluxoVista.Regra
        {
            Borda = true, VirtualMm = FLUXO_VIRTUAL_MM, PrumadaMinM = FLUXO_PRUMADA_MIN_M,
            DentroMm = Math.Max(0, CfgLeitura.LerDoubleCfg("tubo_fluxo_virtual_dentro_mm", 300.0)),
            VerticalZ = FLUXO_VERTICAL_Z, Teto = TUBO_FLUXO_REDE_MAX, Anel = TUBO_FLUXO_ANEL, Projeto = TUBO_FLUXO_PROJETO, CortaRetorno = TUBO_FLUXO_RETORNO,
            PorSistema = TUBO_FLUXO_POR_SISTEMA, MisturadorRamal = TUBO_FLUXO_MISTURADOR_RAMAL, Votos = TUBO_FLUXO_VOTOS, PontaConexaoFinal = TUBO_FLUXO_PONTA_CONEXAO,
            Medida = TUBO_FLUXO_MEDIDA, Conservacao = CfgLeitura.LerBoolCfg("tubo_fluxo_conservacao", true), ClasseNota = TUBO_FLUXO_CLASSE_NOTA,
            MisturaClasse = CfgLeitura.LerBoolCfg("tubo_fluxo_mistura_classe", true),
            AnelContrai = CfgLeitura.LerBoolCfg("tubo_fluxo_anel_contrai", true),
            ClasseFirme = CfgLeitura.LerBoolCfg("tubo_fluxo_classe_firme", true),
            MalhaMax = (int)CfgLeitura.LerDoubleCfg("tubo_fluxo_malha_max", 1500),
            FonteNota = TUBO_FLUXO_FONTE_NOTA, BordaAnda = RegraFase3a6("tubo_fluxo_borda_anda"),
            ConferenciaV2 = RegraFase3a6("tubo_fluxo_conferencia_v2"),
            AndaBorda = (int)ClampD(CfgLeitura.LerDoubleCfg("tubo_fluxo_borda_anda_max", DENS_PESO_MAX_MM2_TUBO), MIN_LEN_TELA_MM, 100000),
            AndaGlobal = (int)ClampD(CfgLeitura.LerDoubleCfg("tubo_fluxo_borda_anda_global", 4000), MIN_LEN_TELA_MM, 1000000),
        };

        // D-245: decide se o tubo entra no lancamento desta vista (horizontal ou vertical, planta ou nao).
        private bool TuboEntraNaVistaD245(Element pipe)
        {
            // Loads the flow network once, when not yet loaded, before the horizontal test.
            if (_fluxoMontante == null) CarregarFluxoRedeTubo();
            bool viewPlanta = _view is ViewPlan;
            bool horizontal = TuboEhHorizontal(pipe);
            bool entra = RedeFluxoVista.TuboEntraNoLancamento(viewPlanta, horizontal, TUBO_VERTICAL_FORA_PLANTA);
            // Counts only vertical pipes that were let in.
            if (entra && !horizontal) _d245VertLinha++;
            return entra;
        }

        // O tubo entra no grupo COM inclinacao nesta vista?
        private bool TuboComInclinacaoNaVista(Element pipe)
            => TuboComInclinacaoNaVista(pipe, out _);

        // Mesma regra; devolve tambem se o tubo foi tratado como vertical (D-282).
        private bool TuboComInclinacaoNaVista(Element pipe, out bool verticalD282)
        {
            bool incRevit = _TuboTemInclinacao(pipe);
            // A null pipe gets only the Revit slope answer and is never marked vertical.
            if (pipe == null) { verticalD282 = false; return incRevit; }
            // A missing view is treated as a plan; horizontality is passed as a lambda, so the
            // network loads and the test runs only if GrupoDoTuboNaVista calls it.
            return RedeFluxoVista.GrupoDoTuboNaVista(
                _view == null || _view is ViewPlan,
                pipe.Location is LocationCurve,
                () => { if (_fluxoMontante == null) CarregarFluxoRedeTubo(); return TuboEhHorizontal(pipe); },
                incRevit, out verticalD282);
        }

        // Anota cada vertical da execucao e os que tem inclinacao pelo Revit.
        private void RegistrarVerticalNoSemD282(Element pipe)
        {
            if (pipe == null) return;
            long id = pipe.Id.ValorId();
            // Add returns false for an id seen before, so each pipe is counted once and the Revit
            // slope check runs only on its first registration.
            if (_d282Verticais.Add(id) && _TuboTemInclinacao(pipe)) _d282ComPeloRevit.Add(id);
        }

        // Resumo dos verticais no grupo SEM INCLINACAO para o log; nada em planta.
        private string ResumoVerticalSemInclinacaoD282(List<Plano> planos)
        {
            // Returns null, so nothing is logged, in plan views or without a view.
            if (_view == null || _view is ViewPlan) return null;
            string sessao = _sessaoTubo != null ? "sessao " + _sessaoTubo.Id : "principal";
            // Verticals with a plan are counted; the remainder of the registered set is reported
            // as without plan.
            int comPlano = 0;
            if (planos != null)
                foreach (var p in planos)
                    if (p != null && p.Pipe != null && _d282Verticais.Contains(p.Pipe.Id.ValorId())) comPlano++;
            // The text depends on the session's usage value, or, with no session, on whether the
            // without-slope subitem is filtered out.
            string onde = _sessaoTubo != null
                ? (_sessaoTubo.Usar == "ambos"
                    ? "'quando usar' da sessao = ambos (nenhum fora)"
                    : "'quando usar' da sessao = " + _sessaoTubo.Usar + ": " + _d282ForaDaPassada + " fora (sem tag nesta passada)")
                : (_filtraSemTubo
                    ? "subitem Sem inclinacao DESLIGADO: " + _d282ForaDaPassada + " fora (sem tag)"
                    : "subitem Sem inclinacao ligado (nenhum fora)");
            // A null planos list marks a pass that ended before plans were made, and the line says
            // so.
            return string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-D282] vertical fora de planta -> grupo Sem inclinacao (D-282), {0}: {1}" +
                " vertical(is) planejado(s) com a lista Sem inclinacao ({2} com inclinacao pelo Revit -" +
                " antes iam para o Com, 'i=Nao calculado') | {3} com plano, {4} sem plano{5} | {6} |" +
                " tubo_vertical_fora_planta={7}",
                sessao, _d282Verticais.Count, _d282ComPeloRevit.Count, comPlano,
                _d282Verticais.Count - comPlano,
                planos == null ? " (a passada saiu antes do ET.06)" : "",
                onde, TUBO_VERTICAL_FORA_PLANTA ? "1" : "0");
        }
        // D-245: qual ponta do tubo vertical e o montante. -1 = nao mexer.
        private int LadoMontanteVerticalD245(Element pipe, XYZ p0, XYZ p1)
        {
            // -1 means the pipe's ends are left as they are; plan views and non-vertical pipes
            // always get it.
            if (pipe == null || _view is ViewPlan) return -1;
            if (!(pipe is MEPCurve) || !TuboVerticalFluxo(pipe, out _)) return -1;
            if (_fluxoMontante == null) CarregarFluxoRedeTubo();
            int classe = ClasseSistemaDoElementoFluxo(pipe);
            // Classes 3 and 0 return -1 without consulting the network, each with its own counter.
            if (classe == 3) { _d245SetaZGravidade++; return -1; }
            if (classe == 0) { _d245SetaZSemClasse++; return -1; }
            XYZ aMontante = MontanteDoTuboPelaRede(pipe);
            // The end nearer the network's upstream point wins, e.g. 0.2 from p0 and 5 from p1
            // gives 0; a tie also gives 0.
            int ponta = aMontante == null ? -1
                : (aMontante.DistanceTo(p0) <= aMontante.DistanceTo(p1) ? 0 : 1);
            int lado = RedeFluxoVista.LadoMontanteVertical(false, true, classe, ponta);
            // Without an upstream point the pipe is counted and recorded as undetermined, but the
            // value from LadoMontanteVertical for end -1 is still returned.
            if (ponta < 0) { _d245SetaZSemRede++; RegistrarIndeterminado(pipe); return lado; }
            _d245SetaRede++;
            return lado;
        }
        // Classe do sistema do elemento: pelo parametro do tipo de sistema e pelo PipeSystemType
        // do primeiro conector de tubulacao.
        private static int ClasseSistemaDoElementoFluxo(Element e)
        {
            // Either source may stay empty; ClasseSistema receives both strings as they are.
            string param = "", conector = "";
            try
            {
                Parameter pRef = e.get_Parameter(BuiltInParameter.RBS_DUCT_PIPE_SYSTEM_TYPE_PARAM);
                if (pRef != null && pRef.HasValue) param = pRef.AsValueString() ?? "";
            }
            catch { }
            try
            {
                // Only the first piping-domain connector is read, and the loop stops there.
                var ct = ConectoresDoFluxo(e);
                if (ct != null)
                    foreach (Connector c in ct.Connectors)
                        if (c.Domain == Domain.DomainPiping)
                        {
                            // If reading PipeSystemType throws, the connector text stays empty and
                            // the parameter text alone decides.
                            try { conector = c.PipeSystemType.ToString(); } catch { }
                            break;
                        }
            }
            catch { }
            return RedeFluxoVista.ClasseSistema(param, conector);
        }
    }
}
