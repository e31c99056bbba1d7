using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DetalharColunas;
using DetalharAcessorios;
using DetalharConexoes;
using DetalharTubos;
using DetalharPecasHidrossanitarias;
using DetalharSentidoDeFluxo;
using DetalharComprimentoDeTubo;
using DetalharCotas;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

namespace DetalharVista3D
{
    /// <summary>
    /// Gerencial: detalha a vista 3D ativa rodando todos os engines em sequência.
    /// Trava a vista antes (se ainda não estava travada) e destrava no final.
    /// Ordem: Colunas → Peças → Tubos → Acessórios → Conexões → Cotas → Fluxo → Comprimento.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Detalhamento : IExternalCommand
    {
        // Quais avisos mostrar.
        private const bool ERRO_VISTA_NAO_3D_ATIVO       = true;
        private const bool ERRO_VISTA_3D_TEMPLATE_ATIVO  = true;
        private const bool RELATORIO_DETALHAMENTO_ATIVO  = true;
        private const bool RELATORIO_ERROS_ATIVO         = true;

        /// <summary>
        /// Chave geral dos diálogos: desligada, nenhum aviso individual é mostrado.
        /// </summary>
        private const bool MOSTRAR_AVISOS_GERAL = false;

        private const string ERRO_VISTA_NAO_3D_TITULO =
            "Esta vista não é uma vista 3D";
        private const string ERRO_VISTA_NAO_3D_MSG =
            "Abra uma vista 3D e tente de novo.";

        private const string ERRO_VISTA_3D_TEMPLATE_TITULO =
            "Esta vista é um modelo de vista";
        private const string ERRO_VISTA_3D_TEMPLATE_MSG =
            "Modelos de vista não recebem detalhamento. Abra uma vista 3D do projeto e tente de novo.";

        private const string RELATORIO_TITULO_OK =
            "Detalhamento da vista 3D concluído";
        private const string RELATORIO_TITULO_ERR =
            "Detalhamento da vista 3D concluído com erros";

        private static bool _Mostrar(bool flagIndividual)
            => MOSTRAR_AVISOS_GERAL && flagIndividual;

        /// <summary>
        /// Holds the command-level guard and then the write-policy scope; the scope is always
        /// closed before the guard is released, and a refused guard returns Cancelled without
        /// touching the document.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Serializa contra os outros comandos do Artemis nesta instância.
            if (!GuardaDetalhamento.Entrar("04 Detalhar Vista 3D"))
                return Result.Cancelled;
            try
            {
                Artemis.Shared.PoliticaEscrita.EntrarEscopo();
                try   { return _ExecuteComEscopo(data, ref message, elements); }
                finally { Artemis.Shared.PoliticaEscrita.SairEscopo("RaltaTix — Detalhar Vista 3D"); }
            }
            finally
            {
                GuardaDetalhamento.Sair("04 Detalhar Vista 3D");
            }
        }

        private Result _ExecuteComEscopo(ExternalCommandData data,
                                         ref string message, ElementSet elements)
        {
            var doc = data.Application.ActiveUIDocument.Document;

            // Preparo das famílias usadas pelos subcomandos, antes de detalhar a vista.
            try
            {
                // Family preparation failures are swallowed here; each stage that depends on those
                // families reports its own error in the summary instead.
                TempoPorEtapa.Moldura("preparo_familias", () =>
                    DetalharVistas.PreparoFamiliasDoLote.Garantir(doc));
            }
            catch (Exception) { /* a etapa que precisar reporta a própria falha */ }

            return ExecutePara(doc.ActiveView, data, ref message, elements);
        }

        /// <summary>
        /// Detalha a <paramref name="vistaAlvo"/> (uma vista 3D, não-template). Ao final,
        /// sempre revela os elementos ocultos, fecha o grupo da vista e encerra a visita.
        /// </summary>
        public Result ExecutePara(View vistaAlvo, ExternalCommandData data,
                                  ref string message, ElementSet elements)
        {
            // The finally block runs on every exit, including the early Failed returns for a null,
            // non-3D or template view and any exception thrown by a stage, so hidden elements are
            // always revealed and the view group closed.
            try { return _ExecuteParaD351(vistaAlvo, data, ref message, elements); }
            finally
            {
                TempoPorEtapa.Moldura("fim_revelar", () => { OcultacaoAteOFim.RevelarTudo("fim da vista"); });
                TempoPorEtapa.Moldura("fim_fechar_grupo", OcultacaoAteOFim.FecharGrupoDaVista);
                TempoPorEtapa.Moldura("fim_neg_global", NegociacaoGlobal.FimDaVista);
                TempoPorEtapa.Moldura("fim_efeito", EfeitoTentativas.FimDaVista);
                // Runs last, after the reveal and the group close, and is not timed like the steps
                // before it.
                MedidaUnicaDaVista.FecharVisita();
            }
        }

        private Result _ExecuteParaD351(View vistaAlvo, ExternalCommandData data,
                                  ref string message, ElementSet elements)
        {
            var uidoc = data.Application.ActiveUIDocument;
            var doc = uidoc.Document;

            if (vistaAlvo == null)
            {
                if (_Mostrar(ERRO_VISTA_NAO_3D_ATIVO))
                    DialogoAviso.Alerta(null, ERRO_VISTA_NAO_3D_MSG, ERRO_VISTA_NAO_3D_TITULO);
                return Result.Failed;
            }
            if (!(vistaAlvo is View3D view3d))
            {
                if (_Mostrar(ERRO_VISTA_NAO_3D_ATIVO))
                    DialogoAviso.Alerta(null, ERRO_VISTA_NAO_3D_MSG, ERRO_VISTA_NAO_3D_TITULO);
                return Result.Failed;
            }
            if (view3d.IsTemplate)
            {
                if (_Mostrar(ERRO_VISTA_3D_TEMPLATE_ATIVO))
                    DialogoAviso.Alerta(null, ERRO_VISTA_3D_TEMPLATE_MSG, ERRO_VISTA_3D_TEMPLATE_TITULO);
                return Result.Failed;
            }

            // Ativa a vista alvo antes das etapas; quando o lote não abre a vista,
            // só pula as esperas de abertura.
            if (VistaDoLote.SemAbrirPara(vistaAlvo))
            {
                BatchLog.PularEsperasDeAbrir("ativada", "sync_vista");
            }
            else
            {
                // Sets ActiveView only when a different view is active, so re-running on the
                // current view skips the switch and its timing entry.
                if (!Equals(uidoc.ActiveView?.Id, vistaAlvo.Id))
                    TempoPorEtapa.Moldura("abrir_vista", () =>
                    {
                        uidoc.ActiveView = vistaAlvo;
                    });
                // espera a vista assentar, com teto de 5s
                TempoPorEtapa.Moldura("estabilizar_vista",
                    () => BatchLog.AguardarEstabilizarVista(uidoc, vistaAlvo, 5_000));
                // espera o Revit ficar ocioso antes de começar as etapas
                TempoPorEtapa.Moldura("ocioso_ativada", () => BatchLog.EsperarRevitTotalmenteOcioso("ATIVADA"));
                Artemis.BackEnd.Detalhamento.EnquadrarAssistindo.AoAtivar(uidoc, vistaAlvo);
            }

            // Config de sub-vistas podem ter sido salvas em outra sessão (Init já rodou)
            try { TempoPorEtapa.Moldura("recarregar_cfg", () => global::Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar()); } catch { }

            bool incColunas     = global::Artemis.FrontEnd.Shared.ArtemisConfig.Det3D_Colunas;
            bool incPecas       = global::Artemis.FrontEnd.Shared.ArtemisConfig.Det3D_Pecas;
            bool incTubos       = global::Artemis.FrontEnd.Shared.ArtemisConfig.Det3D_Tubos;
            bool incConexoes    = global::Artemis.FrontEnd.Shared.ArtemisConfig.Det3D_Conexoes;
            bool incAcessorios  = global::Artemis.FrontEnd.Shared.ArtemisConfig.Det3D_Acessorios;
            bool incCotas       = global::Artemis.FrontEnd.Shared.ArtemisConfig.Det3D_Cotas;
            bool incFluxo       = global::Artemis.FrontEnd.Shared.ArtemisConfig.Det3D_Fluxo;
            bool incComprimento = global::Artemis.FrontEnd.Shared.ArtemisConfig.Det3D_Comprimento;

            // Registra no log as travas configuradas para o detalhamento 3D.
            try { BatchLog.Log(global::Artemis.FrontEnd.Shared.ArtemisConfig.TextoTravasDet("det_3d_")); } catch { }

            // Trava a vista 3D durante o detalhamento (orientação preservada).
            // Trava depois destrava — tem que ser em uma transaction própria.
            bool jaoTravado = view3d.IsLocked;
            // Locking needs its own committed transaction before the stages start; only a lock
            // taken here is undone at the end, so a view that was already locked stays locked.
            if (!jaoTravado)
            {
                using (var tx = new Transaction(doc, "RaltaTix — Travar Vista 3D"))
                {
                    tx.Start();
                    view3d.SaveOrientationAndLock();
                    tx.Commit();
                }
                // Espera a vista assentar depois do commit da trava.
                if (VistaDoLote.SemAbrirPara(vistaAlvo)) BatchLog.PularEsperasDeAbrir("locked", "sync_vista");
                else {
                    BatchLog.AguardarEstabilizarVista(uidoc, vistaAlvo, 5_000);
                    BatchLog.EsperarRevitTotalmenteOcioso("LOCKED");
                }
            }

            var etapas = new List<EtapaInfo>();
            var sw = Stopwatch.StartNew();

            string msg = "";
            DetalharColunas.Detalhamento colunasCmd = null;
            try
            {

            // Lista só as etapas que vamos realmente rodar (checkbox marcado), para o
            // progresso mostrar em qual etapa o detalhamento está.
            var etapasPlan = new List<string>();
            // Only checked stages go into the plan, in the same order they run below, so the
            // progress display counts only work that will actually happen.
            if (incColunas)     etapasPlan.Add("Colunas");
            if (incPecas)       etapasPlan.Add("Pecas Hidrossanitarias");
            if (incTubos)       etapasPlan.Add("Tubos");
            if (incConexoes)    etapasPlan.Add("Conexoes");
            if (incAcessorios)  etapasPlan.Add("Acessorios");
            if (incCotas)       etapasPlan.Add("Cotas");
            if (incFluxo)       etapasPlan.Add("Sentido de Fluxo");
            if (incComprimento) etapasPlan.Add("Comprimento de Tubo");
            ProgressoEtapasVista.Planejar(etapasPlan);

            // Inicia a ocultação da vista; tudo é revelado no fim da vista.
            TempoPorEtapa.Moldura("ocultacao_iniciar", () => OcultacaoAteOFim.IniciarVista(uidoc));

            // Declara quais motores vão rodar para o juízo de J=0.
            NegociacaoGlobal.InformarMotoresJ0(
                incColunas    ? "coluna"    : null,
                incPecas      ? "peca"      : null,
                incTubos      ? "tubo"      : null,
                incAcessorios ? "acessorio" : null,
                incConexoes   ? "conexao"   : null);

            // Informa à medida única da vista quais etapas participam.
            MedidaUnicaDaVista.InformarEtapas(view3d,
                incPecas ? "peca" : null,
                incAcessorios ? "acessorio" : null);

            // Identidade da vista 3D que roda o batch — comum a todos os gates desta vista.
            long vidVoo = Autodesk.Revit.DB.ElementIdCompat.ValorId(view3d.Id);

            // Gate de avanço: decide se cada etapa roda e marca quando terminou.
            bool Rodar(string e) => EtapasEmVoo.Rodar(vidVoo, e);
            void Feita(string e) => EtapasEmVoo.Feita(vidVoo, e);

            // Ordem: coluna → peça → tubo → acessório → conexão → fim.
            // The column gate is asked only when columns are enabled, but Feita("coluna") is
            // always called so the later gates see this step as finished.
            if (incColunas && Rodar("coluna"))
            {
                colunasCmd = new DetalharColunas.Detalhamento();
                etapas.Add(_ExecutarEtapa("Colunas", () => colunasCmd.Execute(data, ref msg, elements)));
                NegociacaoGlobal.EtapaTerminouJ0("coluna");
            }
            Feita("coluna");

            // Unlike columns, each of these gates is asked even when its checkbox is off; Feita
            // then marks the step done without running the stage.
            if (Rodar("peca"))
            {
                // PodeAdiar names the stage that may be deferred while it runs and is cleared in
                // the finally block even if the stage throws.
                EtapasEmVoo.PodeAdiar = "peca";
                try
                {
                    if (incPecas)
                        etapas.Add(_ExecutarEtapa("Pecas Hidrossanitarias", () =>
                            new DetalharPecasHidrossanitarias.Detalhamento().Execute(data, ref msg, elements)));
                }
                finally { EtapasEmVoo.PodeAdiar = null; }
                // Vista parada: a etapa não declara J=0.
                if (!EtapasEmVoo.Parou(vidVoo)) NegociacaoGlobal.EtapaTerminouJ0("peca");
            Feita("peca");
            }
            if (Rodar("tubo"))
            {
                EtapasEmVoo.PodeAdiar = "tubo";
                try
                {
                   if (incTubos)
                        etapas.Add(_ExecutarEtapa("Tubos", () =>
                            new DetalharTubos.Detalhamento().Execute(data, ref msg, elements)));
                    if (!EtapasEmVoo.Parou(vidVoo)) NegociacaoGlobal.EtapaTerminouJ0("tubo");
                }
                finally { EtapasEmVoo.PodeAdiar = null; }
            Feita("tubo");
            }

            if (Rodar("acessorio"))
            {
                EtapasEmVoo.PodeAdiar = "acessorio";
                try
                {
                   if (incAcessorios)
                        etapas.Add(_ExecutarEtapa("Acessorios", () =>
                            new DetalharAcessorios.Detalhamento().Execute(data, ref msg, elements)));
                    if (!EtapasEmVoo.Parou(vidVoo)) NegociacaoGlobal.EtapaTerminouJ0("acessorio");
                }
                finally { EtapasEmVoo.PodeAdiar = null; }
            Feita("acessorio");
            }
            if (Rodar("conexao"))
            {
                EtapasEmVoo.PodeAdiar = "conexao";
                try
                {
                   if (incConexoes)
                        etapas.Add(_ExecutarEtapa("Conexoes", () =>
                            new DetalharConexoes.Detalhamento().Execute(data, ref msg, elements)));
                }
                finally { EtapasEmVoo.PodeAdiar = null; }
                if (!EtapasEmVoo.Parou(vidVoo)) NegociacaoGlobal.EtapaTerminouJ0("conexao");
            Feita("conexao");
            }

            // Fim: negociação global, cotas, sentido de fluxo e comprimento de tubo.
            if (Rodar("fim"))
            {
                NegociacaoGlobal.AntesDaEtapa(uidoc, view3d);
                if (NegociacaoGlobal.TemTrabalhoParaAplicar)
                    etapas.Add(_ExecutarEtapa("ET.03g Negociacao Global", () =>
                        NegociacaoGlobal.Aplicar(uidoc)));

                if (incCotas)
                    etapas.Add(_ExecutarEtapa("Cotas", () =>
                        new DetalharCotas.Detalhamento().Execute(data, ref msg, elements)));

                if (incFluxo)
                    etapas.Add(_ExecutarEtapa("Sentido de Fluxo", () =>
                        new DetalharSentidoDeFluxo.Detalhamento().Execute(data, ref msg, elements)));

                if (incComprimento)
                    etapas.Add(_ExecutarEtapa("Comprimento de Tubo", () =>
                        new DetalharComprimentoDeTubo.Detalhamento().Execute(data, ref msg, elements)));
            Feita("fim");
            }
            // The total time shown in the report covers only the stages; it does not include the
            // unlock transaction below.
            sw.Stop();
            }
            finally
            {
            // Destrava — só se a gente que travou (se já estava travada, deixa como tava)
            if (!jaoTravado && view3d.IsLocked)
            {
                using (var tx = new Transaction(doc, "RaltaTix — Destravar Vista 3D"))
                {
                    tx.Start();
                    view3d.Unlock();
                    tx.Commit();
                }
            }
            }

            // Monta relatório
            int okCount = 0, errCount = 0;
            var linhas = new List<string>();
            foreach (var e in etapas)
            {
                string status = e.Resultado == Result.Succeeded ? "OK" : "ERRO";
                TempoPorEtapa.Somar("dentro:etapa:" + e.Nome, (long)e.Duracao.TotalMilliseconds);
                if (e.Resultado == Result.Succeeded) okCount++; else errCount++;

                string linha = $"  {e.Nome} — {status} ({e.Duracao.TotalSeconds:F1}s)";
                if (!string.IsNullOrEmpty(e.MensagemErro)) linha += $" — {e.MensagemErro}";
                linhas.Add(linha);
            }

            int totalTagsGeral = 0;

            // Only the column stage reports tag counts, so totalTagsGeral counts column tags
            // alone. For example, 12 column tags give a total of 12 even when other stages
            // inserted tags.
            var colunas = colunasCmd;
            if (colunas != null)
            {
                totalTagsGeral += colunas.TagsInseridas;
                linhas.Add($"    Colunas: {colunas.TagsInseridas} tag(s) inserida(s), {colunas.TagsFalhadas} falhas");
                try { BatchMetrics.AdicionarTags("Colunas", colunas.TagsInseridas); } catch { }
            }

            string titulo = errCount == 0 ? RELATORIO_TITULO_OK : RELATORIO_TITULO_ERR;
            string texto = $"Vista: {view3d.Name}\n" +
                $"Tempo total: {sw.Elapsed.TotalSeconds:F1}s\n\n" +
                string.Join("\n", linhas);

            // The "no tags inserted" hint is added only when at least one stage ran, none failed
            // and no column tags were counted. If columns were off, it still appears whenever the
            // run had no errors.
            if (etapas.Count > 0 && totalTagsGeral == 0 && errCount == 0)
                texto += "\n\nNenhuma tag foi inserida. Confira em Preferências a família de " +
                         "anotação e o mapeamento de sistema e família para colunas que " +
                         "sobem e descem.";

            // Dialogs are shown only when the global switch and the flag for the matching kind of
            // report are both on; with MOSTRAR_AVISOS_GERAL false, nothing is shown.
            bool mostrarGlobal = errCount == 0
                ? _Mostrar(RELATORIO_DETALHAMENTO_ATIVO)
                : _Mostrar(RELATORIO_ERROS_ATIVO);
            if (mostrarGlobal)
            {
                if (errCount == 0)
                    DialogoAviso.Info(null, texto, titulo);
                else
                    DialogoAviso.Alerta(null, texto, titulo);
            }

            // Any failed stage makes the whole command return Failed, even though all later stages
            // still ran.
            return errCount == 0 ? Result.Succeeded : Result.Failed;
        }

        private class EtapaInfo
        {
            public string Nome;
            public Result Resultado;
            public TimeSpan Duracao;
            public string MensagemErro;
        }

        /// <summary>
        /// Wraps one stage: checks for cancellation first, times the stage with hiding applied, and
        /// turns any exception into a Failed entry that carries the exception message.
        /// </summary>
        private EtapaInfo _ExecutarEtapa(string nome, Func<Result> acao)
        {
            // Called before any state is changed, so a cancelled batch stops before this stage is
            // started or listed in the report.
            CancelamentoRapido.AbortarSeCancelado();
            EnquadrarAssistindo.AntesDaEtapa(nome);
            ProgressoEtapasVista.IniciarEtapa(nome);
            var info = new EtapaInfo { Nome = nome };
            var sw = Stopwatch.StartNew();
            try
            {
                // total por etapa, com a ocultação aplicada durante a etapa
                info.Resultado = TempoPorEtapa.Moldura("etapa_total:" + nome,
                    () => OcultacaoAteOFim.RodarEtapa(acao, nome));
            }
            catch (CancelamentoDoLote) { throw; }
            catch (Exception ex)
            {
                info.Resultado = Result.Failed;
                info.MensagemErro = ex.Message;
            }
            sw.Stop();
            info.Duracao = sw.Elapsed;
            // reforço: a etapa pode não ter declarado o encerramento
            ProgressoEtapasVista.ConcluirEtapa(nome);
            // A pause is taken after every stage, including failed ones, before the next stage
            // starts.
            BatchLog.RespiroEntreEtapas(RespiroDoLote.MsBase);
            return info;
        }
    }
}
