using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace DetalharTubos;

public partial class Detalhamento
{
    // ===== A IA DECIDE (D-738): decisao =====

    /// <summary>Decide um tubo pela rede, pedindo a IA conforme a Regra.</summary>
    private int IADecidir(FluxoGravidade.Saida S, Document d, long id, int? regra, out string quem, out double chance)
    {
        quem = "erro";
        chance = 0.5;
        try
        {
            var chave = ChaveDocFluxo(d);
            // The graph is built once per document key and reused by every later tube in that
            // document, so a change in S.Rede after the first call is not seen here.
            if (!_iaGrafoPorDoc.TryGetValue(chave, out var gr)) _iaGrafoPorDoc[chave] = gr = new IASentido.Grafo(S.Rede);
            var ficha = IASentido.Ficha(gr, S, id);
            chance = IASentido.ChanceComDoisLados(_iaModelo, ficha, _iaPesoDoisLados);
            // Any exception leaves chance at 0.5 and returns -1 with quem naming the exception
            // type, so callers must treat -1 as no decision.
            return IASentido.Decidir(regra, chance, _iaLimiar, out quem);
        }
        catch (Exception e) { quem = "erro " + e.GetType().Name; return -1; }
    }

    /// <summary>Tubo com conector de pressão (D-777): a IA nunca lê os tubos de água.</summary>
    private static bool TuboTemConectorDeAgua(Element pipe)
    {
        ConnectorManager cm = null;
        // A failure to read the connectors is treated like having none, and the tube counts as not
        // being a water tube.
        try { cm = ConectoresDoFluxo(pipe); } catch { }
        if (cm == null) return false;
        try
        {
            foreach (Connector c in cm.Connectors)
            {
                // One connector whose system type reads as pressure is enough to mark the whole
                // tube; a connector that throws is skipped rather than aborting the check.
                try { if (c.Domain == Domain.DomainPiping && FluxoGravidade.EhPressao(c.PipeSystemType.ToString())) return true; }
                catch { }
            }
        }
        catch { }
        return false;
    }

    // ===== O FLUXO POR GRAVIDADE (D-584): ONDE NÃO HÁ INCLINAÇÃO, O TUBO TRANSPORTA =====

    /// <summary>Fluxo por gravidade do documento ativo, calculado uma vez por rodada: o motor lê o projeto e
    /// responde (entra/sai). O que vier zero ou errado, o sentido segue o motor de antes.</summary>
    private FluxoGravidade.Saida GravidadeDoDocumento(Document d)
    {
        var chave = ChaveDocFluxo(d);
        // First the result already computed in this run, then the one kept by FluxoDoProjeto for
        // the key, and only then a fresh read of the project.
        if (_gravPorDoc.TryGetValue(chave, out var jaNesta)) return jaNesta;
        var guardado = FluxoDoProjeto.GuardadoGravidade(chave);
        if (guardado != null) { _gravReaproveitado = true; _gravPorDoc[chave] = guardado; return guardado; }
        var sw = Stopwatch.StartNew();
        var opc = new FluxoGravidade.Opcoes
        {
            PorNome = LerBoolCfgTubo("tubo_fluxo_gravidade_por_nome", true),                       // D-658
            InclinacaoProjeto = LerBoolCfgTubo("tubo_fluxo_gravidade_inclinacao_projeto", true),   // D-659
        };
        FluxoGravidade.Saida r;
        try
        {
            r = FluxoGravidade.Calcular(LerRedeGravidade(d, opc.PorNome), opc);
        }
        catch (Exception e)
        {
            // A failed read still yields a Saida carrying the message, and it is cached and stored
            // like a good one, so the same document is not read again in this run.
            r = new FluxoGravidade.Saida { Erro = e.Message };
            LogTubo("  [TUBO-GRAVIDADE] ERRO lendo o projeto (o sentido segue o motor de antes): " + e.Message);
        }
        // Ms measures only the fresh calculation; a reused result keeps the time it was stored
        // with.
        r.Ms = sw.Elapsed.TotalMilliseconds;
        _gravPorDoc[chave] = r;
        FluxoDoProjeto.GuardarGravidade(chave, r);
        return r;
    }

    /// <summary>
    /// Revit stores lengths in decimal feet, so 304.8 turns them into millimetres, rounded to 0.1
    /// mm with halves away from zero; 1 ft gives 304.8 and 0.00328 ft gives 1.0.
    /// </summary>
    private static double Mm1(double pes) => Math.Round(pes * 304.8, 1, MidpointRounding.AwayFromZero);

    /// <summary>Lê a rede do projeto: de cada tubo, conexão, acessório, aparelho e equipamento a caixa, as
    /// pontas (tubos) e os conectores de tubulação com seus vizinhos.
    /// <c>comNome</c> (D-658): anota em cada conector o nome do tipo do sistema ao qual ele pertence.</summary>
    private static List<FluxoGravidade.Elem> LerRedeGravidade(Document d, bool comNome = false)
    {
        var lista = new List<FluxoGravidade.Elem>();
        var nomes = comNome ? new Dictionary<long, string>() : null;
        AcrescentarGravidade(lista, d, BuiltInCategory.OST_PipeCurves, 1, nomes);
        AcrescentarGravidade(lista, d, BuiltInCategory.OST_PipeFitting, 2, nomes);
        AcrescentarGravidade(lista, d, BuiltInCategory.OST_PipeAccessory, 3, nomes);
        AcrescentarGravidade(lista, d, BuiltInCategory.OST_PlumbingFixtures, 4, nomes);
        AcrescentarGravidade(lista, d, BuiltInCategory.OST_MechanicalEquipment, 5, nomes);
        // Generic models get Tipo 0, and plumbing equipment below shares 5 with mechanical
        // equipment, so Tipo does not tell those two apart.
        AcrescentarGravidade(lista, d, BuiltInCategory.OST_GenericModel, 0, nomes);
        // Wrapped on its own so a category the running Revit cannot collect does not lose the
        // elements already read.
        try { AcrescentarGravidade(lista, d, BuiltInCategory.OST_PlumbingEquipment, 5, nomes); } catch { }   // equipamentos hidráulicos
        return lista;
    }

    private static string NomeDoSistemaDoConector(Document d2, Connector c, Dictionary<long, string> memo)
    {
        try
        {
            // Only piping systems get a name; connectors with no system or a non-piping one get
            // null.
            if (c.MEPSystem is not PipingSystem ps) return null;
            var tid = ps.GetTypeId();
            if (tid == null || tid == ElementId.InvalidElementId) return null;
            var key = ElementIdCompat.ValorId(tid);
            if (memo.TryGetValue(key, out var achado)) return achado;
            var el = d2.GetElement(tid);
            // The memo is keyed by the system type id, so each type name is fetched from the
            // document once per read; a missing type stores null and is not looked up again.
            return memo[key] = el?.Name;
        }
        catch { return null; }
    }

    private static void AcrescentarGravidade(List<FluxoGravidade.Elem> r, Document d2, BuiltInCategory cat, int tipo, Dictionary<long, string> nomes = null)
    {
        foreach (var el in new FilteredElementCollector(d2).OfCategory(cat).WhereElementIsNotElementType())
        {
            var id = ElementIdCompat.ValorId(el.Id);
            var fe = new FluxoGravidade.Elem { Id = id, Tipo = tipo };
            var bb = el.get_BoundingBox(null);
            if (bb != null) fe.Bb = new[] { Mm1(bb.Min.X), Mm1(bb.Min.Y), Mm1(bb.Min.Z), Mm1(bb.Max.X), Mm1(bb.Max.Y), Mm1(bb.Max.Z) };
            // Only curve-based MEP elements get end points; fittings and equipment are described
            // just by their box and connectors.
            if (el is MEPCurve && (el.Location as LocationCurve)?.Curve is { } cv)
            {
                var p0 = cv.GetEndPoint(0); var p1 = cv.GetEndPoint(1);
                fe.P0 = new[] { Mm1(p0.X), Mm1(p0.Y), Mm1(p0.Z) };
                fe.P1 = new[] { Mm1(p1.X), Mm1(p1.Y), Mm1(p1.Z) };
            }
            ConnectorManager cm = null;
            try { cm = ConectoresDoFluxo(el); } catch { }
            ConnectorSet cs = null;
            try { cs = cm?.Connectors; } catch { }
            if (cs != null)
            {
                foreach (Connector c in cs)
                {
                    try
                    {
                        if (c.Domain != Domain.DomainPiping) continue;
                        var o = c.Origin;
                        var vizs = new List<long>();
                        foreach (Connector viz in c.AllRefs)
                        {
                            var dono = viz.Owner;
                            // Neighbours exclude the element itself and the system objects that
                            // also appear in AllRefs, leaving only physical elements.
                            if (dono != null && dono.Id != el.Id && dono is not MEPSystem) vizs.Add(ElementIdCompat.ValorId(dono.Id));
                        }
                        // The connector axis is rounded to 4 decimals, alongside the coordinates
                        // already in millimetres, so the engine sees stable values.
                        var z = c.CoordinateSystem.BasisZ;
                        fe.Cons.Add(new FluxoGravidade.Con
                        {
                            X = Mm1(o.X), Y = Mm1(o.Y), Z = Mm1(o.Z), R = Mm1(c.Radius),
                            Dz = new[] { Math.Round(z.X, 4), Math.Round(z.Y, 4), Math.Round(z.Z, 4) },
                            Dir = c.Direction.ToString(),
                            Cl = c.PipeSystemType.ToString(),
                            Refs = vizs.ToArray(),
                            Nome = nomes != null ? NomeDoSistemaDoConector(d2, c, nomes) : null,
                        });
                    }
                    catch { }
                }
            }
            // Every element of the category is added, even one with no box, no curve and no piping
            // connectors.
            r.Add(fe);
        }
    }

    /// <summary>O resumo das duas camadas do sentido por gravidade, para a janela de Entendido e o relatório.</summary>
    private string ResumoGravidade()
    {
        if (!TUBO_FLUXO_GRAVIDADE) return "  [TUBO-GRAVIDADE] sentido por gravidade DESLIGADO (cfg tubo_fluxo_gravidade, D-584)";
        if (_gravPorDoc == null || _gravPorDoc.Count == 0) return "  [TUBO-GRAVIDADE] sentido por gravidade LIGADO (D-584): nenhum tubo sem inclinacao perguntou";
        var partes = string.Join(" ; ", _gravPorDoc.Values.Select(S =>
            string.Format(CultureInfo.InvariantCulture, "{0} elemento(s), redes gravidade {1}, incertas {2}, nao {3}, {4} tubo(s) em gravidade, sem inclinacao com sentido {5}, duvida {6}, pontos com 2 saidas {7}, {8:0} ms{9}",
                S.Elementos, S.RedesGravidade, S.RedesIncerto, S.RedesNao, S.TubosNaGravidade, S.Entra.Count, S.Duvidas, S.PontosDuasSaidas, S.Ms,
                S.Erro != null ? " ERRO " + S.Erro : "")));
        // D-658/D-659: por documento, o placar das redes antes e depois das chaves novas (por nome e
        // inclinacao de projeto).
        partes += " | " + string.Join(" ; ", _gravPorDoc.Values.Select(S => S.RedesGravidadeAntes < 0
            ? "por nome (D-658) e inclinacao de projeto (D-659) DESLIGADOS (cfg tubo_fluxo_gravidade_por_nome / _inclinacao_projeto)"
            : string.Format(CultureInfo.InvariantCulture, "placar antes das chaves novas: gravidade {0}, incertas {1}, nao {2} -> depois: gravidade {3}, incertas {4}, nao {5} | {6} rede(s) mudaram de classe (por nome {7}, por inclinacao de projeto {8}) | por nome (D-658) {9}: {10} conector(es) | inclinacao de projeto (D-659) {11}: {12} tubo(s)",
                S.RedesGravidadeAntes, S.RedesIncertoAntes, S.RedesNaoAntes, S.RedesGravidade, S.RedesIncerto, S.RedesNao, S.RedesMudaram, S.RedesMudaramPorNome, S.RedesMudaramPorInclinacao,
                S.PorNome ? "LIGADO" : "desligado", S.ConectoresPorNome, S.InclinacaoProjeto ? "LIGADA" : "desligada", S.TubosInclinacaoProjeto)));
        return "  [TUBO-GRAVIDADE] sentido por gravidade LIGADO (cfg tubo_fluxo_gravidade, D-584): " + partes
            + (_gravReaproveitado ? " | calculo do lote" : "")
            + " | tubos respondidos nesta passada " + (_gravRespondidos?.Count ?? 0)
            + " | por indicio: " + (_gravPorIndicio.Count == 0 ? "-" : string.Join(", ", _gravPorIndicio.Select(kv => kv.Key + " " + kv.Value)));
    }

    /// <summary>Uma linha por tubo que entrou na tabela do fluxo de hoje: a ponta de entrada, o desfecho, a
    /// resposta da camada de gravidade, as pontas e os tubos vizinhos em cada ponta.</summary>
    private void LogarSentidoPorTubo(IEnumerable<long> tubos)
    {
        if (!LerBoolCfgTubo("tubo_fluxo_diario_por_tubo", true) || tubos == null) return;
        var pipes = new Dictionary<long, Element>();
        foreach (var el in new FilteredElementCollector(_doc).OfClass(typeof(Pipe)))
            pipes[ElementIdCompat.ValorId(el.Id)] = el;
        // Duplicates are removed and ids sorted so the log has one line per tube in a stable
        // order.
        foreach (var id in tubos.Distinct().OrderBy(x => x))
        {
            try
            {
                if (!pipes.TryGetValue(id, out var pipe)) continue;
                if (!(pipe.Location is LocationCurve lc)) continue;
                var c = lc.Curve; var p0 = c.GetEndPoint(0); var p1 = c.GetEndPoint(1);
                string entra = "-";
                // The entry end is whichever end lies nearer the upstream point stored for the
                // tube; a tie goes to p0, and "-" means no stored direction.
                if (_fluxoMontante != null && _fluxoMontante.TryGetValue(id, out var m) && m != null)
                    entra = m.DistanceTo(p0) <= m.DistanceTo(p1) ? "p0" : "p1";
                string desf = null;
                _fluxoDesfecho?.TryGetValue(id, out desf);
                var medida = TUBO_FLUXO_MEDIDA ? ExtrasDaMedidaDoTubo(pipe, id, desf, entra != "-", p0, p1) : "";
                LogTubo(string.Format(CultureInfo.InvariantCulture,
                    "  [TUBO-FLUXO-TUBO] {0} | entra={1} | desfecho={2} | grav={3} | p0={4} p1={5} | viz0={6} | viz1={7}{8}",
                    id, entra, string.IsNullOrEmpty(desf) ? "-" : desf.Replace("|", "/"), RespostaGravidade(pipe, id),
                    PontoMm(p0), PontoMm(p1), string.Join(",", VizinhosDaPonta(pipe, p0)), string.Join(",", VizinhosDaPonta(pipe, p1)), medida));
            }
            catch { }
        }
    }

    /// <summary>Os extras do log do tubo (D-935): a classe do sistema, o grau final e a regra que decidiu,
    /// na mesma função do relatório, e o que está em cada ponta do tubo.</summary>
    private string ExtrasDaMedidaDoTubo(Element pipe, long id, string desf, bool temSentido, XYZ p0, XYZ p1)
    {
        try
        {
            GrauERegraDoTubo(id, desf, temSentido, out var grau, out var regra);
            return string.Format(CultureInfo.InvariantCulture,
                " | classe={0} | grau={1} | regra={2} | ponta0={3} | ponta1={4}",
                RedeFluxoVista.NomeClasse(ClasseSistemaDoElementoFluxo(pipe)), grau, regra.Replace("|", "/"),
                DescreverPontaFluxo(pipe, p0), DescreverPontaFluxo(pipe, p1));
        }
        catch (Exception e) { return " | medida=ERRO " + e.GetType().Name; }
    }

    /// <summary>O grau final e a regra que decidiram o tubo (D-935): para o que veio do projeto ou da
    /// conferência, o grau e a regra da tabela do projeto; junto do que o fluxo guardou, a mesma função do
    /// relatório decide.</summary>
    private void GrauERegraDoTubo(long id, string desf, bool temSentido, out string grau, out string regra)
    {
        string gr = null, rg = null;
        if (!string.IsNullOrEmpty(desf) && (desf.StartsWith("projeto[", StringComparison.Ordinal)
                || desf.StartsWith("conferencia[", StringComparison.Ordinal))
            && (_tabelaPronta ?? (_tabelaTentada ? TabelaDoProjeto() : null)) is { } tb
            && tb.Grau.TryGetValue(id, out gr)) tb.RegraLinha.TryGetValue(id, out rg);
        string[] deAnt = null;
        _fluxoGrauRegra?.TryGetValue(id, out deAnt);
        RedeFluxoVista.GrauFinalDoTubo(desf, temSentido, deAnt, gr, rg, out grau, out regra);
    }

    /// <summary>O que está a uma ponta do tubo (D-935): livre, ou o que se liga ali — tubo, conexão,
    /// acessório, peça, equipamento ou genérico — e quantos conectores de tubulação ele tem.</summary>
    private string DescreverPontaFluxo(Element pipe, XYZ ponta)
    {
        var cm = ConectoresDoFluxo(pipe);
        if (cm == null) return "sem conector,-,0";
        Connector c = null;
        double best = double.MaxValue;
        foreach (Connector k in cm.Connectors)
        {
            if (k.ConnectorType == ConnectorType.Reference) continue;
            double dd = k.Origin.DistanceTo(ponta);
            if (dd < best) { best = dd; c = k; }
        }
        // 0.1 is in Revit feet, about 30 mm: if no non-reference connector lies that close to the
        // given end, the end counts as having no connector at all.
        if (c == null || best > 0.1) return "sem conector,-,0";
        if (!c.IsConnected) return "livre,-,0";
        foreach (Connector viz in c.AllRefs)
        {
            var o = viz.Owner;
            // Only physical or curve connectors of another real element count; the first such
            // neighbour describes the end, even if more are connected.
            if (o == null || o is MEPSystem || o.Id == pipe.Id || (viz.ConnectorType & (ConnectorType.Physical | ConnectorType.Curve)) == 0) continue;
            return TipoDoElementoFluxo(o) + "," + ConectoresTubulacaoFluxo(o).ToString(CultureInfo.InvariantCulture);
        }
        return "livre,-,0";
    }

    private static string TipoDoElementoFluxo(Element o)
    {
        if (o is MEPCurve) return "tubo,-";
        var cat = o.Category != null ? ElementIdCompat.ValorId(o.Category.Id) : 0;
        string pt = "-";
        try { if (o is FamilyInstance fi && fi.MEPModel is Autodesk.Revit.DB.Mechanical.MechanicalFitting f) pt = f.PartType.ToString(); } catch { }
        var tipo = cat == (long)BuiltInCategory.OST_PipeFitting ? "conexao"
            : cat == (long)BuiltInCategory.OST_PipeAccessory ? "acessorio"
            : cat == (long)BuiltInCategory.OST_PlumbingFixtures ? "peca"
            : cat == (long)BuiltInCategory.OST_MechanicalEquipment || cat == (long)BuiltInCategory.OST_PlumbingEquipment || cat == (long)BuiltInCategory.OST_SpecialityEquipment ? "equipamento"
            : cat == (long)BuiltInCategory.OST_GenericModel ? "generico" : "outro";
        return tipo + "," + pt;
    }

    private static string PontoMm(XYZ p) => string.Format(CultureInfo.InvariantCulture, "{0:0},{1:0},{2:0}", p.X * 304.8, p.Y * 304.8, p.Z * 304.8);

    /// <summary>A resposta da camada de gravidade para este tubo: água (D-444), respondeu[indício], o tubo
    /// está numa rede não gravidade, incerta ou em dúvida, ou de fora da rede (a heurística é que decidiu).</summary>
    private string RespostaGravidade(Element pipe, long id)
    {
        if (!TUBO_FLUXO_GRAVIDADE || _gravPorDoc == null) return "desligada";
        // Conector de pressão (D-777): tubo de água não passa pela camada de gravidade.
        if (TuboTemConectorDeAgua(pipe)) return "agua";
        var S = GravidadeDoDocumento(pipe.Document);
        if (S == null) return "sem dado";
        // A tube with an answer reports its clue; the others are told apart by the class of their
        // network, where 2 is doubt and 1 uncertain.
        if (S.Entra.ContainsKey(id)) { S.Indicio.TryGetValue(id, out var ind); return "respondeu[" + ind + "]"; }
        if (!S.ClasseDoTubo.TryGetValue(id, out var classe)) return "fora da rede";
        return classe == 2 ? "duvida" : classe == 1 ? "rede incerta" : "rede nao gravidade";
    }

    /// <summary>Os tubos vizinhos do tubo em uma ponta, atravessando os elementos que não são tubos.</summary>
    private List<long> VizinhosDaPonta(Element pipe, XYZ ponta)
    {
        var r = new List<long>();
        var cm = ConectoresDoFluxo(pipe);
        if (cm == null) return r;
        Connector c = null; double best = double.MaxValue;
        foreach (Connector k in cm.Connectors)
        {
            if (k.ConnectorType == ConnectorType.Reference) continue;
            double dd = k.Origin.DistanceTo(ponta);
            if (dd < best) { best = dd; c = k; }
        }
        // Same 0.1 ft (about 30 mm) limit as DescreverPontaFluxo, so both lines in the log agree
        // on which connector belongs to each end.
        if (c == null || best > 0.1) return r;
        var vistos = new HashSet<long> { ElementIdCompat.ValorId(pipe.Id) };
        var fila = new Queue<Connector>(); fila.Enqueue(c);
        int lim = 0;
        // The counter limits dequeued connectors, not elements found, so a large fitting chain can
        // stop the walk before every neighbour pipe is reached.
        while (fila.Count > 0 && lim++ < RAMAL_MAX_ELEMENTOS_D0811)
        {
            var cur = fila.Dequeue();
            if (!cur.IsConnected) continue;
            foreach (Connector viz in cur.AllRefs)
            {
                var o = viz.Owner;
                // Each owner is handled once; the pipe itself is seeded into vistos so the walk
                // never reports it as its own neighbour, and a loop in the network cannot requeue
                // the same element.
                if (o == null || !vistos.Add(ElementIdCompat.ValorId(o.Id))) continue;
                // Pipes end the walk on that branch; anything else (fitting, accessory, equipment)
                // is crossed by queueing all its connectors, including the one just arrived
                // through.
                if (o is Pipe) r.Add(ElementIdCompat.ValorId(o.Id));
                else { var ocx = ConectoresDoFluxo(o); if (ocx != null) foreach (Connector k in ocx.Connectors) fila.Enqueue(k); }
            }
        }
        return r;
    }

    // ===== O FLUXO DE TODO TUBO: QUEM É MONTANTE/JUSANTE, DE UMA VEZ PARA TUDO (D-576) =====

    /// <summary>Zerar a tabela e a marca do projeto (a janela de configuração zera por cima do que ficou salvo).</summary>
    private void ZerarTabelaDoProjeto()
    {
        TUBO_FLUXO_TABELA = LerBoolCfgTubo("tubo_fluxo_tabela", true);
        // The stored maximum is held between 1 and 10,000,000 before the int cast, so a bad config
        // value cannot give zero or overflow.
        TUBO_FLUXO_TABELA_MAX = (int)ClampD(LerDoubleCfgTubo("tubo_fluxo_tabela_max", 100000), 1, 10000000);
        // Clearing _tabelaTentada as well as the tables makes the next query build the table again
        // instead of reading what was saved.
        _tabelaProjeto = null; _tabelaPronta = null; _tabelaTentada = false; _tabelaReaproveitada = false; _tabelaMsEspera = 0;
        _tabConsultas = _tabRespondidas = _tabForaDaTabela = _tabNaoAgua = _tabConfirma = _tabDiverge = 0;
        _tabDivergeIds = new List<string>();
    }
}
