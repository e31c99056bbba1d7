using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.DetalharVistasFE;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.TelaCarregamento;
using Artemis.BackEnd.Detalhamento;
using Artemis.Acesso;

namespace DetalharVistas_FrontEnd
{
    /// <summary>
    /// Revit command with a manual transaction mode, so every model change is made inside
    /// transactions opened by the actions it calls.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DetalharVistas_FrontEnd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Only one detailing command runs at a time; when the guard refuses entry, nothing has
            // been touched yet, so cancelling is enough. Every path after this point must reach
            // the Sair in the outer finally.
            if (!Artemis.BackEnd.Detalhamento.GuardaDetalhamento.Entrar("Detalhar Vistas (DV)"))
                return Result.Cancelled;
            try
            {
                // Primeiro uso do botao: oferece o tutorial do DV.
                TutoriaisGancho.OfertarAoAbrir("dv");
                // Telemetria: registra que o usuario usou o recurso.
                using (Telemetria.Uso("botao_detalhar_vistas"))
            {
                var uiApp = commandData.Application;
                var uiDoc = uiApp.ActiveUIDocument;
                var doc = uiDoc.Document;

                // Faxina do que uma execucao anterior pode ter deixado para tras.
                try { ConfigTemporaria.RecuperarSeSobrouBackup(); } catch { }           // preferencias temporarias que nao foram restauradas
                // Any paused batch left from an earlier run is dropped before a new one begins, so
                // two batches never compete for the pause state.
                try { PausaDoLoteDV.DescartarSeHouver("o Detalhar Vistas abriu de novo"); } catch { } // lote pausado anterior

                // Le a chave local da pausa do lote na abertura.
                try { PausaDoLoteDV.LerChave(); } catch { }

                var mainWindow = new MainWindowDV(doc, uiDoc);
                mainWindow.ShowDialog();

                // Closing the window without choosing Detalhar is a normal outcome, so the result
                // is Succeeded, not Cancelled.
                if (!mainWindow.ExecutarDetalhamento)
                {
                    // O usuario fechou sem detalhar: encerra a tela de carregamento, se a janela ja a abriu.
                    try { if (mainWindow.TelaPreAberta != null) mainWindow.TelaPreAberta.Encerrar(); } catch { }
                    return Result.Succeeded;
                }

                var viewIds = mainWindow.VistasSelecionadas;
                // A null or empty selection is also treated as a plain exit. The loading screen
                // may already be open and would be left orphaned otherwise.
                if (viewIds == null || viewIds.Count == 0)
                {
                    try { if (mainWindow.TelaPreAberta != null) mainWindow.TelaPreAberta.Encerrar(); } catch { }
                    return Result.Succeeded;
                }

                // Registra no log o que a janela decidiu no Detalhar e os tempos medidos por ela.
                try
                {
                    BatchLog.Log("");
                    BatchLog.Log("  [DV] clique em Detalhar: " + viewIds.Count + " vista(s), apagar detalhes antes="
                        + (mainWindow.ApagarDetalhesAntes ? "sim" : "nao") + ", substituir (so tags das etapas marcadas)="
                        + (mainWindow.SubstituirDetalhesAntes ? "sim" : "nao")
                        + " | do clique a janela fechar " + mainWindow.MsDoCliqueAteFechar + " ms (tela de carregamento aberta aos "
                        + mainWindow.MsDoCliqueAteATela + " ms, vinculos e grupos " + mainWindow.MsVinculosEGrupos + " ms, no aviso " + mainWindow.MsNoAviso + " ms)"
                        + (string.IsNullOrEmpty(mainWindow.DiagGrupos) ? "" : " | " + mainWindow.DiagGrupos)
                        + (string.IsNullOrEmpty(mainWindow.DiagAviso) ? "" : " | " + mainWindow.DiagAviso));
                }
                catch { }

                // The handle stays Zero when it cannot be read; _TrazerTelaAcimaDoRevit then does
                // nothing.
                IntPtr hRevit = IntPtr.Zero;
                try { hRevit = commandData.Application.MainWindowHandle; } catch { }

                // A tela de carregamento continua aberta e acompanha o lote inteiro: traz para cima do Revit.
                _TrazerTelaAcimaDoRevit(mainWindow.TelaPreAberta, hRevit);

                // Cancelar na tela de carregamento antes de qualquer alteracao: fecha e sai.
                if (mainWindow.TelaPreAberta != null && mainWindow.TelaPreAberta.Cancelado)
                {
                    try { BatchLog.Log("  [DV] cancelado na tela de carregamento antes do Apagar: nada foi feito"); } catch { }
                    try { mainWindow.TelaPreAberta.Encerrar(); } catch { }
                    return Result.Succeeded;
                }

                // Apaga os detalhes que as vistas ja teem de uma passada anterior (se o usuario marcou a opcao na janela)
                if (mainWindow.ApagarDetalhesAntes)
                {
                    var telaApg = mainWindow.TelaPreAberta;
                    Action<int, int> progApg = telaApg != null ? (Action<int, int>)((i, n) => { try { telaApg.AtualizarEtapaAtual($"Apagando os detalhes anteriores — vista {i} de {n}"); } catch { } }) : null;
                    // A failed erase only warns the user. The batch goes on over the details that
                    // were already in the views.
                    try { ApagarDetalhesAction.Execute(doc, viewIds, progApg); }
                    catch (Exception ex) { DialogoAviso.Alerta(null, "O detalhamento vai continuar com os detalhes que já estavam nas vistas. Se precisar, apague-os e detalhe de novo.", "Não foi possível apagar os detalhes anteriores", new OpcoesAviso { Detalhes = ex.Message }); }
                }

                // When this is true, the outer finally leaves the loading screen open, because the
                // paused batch now owns it.
                bool loteCerrado = false;   // o lote ficou pausado e a tela de carregamento segue aberta — este comando nao a encerra
                try
                {
            try
            {
            var detCommand = new DetalharVistas.Detalhamento();
            detCommand.VistasParaDetalhar = viewIds;
            detCommand.TelaPreAberta = mainWindow.TelaPreAberta;
            ConfigTemporaria configTmp = mainWindow.ConfigTemporaria;
            var planoLote = mainWindow.PlanoPorVista;
            bool usouCfgTmp = false;
            // Even with no temporary config from the window, the per-view plan may need one. An
            // empty, case-insensitive settings map is created so the restore path below still
            // runs.
            if (configTmp == null && AjustesPorVistaDV.PrecisaCfgDoLote(planoLote))
                configTmp = new ConfigTemporaria(
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), null);
            AjustesPorVistaDV ajustes = null;
            try
            {
            if (configTmp != null)
            {
                // usouCfgTmp is set only after the apply call succeeds, so Restaurar runs only for
                // settings that were actually applied.
                configTmp.AplicarTemporariamente();
                usouCfgTmp = true;
            }

            // Substitui as tags que as vistas ja teem (se o usuario marcou a opcao na janela)
            if (mainWindow.SubstituirDetalhesAntes)
            {
                // Settings are reloaded after the temporary preferences were applied, so the
                // replacement reads the batch values.
                try { ArtemisConfig.Recarregar(); } catch { }
                var telaSub = mainWindow.TelaPreAberta;
                Action<int, int> progSub = telaSub != null ? (Action<int, int>)((i, n) => { try { telaSub.AtualizarEtapaAtual($"Substituindo as tags anteriores — vista {i} de {n}"); } catch { } }) : null;
                try { SubstituirDetalhesAction.Execute(doc, viewIds, progSub); }
                catch (Exception exSub) { DialogoAviso.Alerta(null, "O detalhamento vai continuar com as tags que já estavam nas vistas. Se precisar, apague-as e detalhe de novo.", "Não foi possível substituir as tags anteriores", new OpcoesAviso { Detalhes = exSub.Message }); }
            }

            // Carga das familias e dos modelos de vista padrao, com a medida de tempo de cada uma para o diagnostico do lote.
            var cronoFamilias = System.Diagnostics.Stopwatch.StartNew();
            var cronoModelos = new System.Diagnostics.Stopwatch();
            try { mainWindow.TelaPreAberta?.AtualizarEtapaAtual("Carregando as famílias do RaltaTix"); } catch { }
            _TrazerTelaAcimaDoRevit(mainWindow.TelaPreAberta, hRevit);
            // Every IniciarPrioridadeCarga is paired with EncerrarPrioridadeCarga in a finally,
            // even when the load throws.
            mainWindow.TelaPreAberta?.IniciarPrioridadeCarga();
            try
            {
                try
                {
                    // If the family load throws, no diagnostic is set, so the catch below stores
                    // the exception text instead. A models failure keeps the families diagnostic.
                    detCommand.DiagPreparoFamiliasFrontEnd = DetalharVistas.PreparoFamiliasDoLote.Garantir(doc);
                    cronoFamilias.Stop();
                    cronoModelos.Start();
                    try { mainWindow.TelaPreAberta?.AtualizarEtapaAtual("Carregando os modelos de vista"); } catch { }
                    _TrazerTelaAcimaDoRevit(mainWindow.TelaPreAberta, hRevit);
                    CarregarModelosVistaPadraoAction.Execute(doc);
                }
                catch (Exception exCarga)
                {
                    if (detCommand.DiagPreparoFamiliasFrontEnd == null)
                        detCommand.DiagPreparoFamiliasFrontEnd = "excecao na carga de familias: " + exCarga.Message;
                }
            }
            finally
            {
                mainWindow.TelaPreAberta?.EncerrarPrioridadeCarga();
                // If families failed, their stopwatch is still running, and the models one never
                // started and reports 0 ms.
                if (cronoFamilias.IsRunning) cronoFamilias.Stop();
                cronoModelos.Stop();
                detCommand.MsCargaFamiliasFrontEnd = cronoFamilias.ElapsedMilliseconds;
                detCommand.MsCargaModelosFrontEnd = cronoModelos.ElapsedMilliseconds;
                detCommand.DiagPrioridadeFrontEnd = mainWindow.TelaPreAberta?.UltimoMotivoPrioridade;
            }

            // Pacote importado pelo usuario: familias e modelos de vista dele. Falhas viram avisos para o resultado, nunca derrubam o lote.
            var avisosImportacao = new List<string>();
            detCommand.AvisosImportacaoFrontEnd = avisosImportacao;
            // The imported package is optional; a missing folder or file simply skips that step.
            if (!string.IsNullOrEmpty(mainWindow.TmpDirImportado) && System.IO.Directory.Exists(mainWindow.TmpDirImportado))
            {
                try { mainWindow.TelaPreAberta?.AtualizarEtapaAtual("Carregando as famílias do arquivo importado"); } catch { }
                mainWindow.TelaPreAberta?.IniciarPrioridadeCarga();
                try
                {
                    try
                    {
                        ImportarFamiliasPacoteAction.Execute(doc, mainWindow.TmpDirImportado);
                        string avisoFamilias = AvisoImportacao(ImportarFamiliasPacoteAction.UltimoMotivoIncompativel, "famílias");
                        if (avisoFamilias != null) avisosImportacao.Add(avisoFamilias);
                    }
                    catch (Exception exFamilias)
                    {
                        avisosImportacao.Add("Arquivo importado: as famílias do pacote não foram carregadas — " + exFamilias.Message);
                    }
                }
                finally
                {
                    mainWindow.TelaPreAberta?.EncerrarPrioridadeCarga();
                }
            }
            if (!string.IsNullOrEmpty(mainWindow.RvtSidecarImportado) && System.IO.File.Exists(mainWindow.RvtSidecarImportado))
            {
                try { mainWindow.TelaPreAberta?.AtualizarEtapaAtual("Carregando os modelos do arquivo importado"); } catch { }
                // A failed copy of the sidecar is ignored, and the template import still reads the
                // original path.
                try { PersistirSidecarTemplates.Copiar(mainWindow.RvtSidecarImportado); } catch (Exception) { }
                if (mainWindow.NomesTemplatesImportados != null && mainWindow.NomesTemplatesImportados.Count > 0)
                {
                    mainWindow.TelaPreAberta?.IniciarPrioridadeCarga();
                    try
                    {
                        try
                        {
                            ImportarTemplatesAction.Execute(doc, mainWindow.RvtSidecarImportado, mainWindow.NomesTemplatesImportados);
                            string avisoModelos = AvisoImportacao(ImportarTemplatesAction.UltimoMotivoIncompativel, "modelos de vista");
                            if (avisoModelos != null) avisosImportacao.Add(avisoModelos);
                        }
                        catch (Exception exModelos)
                        {
                            avisosImportacao.Add("Arquivo importado: os modelos de vista não foram importados — " + exModelos.Message);
                        }
                    }
                    finally
                    {
                        mainWindow.TelaPreAberta?.EncerrarPrioridadeCarga();
                    }
                }
            }

            // Ajustes de layout por vista, quando o plano tem vistas.
            if (planoLote != null && planoLote.Ids().Count > 0)
            {
                // If preparing the layout fails, the batch falls back to level-only adjustments
                // instead of stopping.
                try { ajustes = AjustesPorVistaDV.Preparar(doc, planoLote, configTmp, mainWindow.TelaPreAberta); }
                catch (Exception exLayout) { ajustes = AjustesPorVistaDV.SoNivel(planoLote, configTmp, "o preparo do layout falhou: " + exLayout.Message); }
                detCommand.AjustesPorVista = ajustes;
            }
            try { Artemis.BackEnd.Detalhamento.NivelProcessamento.Aplicar(mainWindow.NivelProcessamento); } catch { }

            string mensagemDetalhamento = "";
            // The command already holds the guard; this lets the inner Detalhamento command enter
            // it again.
            GuardaDetalhamento.PermitirAninhada();
                var telaPre = mainWindow.TelaPreAberta;
                // Contexto do lote para a sessao de revisao, que pode agendar um novo detalhamento depois.
                try { SessaoRevisaoDV.ContextoDoLote = new ContextoLoteRevisao { CommandData = commandData, Config = configTmp, Plano = planoLote, NivelGlobal = mainWindow.NivelProcessamento }; } catch { }
                try { telaPre?.AtualizarEtapaAtual("Preparando o detalhamento"); } catch { }

                // Pausa do lote: quando ligada e com a tela de carregamento aberta, rastreia as vistas do lote durante o detalhamento.
                var idsLote = PausaDoLoteDV.NovoConjunto();
                // Pause needs the loading screen, because the pause is offered there. If enabling
                // it fails, the batch runs without pause.
                bool pausaLigada = PausaDoLoteDV.Ligada && telaPre != null;
                if (pausaLigada)
                {
                    try { PausaDoLoteDV.HabilitarNaTela(telaPre); }
                    catch { pausaLigada = false; }   // segue sem a pausa
                    if (pausaLigada) PausaDoLoteDV.ComecarRastreio(doc, idsLote);
                }
                Result resultado;
                try { resultado = detCommand.Execute(commandData, ref mensagemDetalhamento, elements); }
                finally { if (pausaLigada) PausaDoLoteDV.PararRastreio(); }
                if (pausaLigada)
                {
                    // A failed attempt to save the pause leaves loteCerrado false, so the screen
                    // is closed as usual.
                    try { loteCerrado = PausaDoLoteDV.GuardarSePausou(detCommand, doc, telaPre, viewIds.Count, 0, idsLote, 1); }
                    catch (Exception exPausa) { try { BatchLog.Log("  [PAUSA] guardar falhou: " + exPausa.Message); } catch { } }
                }
                return resultado;
            }
            finally
            {
                // Cleanup order: leave the per-view config first, then restore the preferences,
                // then delete the temporary files. Each step is isolated so one failure does not
                // skip the rest.
                try { if (ajustes != null) ajustes.SairCfg(); } catch { }
                if (usouCfgTmp)
                {
                    try
                    {
                        var cronoRestaurar = System.Diagnostics.Stopwatch.StartNew();
                        configTmp.Restaurar();
                        BatchLog.Log("  [FIM-LOTE] preferencias restauradas em " + cronoRestaurar.ElapsedMilliseconds
                            + " ms - comando encerrado");
                        BatchLog.Flush();
                    }
                    catch { }
                }
                try { if (ajustes != null) ajustes.LimparTmp(); } catch { }   // arquivos temporarios dos ajustes por vista deste lote
                // The batch write flag and the processing level are reset on every outcome,
                // including exceptions.
                try { Artemis.Shared.PoliticaEscrita.EmLote = false; } catch { }
                try { Artemis.BackEnd.Detalhamento.NivelProcessamento.Limpar(); } catch { }
            }
            }
            finally
            {
                // A tela de carregamento acompanha o comando ate o fim, a nao ser que o lote tenha ficado pausado.
                if (!loteCerrado)
                {
                    try { mainWindow.TelaPreAberta?.Encerrar(); } catch { }
                }
                // The imported temporary folder is removed even when the batch stays paused.
                mainWindow.LimparTmpImportado();
            }
            }
            catch (Exception ex)
            {
                // Errors from the batch itself are shown here and reported as Failed, and the
                // guard is still released.
                DialogoAviso.Erro(null, "Tente de novo. Se o erro continuar, copie os detalhes abaixo e envie ao suporte do RaltaTix.", "Não foi possível concluir o detalhamento", new OpcoesAviso { Detalhes = ex.Message });
                return Result.Failed;
            }
            }
            }
            finally
            {
                // Solta a guarda do comando em todo desfecho.
                GuardaDetalhamento.Sair("Detalhar Vistas (DV)");
            }
        }

        /// <summary>Monta o aviso de arquivo importado com itens que vieram de um Revit mais novo: junta as linhas "- item" do motivo
        /// (ou, sem elas, as demais linhas) numa mensagem unica. Devolve null se nao houver motivo.</summary>
        internal static string AvisoImportacao(string motivo, string oQue)
        {
            // Example: "x\n- A\n- B." gives "A; B", because the listed items win over loose lines.
            // A reason with only "- " lines that are empty yields null.
            if (string.IsNullOrWhiteSpace(motivo)) return null;
            var itens = new System.Collections.Generic.List<string>();         // itens listados com "- "
            var soltas = new System.Collections.Generic.List<string>();        // demais linhas do motivo
            foreach (string linha in motivo.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string t = linha.Trim();
                if (t.StartsWith("- "))
                {
                    t = t.Substring(2).Trim();
                    if (t.Length > 0) itens.Add(t);
                }
                else if (t.Length > 0) soltas.Add(t);
            }
            // os itens na frente; as demais linhas ficam de reserva
            string detalhe = string.Join("; ", (itens.Count > 0 ? itens : soltas).ToArray()).TrimEnd('.', ' ');
            if (detalhe.Length == 0) return null;
            return "Arquivo importado: " + oQue + " de um Revit mais novo que este não entraram no projeto — " + detalhe
                + ". Gere o pacote de novo na versão mais antiga do Revit que você precisa atender.";
        }

        // Chama por reflexao o metodo "TrazerAcimaDoRevit" da tela, se ela o tiver. Nunca derruba o fluxo.
        private static void _TrazerTelaAcimaDoRevit(object tela, IntPtr hRevit)
        {
            if (tela == null || hRevit == IntPtr.Zero) return;
            try
            {
                // Looked up by reflection, so screens without the method are just skipped. Errors
                // from the call itself are swallowed.
                var mi = tela.GetType().GetMethod("TrazerAcimaDoRevit", new Type[] { typeof(IntPtr) });
                if (mi != null) mi.Invoke(tela, new object[] { hRevit });
            }
            catch { }
        }
    }
}
