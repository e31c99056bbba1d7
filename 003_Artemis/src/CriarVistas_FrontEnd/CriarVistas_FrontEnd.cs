/*
 * Runs the "Criar Vistas" Revit command as a loop of dialog windows that share one session state:
 * accumulated view ids, created and error lists, area snapshots, per-level states, the view
 * hierarchy and divergence decisions. Each pass opens a new MainWindowCV, and what the user did in
 * it decides the next step: end the loop, suspend the session, run view creation for every level
 * with areas, or reopen at another section. A suspension stores that state in a SessaoSuspensaCV
 * and registers a callback that later re-enters _Rodar with it, so the next window reopens as it
 * was. After the loop, cancelling deletes this session's views in one transaction, and detailing
 * passes the selected views to DetalharVistas.Detalhamento.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Artemis.Acesso;
using Artemis.FrontEnd.Cotas;
using Artemis.FrontEnd.CriarVistas;
using CriarVistas;

namespace CriarVistas_FrontEnd
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class CriarVistas_FrontEnd : IExternalCommand
    {
        /// <summary>
        /// Entry point from the ribbon. It checks that detailing is free, resets the resume and
        /// live-adjust helpers, offers the tutorial, then starts a fresh session by passing a null
        /// snapshot to _Rodar.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // When GuardaDetalhamento reports the "Criar Vistas" slot as busy, the command ends as
            // Cancelled before any state is touched.
            if (!Artemis.BackEnd.Detalhamento.GuardaDetalhamento.Livre("Criar Vistas")) return Result.Cancelled;
            // Abrir o comando pelo ribbon com uma sessão suspensa ainda registrada descarta
            // o estado antigo e abre a Configuração limpa, em vez de perguntar.
            if (RetomadaCV.Sessao != null) RetomadaCV.Descartar("o Criar Vistas foi aberto de novo pelo ribbon");
            // Preparar runs only after any leftover suspended session has been discarded.
            RetomadaCV.Preparar();
            AjusteAoVivoCV.Preparar();
            Artemis.FrontEnd.Shared.TutoriaisGancho.OfertarAoAbrir("cv", null);
            // A null retomada makes every session collection below start empty and leaves
            // secaoInicial null.
            return _Rodar(commandData.Application, elements, commandData, null);
        }

        // Loop desde a Configuração até a saída, com a retomada opcional: a suspensão descarta
        // a janela atual e volta AQUI com o snapshot (áreas, estados por nível, checks,
        // acumuladas). `data` é o próprio ExternalCommandData do comando: a suspensão grava
        // nele a chamada de retomada.
        Result _Rodar(UIApplication app, ElementSet elements, ExternalCommandData data, SessaoSuspensaCV retomada)
        {
            // The telemetry scope wraps the whole run, including every loop pass. A run resumed
            // through the suspension callback opens a new scope of its own.
            using (Artemis.Acesso.Telemetria.Uso("botao_criar_vistas"))
            {
            // gateCV is true when quota was not required at the start. The creation branch checks
            // the quota again only when this start-time check did not gate it.
            var gateCV = !Minutagem.ExigeCota("botao_criar_vistas");
            bool voltouParaConfig = false;
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;

            // On resume these are the same list and dictionary objects stored in the snapshot, so
            // views created before a suspension stay in the session and can still be cancelled or
            // detailed.
            var vistasAcumuladas = retomada?.VistasAcumuladas ?? new List<ElementId>();
            // On a fresh run this stays null. A resume with no stored return section reopens at
            // "Configuracao".
            string secaoInicial = retomada != null ? (retomada.SecaoRetorno ?? "Configuracao") : null;
            var criadasTotal = retomada?.CriadasTotal ?? new List<string>();
            var errosTotal = retomada?.ErrosTotal ?? new List<string>();
            PedidoRetomada pedido = retomada?.Pedido;
            PedidoAjusteAoVivo pedidoAjuste = retomada?.Ajuste;
            // _avisosBiblioteca is a field and gathers warnings during creation. Clearing it here
            // keeps warnings from an earlier run out of this run's "Modelos de vista" dialog.
            _avisosBiblioteca.Clear();   // avisos de uma execução anterior não repetem
            MainWindowCV janela = null;
            // Snapshot do Criar (retomada): a próxima janela reabre igual, em vez de remontar do zero.
            var areasSnap = retomada?.AreasSnap;
            var checksArea = retomada?.ChecksArea;
            var checksSub = retomada?.ChecksSub;
            var checksDet = retomada?.ChecksDet;
            // Per-level state is keyed by the level id value and is replaced after each creation
            // request with the window's current per-level states.
            var estadosNivel = retomada?.EstadosNivel ?? new Dictionary<long, MainWindowCV.EstadoPorNivel>();
            OverlayCarregando veu = null;
            // Hierarquia das vistas da sessão; sobrevive na suspensão.
            var hierVistas = retomada?.HierVistas ?? new Dictionary<long, HierarquiaVista>();
            // Both hierVistas and this set are handed to every window and put into each snapshot,
            // so each pass shares the same instances.
            var riscadasSemOrigem = retomada?.RiscadasSemOrigem ?? new HashSet<long>();
            // Decisões do "Parâmetros divergentes" (Revisar): sobrevivem à suspensão entre as etapas.
            var divergencia = retomada?.Divergencia ?? new SessaoDivergencia();
            var desfazerPadrao = retomada?.DesfazerPadrao ?? new DesfazerPadraoNomeCV();
            // Scale snapshot from a suspension. It is given to the first window only and then set
            // to null, so later passes do not restore it again.
            Dictionary<string, int> fotoEscalas = retomada?.FotoEscalas;
            try
            {
                // Each pass builds a new window. "continue" reopens with the updated secaoInicial
                // and snapshots; "break" or falling through to the end of the body leaves the
                // loop.
                while (true)
                {
                    // _tJanela: a janela só é desenhada depois que o lote fecha (janela = a 1ª miniatura).
                    long _tJanela = CriarVistas.EtapaCV.Agora();
                    janela = new MainWindowCV(doc, uidoc, vistasAcumuladas, secaoInicial, areasSnap, checksArea, checksSub, checksDet, estadosNivel);
                    // The render hook is attached only while a timing batch is open. It closes the
                    // batch on the first render, so the finally block's FecharLote only covers
                    // runs that never drew the window.
                    if (CriarVistas.EtapaCV.LoteAberto)
                    {
                        string _secJ = secaoInicial ?? "(abertura)";
                        janela.AoRenderizarJanela = () =>
                        {
                            CriarVistas.EtapaCV.Janela("ui.revisar.janela", CriarVistas.EtapaCV.Ms(_tJanela), "secao=" + _secJ + " | inclui a 1a miniatura (revisar.thumb), se ela sair antes do 1o quadro");
                            CriarVistas.EtapaCV.FecharLote("Revisar desenhada");
                        };
                    }
                    janela.HierarquiaVistas = hierVistas;
                    janela.RiscadasSemOrigem = riscadasSemOrigem;
                    janela.DivergenciaSessao = divergencia;
                    // Restored once: the local is cleared right after it is handed over.
                    if (fotoEscalas != null) { janela.FotoEscalasRestaurar = fotoEscalas; fotoEscalas = null; }
                    janela.ConfigurarMinutagem(gateCV);
                    // Voltou para a Configuração: mantém a janela parada na Criação
                    // para o usuário poder refinar e avançar para Revisar de novo.
                    if (voltouParaConfig)
                    {
                        janela.PermitirNovaCriacao();
                        voltouParaConfig = false;
                    }
                    // A live-adjust request from a resume reopens Revisar on the same view, zoom
                    // state and selection. It is consumed once.
                    if (pedidoAjuste != null)
                    {
                        janela.RevisarRestaurar = new EstadoRevisar { VistaId = pedidoAjuste.VistaId, Ampliado = pedidoAjuste.Ampliado, SelecionadasIds = pedidoAjuste.SelecionadasIds };
                        pedidoAjuste = null;
                    }
                    // O veu do ciclo anterior perdeu o papel: a janela nova abre com o dela.
                    if (veu != null) { try { veu.Dispose(); } catch { } veu = null; }
                    bool r = true;
                    // A pending request other than "revisar" reopens through RetomarPick, whose
                    // false result ends the loop. A "revisar" request, or no request, opens the
                    // window modally and leaves r true. Either way the request is cleared, so it
                    // acts on one pass only.
                    if (pedido != null && pedido.Tipo != "revisar")
                    {
                        var pk = pedido; pedido = null;
                        r = janela.RetomarPick(pk);
                    }
                    else
                    {
                        pedido = null;
                        janela.ShowDialog();
                    }
                    // recriações do Revisar trocam o id da vista dentro da janela; o que volta
                    // aqui para acumular é o id real da sessão
                    int recRep = SessaoCV.AplicarNaSessao(vistasAcumuladas, janela.Recriacoes);
                    if (janela.Recriacoes.Count > 0)
                        CriarVistas.DiagVistas.Log("Criar Vistas: recriacoes da Revisao na sessao: " + recRep + " de " + janela.Recriacoes.Count + " (sessao com " + vistasAcumuladas.Count + " id(s))");
                    // Leaving the loop here skips the suspension and creation checks, but the code
                    // after the loop still runs.
                    if (!r) break;
                    // Veu da janela que acabou, herdado até a próxima janela
                    veu = janela.VeuCarregando;
                    janela.VeuCarregando = null;
                    // Suspension for editing: the snapshot holds the shared collections plus the
                    // window's areas, checks and pending request. data is kept so the callback can
                    // re-enter _Rodar with a new command instance and an empty ElementSet.
                    if (janela.SuspensaParaEdicao)
                    {
                        // Suspensão via balão: preserva o estado e devolve o controle; a rodada
                        // nova abre fora do comando, com o snapshot.
                        var sessao = new SessaoSuspensaCV {
                            VistasAcumuladas = vistasAcumuladas, CriadasTotal = criadasTotal, ErrosTotal = errosTotal,
                            AreasSnap = janela.Areas, ChecksArea = janela.ChecksArea, ChecksSub = janela.ChecksSub, ChecksDet = janela.ChecksDet,
                            EstadosNivel = janela.EstadosPorNivel ?? estadosNivel, HierVistas = hierVistas, RiscadasSemOrigem = riscadasSemOrigem, Divergencia = divergencia, DesfazerPadrao = desfazerPadrao,
                            FotoEscalas = janela.FotoEscalasAtual, Pedido = janela.PedidoRetomada, CommandData = data, Doc = doc };
                        // The callback captures the snapshot object itself and reads CommandData
                        // from it when it runs.
                        var sessaoCapt = sessao;
                        RetomadaCV.Suspender(sessao, janela.BalaoSuspenso, appR =>
                            new CriarVistas_FrontEnd()._Rodar(appR, new ElementSet(), sessaoCapt.CommandData, sessaoCapt));
                        // Returning Succeeded here skips the cancel and detail code after the
                        // loop. The finally block still disposes the veil and closes the timing
                        // batch.
                        if (veu != null) { try { veu.Dispose(); } catch { } veu = null; }
                        return Result.Succeeded;
                    }
                    // Live-adjust suspension. The stored request has Tipo "revisar" and
                    // SecaoRetorno "Detalhamento", so on resume the window opens modally (see the
                    // branch above) and pedidoAjuste restores Revisar's view and selection.
                    if (janela.SuspensaParaAjuste)
                    {
                        // Ajustar ao vivo: suspende e, ao voltar, o pedido faz a sessão cair na Revisar.
                        var sessaoA = new SessaoSuspensaCV {
                            VistasAcumuladas = vistasAcumuladas, CriadasTotal = criadasTotal, ErrosTotal = errosTotal,
                            AreasSnap = janela.Areas, ChecksArea = janela.ChecksArea, ChecksSub = janela.ChecksSub, ChecksDet = janela.ChecksDet,
                            EstadosNivel = janela.EstadosPorNivel ?? estadosNivel, HierVistas = hierVistas, RiscadasSemOrigem = riscadasSemOrigem, Divergencia = divergencia, DesfazerPadrao = desfazerPadrao,
                            Pedido = new PedidoRetomada { Tipo = "revisar" }, Ajuste = janela.PedidoAjuste, SecaoRetorno = "Detalhamento",
                            CommandData = data, Doc = doc };
                        var sessaoCaptA = sessaoA;
                        // Here the veil is disposed before suspending, because
                        // AjusteAoVivoCV.Suspender hands control to the adjustment panel.
                        if (veu != null) { try { veu.Dispose(); } catch { } veu = null; }
                        try
                        {
                            AjusteAoVivoCV.Suspender(sessaoA, uidoc, doc, janela.PaginaRevisar.PainelAjuste,
                                appR => new CriarVistas_FrontEnd()._Rodar(appR, new ElementSet(), sessaoCaptA.CommandData, sessaoCaptA));
                            return Result.Succeeded;
                        }
                        catch (Exception exAj)
                        {
                            // When suspending fails, the live adjust is discarded and the loop
                            // reopens at Detalhamento with the current areas and checks.
                            // estadosNivel keeps its previous value.
                            CriarVistas.DiagVistas.Erro("AjusteAoVivoCV.Suspender", exAj);
                            AjusteAoVivoCV.Descartar("falha ao suspender: " + exAj.Message);
                            // Volta para a sessão, na etapa de Detalhamento.
                            areasSnap = janela.Areas; checksArea = janela.ChecksArea; checksSub = janela.ChecksSub; checksDet = janela.ChecksDet;
                            secaoInicial = "Detalhamento";
                            continue;
                        }
                    }
                    // The creation request works from the window's per-level states. An absent
                    // result is treated as an empty dictionary and stored for later passes.
                    if (janela.PedirCriacaoVistas)
                    {
                        // Roda a criação com as áreas de todos os pavimentos.
                        var snap = janela.EstadosPorNivel ?? new Dictionary<long, MainWindowCV.EstadoPorNivel>();
                        estadosNivel = snap;
                        // Only levels with at least one area are created. For example, three
                        // levels where only one has areas gives comAreas.Count 1.
                        var comAreas = snap.Values.Where(es => es.Areas != null && es.Areas.Count > 0).ToList();
                        // With no areas on any level, an alert is shown and the loop reopens at
                        // Configuração; nothing is created.
                        if (comAreas.Count == 0)
                        {
                            Artemis.FrontEnd.Shared.DialogoAviso.Alerta(null,
                                "Defina pelo menos uma área na etapa Criação e clique em Prosseguir de novo.",
                                "Nenhuma área configurada");
                            secaoInicial = "Configuracao";
                            continue;
                        }
                        // contC counts created views against the quota. Its Restante is set only
                        // when a quota check ran, and the registration after creation depends on
                        // that.
                        var contC = new ContadorCota();
                        // The quota is checked here only when it was not required at the start
                        // (gateCV false) but is required now.
                        if (!gateCV && Minutagem.ExigeCota("botao_criar_vistas"))
                        {
                            int? sobraC;
                            // PrepararCriacao returns the remaining balance through sobraC. When
                            // it fails, the areas are kept, the loop goes back to Configuração,
                            // and voltouParaConfig keeps the next window on Criação.
                            if (!CotaVistas.PrepararCriacao(out sobraC))
                            {
                                // Sem saldo: volta para a Configuração guardando as áreas.
                                areasSnap = janela.Areas; checksArea = janela.ChecksArea;
                                checksSub = janela.ChecksSub; checksDet = janela.ChecksDet;
                                secaoInicial = "Configuracao";
                                voltouParaConfig = true;
                                continue;
                            }
                            contC.Restante = sobraC;
                        }
                        // The active view is read once, before any view is created, and the same
                        // reference is passed to every level.
                        var docAtivoVista = doc.ActiveView;
                        // New ids, names and errors for this batch are gathered here and only
                        // added to the session totals after every level has run.
                        var sessaoCV = new List<ElementId>();
                        var criadas = new List<string>();
                        var erros = new List<string>();
                        CriarVistas.NomeAjustadoCV.NovoLote();   // balão "nome ajustado" pode reaparecer ao criar de novo
                        bool allOk = true;
                        // A negative MsDesdeVeu means no veil was marked. Math.Max records it as 0
                        // ms, and the note says so.
                        CriarVistas.EtapaCV.Fase("lote.ate_motor", Math.Max(0L, CriarVistas.EtapaCV.MsDesdeVeu()),
                            comAreas.Count, null,
                            (CriarVistas.EtapaCV.MsDesdeVeu() < 0 ? "veu nao marcado (0 ms)" : "veu no ar -> motor") + " | pavimentos=" + comAreas.Count, true);
                        foreach (var es in comAreas)
                        {
                            // Per-level state stores the level id as a number, converted back to
                            // an ElementId here.
                            var lvlId = ElementIdCompat.DeId(es.LevelId);
                            var lvl = doc.GetElement(lvlId) as Level;
                            // A level id that no longer resolves to a Level sets allOk false, so
                            // the loop returns to Configuração after this batch.
                            if (lvl == null) { allOk = false; continue; } // nível referenciado sumiu do modelo: pula o pavimento
                            // When the level has no scale update, TryGetValue leaves
                            // escalaAtualizada at its default.
                            janela.EscalasAtualizadasPorNivel.TryGetValue(es.LevelId, out var escalaAtualizada);
                            // A top level id below zero is passed as null. A false return from any
                            // level sets allOk false but does not stop the other levels.
                            if (!_CriarVistasNoRevit(doc, docAtivoVista, lvl, es.Areas, es.ChecksArea, es.ChecksSub, es.ChecksDet, sessaoCV, criadas, erros, hierVistas, es.NivelTopoId >= 0 ? ElementIdCompat.DeId(es.NivelTopoId) : null, escalaAtualizada, desfazerPadrao, contC))
                                allOk = false;
                        }
                        {
                            long _tNav = CriarVistas.EtapaCV.Agora();
                            // After creation the project browser step runs once per batch, and
                            // every message it reports is written to the batch log.
                            Artemis.Shared.NavegadorRaltaTix.AposCriarVistas(doc, s =>
                            {
                                try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  " + s); } catch { }
                            });
                            CriarVistas.EtapaCV.Fase("lote.navegador", CriarVistas.EtapaCV.Ms(_tNav), 1);
                        }
                        // The veil is disposed before any dialog, so the dialogs after it are not
                        // hidden behind the overlay.
                        if (veu != null) { try { veu.Dispose(); } catch { } veu = null; }
                        { long _tNomeAj = CriarVistas.EtapaCV.Agora();
                        bool _nomeAjMostrou = false;
                        // Errors from the dialog are swallowed. The wait is timed only when the
                        // dialog was actually shown.
                        try { _nomeAjMostrou = CriarVistas.NomeAjustadoCV.Mostrar(); } catch { }
                        if (_nomeAjMostrou) CriarVistas.EtapaCV.Espera("ui.dialogo.NomeAjustado", CriarVistas.EtapaCV.Ms(_tNomeAj), "");
                        }
                        // Created views are counted against the quota only when a remaining
                        // balance was set for this batch.
                        if (contC.Restante != null)
                            Artemis.FrontEnd.Cotas.CotaVistas.RegistrarCriadas(contC.Criadas, contC.DeFora);
                        vistasAcumuladas.AddRange(sessaoCV);
                        criadasTotal.AddRange(criadas);
                        errosTotal.AddRange(erros);

                        // "Vista ja existe" errors are left out of the batch log, but they stay in
                        // errosTotal.
                        foreach (var ce in erros.Where(e => !e.StartsWith("Vista ja existe")).ToList())
                        {
                            try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [criar-vistas] " + ce); } catch { }
                        }
                        {
                            long _tModelos = CriarVistas.EtapaCV.Agora();
                            // The warning count is taken before the dialog runs, so the timing
                            // note reports the number passed to it.
                            int _avBib = _avisosBiblioteca.Count;
                            bool _modelosMostrou = false;
                            try { _modelosMostrou = CriarVistas.AvisoModelosVista.Mostrar(_avisosBiblioteca); } catch { }
                            if (_modelosMostrou) CriarVistas.EtapaCV.Espera("ui.dialogo.AvisoModelosVista", CriarVistas.EtapaCV.Ms(_tModelos), "avisos=" + _avBib);
                        }

                        // Scale warnings are logged line by line, then shown together in a single
                        // "Escalas" alert.
                        if (janela.AvisosEscala.Count > 0)
                        {
                            foreach (var ae in janela.AvisosEscala)
                            {
                                try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [criar-vistas] escala: " + ae); } catch { }
                            }
                            // tira o veu antes do balão de Escalas
                            CriarVistas.OverlayCarregando.FecharTodos();
                            {
                                long _tEsc = CriarVistas.EtapaCV.Agora();
                                try
                                {
                                    Artemis.FrontEnd.Shared.DialogoAviso.Alerta(null,
                                        "Algumas vistas não mudaram de escala:\n\n" + string.Join("\n", janela.AvisosEscala),
                                        "Escalas");
                                }
                                catch { }
                                CriarVistas.EtapaCV.Espera("ui.dialogo.Escalas", CriarVistas.EtapaCV.Ms(_tEsc), "avisos=" + janela.AvisosEscala.Count);
                            }
                        }
                        // aviso das pranchas dos modelos de vista (balão único ao fim de todas as criações)
                        if (_avisosBiblioteca.Count > 0)
                        {
                            // Blank warnings are dropped. When only blank entries are left, no
                            // dialog is shown but the list is still cleared below.
                            var msgBib = string.Join("\n\n", _avisosBiblioteca.Where(x => !string.IsNullOrWhiteSpace(x)));
                            if (!string.IsNullOrWhiteSpace(msgBib))
                            {
                                // Se ainda há veu do lote na tela, some antes do balão.
                                CriarVistas.OverlayCarregando.FecharTodos();
                                long _tLda = CriarVistas.EtapaCV.Agora();
                                try
                                {
                                    Artemis.FrontEnd.Shared.DialogoAviso.Alerta(null, msgBib, "Modelos de vista");
                                }
                                catch
                                {
                                    // When the themed alert throws, the same text falls back to a
                                    // Revit TaskDialog, and errors there are swallowed too.
                                    try { TaskDialog.Show("RaltaTix — Criar Vistas", msgBib); } catch { }
                                }
                                CriarVistas.EtapaCV.Espera("ui.dialogo.Modelos", CriarVistas.EtapaCV.Ms(_tLda));
                            }
                            // Cleared so a later creation pass in the same session does not show
                            // these warnings again.
                            _avisosBiblioteca.Clear();
                        }
                        // The next window reopens with these areas. It opens at the window's
                        // chosen section (Detalhamento when none is set) if every level succeeded,
                        // and at Configuração if any level failed.
                        areasSnap = janela.Areas; checksArea = janela.ChecksArea; checksSub = janela.ChecksSub; checksDet = janela.ChecksDet;
                        secaoInicial = allOk ? (janela.SecaoInicial ?? "Detalhamento") : "Configuracao";
                        continue;
                    }
                    // Every other window outcome, such as closing, cancelling or asking for
                    // detailing, ends the loop.
                    break;
                }
            }
            finally
            {
                // Nenhum veu pode sobreviver ao comando.
                if (veu != null) { try { veu.Dispose(); } catch { } veu = null; }
                // Lote do Criar Vistas sempre medido, seja pelo caminho pleno, pelo cancelar ou por uma exceção no meio
                CriarVistas.EtapaCV.FecharLote("fim do comando sem a Revisar desenhada");
            }
            // Cancelling with no views created in the session only undoes the default-name changes
            // recorded in desfazerPadrao.
            if (janela != null && janela.CancelarVistas && vistasAcumuladas.Count == 0)
                _DesfazerPadraoNoCancelar(doc, desfazerPadrao);

            // Cancel and detail act only when the session created views. With an empty session
            // neither branch runs.
            if (janela != null && vistasAcumuladas.Count > 0)
            {
                if (janela.CancelarVistas)
                {
                    // O Cancelar ("Sair de Criar Vistas") remove as vistas criadas nesta sessão.
                    using (Transaction tx = new Transaction(doc, "RaltaTix - Cancelar Vistas Criadas"))
                    {
                        // Every deletion and marker removal below runs in this single transaction,
                        // so a failure rolls all of them back together.
                        tx.Start();
                        var ids = new List<ElementId>();
                        // Dependentes de cada vista, lidos com guarda por vista.
                        var depPorVista = new Dictionary<long, List<long>>();
                        // Each view is read inside its own try. A view that throws is logged and
                        // left out of ids, so it is never deleted; a view no longer in the
                        // document is skipped.
                        foreach (var idV in vistasAcumuladas)
                        {
                            try
                            {
                                var elV = doc.GetElement(idV);
                                if (elV == null) continue;
                                List<long> deps = null;
                                var vp = elV as View;
                                if (vp != null)
                                {
                                    // Dependent view ids are stored by parent id value so
                                    // IdsParaCancelar can decide which parents host dependents
                                    // from outside the session.
                                    var depIds = vp.GetDependentViewIds();
                                    if (depIds != null && depIds.Count > 0)
                                        deps = System.Linq.Enumerable.ToList(
                                            System.Linq.Enumerable.Select(depIds, d => ElementIdCompat.ValorId(d)));
                                }
                                ids.Add(idV);
                                if (deps != null) depPorVista[ElementIdCompat.ValorId(idV)] = deps;
                            }
                            catch (Exception exV) { CriarVistas.DiagVistas.Erro("Cancelar/ler " + ElementIdCompat.ValorId(idV), exV); }
                        }
                        // A decisão do que apagar, com o veto de quem hospeda dependente de fora, vive na SessaoCV.IdsParaCancelar.
                        var poupadas = new List<long>();
                        // IdsParaCancelar returns the ids to delete and fills poupadas with the
                        // views it spares.
                        var apagar = new HashSet<long>(CriarVistas.SessaoCV.IdsParaCancelar(
                            System.Linq.Enumerable.Select(ids, i => ElementIdCompat.ValorId(i)), depPorVista, poupadas));
                        // The count before filtering is kept only for the log line below.
                        int noSidecar = ids.Count;
                        ids = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(ids,
                            i => apagar.Contains(ElementIdCompat.ValorId(i))));
                        CriarVistas.DiagVistas.Log("Cancelar: " + ids.Count + " de " + noSidecar + " vista(s) viva(s) da sessao apagada(s); poupada(s) por hospedar dependente de fora: " + poupadas.Count + (poupadas.Count > 0 ? " [" + string.Join(",", poupadas) + "]" : ""));
                        // Os marcadores das elevações são lidos ANTES do Delete, para apagar
                        // no mesmo passo os que ficarem sem vista.
                        var marcadoresCancelar = new List<ElementId>();
                        // The elevation markers have to be found while the elevation views still
                        // exist; after the Delete they cannot be reached through those views.
                        // Errors here only log and leave the marker list empty.
                        try
                        {
                            var elevIds = System.Linq.Enumerable.ToList(
                                System.Linq.Enumerable.Where(ids,
                                    i => CriarVistas.ElevacaoRevitCV.EhElevacao(doc.GetElement(i) as View)));
                            if (elevIds.Count > 0)
                                marcadoresCancelar.AddRange(System.Linq.Enumerable.Select(
                                    CriarVistas.ElevacaoRevitCV.MarcadoresDe(doc, elevIds).Values, m => m.Id));
                        }
                        catch (Exception exM) { CriarVistas.DiagVistas.Erro("Cancelar/marcadores das elevacoes", exM); }
                        try
                        {
                            // doc.Delete is called only when at least one view survived the
                            // filter.
                            if (ids.Count > 0)
                            {
                                doc.Delete(ids);
                            }
                            // Esvazia os marcadores lidos antes, na mesma transação.
                            if (marcadoresCancelar.Count > 0)
                            {
                                // ApagarMarcadoresVazios gets every marker found earlier and
                                // returns how many it deleted. The log compares that against the
                                // distinct marker count.
                                int apagadosM = CriarVistas.ElevacaoRevitCV.ApagarMarcadoresVazios(
                                    doc, marcadoresCancelar, s => CriarVistas.DiagVistas.Log(s));
                                CriarVistas.DiagVistas.Log("Cancelar: " + apagadosM + " de "
                                    + System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(marcadoresCancelar))
                                    + " marcador(es) de elevacao apagado(s) por ficarem sem vista");
                            }
                            // The commit happens only after the views and markers have both been
                            // deleted without error.
                            tx.Commit();
                        }
                        catch (Exception exC)
                        {
                            // Na falha desfaz a transação e avisa, com o detalhe do erro.
                            tx.RollBack();
                            try { CriarVistas.DiagVistas.Erro("Cancelar/apagar vistas da sessao", exC); } catch { }
                            Artemis.FrontEnd.Shared.DialogoAviso.Erro(null,
                                "Nenhuma vista foi apagada: as vistas criadas nesta sessão continuam no projeto. Se quiser removê-las, apague-as pelo Navegador de Projeto.",
                                "Não foi possível apagar as vistas criadas",
                                new Artemis.FrontEnd.Shared.OpcoesAviso { Detalhes = exC.Message });
                        }
                    }
                    // The default-name undo runs after the transaction, whether the deletion was
                    // committed or rolled back.
                    _DesfazerPadraoNoCancelar(doc, desfazerPadrao);
                }
                else if (janela.PedirDetalhamento)
                {
                    // Detailing takes the views the window selected. With none selected, nothing
                    // happens.
                    var detalharIds = janela.VistasSelecionadasParaDetalhar;
                    if (detalharIds.Count > 0)
                    {
                        bool configAplicada = false;
                        Artemis.FrontEnd.TelaCarregamento.TelaCarregamentoPage telaPre = null;
                        try
                        {
                            // The loading screen is opened first, sized to the number of views,
                            // and handed to the detailer so it does not open another.
                            telaPre = DetalharVistas.Detalhamento.PreAbrirTela(detalharIds.Count);
                            // The temporary configuration is applied only when one exists.
                            // configAplicada makes sure the finally block restores only what was
                            // applied.
                            if (janela.ConfigTemporaria != null)
                            {
                                janela.ConfigTemporaria.AplicarTemporariamente();
                                configAplicada = true;
                            }
                            var detalhar = new DetalharVistas.Detalhamento();
                            detalhar.VistasParaDetalhar = detalharIds;
                            detalhar.TelaPreAberta = telaPre;
                            // The processing level comes from the saved setting of the Detalhar
                            // Vistas page. Errors are ignored and the level is cleared in the
                            // finally block.
                            try { Artemis.BackEnd.Detalhamento.NivelProcessamento.Aplicar(Artemis.FrontEnd.DetalharVistasFE.DetalharVistasConfigPage._LerNivelSalvo()); } catch { }
                            // The detailer runs with this command's application, elements and
                            // command data.
                            detalhar.ExecutarCom(app, elements, data);
                        }
                        catch (Exception exDet)
                        {
                            // Falha na montagem da fila: aviso com o detalhe do erro
                            if (telaPre != null) { try { telaPre.Encerrar(); } catch { } }
                            try { CriarVistas.DiagVistas.Erro("CV -> Detalhar (ExecutarCom)", exDet); } catch { }
                            Artemis.FrontEnd.Shared.DialogoAviso.Erro(null,
                                "As vistas criadas continuam no projeto. Abra o Detalhar Vistas para detalhá-las de novo.",
                                "O detalhamento parou por um erro",
                                new Artemis.FrontEnd.Shared.OpcoesAviso { Detalhes = exDet.Message });
                        }
                        finally
                        {
                            // Cleanup always runs. It turns off batch-write mode, clears the
                            // processing level, restores the temporary configuration if it was
                            // applied, closes the loading screen and removes the window's
                            // temporary imported files.
                            try { Artemis.Shared.PoliticaEscrita.EmLote = false; } catch { }
                            try { Artemis.BackEnd.Detalhamento.NivelProcessamento.Limpar(); } catch { }
                            if (configAplicada)
                            {
                                try { janela.ConfigTemporaria.Restaurar(); }
                                catch { }
                            }
                            if (telaPre != null)
                            {
                                try { telaPre.Encerrar(); }
                                catch { }
                            }
                            janela.LimparTmpImportado();
                        }
                    }
                }
            }
            // Every path that does not suspend ends as Succeeded, including cancel and failed
            // detailing.
            return Result.Succeeded;
            }
        }
    }
}
