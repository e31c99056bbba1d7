/*
 * Runs a Revit external command that details an elevation view by calling a series of other
 * detailing commands, each switched on or off by an ArtemisConfig flag. Execute takes a re-entry
 * guard, opens a write-policy scope and prepares the batch families, then hands the active view to
 * ExecutePara. ExecutePara checks that the view is an elevation, activates it unless the batch
 * already opened it, and plans the progress list. It then runs each enabled step through
 * ExecutarEtapa, which counts successes and failures that RetornoDaElevacao turns into the final
 * Result. Each group of steps is gated per view by EtapasEmVoo, keyed on the view's numeric id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Element = Autodesk.Revit.DB.Element;

namespace DetalharElevacao
{
    [Transaction(TransactionMode.Manual)]
    public class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Entries are read by fixed index below, so inserting or reordering names shifts which
        /// label each step logs and reports to the progress list.
        /// </summary>
        private static readonly string[] NOMES_ETAPAS = new[]
        { "Colunas","Tubos","Pecas Hidrossanitarias","Conexoes",
          "Acessorios","Cotas","Sentido de Fluxo",
          "Comprimento de Tubo","Organizacao" };

        /// <summary>
        /// If the guard refuses entry, the command returns Cancelled before any scope is opened.
        /// The nested finally blocks close the write scope first and release the guard last, the
        /// reverse of the order they were taken.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!GuardaDetalhamento.Entrar("04 Detalhar Elevação"))
            {
                return Result.Cancelled;
            }
            try
            {
                // Política de escrita: escopo aberto durante todo o comando.
                PoliticaEscrita.EntrarEscopo();
                try { return _ExecuteComEscopo(data, ref message, elements); }
                finally { PoliticaEscrita.SairEscopo("RaltaTix — Detalhar Elevação"); }
            }
            finally
            {
                GuardaDetalhamento.Sair("04 Detalhar Elevação");
            }
        }

        /// <summary>
        /// Any exception from family preparation is swallowed, so a failure there never blocks the
        /// detailing. The document's active view is the target.
        /// </summary>
        private Result _ExecuteComEscopo(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var uidoc = data.Application.ActiveUIDocument;
            var doc = uidoc.Document;
            // Prepara as famílias do lote antes de abrir qualquer vista.
            try { DetalharVistas.PreparoFamiliasDoLote.Garantir(doc); } catch (Exception) { }
            return ExecutePara(doc.ActiveView, data, ref message, elements);
        }

        /// <summary>
        /// Public so a caller can pass any view. The finally cleanup runs on every exit path,
        /// including the early Cancelled returns and exceptions that propagate out, such as batch
        /// cancellation.
        /// </summary>
        public Result ExecutePara(View vistaAlvo, ExternalCommandData data, ref string message, ElementSet elements)
        {
            try { return _ExecuteParaD351(vistaAlvo, data, ref message, elements); }
            finally
            {
                OcultacaoAteOFim.RevelarTudo("fim da vista");
                OcultacaoAteOFim.FecharGrupoDaVista();
                EfeitoTentativas.FimDaVista();
            }
        }

        private Result _ExecuteParaD351(View vistaAlvo, ExternalCommandData data, ref string message, ElementSet elements)
        {
            var uidoc = data.Application.ActiveUIDocument;
            var doc = uidoc.Document;

            // Garante que está em elevação. Sem elevação ativa: aviso + sai limpo.
            if (vistaAlvo == null)
            {
                DialogoAviso.Alerta(null, "Abra a elevação que deseja detalhar e tente de novo.",
                    "Nenhuma elevação para detalhar");
                return Result.Cancelled;
            }
            var viewSection = vistaAlvo as ViewSection;
            if (viewSection == null || viewSection.ViewType != ViewType.Elevation)
            {
                DialogoAviso.Alerta(null, "Abra uma vista de elevação e tente de novo.",
                    "Esta vista não é uma elevação");
                return Result.Cancelled;
            }
            // Vista já aberta pelo lote: não reabre e pula as esperas de abertura.
            if (VistaDoLote.SemAbrirPara(vistaAlvo))
            {
                BatchLog.PularEsperasDeAbrir("ativada", "sync_vista");
            }
            else
            {
                // The ?. lets this work when there is no active view. Reassigning ActiveView only
                // when the id differs avoids a needless view switch.
                if (!Equals(uidoc.ActiveView?.Id, vistaAlvo.Id)) uidoc.ActiveView = vistaAlvo;
                BatchLog.AguardarEstabilizarVista(uidoc, vistaAlvo, 5000);
                BatchLog.EsperarRevitTotalmenteOcioso("ATIVADA"); // ActiveView pode retornar antes do doc liberar — espera o doc ficar livre ANTES das etapas escreverem na vista
                EnquadrarAssistindo.AoAtivar(uidoc, vistaAlvo);
            }

            // Reloading happens before the flags below are read, so a step's on/off state reflects
            // the latest saved choices.
            ArtemisConfig.Recarregar(); // lê os botões que o usuário acabou de marcar
            try
            {
                BatchLog.Iniciar("04.4 Elevacao — " + (viewSection?.Name ?? "(?)"), false);
            }
            catch { }
            try { BatchLog.Log(ArtemisConfig.TextoTravasDet("det_elev_")); } catch { }

            // These counters are passed by ref into every ExecutarEtapa call and feed the summary
            // and verdict at the end.
            int sucesso = 0, erros = 0;
            var logErros = new List<string>();
            var sw = Stopwatch.StartNew();
            string msg = "";

            // The plan follows the array's index order and contains only the enabled steps, even
            // though execution later runs Acessorios before Conexoes.
            var plan = new List<string>();
            if (ArtemisConfig.DetElev_Colunas) plan.Add(NOMES_ETAPAS[0]);
            if (ArtemisConfig.DetElev_Tubos) plan.Add(NOMES_ETAPAS[1]);
            if (ArtemisConfig.DetElev_Pecas) plan.Add(NOMES_ETAPAS[2]);
            if (ArtemisConfig.DetElev_Conexoes) plan.Add(NOMES_ETAPAS[3]);
            if (ArtemisConfig.DetElev_Acessorios) plan.Add(NOMES_ETAPAS[4]);
            if (ArtemisConfig.DetElev_Cotas) plan.Add(NOMES_ETAPAS[5]);
            if (ArtemisConfig.DetElev_Fluxo) plan.Add(NOMES_ETAPAS[6]);
            if (ArtemisConfig.DetElev_Comprimento) plan.Add(NOMES_ETAPAS[7]);
            if (ArtemisConfig.DetElev_Organizar) plan.Add(NOMES_ETAPAS[8]);
            ProgressoEtapasVista.Planejar(plan);

            OcultacaoAteOFim.IniciarVista(uidoc);
            // Both closures capture this id, so the in-flight bookkeeping is kept separately for
            // each view.
            long vidVoo = ElementIdCompat.ValorId(vistaAlvo.Id);
            Func<string, bool> emVoo = etapa => EtapasEmVoo.Rodar(vidVoo, etapa);
            Action<string> etapaFeita = etapa => EtapasEmVoo.Feita(vidVoo, etapa);

            // For columns, the flag is checked before emVoo, so emVoo("coluna") is never called
            // when the step is disabled. The etapaFeita("coluna") that follows still runs
            // unconditionally.
            if (ArtemisConfig.DetElev_Colunas && emVoo("coluna"))
            {
                var cmdColunasElev = new DetalharColunas.Detalhamento();
                ExecutarEtapa(() => cmdColunasElev.Execute(data, ref msg, elements), NOMES_ETAPAS[0], ref sucesso, ref erros, logErros);
                try
                {
                    // The counters are read after ExecutarEtapa returns, which also happens when
                    // the step threw a non-cancellation exception. Any error while logging them is
                    // ignored.
                    BatchLog.Log($"  ET.01 Colunas (Elevacao) — inseridas={cmdColunasElev.TagsInseridas} falhas={cmdColunasElev.TagsFalhadas}");
                    BatchMetrics.AdicionarTags("Colunas", cmdColunasElev.TagsInseridas);
                }
                catch { }
            }

            etapaFeita("coluna");
            if (emVoo("tubo"))
            {
                // PodeAdiar names the step that a cancel-now must wait for. The finally clears it
                // even if the step throws, so no stale step name survives.
                EtapasEmVoo.PodeAdiar = "tubo";   // etapa-janela → o Cancelar-agora espera o fim dela
                try
                {
                    // Here emVoo runs whether or not the flag is on, and etapaFeita is called
                    // whenever emVoo returned true, even if the step itself was skipped.
                    if (ArtemisConfig.DetElev_Tubos)
                        ExecutarEtapa(() => new DetalharTubos.Detalhamento().Execute(data, ref msg, elements), NOMES_ETAPAS[1], ref sucesso, ref erros, logErros);
                }
                finally { EtapasEmVoo.PodeAdiar = null; }
                etapaFeita("tubo");
            }
            if (emVoo("peca"))
            {
                EtapasEmVoo.PodeAdiar = "peca";   // etapa-janela → o Cancelar-agora espera o fim dela
                try
                {
                    if (ArtemisConfig.DetElev_Pecas)
                    ExecutarEtapa(() => new DetalharPecasHidrossanitarias.Detalhamento().Execute(data, ref msg, elements), NOMES_ETAPAS[2], ref sucesso, ref erros, logErros);
                }
                finally { EtapasEmVoo.PodeAdiar = null; }
                etapaFeita("peca");
            }
            if (emVoo("acessorio"))
            {
                EtapasEmVoo.PodeAdiar = "acessorio";   // etapa-janela → o Cancelar-agora espera o fim dela
                try
                {
                    if (ArtemisConfig.DetElev_Acessorios)
                        ExecutarEtapa(() => new DetalharAcessorios.Detalhamento().Execute(data, ref msg, elements), NOMES_ETAPAS[4], ref sucesso, ref erros, logErros);
                }
                finally { EtapasEmVoo.PodeAdiar = null; }
                etapaFeita("acessorio");
            }
            if (emVoo("conexao"))
            {
                EtapasEmVoo.PodeAdiar = "conexao";   // etapa-janela → o Cancelar-agora espera o fim dela
                try
                {
                    if (ArtemisConfig.DetElev_Conexoes)
                        ExecutarEtapa(() => new DetalharConexoes.Detalhamento().Execute(data, ref msg, elements), NOMES_ETAPAS[3], ref sucesso, ref erros, logErros);
                }
                finally { EtapasEmVoo.PodeAdiar = null; }
                etapaFeita("conexao");
            }

            // Sequência final: Cotas → Fluxo → Comprimento → Organizar.
            bool voo = emVoo("fim");   // uma chamada só
            if (ArtemisConfig.DetElev_Cotas && voo)
                ExecutarEtapa(() => new DetalharCotas.Detalhamento().Execute(data, ref msg, elements), NOMES_ETAPAS[5], ref sucesso, ref erros, logErros);
            if (ArtemisConfig.DetElev_Fluxo && voo)
                ExecutarEtapa(() => new DetalharSentidoDeFluxo.Detalhamento().Execute(data, ref msg, elements), NOMES_ETAPAS[6], ref sucesso, ref erros, logErros);
            if (ArtemisConfig.DetElev_Comprimento && voo)
                ExecutarEtapa(() => new DetalharComprimentoDeTubo.Detalhamento().Execute(data, ref msg, elements), NOMES_ETAPAS[7], ref sucesso, ref erros, logErros);
            if (ArtemisConfig.DetElev_Organizar && voo)
                ExecutarEtapa(() => new Organizar.Detalhamento().Execute(data, ref msg, elements), NOMES_ETAPAS[8], ref sucesso, ref erros, logErros);
            if (voo)
                etapaFeita("fim");

            sw.Stop();
            // For example, 3 successes and 1 failure log "Resumo: 3 ok, 1 falha(s) em 4 etapas."
            // and the command still returns Succeeded.
            try { BatchLog.Log($"Resumo: {sucesso} ok, {erros} falha(s) em {sucesso + erros} etapas."); } catch { }
            if (RetornoDaElevacao(executadas: sucesso + erros, sucesso: sucesso) == "Failed")
            {
                return Result.Failed;
            }
            return Result.Succeeded;
        }

        // Veredito da Elevação 04.4: falha SÓ quando havia etapas a rodar e NENHUMA
        // passou. Com etapa nenhuma executada (executadas==0) NÃO falha.
        internal static string RetornoDaElevacao(int executadas, int sucesso)
        {
            // For example, (0, 0) gives Succeeded, (4, 0) gives Failed, and (4, 1) gives
            // Succeeded.
            return (executadas > 0 && sucesso == 0) ? "Failed" : "Succeeded";
        }

        private void ExecutarEtapa(
            System.Func<Result> acao,
            string nomeEtapa,
            ref int sucesso,
            ref int erros,
            List<string> logErros)
        {
            // This check sits outside the try, so a cancel raised here always leaves the method
            // without counting an error.
            CancelamentoRapido.AbortarSeCancelado();   // honra o Cancelar rápido entre etapas
            EnquadrarAssistindo.AntesDaEtapa(nomeEtapa);
            ProgressoEtapasVista.IniciarEtapa(nomeEtapa);

            var etapaWatch = Stopwatch.StartNew();
            try
            {
                // A result other than Succeeded, such as Cancelled or Failed, counts as an error
                // and adds a log entry naming the returned value.
                Result retorno = OcultacaoAteOFim.RodarEtapa(acao, nomeEtapa);
                etapaWatch.Stop();
                bool ok = retorno == Result.Succeeded;

                if (ok) sucesso++;
                else
                {
                    erros++;
                    logErros.Add(nomeEtapa + " — retornou " + retorno);
                }

                // Elapsed time is added under a key per step name, so repeated runs of the same
                // step add up.
                TempoPorEtapa.Somar("dentro:etapa:" + nomeEtapa,
                    etapaWatch.ElapsedMilliseconds);
                try { BatchLog.Log((ok ? "[OK]   " : "[FAIL] ") + nomeEtapa + " — " + (ok ? "OK" : "Retornou " + retorno) + " (" + etapaWatch.ElapsedMilliseconds + "ms)"); } catch { }
            }
            catch (System.Exception ex) when (!(ex is CancelamentoDoLote))
            {
                // Cancelamento é FLUXO, não erro de etapa: sobe até o catch do lote.
                etapaWatch.Stop();
                // Only exceptions other than CancelamentoDoLote reach this handler. A batch
                // cancellation propagates out and skips ConcluirEtapa and the pause below.
                erros++;
                logErros.Add(nomeEtapa + " — Excecao: " + ex.Message);
                try { BatchLog.Log("[FAIL] " + nomeEtapa + " — Excecao: " + ex.Message + " (" + etapaWatch.ElapsedMilliseconds + "ms)"); } catch { }
            }

            // After a normal return or a caught exception, the step is always marked as concluded
            // in the progress list.
            ProgressoEtapasVista.ConcluirEtapa(nomeEtapa);

            // Respiro entre etapas.
            BatchLog.RespiroEntreEtapas(RespiroDoLote.MsBase);
        }
    }
}
