/*
 * Builds a project-wide table of pipe flow direction once per document key and answers per-pipe
 * upstream queries from it. IniciarTabelaDoProjeto reads every non-type element with flow
 * connectors on the Revit thread into a model, adds distance data from DistanciasDoProjeto, then
 * runs SentidoDoProjeto.Resolver either on a Task or inline, and stores the request under the
 * document key so later instances reuse it. TabelaDoProjeto waits for that result once and caches
 * it in _tabelaPronta. MontanteDaTabelaDoProjeto and ConferirVistaComTabela then read the cached
 * table and bump counters. The summary and log methods format those counters, and the
 * MedidaNoDiario and MotorNoDiario flags on the shared table keep some lines to one print per
 * read.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Starts the read at most once per instance; it stores the request in _tabelaProjeto, and
        /// TabelaDoProjeto is the only place that waits on it.
        /// </summary>
        private void IniciarTabelaDoProjeto()
        {
            // Once attempted, later calls return, even when the attempt produced an error request.
            if (_tabelaTentada) return;

            // When a flag is off or there is no document, _tabelaTentada stays false, so
            // TabelaDoProjeto repeats these cheap checks on each call.
            if (!TUBO_FLUXO_REDE || !TUBO_FLUXO_TABELA || _doc == null) return;

            // quem extrai Revit por fora nao tem Document nem rede: a tabela nao e desta passada, a vista decide sozinha e nada some do log
            if (EtapasEmVoo.ForaDoRevit) return;

            // Set before the reuse lookup, so both the reuse path and a fresh read happen only
            // once for this instance.
            _tabelaTentada = true;

            var chave = ChaveDocFluxo(_doc);

            // A request already stored under this key is shared: this instance skips reading and
            // only counts one more use.
            var guardado = FluxoDoProjeto.GuardadoTabela(chave);

            if (guardado != null)
            {
                _tabelaProjeto = guardado;
                _tabelaReaproveitada = true;

                // The shared request's Usos is incremented under a lock on that request object,
                // which the summaries print as the pass number.
                lock (guardado) guardado.Usos++;

                return;
            }

            // Usos starts at 1 for the instance that does the read.
            var pedido = new Artemis.BackEnd.Detalhamento.SentidoDoProjeto.Pedido { Usos = 1 };

            // o carimbo de data e hora so entra no log com a medida ligada, sem ele o log fica identico de um dia para o outro
            if (TUBO_FLUXO_MEDIDA)
                pedido.Carimbo = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)
                               + " doc '" + _doc.Title + "'";

            // relogio times the whole read; contTicks sums raw Stopwatch ticks spent per element
            // (not milliseconds); msDist holds only the distance step.
            var relogio = Stopwatch.StartNew();
            long contTicks = 0;
            double msDist = 0;

            var modelo = new Artemis.BackEnd.Detalhamento.RedeFluxoVista.Modelo();

            try
            {
                // filtro de ponto do modelo = sem filtro: o projeto inteiro entra
                Func<XYZ, bool> naoFiltra = _ => true;

                var fec = new FilteredElementCollector(_doc).WhereElementIsNotElementType();

                // A null filter leaves the collector unrestricted by category.
                var filtroCats = FiltroCategoriasFluxo();

                if (filtroCats != null) fec = fec.WherePasses(filtroCats);

                foreach (var elem in fec)
                {
                    // The timestamp is taken before the try, so finally adds the time even when
                    // the element is skipped or throws.
                    var t = Stopwatch.GetTimestamp();

                    try
                    {
                        // elemento sem conector de fluxo nao entra no modelo
                        if (ConectoresDoFluxo(elem) == null) continue;

                        RegistrarElemFluxoDoRevit(modelo, elem, elem.Id.ValorId(), naoFiltra);
                    }
                    catch { }
                    finally
                    {
                        contTicks += Stopwatch.GetTimestamp() - t;
                    }
                }

                // Marks the end of the element loop so msDist measures only DistanciasDoProjeto.
                var ms = relogio.Elapsed.TotalMilliseconds;

                // a distancia ate a placa e as raizes de retorno vem do calculo de distancias do projeto e entram no modelo da tabela
                try { DistanciasDoProjeto(); }
                finally { msDist = relogio.Elapsed.TotalMilliseconds - ms; }

                // Without _fluxoProjeto the model keeps its own DistPlaca and RaizesRetorno
                // values.
                if (_fluxoProjeto != null)
                {
                    modelo.DistPlaca = _fluxoProjeto.DistPlaca;
                    modelo.RaizesRetorno = _fluxoProjeto.RaizesRetorno;
                }
            }
            catch (Exception e)
            {
                // A failure here keeps the elements registered so far, and Elementos below still
                // counts them.
                pedido.ErroLeitura = e.Message;
            }

            pedido.Elementos = modelo.Elems.Count;
            pedido.MsLeitura = relogio.Elapsed.TotalMilliseconds;

            // Reported before solving, so the read line comes out even if the solve later fails.
            InicioTuboLinhaDaTabela(pedido.Elementos, pedido.MsLeitura, contTicks, msDist, pedido.ErroLeitura);

            // The rule from RegraFluxoD247 gets its Teto overridden by TUBO_FLUXO_TABELA_MAX.
            var regra = RegraFluxoD247();

            regra.Teto = TUBO_FLUXO_TABELA_MAX;

            // a leitura usa a API do Revit e fica na thread dele; so a conta da tabela pode sair dela (cfg tubo_fluxo_tabela_paralelo)
            if (pedido.ErroLeitura != null)
            {
                // With a read error no solve runs; waiters get an already completed task whose
                // Tabela carries the error prefixed with "leitura: ".
                pedido.Tarefa = Task.FromResult(new Artemis.BackEnd.Detalhamento.SentidoDoProjeto.Tabela
                                                { Erro = "leitura: " + pedido.ErroLeitura });
            }
            else
            {
                // LerBoolCfgTubo reads this switch with true passed as its second argument.
                pedido.Paralelo = LerBoolCfgTubo("tubo_fluxo_tabela_paralelo", true);

                try
                {
                    // Both branches produce a Task, so TabelaDoProjeto waits the same way whether
                    // Resolver ran on a pool thread or here.
                    pedido.Tarefa = pedido.Paralelo
                                  ? Task.Run(() => Artemis.BackEnd.Detalhamento.SentidoDoProjeto.Resolver(modelo, regra))
                                  : Task.FromResult(Artemis.BackEnd.Detalhamento.SentidoDoProjeto.Resolver(modelo, regra));
                }
                catch (Exception e)
                {
                    // Catches exceptions thrown by the inline Resolver call; an exception inside
                    // Task.Run surfaces later at Result in TabelaDoProjeto.
                    pedido.Tarefa = Task.FromResult(new Artemis.BackEnd.Detalhamento.SentidoDoProjeto.Tabela { Erro = e.Message });
                }
            }

            _tabelaProjeto = pedido;

            FluxoDoProjeto.GuardarTabela(chave, pedido);   // antes da espera, para outra instancia do mesmo documento nao abrir uma segunda leitura do projeto inteiro
        }

        // espera a conta da tabela do projeto uma vez por passada e soma o tempo parado nela
        private Artemis.BackEnd.Detalhamento.SentidoDoProjeto.Tabela TabelaDoProjeto()
        {
            // A cached result is returned as is, including a table that only carries Erro.
            if (_tabelaPronta != null) return _tabelaPronta;

            // Lets a query start the read lazily when nothing started it yet.
            if (!_tabelaTentada) IniciarTabelaDoProjeto();

            var pedido = _tabelaProjeto;

            // Null when the read was skipped (flags off, no document, or outside Revit).
            if (pedido == null || pedido.Tarefa == null) return null;

            var relogio = Stopwatch.StartNew();

            try
            {
                // Result blocks until the task finishes; a faulted Task.Run throws an
                // AggregateException whose Message becomes Erro.
                _tabelaPronta = pedido.Tarefa.Result;
            }
            catch (Exception e)
            {
                _tabelaPronta = new Artemis.BackEnd.Detalhamento.SentidoDoProjeto.Tabela { Erro = e.Message };
            }

            // Only the first wait is timed, since later calls return at the cached check.
            _tabelaMsEspera += relogio.Elapsed.TotalMilliseconds;

            return _tabelaPronta;
        }

        // montante deste tubo pela tabela do projeto: sem resposta da tabela o desenho da vista decide
        private XYZ MontanteDaTabelaDoProjeto(Element pipe, long id)
        {
            // Null here and on every early return below means the view drawing decides.
            if (!TUBO_FLUXO_TABELA || !TUBO_FLUXO_REDE) return null;

            var tabela = TabelaDoProjeto();

            if (tabela == null) return null;

            // Every call that reaches a table adds to _tabConsultas and to exactly one of
            // _tabNaoAgua, _tabForaDaTabela or _tabRespondidas, so the three sum to the query
            // count.
            _tabConsultas++;

            // classe conhecida que nao e agua: a tabela nao responde
            if (tabela.Classe.TryGetValue(id, out int clAntes) && !Artemis.BackEnd.Detalhamento.SentidoDoProjeto.ClasseDaTabela(clAntes))
            {
                _tabNaoAgua++;
                return null;
            }

            // sem montante na tabela a vista decide
            if (!tabela.Montante.TryGetValue(id, out var rede))
            {
                _tabForaDaTabela++;
                return null;
            }

            // An id with an upstream point but no class is counted as not water.
            if (!tabela.Classe.TryGetValue(id, out var classe))
            {
                _tabNaoAgua++;
                return null;
            }

            _tabRespondidas++;

            // A missing outcome is labelled "poda" below.
            tabela.Desfecho.TryGetValue(id, out var desf);

            // Example: Montante at (1,2,3) with no Desfecho gives XYZ(1,2,3) and records
            // "projeto[poda]" for the marker.
            var montante = new XYZ(rede.X, rede.Y, rede.Z);

            // guarda o desfecho e o montante decididos para o marcador e o relatorio
            if (_fluxoDesfecho != null) _fluxoDesfecho[id] = "projeto[" + (desf ?? "poda") + "]";

            if (_fluxoMontante != null) _fluxoMontante[id] = montante;

            return montante;
        }

        // cruza a rede da vista com a tabela do projeto nos tubos de agua que as duas decidiram: conta quem confirma e quem diverge
        private void ConferirVistaComTabela(Artemis.BackEnd.Detalhamento.RedeFluxoVista.Modelo m,
            Artemis.BackEnd.Detalhamento.RedeFluxoVista.Resultado R)
        {
            // Reads only the cached table and never waits, so nothing is counted when no query has
            // awaited the table yet.
            var tabela = _tabelaPronta;

            if (tabela == null || R == null) return;

            foreach (var kv in R.Montante)
            {
                // Only ids the table also resolved, that the view model marks as a pipe, and whose
                // table class ClasseDaTabela accepts, are compared.
                if (tabela.Montante.TryGetValue(kv.Key, out var cr)
                    && m.Elems.TryGetValue(kv.Key, out var el) && el.Tubo
                    && tabela.Classe.TryGetValue(kv.Key, out var cl)
                    && Artemis.BackEnd.Detalhamento.SentidoDoProjeto.ClasseDaTabela(cl))
                {
                    // Agreement is decided by equal Chave on the two upstream points, not by
                    // coordinates.
                    if (cr.Chave == kv.Value.Chave)
                    {
                        _tabConfirma++;
                    }
                    else
                    {
                        _tabDiverge++;

                        // At most 12 diverging ids are kept for the log; _tabDiverge keeps
                        // counting past that.
                        if (_tabDivergeIds.Count < 12)
                            _tabDivergeIds.Add(kv.Key.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
        }

        // resumo da tabela do projeto para o diario
        private string ResumoTabelaDoProjeto()
        {
            if (!TUBO_FLUXO_TABELA)
                return "  [TUBO-FLUXO-TABELA] sentido do projeto inteiro DESLIGADO (cfg tubo_fluxo_tabela)";

            var p = _tabelaProjeto;

            // No request means nothing started the read in this pass.
            if (p == null)
                return "  [TUBO-FLUXO-TABELA] sentido do projeto inteiro LIGADO: nao lido nesta passada "
                     + "(nenhum tubo de agua sem desnivel perguntou)";

            var r = _tabelaPronta;

            // A request with no cached table means nothing waited on it yet, so no solve figures
            // are shown.
            var resposta = r != null
                ? string.Format(CultureInfo.InvariantCulture,
                    "{0} rede(s): {1} com entrada, {2} sem entrada (fora), {3} no teto | {4} atravessado(s), "
                  + "{5} tubo(s), {6} tubo(s) com sentido | conta {7:0} ms{8}{9}",
                    r.Redes, r.RedesComEntrada, r.RedesSemEntrada, r.RedesTeto,
                    r.Atravessados, r.Tubos, r.TubosComSentido, r.MsConta,
                    p.Paralelo ? " (Task, fora da thread do Revit)" : " (na thread do Revit)",
                    r.Erro != null ? " | ERRO " + r.Erro : "")
                : "conta ainda nao usada";

            // The vote summary from ResumoVotosD667 is appended to this same line.
            return string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-FLUXO-TABELA] sentido do projeto inteiro LIGADO (cfg tubo_fluxo_tabela, 1x por lote): "
              + "{0} | leitura {1} elemento(s) em {2:0} ms{3} | {4} | espera nesta passada {5:0} ms | "
              + "consultas {6}: respondidas pela tabela {7}, fora da tabela {8} (a vista decide), nao e agua {9} | "
              + "rede da vista x tabela: confirma {10}, diverge {11}{12}",
                _tabelaReaproveitada ? "REAPROVEITADO do lote (" + p.Usos + "a passada)" : "lido agora",
                p.Elementos, p.MsLeitura,
                p.ErroLeitura != null ? " ERRO " + p.ErroLeitura : "",
                resposta,
                _tabelaMsEspera,
                _tabConsultas, _tabRespondidas, _tabForaDaTabela, _tabNaoAgua,
                _tabConfirma, _tabDiverge,
                _tabDivergeIds.Count > 0 ? " (" + string.Join(", ", _tabDivergeIds) + ")" : "")
              + ResumoVotosD667();
        }

        // resumo dos votos de flecha da tabela e das pontas livres, no rodape do resumo da tabela
        private string ResumoVotosD667()
        {
            // With no cached table both counts fall back to 0.
            var tabela = _tabelaPronta;

            var tubos = tabela != null ? tabela.Votos.Count : 0;
            // A vote with LadoAntes below zero counts as a pipe that had no direction before the
            // vote.
            var semAntes = tabela != null ? tabela.Votos.Count(v => v.LadoAntes < 0) : 0;

            return string.Format(CultureInfo.InvariantCulture,
                " | soma de criterios (cfg tubo_fluxo_votos {0}): {1} tubo(s) decididos, {2} deles sem sentido antes{3} "
              + "| conexao com conector livre = ponto final (cfg tubo_fluxo_ponta_conexao_final {4}): {5} final(is) na vista, {6} tubo(s) virado(s)",
                TUBO_FLUXO_VOTOS ? ESTADO_FLECHA_LIGADA : "desligada", tubos, semAntes,
                tabela != null && tabela.ErroVotos != null ? " ERRO " + tabela.ErroVotos : "",
                TUBO_FLUXO_PONTA_CONEXAO ? ESTADO_FLECHA_LIGADA : "desligada", _pontaLivreFinais, _pontaLivreTubos);
        }

        // medida da tabela no log da passada: o carimbo sai em toda passada, a conservacao e a medida uma vez por leitura
        private void LogarMedidaDaTabela()
        {
            // Stays silent unless TUBO_FLUXO_MEDIDA is on, the same flag that adds the timestamp
            // to the request.
            if (!TUBO_FLUXO_MEDIDA) return;

            try
            {
                var p = _tabelaProjeto;

                if (p == null) return;

                var tabela = _tabelaPronta;

                var m = tabela?.Medida;

                // Three cases: no measure yet, a measure with no degree entries, or the per-degree
                // counts joined as "key value".
                var graus = m == null               ? "tabela ainda nao usada nesta passada"
                          : m.PorGrau.Count == 0    ? "nenhum tubo"
                          : string.Join(", ", m.PorGrau.Select(kv => kv.Key + " " + kv.Value));

                LogTubo(string.Format(CultureInfo.InvariantCulture,
                    "  [TUBO-FLUXO-CARIMBO] tabela do projeto: hash={0} | lida {1} | {2} elemento(s) | {3} | "
                  + "tubos de agua por grau: {4}{5}",
                    tabela != null && tabela.Hash != null ? tabela.Hash : "-",
                    p.Carimbo ?? "-",
                    p.Elementos,
                    _tabelaReaproveitada ? "REAPROVEITADA do lote (" + p.Usos + "a passada)" : "lida agora",
                    graus,
                    tabela != null && tabela.ErroMedida != null ? " | ERRO na medida (o sentido nao muda): " + tabela.ErroMedida : ""));

                // The stamp line above prints in every pass; the rest needs a solved table with a
                // measure.
                if (tabela == null || m == null) return;

                // a conservacao sai UMA vez por leitura, senao toda aba que reaproveita reimprime os mesmos numeros
                if (tabela.MedidaNoDiario) return;

                // The flag lives on the shared table, so instances reusing the same request skip
                // the lines below.
                tabela.MedidaNoDiario = true;

                var cobertas = m.RedesMedidasComEntrada + m.RedesMedidasSemEntrada;
                // Example: Redes 10, 7 measured and RedesTeto 2 give 1 omitted network and the
                // label PARCIAL; Math.Max keeps the count from going below 0.
                var regOmitidas = Math.Max(0, tabela.Redes - cobertas - tabela.RedesTeto);

                LogTubo(string.Format(CultureInfo.InvariantCulture,
                    "  [TUBO-FLUXO-CONSERVA] {0}, so conta (nao age): {1} rede(s) medida(s) de {2} "
                  + "({3} com entrada, {4} sem entrada: nestas, boca so conhecida se o voto decidiu; "
                  + "fora da conta: {5} no teto, {6} com erro{7}) | "
                  + "{8} no(s) de agua com 2+ bocas, {9} com todas as bocas conhecidas: "
                  + "{10} com todas saindo{11}, {12} com todas entrando{13}",
                    tabela.RedesTeto == 0 && regOmitidas == 0 ? "projeto inteiro" : "PARCIAL",
                    cobertas, tabela.Redes,
                    m.RedesMedidasComEntrada, m.RedesMedidasSemEntrada, tabela.RedesTeto, regOmitidas,
                    tabela.RedesTeto > 0 ? ", e o resto do projeto nao foi lido" : "",
                    m.NosAgua, m.NosCompletos, m.TodasSaem,
                    m.IdsTodasSaem.Count > 0 ? " (" + string.Join(", ", m.IdsTodasSaem) + ")" : "",
                    m.TodasEntram,
                    m.IdsTodasEntram.Count > 0 ? " (" + string.Join(", ", m.IdsTodasEntram) + ")" : ""));

                LogTubo(string.Format(CultureInfo.InvariantCulture,
                    "  [TUBO-FLUXO-MEDIDA] p0->p1 acerta {0} de {1} tubo(s) de agua que a tabela sabe | "
                  + "diametro que cresce a jusante (so redes com entrada, antes dos votos): {2} de {3} par(es) "
                  + "de tubos de agua{4} | bomba (nome com 'bomba'/'pump' em equipamento ou generico): {5} elemento(s), "
                  + "conectores Out {6}, In {7}, sem direcao {8}, nao lido {9} | medida {10:0.0} ms",
                    m.P0Acerta, m.P0Sabe, m.DiamCresce, m.DiamPares,
                    m.IdsDiam.Count > 0 ? " (" + string.Join(", ", m.IdsDiam) + ")" : "",
                    m.Bombas, m.BombaConOut, m.BombaConIn, m.BombaConSem, m.BombaConNaoLido,
                    m.Ms));

                // The entry lines come already limited by the solver; only the omitted count is
                // added here.
                foreach (var l in m.Entradas) LogTubo("  [TUBO-FLUXO-D247] projeto " + l);

                if (m.EntradasOmitidas > 0) LogTubo("  [TUBO-FLUXO-D247] projeto entrada | mais " + m.EntradasOmitidas + " omitida(s) pelo teto de 300");
            }
            catch (Exception e)
            {
                // Any formatting failure is logged as a single line and only affects the log.
                LogTubo("  [TUBO-FLUXO-MEDIDA] ERRO (o sentido nao muda): " + e.Message);
            }
        }

        // diario do motor da tabela, uma vez por leitura
        private void LogarMotorDaTabela()
        {
            var r = _tabelaPronta;

            // Skips when there is no table, when it was already logged, or when no network went
            // through the engine and there was no engine error.
            if (r == null || r.MotorNoDiario || (r.RedesNoMotor == 0 && r.ErroMotor == null)) return;

            // Marked on the shared table so reusing instances log the engine lines only once per
            // read.
            r.MotorNoDiario = true;

            LogTubo(string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-FLUXO-MOTOR] {0} rede(s): {1} tubo(s) preenchido(s), {2} tubo(s) trocado(s), "
              + "{3} mistura(s) de classe, {4} bloco(s) com ciclo ({5} malha(s)), {6} conflito(s), {7} acusado(s){8}",
                r.RedesNoMotor, r.MotorPreenchidos, r.MotorCedidos, r.MotorMistos,
                r.MotorBlocos, r.MotorMalhas, r.MotorConflitos, r.MotorAcusados,
                r.ErroMotor != null ? " | ERRO (o sentido fica como estava): " + r.ErroMotor : ""));

            foreach (var ln in r.LinhasMotor) LogTubo("  [TUBO-FLUXO-MOTOR] " + ln);

            // LinhasMotor is already capped by the solver; this line reports only how many were
            // dropped.
            if (r.LinhasMotorOmitidas > 0)
                LogTubo("  [TUBO-FLUXO-MOTOR] mais " + r.LinhasMotorOmitidas + " linha(s) omitida(s) pelo teto de 120");
        }
    }
}
