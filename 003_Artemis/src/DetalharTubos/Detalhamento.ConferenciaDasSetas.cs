/*
 * Checks pipe flow arrows where pipes meet at pipe fittings and accessories, and records the
 * results in the view's batch review. ConferirSetasD0711 computes the flow direction for the
 * pass's pipes while point capture is on. It turns each pipe's stored high point into an end index
 * and groups the connected pipe ends by fitting. ConferenciaSetas then finds junctions whose
 * arrows disagree and, without the v2 table check, corrects them from the project table. Gravity
 * drainage junctions are checked separately and only produce warnings. Counters and a summary
 * shared through fields are logged, and RegistrarAvisosFase3a6 adds source disputes and
 * undetermined pipes to the same review.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        // Registra na revisão do lote as disputas de fontes e, com 'sem_seta', os tubos de sentido indeterminado.
        private void RegistrarAvisosFase3a6(SentidoDoProjeto.Tabela T, List<ConferenciaSetas.Juncao> comDois)
        {
            // Nothing is registered without a view or when the phase 3–6 master switch is off; the
            // token names the engine under which the warnings are filed.
            if (_view == null || !_fase36Mestra) return;
            var token = MotorPlanejadasTubo();        // o motor vigente: a sessão EXECUTE ativa ou o rótulo de sempre
            // D-663 — os elementIds são estáveis no mesmo modelo.
            var disputas = new SortedSet<long>(_fluxoDisputas);
            // Table disputes count only for junctions with two or more ends in this pass; with no
            // table, only the disputes already held in the field remain.
            foreach (var id in (T != null ? T.MotorDisputas : new List<long>()))
                if (comDois.Any(j => j.Id == id)) disputas.Add(id);
            var residuais = new List<Artemis.BackEnd.Detalhamento.ConflitoResidualVista>();
            foreach (var id in disputas)
            {
                var o = _doc.GetElement(ElementIdCompat.DeId(id)); var pt = PontoDoElementoFase36(o);
                // Elements that are gone or have no point, curve or bounding box yield null and
                // are skipped without a warning.
                if (pt == null) continue;
                UvDePt(pt, out double u, out double v);
                residuais.Add(new Artemis.BackEnd.Detalhamento.ConflitoResidualVista { MotorA = "fluxo", MotorB = "fluxo",
                    Tipo = "disputa de fontes (D-675): dois lados com fonte", AlvoA = id, AlvoB = id, U = u, V = v, X = pt.X, Y = pt.Y, Z = pt.Z, Aviso = true });
            }
            // Undetermined pipes become neutral warnings only in the "sem_seta" mode, sorted by id
            // like the disputes.
            if (TUBO_FLUXO_INDETERMINADO == "sem_seta")
                foreach (var id in _indetTubos.OrderBy(x => x))
                {
                    var o = _doc.GetElement(ElementIdCompat.DeId(id)); var pt = PontoDoElementoFase36(o);
                    if (pt == null) continue;
                    UvDePt(pt, out double u, out double v);
                    residuais.Add(new Artemis.BackEnd.Detalhamento.ConflitoResidualVista { MotorA = "fluxo", MotorB = "fluxo",
                        Tipo = "sentido indeterminado", AlvoA = id, AlvoB = id, U = u, V = v, X = pt.X, Y = pt.Y, Z = pt.Z, Aviso = true, Neutro = true });
                }
            // The ":fase3a6" suffix on the token sets these warnings apart from the ones the
            // conference registers under the plain token.
            Artemis.BackEnd.Detalhamento.RevisaoDoLote.RegistrarAvisosFluxo(ElementIdCompat.ValorId(_view.Id), token + ":fase3a6", residuais);
        }
        /// <summary>PONTO PARA WORLDPOINTTOVIEWPORT (PONTO DO ELEMENTO [CURVA: MEIO])</summary>
        private static XYZ PontoDoElementoFase36(Element o)
        {
            // Tries a point location, then the curve midpoint at normalized parameter 0.5, then
            // the centre of the model bounding box; each try swallows its exception so a failing
            // step falls through to the next, and null means none worked.
            if (o == null) return null;
            try { if (o.Location is LocationPoint lp) return lp.Point; } catch { }
            try { if (o.Location is LocationCurve lc) return lc.Curve.Evaluate(0.5, true); } catch { }
            try { var bb = o.get_BoundingBox(null); if (bb != null) return (bb.Min + bb.Max) * 0.5; } catch { }
            return null;
        }
        // D-563 — conferência das setas na conexão: em cada conexão (conexão ou acessório de tubulação) com 2+
        // pontas, o lado de cada tubo vem da ponta alta guardada pelo sentido; duas saindo ou duas chegando é
        // inconsistente. Fora da v2, a tabela do projeto refaz os tubos que puder; com a v2, a conferência é dela.
        // Tubos por gravidade ficam fora da tabela e só geram aviso de possível inclinação invertida.
        private void ConferirSetasD0711(List<Element> paraTagear)
        {
            // Counters and summary are reset first, so an early return leaves zeros and a null
            // dictionary for whoever reads them.
            _pontasFluxoD0711 = null;
            _confTubos = _confJuncoes = _confAntes = _confTrocados = _confAvisos = 0;
            _confMs = 0; _confLista = "";
            // The check is skipped for an empty list, with tubo_fluxo_conferencia off, or outside
            // Revit; in these cases nothing is logged.
            if (paraTagear == null || paraTagear.Count == 0) return;
            if (!LerBoolCfgTubo("tubo_fluxo_conferencia", true)) return;
            if (Artemis.BackEnd.Detalhamento.EtapasEmVoo.ForaDoRevit) return; // D-700/W59 — execução móvel: a conferência fica na EP-0018
            var sw = Stopwatch.StartNew();
            try
            {
                // The upstream data is loaded only when it is not already held.
                if (_fluxoMontante == null) CarregarFluxoRedeTubo(); // sessão ou última passada do Prep Fluxo
                _pontasFluxoD0711 = new Dictionary<long, PontasFluxoD0711>();
                bool emPlanta = _view is Autodesk.Revit.DB.ViewPlan;
                // Each pipe's failure is swallowed so the others still run, and the finally clears
                // the capture flag even if the loop itself throws.
                _capturaPontasD0711 = true; // D-714/S1078-3; D-732/S1098-3
                try { foreach (var elem in paraTagear)
                    try {
                        if (elem.Location is LocationCurve && Artemis.BackEnd.Detalhamento.RedeFluxoVista.TuboEntraNoLancamento(emPlanta, TuboEhHorizontal(elem), TUBO_VERTICAL_FORA_PLANTA)) SentidoFluxo(elem);
                    } catch { } }
                finally { _capturaPontasD0711 = false; }
                // _confTubos counts the entries present in the dictionary once the direction pass
                // is over.
                _confTubos = _pontasFluxoD0711.Count;
                var lado = new Dictionary<long, int>();
                var p0s = new Dictionary<long, XYZ[]>();
                foreach (var kv in _pontasFluxoD0711)
                {
                    var cur = (_doc.GetElement(ElementIdCompat.DeId(kv.Key))?.Location as LocationCurve)?.Curve;
                    if (cur == null) continue;
                    var p0 = cur.GetEndPoint(0); var p1 = cur.GetEndPoint(1);
                    p0s[kv.Key] = new XYZ[] { p0, p1 };
                    // lado holds the endpoint index (0 or 1) on the pipe's high side as
                    // LadoDoPonto returns it; pipes whose element has no curve get no entry in
                    // lado or p0s.
                    lado[kv.Key] = LadoDoPonto(kv.Value.High, p0, p1);
                }
                var juncoes = new Dictionary<long, Artemis.BackEnd.Detalhamento.ConferenciaSetas.Juncao>();
                bool gravOn = LerBoolCfgTubo("tubo_fluxo_conferencia_gravidade", true);
                var juncoesGrav = new Dictionary<long, Artemis.BackEnd.Detalhamento.ConferenciaSetas.Juncao>();
                foreach (var kv in p0s)
                {
                    var elem = _doc.GetElement(ElementIdCompat.DeId(kv.Key));
                    int classe = ClasseSistemaDoElementoFluxo(elem);
                    // Class 3 is gravity flow; with the gravity option on, those pipes go to a
                    // separate junction set that only yields warnings and never reaches the
                    // corrections.
                    bool gravOpiniao = gravOn && classe == 3;   // GravityFlow
                    if (!Artemis.BackEnd.Detalhamento.SentidoDoProjeto.ClasseDaTabela(classe) && !gravOpiniao) continue;
                    var dest = gravOpiniao ? juncoesGrav : juncoes;       // a opinião da gravidade NÃO entra na tabela (W959-2)
                    var mgr = ConectoresDoFluxo(elem);
                    if (mgr == null) continue;
                    foreach (Connector c in mgr.Connectors)
                    {
                        try {
                            // Only connected piping end connectors count; lc is the pipe end at
                            // that connector, compared later with lado to tell whether the arrow
                            // leaves or arrives there.
                            if (c.Domain != Domain.DomainPiping || c.ConnectorType != ConnectorType.End || !c.IsConnected) continue;
                            int lc = LadoDoPonto(c.Origin, kv.Value[0], kv.Value[1]);
                            foreach (Connector r in c.AllRefs)
                            {
                                Element o = r.Owner;
                                if (o == null || o is MEPSystem || o.Id == elem.Id) continue;
                                // The far side must be an end, curve or physical connector owned
                                // by a pipe fitting or pipe accessory, so pipe-to-pipe links and
                                // systems form no junction here.
                                if ((r.ConnectorType & (ConnectorType.End | ConnectorType.Curve | ConnectorType.Physical)) == 0) continue;
                                var owCat = o.Category; long owInt = owCat != null ? ElementIdCompat.ValorId(owCat.Id) : 0;
                                if (owInt != (long)BuiltInCategory.OST_PipeFitting && owInt != (long)BuiltInCategory.OST_PipeAccessory) continue;
                                // D-587/W967-1: plugs e misturadores não contam como conexão.
                                if (EhPlugFluxo(o) || EhMisturadorFluxo(o)) continue;
                                long idO = ElementIdCompat.ValorId(o.Id);
                                Artemis.BackEnd.Detalhamento.ConferenciaSetas.Juncao jg;
                                // A junction is created the first time its fitting is seen; every
                                // pipe end touching it adds one (pipe id, end index) pair, so a
                                // pipe touching the same fitting at both ends adds two.
                                if (!dest.TryGetValue(idO, out jg)) dest[idO] = jg = new Artemis.BackEnd.Detalhamento.ConferenciaSetas.Juncao { Id = idO, Conectores = ConectoresTubulacaoFluxo(o) };
                                jg.Pontas.Add(new KeyValuePair<long, int>(kv.Key, lc));
                            }
                        } catch { }
                    }
                }
                // A junction with a single end has nothing to compare with, so only junctions with
                // 2+ ends are checked.
                var comDois = juncoes.Values.Where(j => j.Pontas.Count >= 2).ToList();
                _confJuncoes = comDois.Count;
                var inc = Artemis.BackEnd.Detalhamento.ConferenciaSetas.Conferir(comDois, lado);
                _confAntes = inc.Count;
                var regra = RegraFluxoD247();
                // The v2 table needs conservation, the v2 rule and the table option; v2 then
                // applies only when the table has a model and a non-empty degree list.
                var T = regra.Conservacao && regra.ConferenciaV2 && TUBO_FLUXO_TABELA ? TabelaDoProjeto() : null;
                bool v2 = T != null && T.Modelo != null && T.Grau.Count > 0;
                if (inc.Count > 0 && !v2)
                {
                    var univ = TUBO_FLUXO_TABELA ? TabelaDoProjeto() : null;
                    var paraVirar = new Dictionary<long, int>();   // id -> o lado (0/1) do montante pela tabela do projeto
                    if (univ != null)
                        foreach (var j in inc)
                            foreach (var pa in j.Pontas)
                                if (!paraVirar.ContainsKey(pa.Key) && univ.Montante.TryGetValue(pa.Key, out var arv) && p0s.TryGetValue(pa.Key, out var pp) && _pontasFluxoD0711.TryGetValue(pa.Key, out var pf))
                                {
                                    // g is the end index on the side of the table's upstream point
                                    // for this pipe.
                                    int g = LadoDoPonto(new XYZ(arv.X, arv.Y, arv.Z), pp[0], pp[1]);
                                    // If the high point is on the same end as before the
                                    // inversion, the table's upstream end is kept; if the
                                    // direction was inverted, the opposite end is used, so g = 0
                                    // on an inverted pipe gives 1.
                                    paraVirar[pa.Key] = LadoDoPonto(pf.HighAntesInversao, pp[0], pp[1]) == LadoDoPonto(pf.High, pp[0], pp[1]) ? g : 1 - g;
                                }
                // paraVirar is empty when the table is off or knows none of the pipes.
                var corrigidos = Artemis.BackEnd.Detalhamento.ConferenciaSetas.Corrigir(inc, lado, paraVirar);
                foreach (var id in corrigidos)
                {
                    // lado is read after Corrigir, so the end index there, as Corrigir left it,
                    // sets the new high and low points on the entry in place.
                    var cur = p0s[id]; var pf = _pontasFluxoD0711[id]; int l = lado[id];
                    pf.High = cur[l]; pf.Low = cur[1 - l];
                    if (_fluxoDesfecho != null) _fluxoDesfecho[id] = "conferencia[projeto]";
                }
                _confTrocados = corrigidos.Count;
                // Corrected junctions are checked again so the warnings count only what still
                // disagrees.
                if (corrigidos.Count > 0) inc = Artemis.BackEnd.Detalhamento.ConferenciaSetas.Conferir(comDois, lado);
                }
                // With v2, ConferirSetasV2 alone gives the inconsistencies and the project-table
                // correction above does not run.
                if (v2) inc = ConferirSetasV2(comDois, lado, p0s, T, regra);
                // esgoto/pluvial por gravidade: setas todas chegando (ou todas saindo) apontam uma possível inclinação
                // invertida nos tubos inclinados da conexão (>= 50 mm em planta, >= 2 mm de desnível, >= 0,2 %).
                if (gravOn && juncoesGrav.Count > 0)
                {
                    var avisosGrav = Artemis.BackEnd.Detalhamento.ConferenciaSetas.Conferir(juncoesGrav.Values.Where(j => j.Pontas.Count >= 2).ToList(), lado);
                    foreach (var jgv in avisosGrav)
                    {
                        var inclinados = jgv.Pontas.Where(pa =>
                        {
                            if (!p0s.TryGetValue(pa.Key, out var pc)) return false;
                            // 304.8 turns Revit's internal feet into millimetres; a pipe 1000 mm
                            // long in plan that drops 5 mm has a 0.5 % slope and passes all three
                            // limits, while a 1 mm drop fails the 2 mm limit.
                            double dz = Math.Abs(pc[0].Z - pc[1].Z) * 304.8;
                            double dh = Math.Sqrt(Math.Pow(pc[0].X - pc[1].X, 2) + Math.Pow(pc[0].Y - pc[1].Y, 2)) * 304.8;
                            return dh >= 50 && dz >= 2 && dz / dh >= 0.002;
                        }).Select(pa => pa.Key.ToString(CultureInfo.InvariantCulture)).Distinct().ToList();
                        LogTubo("  [TUBO-FLUXO-CONFERE] gravidade | conexao=" + jgv.Id.ToString(CultureInfo.InvariantCulture) + " | setas todas chegando (ou todas saindo) | possivel inclinacao invertida no modelo"
                            + (inclinados.Count > 0 ? " no(s) tubo(s) " + string.Join(",", inclinados) : " (nenhum tubo inclinado nesta conexao)"));
                    }
                    _confLista += avisosGrav.Count > 0 ? (_confLista.Length > 0 ? "; " : "") + avisosGrav.Count.ToString() + " de esgoto/pluvial (possivel inclinacao invertida)" : "";
                    // Gravity warnings are appended after the water ones and are counted in
                    // _confAvisos.
                    inc = inc.Concat(avisosGrav).ToList();
                }
                var corr = inc;
                _confAvisos = corr.Count;
                // The summary is rebuilt here from the ids of the first 12 warnings of all kinds.
                _confLista = string.Join(", ", corr.Take(12).Select(j => j.Id.ToString(CultureInfo.InvariantCulture)));
                if (TUBO_FLUXO_MEDIDA)
                {
                    // D-562: lista os avisos (até 200) com o papel de cada ponta, para confrontar o código com o campo.
                    try {
                        foreach (var jt in corr.Take(200))
                        {
                            // An end is labelled "sai" when its connector index equals the pipe's
                            // high-side index in lado, otherwise "chega", which includes pipes
                            // missing from lado.
                            var papeis = jt.Pontas.Select(pa => pa.Key.ToString(CultureInfo.InvariantCulture) + "(" + (lado.TryGetValue(pa.Key, out var gg) && gg == pa.Value ? "sai" : "chega") + ")");
                            LogTubo("  [TUBO-FLUXO-CONFERE] aviso | conexao=" + jt.Id.ToString(CultureInfo.InvariantCulture) + " | tubos=" + string.Join(",", papeis));
                        }
                    } catch (Exception ex) { LogTubo("  [TUBO-FLUXO-CONFERE] ERRO listando os avisos (o sentido nao muda): " + ex.Message); }
                }
                // D-662 — com o aviso da sessão, o motor vigente registra as junções e os avisos da passada.
                bool avisoSessao = LerBoolCfgTubo("tubo_fluxo_aviso_da_sessao", true);
                var token = MotorPlanejadasTubo();
                var motoresSeta = avisoSessao ? MotoresComSetaDaVistaD0811() : null;
                // With the session warning on, PassadaRegistraFluxoD0811 decides whether this pass
                // registers; with it off, only the main pass without a tube session does.
                bool registra = _view != null && (avisoSessao ? PassadaRegistraFluxoD0811(_sessaoTubo == null, token, motoresSeta, true) : _sessaoTubo == null);
                if (registra) { try { RegistrarAvisosFase3a6(T, comDois); /* D-565 Fase 3/3a */ } catch (Exception er) { LogTubo("  [TUBO-FLUXO-CONFERE] ERRO registrando os avisos da v2: " + er.Message); } }
                // Only one of the three branches runs: circles on the arrows of each warned
                // junction's pipes, a note that this pass does not register, or review warnings
                // placed at each junction.
                if (registra && LerBoolCfgTubo("tubo_fluxo_aviso_na_seta", true))
                {
                    // Pipe ids are de-duplicated per junction, since a pipe can touch one fitting
                    // at both ends.
                    var juns = corr.Select(j => new Artemis.BackEnd.Detalhamento.JuncaoFluxo { Juncao = j.Id, Tubos = j.Pontas.Select(p => p.Key).Distinct().ToArray() }).ToList();
                    if (avisoSessao) Artemis.BackEnd.Detalhamento.RevisaoDoLote.RegistrarJuncoesFluxo(ElementIdCompat.ValorId(_view.Id), token, juns, motoresSeta);
                    else Artemis.BackEnd.Detalhamento.RevisaoDoLote.RegistrarJuncoesFluxo(ElementIdCompat.ValorId(_view.Id), juns, MotoresComSetaD0711());
                    _confLista += (_confLista.Length > 0 ? "; " : "") + "o circulo vai nas setas desses tubos (D-662)";
                    if (avisoSessao && _sessaoTubo != null) _confLista += "; registrado pela sessao " + token + " (D-662 sessao)";
                }
                else if (!registra && _view != null && corr.Count > 0)
                {
                    _confLista += (_confLista.Length > 0 ? "; " : "") + "passada sem seta (" + token + "): nao registra (D-662 sessao)";
                }
                else if (registra)
                {
                    // D-700: registra os avisos das conexões inconsistentes na revisão da vista.
                    var resid = new List<Artemis.BackEnd.Detalhamento.ConflitoResidualVista>();
                    foreach (var j in corr)
                    {
                        var o = _doc.GetElement(ElementIdCompat.DeId(j.Id));
                        // The junction point is the point location or the bounding box centre;
                        // unlike PontoDoElementoFase36 the curve midpoint is not tried, and a
                        // junction without a point gets no warning.
                        XYZ pt = null; try { pt = o?.Location is LocationPoint lp ? lp.Point : null; } catch { }
                        if (pt == null) { try { var bb = o?.get_BoundingBox(null); if (bb != null) pt = (bb.Min + bb.Max) * 0.5; } catch { } }
                        if (pt == null) continue;
                        UvDePt(pt, out double u, out double v);
                        resid.Add(new Artemis.BackEnd.Detalhamento.ConflitoResidualVista { MotorA = "fluxo", MotorB = "fluxo", Tipo = "seta de fluxo inconsistente", AlvoA = j.Id, AlvoB = j.Id, U = u, V = v, X = pt.X, Y = pt.Y, Z = pt.Z, Aviso = true });
                    }
                    if (avisoSessao) Artemis.BackEnd.Detalhamento.RevisaoDoLote.RegistrarAvisosFluxo(ElementIdCompat.ValorId(_view.Id), token, resid);
                    else Artemis.BackEnd.Detalhamento.RevisaoDoLote.RegistrarAvisosFluxo(ElementIdCompat.ValorId(_view.Id), resid);
                }
            }
            catch (Exception ex) { LogTubo("  [TUBO-FLUXO-CONFERE] ERRO (o sentido segue o de sempre): " + ex.Message); _pontasFluxoD0711 = null; _capturaPontasD0711 = false; }
            // After an exception the dictionary is cleared and the capture flag reset; the timing
            // and summary are logged for every run past the early returns, failed or not.
            _confMs = sw.Elapsed.TotalMilliseconds;
            LogTubo(string.Format(CultureInfo.InvariantCulture, "  [TUBO-FLUXO-CONFERE] conferencia das setas na conexao (cfg tubo_fluxo_conferencia, {0}): {1} tubo(s) com sentido guardado, {2} conexao(oes) de agua com 2+ setas, {3} inconsistente(s) (2+ saindo ou 2+ chegando, nenhuma outra saida), {4} tubo(s) refeito(s) pelo sentido do projeto, {5} aviso(s) na revisao{6} | {7:0.0} ms",
                _sessaoTubo == null ? "principal" : "sessao " + _sessaoTubo.Id, _confTubos, _confJuncoes, _confAntes, _confTrocados, _confAvisos, _confLista.Length > 0 ? " (" + _confLista + ")" : "", _confMs));
        }
    }
}
