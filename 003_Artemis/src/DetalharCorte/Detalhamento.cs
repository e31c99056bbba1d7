/*
 * Details a Revit section view by running a sequence of tagging and annotation sub-commands, each
 * gated by a configuration flag and by per-view step tracking in EtapasEmVoo. Execute takes a
 * guard keyed by the tool name, _ExecuteComEscopo opens a write-policy scope and prepares
 * families, and ExecutePara checks the view, opens or reuses it, reloads settings, plans progress
 * and then runs each step through ExecutarEtapa. ExecutarEtapa checks for cancellation, times the
 * step and adds to success and error counters shared by reference across the run. The finally
 * block in ExecutePara reveals hidden elements, closes the view group and ends retry effects,
 * whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharCorte
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, so each sub-command called
    /// below must manage its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Detalhamento : IExternalCommand
    {
        // Ordem das etapas.
        private static readonly string[] NOMES_ETAPAS = {
            "Colunas",
            "Tubos",
            "Pecas Hidrossanitarias",
            "Conexoes",
            "Acessorios",
            "Cotas",
            "Organizacao"
        };

        /// <summary>
        /// When Entrar returns false, another run under the same tool name is active and the
        /// command cancels without touching the document.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Trava: a mesma ferramenta não roda duas vezes em paralelo.
            if (!Artemis.BackEnd.Detalhamento.GuardaDetalhamento.Entrar("04 Detalhar Corte"))
            {
                return Result.Cancelled;
            }
            // Sair is reached only after Entrar succeeded, and the finally releases the guard even
            // when detailing throws.
            try
            {
                return _ExecuteComEscopo(data, ref message, elements);
            }
            finally
            {
                Artemis.BackEnd.Detalhamento.GuardaDetalhamento.Sair("04 Detalhar Corte");
            }
        }

        /// <summary>
        /// Detalhamento dentro do escopo de política de escrita.
        /// </summary>
        private Result _ExecuteComEscopo(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // EntrarEscopo is paired with SairEscopo in the finally below, so the scope closes on
            // every exit path.
            Artemis.Shared.PoliticaEscrita.EntrarEscopo();
            try
            {
                var doc = data.Application.ActiveUIDocument.Document;

                // Preparo das famílias do lote antes da primeira etapa.
                try
                {
                    // Any exception from family preparation is swallowed, so a failed preparation
                    // never stops the detailing.
                    Artemis.BackEnd.Detalhamento.TempoPorEtapa.Moldura("preparo_familias", () =>
                        DetalharVistas.PreparoFamiliasDoLote.Garantir(doc));
                }
                catch (Exception)
                {
                    // Só garante — a etapa real continua pedindo se faltou.
                }

                // The active view is passed here, but ExecutePara is public and takes the target
                // view explicitly.
                return ExecutePara(doc.ActiveView, data, ref message, elements);
            }
            finally
            {
                Artemis.Shared.PoliticaEscrita.SairEscopo("RaltaTix — Detalhar Corte");
            }
        }

        // Detalha a vista INFORMADA, não necessariamente a ativa.
        public Result ExecutePara(Autodesk.Revit.DB.View vistaAlvo, ExternalCommandData data, ref string message, ElementSet elements)
        {
            // This try exists for its finally, which runs the end-of-view cleanup even on the
            // early Cancelled returns below and when a cancellation exception escapes a step.
            try
            {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            Document doc     = uidoc.Document;

            // A null target shows a warning and cancels; the cleanup in the finally still runs.
            if (vistaAlvo == null)
            {
                Artemis.FrontEnd.Shared.DialogoAviso.Alerta(null,
                    "Abra o corte que deseja detalhar e tente de novo.",
                    "Nenhum corte para detalhar");
                return Result.Cancelled;
            }

            // Só vistas de corte (Section).
            var corte = vistaAlvo as ViewSection;
            // The cast gives null for views that are not ViewSection, and the ViewType check also
            // rejects ViewSection views that are not sections, such as elevations.
            if (corte == null || corte.ViewType != ViewType.Section)
            {
                Artemis.FrontEnd.Shared.DialogoAviso.Alerta(null,
                    "Abra uma vista de corte e tente de novo.",
                    "Esta vista não é um corte");
                return Result.Cancelled;
            }

            // No lote a vista já chega aberta; fora dele, abre, estabiliza e enquadra.
            bool vistaEmLote = Artemis.BackEnd.Detalhamento.VistaDoLote.SemAbrirPara(vistaAlvo);
            if (vistaEmLote)
            {
                // Tells BatchLog to skip the waits named "ativada" and "sync_vista", which belong
                // to opening a view.
                Artemis.BackEnd.Detalhamento.BatchLog.PularEsperasDeAbrir(
                    new[] { "ativada", "sync_vista" });
            }
            else
            {
                // Garante que a vista certa está ativa antes das etapas.
                if (!Equals(uidoc.ActiveView?.Id, vistaAlvo.Id))
                {
                    // The active view is switched only when it differs from the target; Equals
                    // also copes with a null active view id.
                    Artemis.BackEnd.Detalhamento.TempoPorEtapa.Moldura("abrir_vista",
                        () => { uidoc.ActiveView = vistaAlvo; });
                }

                // Waits for the view to settle, with 5000 passed as the limit, before the idle
                // wait and framing below.
                Artemis.BackEnd.Detalhamento.TempoPorEtapa.Moldura("estabilizar_vista",
                    () => Artemis.BackEnd.Detalhamento.BatchLog.AguardarEstabilizarVista(uidoc, vistaAlvo, 5000));

                Artemis.BackEnd.Detalhamento.TempoPorEtapa.Moldura("ocioso_ativada",
                    () => Artemis.BackEnd.Detalhamento.BatchLog.EsperarRevitTotalmenteOcioso("ATIVADA"));

                Artemis.BackEnd.Detalhamento.EnquadrarAssistindo.AoAtivar(uidoc, vistaAlvo);
            }

            // Recarrega preferências a cada execução — seleção no ArtemisConfig muda o que roda
            Artemis.BackEnd.Detalhamento.TempoPorEtapa.Moldura("recarregar_cfg",
                () => Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar());

            try
            {
                // The log label uses the section name, with "(?)" only as a fallback; failures to
                // start the log are ignored.
                Artemis.BackEnd.Detalhamento.BatchLog.Iniciar(
                    "04.2 Corte — " + (corte?.Name ?? "(?)"),
                    perguntarReplica: false);
            }
            catch { }
            // Registra no log as travas configuradas para as etapas.
            try
            {
                // Writes the configured locks for settings prefixed "det_corte_" into the log.
                Artemis.BackEnd.Detalhamento.BatchLog.Log(
                    Artemis.FrontEnd.Shared.ArtemisConfig.TextoTravasDet("det_corte_"));
            }
            catch { }

            int        total      = NOMES_ETAPAS.Length;
            // sucesso and erros are updated by reference inside ExecutarEtapa, and logErros
            // collects one text per failed step.
            int        sucesso    = 0;
            int        erros      = 0;
            var        logErros   = new List<string>();
            var        sw         = System.Diagnostics.Stopwatch.StartNew();
            // msg is a buffer shared by every sub-command's Execute and is separate from the
            // caller's message.
            string     msg        = "";

            // Etapas que esta vista vai de fato rodar.
            var queRodam = new List<string>();
            // The plan is built from configuration flags alone and does not consult EtapasEmVoo,
            // so a planned step can still be skipped when rodar returns false.
            if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Colunas)          queRodam.Add("Colunas");
            if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Tubos)            queRodam.Add("Tubos");
            if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Pecas)            queRodam.Add("Pecas Hidrossanitarias");
            if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Conexoes)         queRodam.Add("Conexoes");
            if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Acessorios)       queRodam.Add("Acessorios");
            if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Cotas)            queRodam.Add("Cotas");
            if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Fluxo)            queRodam.Add("Sentido de Fluxo");
            if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Comprimento)      queRodam.Add("Comprimento de Tubo");
            if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Organizar)        queRodam.Add("Organizacao");
            Artemis.BackEnd.Detalhamento.ProgressoEtapasVista.Planejar(queRodam);

            // Starts hiding for this view; RevelarTudo in the finally undoes it.
            Artemis.BackEnd.Detalhamento.TempoPorEtapa.Moldura("ocultacao_iniciar",
                () => Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.IniciarVista(uidoc));

            // Controle de etapas por vista.
            long vidVoo = Autodesk.Revit.DB.ElementIdCompat.ValorId(vistaAlvo.Id);
            // rodar and feita key steps by this view's id plus short step keys ("coluna", "tubo",
            // "peca", "acessorio", "conexao", "fim") that differ from the display names.
            Func<string, bool> rodar = etapa => Artemis.BackEnd.Detalhamento.EtapasEmVoo.Rodar(vidVoo, etapa);
            Action<string>     feita = etapa => Artemis.BackEnd.Detalhamento.EtapasEmVoo.Feita(vidVoo, etapa);

            // Unlike the later steps, the flag is checked before rodar, so rodar("coluna") is not
            // called when Colunas is off.
            if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Colunas && rodar("coluna"))
            {
                // The instance is kept so its TagsInseridas and TagsFalhadas counts can be read
                // after the step.
                var cmdColunasCorte = new DetalharColunas.Detalhamento();
                ExecutarEtapa(() => cmdColunasCorte.Execute(data, ref msg, elements),
                              "Colunas", ref sucesso, ref erros, logErros);
                try
                {
                    Artemis.BackEnd.Detalhamento.BatchLog.Log(
                        $"  ET.01 Colunas (Corte) — inseridas={cmdColunasCorte.TagsInseridas} falhas={cmdColunasCorte.TagsFalhadas}");
                    Artemis.BackEnd.Detalhamento.BatchMetrics.AdicionarTags("Colunas",
                        cmdColunasCorte.TagsInseridas);
                }
                catch { }
            }
            // This runs whether or not the column step ran, so "coluna" is always marked done for
            // this view.
            feita("coluna");

            // Etapas de tag que podem ser adiadas declaram-se em PodeAdiar.
            if (rodar("tubo"))
            {
                // PodeAdiar names the step in progress and is reset to null in the finally, so it
                // never carries into the next step, even when an exception escapes.
                Artemis.BackEnd.Detalhamento.EtapasEmVoo.PodeAdiar = "tubo";
                try
                {
                    if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Tubos)
                        ExecutarEtapa(() => { var cmdTubos = new DetalharTubos.Detalhamento(); return cmdTubos.Execute(data, ref msg, elements); },
                                      "Tubos", ref sucesso, ref erros, logErros);
                }
                finally { Artemis.BackEnd.Detalhamento.EtapasEmVoo.PodeAdiar = null; }
                // Reached only when rodar allowed the step; it runs even when DetCorte_Tubos is
                // off, marking the step done without running it.
                feita("tubo");
            }
            if (rodar("peca"))
            {
                Artemis.BackEnd.Detalhamento.EtapasEmVoo.PodeAdiar = "peca";
                try
                {
                    if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Pecas)
                        ExecutarEtapa(() => { var cmdPecas = new DetalharPecasHidrossanitarias.Detalhamento(); return cmdPecas.Execute(data, ref msg, elements); },
                                      "Pecas Hidrossanitarias", ref sucesso, ref erros, logErros);
                }
                finally { Artemis.BackEnd.Detalhamento.EtapasEmVoo.PodeAdiar = null; }
                feita("peca");
            }
            // Accessories run before connections here, the reverse of their order in NOMES_ETAPAS
            // and in the progress plan.
            if (rodar("acessorio"))
            {
                Artemis.BackEnd.Detalhamento.EtapasEmVoo.PodeAdiar = "acessorio";
                try
                {
                    if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Acessorios)
                        ExecutarEtapa(() => { var cmdAcessorios = new DetalharAcessorios.Detalhamento(); return cmdAcessorios.Execute(data, ref msg, elements); },
                                      "Acessorios", ref sucesso, ref erros, logErros);
                }
                finally { Artemis.BackEnd.Detalhamento.EtapasEmVoo.PodeAdiar = null; }
                feita("acessorio");
            }
            if (rodar("conexao"))
            {
                Artemis.BackEnd.Detalhamento.EtapasEmVoo.PodeAdiar = "conexao";
                try
                {
                    if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Conexoes)
                        ExecutarEtapa(() => { var cmdConexoes = new DetalharConexoes.Detalhamento(); return cmdConexoes.Execute(data, ref msg, elements); },
                                      "Conexoes", ref sucesso, ref erros, logErros);
                }
                finally { Artemis.BackEnd.Detalhamento.EtapasEmVoo.PodeAdiar = null; }
                feita("conexao");
            }

            // Cotas + Fluxo + Comprimento + Organizacao sob a etapa "fim".
            bool visaoHeroicaOn = rodar("fim");
            // rodar("fim") is asked once, and the answer gates all four closing steps, so they run
            // or are skipped together.
            if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Cotas && visaoHeroicaOn)
                ExecutarEtapa(() => { var cmdCotas = new DetalharCotas.Detalhamento(); return cmdCotas.Execute(data, ref msg, elements); },
                              "Cotas", ref sucesso, ref erros, logErros);
            if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Fluxo && visaoHeroicaOn)
                ExecutarEtapa(() => { var cmdEtapa = new DetalharSentidoDeFluxo.Detalhamento(); return cmdEtapa.Execute(data, ref msg, elements); },
                              "Sentido de Fluxo", ref sucesso, ref erros, logErros);
            if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Comprimento && visaoHeroicaOn)
                ExecutarEtapa(() => { var cmdEtapa = new DetalharComprimentoDeTubo.Detalhamento(); return cmdEtapa.Execute(data, ref msg, elements); },
                              "Comprimento de Tubo", ref sucesso, ref erros, logErros);
            if (Artemis.FrontEnd.Shared.ArtemisConfig.DetCorte_Organizar && visaoHeroicaOn)
                ExecutarEtapa(() => { var cmdEtapa = new Organizar.Detalhamento(); return cmdEtapa.Execute(data, ref msg, elements); },
                              "Organizacao", ref sucesso, ref erros, logErros);

            if (visaoHeroicaOn)
                feita("fim");   // só marca feita se rodou — pulada continua devida

            sw.Stop();

            try
            {
                // Example: 3 ok and 1 failure logs "4 etapas" and returns Succeeded; 0 ok and 2
                // failures returns Failed; with every step off, 0 and 0 returns Succeeded.
                Artemis.BackEnd.Detalhamento.BatchLog.Log(
                    $"Resumo: {sucesso} ok, {erros} falha(s) em {sucesso+erros} etapas.");
            }
            catch { /* log é best-effort */ }

            // Só falha se TODAS falharam. Falha parcial volta Succeeded.
            return (sucesso + erros > 0 && sucesso == 0) ? Result.Failed : Result.Succeeded;
            }
            finally
            {
                // Fim da vista: sempre roda, também em cancelamento.
                Artemis.BackEnd.Detalhamento.TempoPorEtapa.Moldura("fim_revelar",
                    () => Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.RevelarTudo("fim da vista"));

                // The group is closed only after everything is revealed, and retry effects end
                // last.
                Artemis.BackEnd.Detalhamento.TempoPorEtapa.Moldura("fim_fechar_grupo",
                    () => Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.FecharGrupoDaVista());

                Artemis.BackEnd.Detalhamento.TempoPorEtapa.Moldura("fim_efeito",
                    () => Artemis.BackEnd.Detalhamento.EfeitoTentativas.FimDaVista());
            }
        }

        /// <summary>
        /// Runs one step, adds its outcome to the caller's counters and error list, and always logs
        /// timing unless cancellation propagates.
        /// </summary>
        private void ExecutarEtapa(System.Func<Result> acao, string nomeEtapa,
                                   ref int sucesso, ref int erros, List<string> logErros)
        {
            // Cancelamento na fronteira entre etapas.
            Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();

            // Cancellation is checked before framing and progress, so a step cancelled here is
            // never marked started.
            Artemis.BackEnd.Detalhamento.EnquadrarAssistindo.AntesDaEtapa(nomeEtapa);

            Artemis.BackEnd.Detalhamento.ProgressoEtapasVista.IniciarEtapa(nomeEtapa);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // RodarEtapa runs the action inside the hiding wrapper, and the whole call is
                // timed under the "etapa_total:" key.
                Autodesk.Revit.UI.Result r = Artemis.BackEnd.Detalhamento.TempoPorEtapa.Moldura(
                    "etapa_total:" + nomeEtapa,
                    () => Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.RodarEtapa(
                              acao, nomeEtapa));
                sw.Stop();
                // Any result other than Succeeded, Cancelled included, counts as an error.
                bool ok = r == Autodesk.Revit.UI.Result.Succeeded;

                if (ok) sucesso++;
                else
                {
                    erros++;
                    logErros.Add(nomeEtapa + " — retornou " + r);
                }

                // The stopwatch starts before the wrapper, so this total under "dentro:etapa:"
                // also includes the wrapper's own time.
                Artemis.BackEnd.Detalhamento.TempoPorEtapa.Somar(
                    "dentro:etapa:" + nomeEtapa, sw.ElapsedMilliseconds);

                // Log por etapa: qual passou, qual falhou e quanto tempo cada uma levou.
                try
                {
                    Artemis.BackEnd.Detalhamento.BatchLog.Log(
                        (ok ? "[OK]   " : "[FAIL] ") + nomeEtapa + " — " +
                        (ok ? "OK" : "Retornou " + r) + $" ({sw.ElapsedMilliseconds}ms)");
                }
                catch { /* log é best-effort */ }
            }
            catch (Exception ex) when (
                // O cancelamento NÃO vira "etapa falhou": tem que subir.
                !(ex is Artemis.BackEnd.Detalhamento.CancelamentoDoLote))
            {
                // Other exceptions are counted and logged but not rethrown, so the remaining steps
                // still run.
                sw.Stop();
                erros++;
                logErros.Add(nomeEtapa + " — Excecao: " + ex.Message);
                try
                {
                    Artemis.BackEnd.Detalhamento.BatchLog.Log(
                        "[FAIL] " + nomeEtapa + " — Excecao: " + ex.Message +
                        $" ({sw.ElapsedMilliseconds}ms)");
                }
                catch { /* log é best-effort */ }
            }

            // Completion and the pause run after both normal and handled-exception outcomes, but
            // are skipped when cancellation propagates.
            Artemis.BackEnd.Detalhamento.ProgressoEtapasVista.ConcluirEtapa(nomeEtapa);

            // Respiro entre etapas.
            Artemis.BackEnd.Detalhamento.BatchLog
                .RespiroEntreEtapas(Artemis.BackEnd.Detalhamento.RespiroDoLote.MsBase);
        }
    }
}
