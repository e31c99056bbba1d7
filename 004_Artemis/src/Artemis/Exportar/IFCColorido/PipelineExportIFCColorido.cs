/*
 * Runs one of three pipe-coloring strategies on the open Revit document inside a transaction,
 * exports IFC from that temporarily changed model, and then rolls the transaction back. The three
 * public entry points differ only in the coloring delegate and timing label they hand to Executar,
 * which owns all transaction, cancellation, logging and timing steps. With a config the export
 * goes through ExportarComConfig and may fill the link report; without one it uses the plain
 * Exportar call. The remaining classes carry the per-mode lists the UI builds and the link report
 * read after the export.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.Exportar.IFCColorido
{
    // Orquestrador do pipeline IFC colorido.
    //
    // INVARIANTE: SEMPRE outer transaction comecando com .Start() e terminando com
    // .RollBack() obrigatorio — o Revit original nao e modificado pelo sub-botao Colorido.
    //
    // Fluxo (3 modos de colorizacao):
    //     1) Transaction.Start()
    //     2) ColorizadorPipes.AplicarPorSistema (ou Familia / Segmento)
    //     3) ExportadorIFCConfig.ExportarComConfig
    //     4) finally: Transaction.RollBack()  <-- obrigatorio
    public static class PipelineExportIFCColorido
    {
        // Modo POR SISTEMA.
        public static bool ExecutarPorSistema(Document doc, View3D vista3D,
                                              List<SistemaInfo> sistemas,
                                              string caminhoIfcSaida,
                                              Action<string> onLog = null,
                                              IFCExportConfig config = null,
                                              ResultadoVinculosIFC resultadoVinculos = null)
        {
            // The lambda captures sistemas and vista3D, so Executar needs only the document and
            // the logger to run the coloring step.
            return Executar(doc, vista3D, caminhoIfcSaida, onLog, config, resultadoVinculos,
                rotuloDiario: "ifc/sistema",
                aplicarColorizacao: (d, log) => ColorizadorPipes.AplicarPorSistema(d, sistemas, log, vista3D));
        }

        // Modo POR FAMILIA.
        public static bool ExecutarPorFamilia(Document doc, View3D vista3D,
                                              List<TipoTuboInfo> tipos,
                                              string caminhoIfcSaida,
                                              Action<string> onLog = null,
                                              IFCExportConfig config = null,
                                              ResultadoVinculosIFC resultadoVinculos = null)
        {
            // Same flow as the system mode; only the captured list and the ColorizadorPipes entry
            // point change.
            return Executar(doc, vista3D, caminhoIfcSaida, onLog, config, resultadoVinculos,
                rotuloDiario: "ifc/familia",
                aplicarColorizacao: (d, log) => ColorizadorPipes.AplicarPorFamilia(d, tipos, log, vista3D));
        }

        // Modo POR SEGMENTO.
        public static bool ExecutarPorSegmento(Document doc, View3D vista3D,
                                               List<SegmentoTuboInfo> segmentos,
                                               string caminhoIfcSaida,
                                               Action<string> onLog = null,
                                               IFCExportConfig config = null,
                                               ResultadoVinculosIFC resultadoVinculos = null)
        {
            // Segment mode follows the same pattern; the label "ifc/segmento" separates its
            // timings from the other two modes.
            return Executar(doc, vista3D, caminhoIfcSaida, onLog, config, resultadoVinculos,
                rotuloDiario: "ifc/segmento",
                aplicarColorizacao: (d, log) => ColorizadorPipes.AplicarPorSegmento(d, segmentos, log, vista3D));
        }

        // Implementacao compartilhada dos 3 modos.
        private static bool Executar(Document doc, View3D vista3D, string caminhoIfc,
                                     Action<string> onLog, IFCExportConfig config,
                                     ResultadoVinculosIFC resultadoVinculos,
                                     string rotuloDiario,
                                     Action<Document, Action<string>> aplicarColorizacao)
        {
            // Both checks run before the timer starts, so bad arguments throw to the caller
            // instead of returning false.
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (string.IsNullOrWhiteSpace(caminhoIfc)) throw new ArgumentException("Caminho IFC obrigatorio.", nameof(caminhoIfc));

            bool sucesso = false;
            // A no-op logger lets every later step call log without null checks.
            Action<string> log = onLog ?? (_ => { });
            
            // The timer opened here is closed in the finally block with the final success flag, so
            // every path inside the transaction block, including early returns, ends it.
            CronometroExport.Iniciar(rotuloDiario);
            using (Transaction t = new Transaction(doc, "RaltaTix — IFC Colorido"))
            {
                try
                {
                    // Start must come before coloring, because Revit rejects model changes made
                    // outside an open transaction.
                    t.Start();

                    // 1) Colorir no modelo aberto — com checkpoints de cancelamento.
                    try
                    {
                        // Cancellation is checked here only before and after the coloring call. A
                        // cancel requested meanwhile is noticed once coloring returns, and always
                        // before the export begins.
                        CancelamentoExport.ChecarOuLancar();
                        aplicarColorizacao(doc, log);
                        CancelamentoExport.ChecarOuLancar();
                    }
                    catch (OperationCanceledException)
                    {
                        log("[Pipeline] Exportacao cancelada pelo usuario - revertendo o projeto.");
                        return false; // finally ainda roda RollBack
                    }
                    catch (Exception ex)
                    {
                        log("[Pipeline] Falha ao colorizar: " + ex.Message);
                        // Rolls back immediately. The finally block then sees the transaction has
                        // ended and skips its own rollback through HasEnded.
                        t.RollBack();
                        return false;
                    }

                    // 2) Exportar IFC com geometria ja colorida
                    using (CronometroExport.Medir("export"))
                    {
                        try
                        {
                            // A null config selects the plain Exportar path, which receives null
                            // where the link report would go, so resultadoVinculos stays unfilled.
                            if (config != null)
                                sucesso = ExportadorIFCConfig.ExportarComConfig(doc, vista3D, caminhoIfc, log, config, resultadoVinculos);
                            else
                                sucesso = ExportadorIFCConfig.Exportar(doc, vista3D, caminhoIfc, log, null);
                        }
                        catch (Exception ex)
                        {
                            // Export exceptions become false here, so the rollback still runs and
                            // the caller gets a flag instead of an exception.
                            log("[Pipeline] Exportacao IFC lancou excecao: " + ex.Message);
                            sucesso = false;
                        }
                    } // fim do Medir("export")
                }
                catch (Exception ex)
                {
                    // Catches what the inner handlers do not, such as an exception from Start or
                    // from the timing scope.
                    log("[Pipeline] Erro inesperado: " + ex.Message);
                    sucesso = false;
                }
                finally
                {
                    using (CronometroExport.Medir("rollback"))
                    {
                        // INVARIANTE: sempre reverter, mesmo em erro/cancelamento — o modelo
                        // vivo nao pode ficar colorido. O IFC ja foi gravado em disco.
                        try { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); }
                        catch (Exception ex) { log("[Pipeline] Aviso: rollback falhou — " + ex.Message); }
                    } // fim do Medir("rollback")
                    // Ends the timing with the same flag the method returns.
                    CronometroExport.Encerrar(sucesso);
                } // finally
            } // using(Transaction)
            // True only when the export call reported success. Cancellation, coloring failure and
            // any exception all leave it false.
            return sucesso;
        }
    }

    // ---------------------------------------------------------------
    // Models das 3 listas (sistema / familia / segmento) que a UI
    // passa ao pipeline.
    // ---------------------------------------------------------------
    public class SistemaInfo
    {
        public string Nome { get; set; }
        public string Classificacao { get; set; }
        public ElementId SystemTypeId { get; set; }
        public int QtdeTubos { get; set; }
        /// <summary>
        /// Collections start empty rather than null, so the UI can add items without checks. Both
        /// colors are plain Revit Color values and stay null until assigned.
        /// </summary>
        public List<SistemaSubTipoInfo> SubTipos { get; set; } = new List<SistemaSubTipoInfo>();
        public Color CorSugerida { get; set; }
        public Color CorEscolhida { get; set; }
        public List<long> IdsAmostraTubos { get; set; } = new List<long>();
        // Sistema de tubulação do modelo (tipo de sistema válido), não um agrupamento sem sistema.
        public bool IsSistemaUsuario => SystemTypeId != null && SystemTypeId != ElementId.InvalidElementId;
    }

    // Subagrupamento por tipo de tubo dentro de um sistema.
    public class SistemaSubTipoInfo
    {
        public ElementId TipoId { get; set; }
        public string Nome { get; set; }
        public int QtdeTubos { get; set; }
        public Color CorSugerida { get; set; }
        public Color CorEscolhida { get; set; }
    }

    public class TipoTuboInfo
    {
        public ElementId TipoId { get; set; }
        public string Nome { get; set; }
        public int QtdeTubos { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, like the other per-type counts, so callers can read or
        /// increment entries without a null check.
        /// </summary>
        public Dictionary<string, int> SistemasUsando { get; set; } = new Dictionary<string, int>();
        public Color CorSugerida { get; set; }
        public Color CorEscolhida { get; set; }
    }

    public class SegmentoTuboInfo
    {
        public ElementId SegmentoId { get; set; }
        public string Nome { get; set; }
        public string Material { get; set; }
        public string Tabela { get; set; }
        public int QtdeTubos { get; set; }
        public Dictionary<string, int> SistemasUsando { get; set; } = new Dictionary<string, int>();
        /// <summary>
        /// The segment model has two count dictionaries, one keyed for systems and one for types,
        /// both empty by default.
        /// </summary>
        public Dictionary<string, int> TiposUsando { get; set; } = new Dictionary<string, int>();
        public Color CorSugerida { get; set; }
        public Color CorEscolhida { get; set; }
        public Color CorMaterial { get; set; }
        public List<long> IdsAmostraTubos { get; set; } = new List<long>();
    }

    // Info de cada vinculo Revit encontrado no projeto — usado para a UI alertar o usuario
    // sobre quais modelos vao e quais NAO vao no IFC.
    public class VinculoIFCInfo
    {
        /// <summary>
        /// These are public fields, not properties, so IFCConfigRepository-style reflection over
        /// properties would not see them.
        /// </summary>
        public ElementId Id;
        public string Nome;
        public string Salt;
        public StatusVinculoIFC Status;
        public string Motivo; // texto curto do motivo da recusa, se status != Incluido
    }

    // Resultado da verificacao de vinculos — populado durante o export IFC.
    public class ResultadoVinculosIFC
    {
        public IFCLinkedFileExport ModoPedido;
        public List<VinculoIFCInfo> Vinculos = new List<VinculoIFCInfo>();
        /// <summary>
        /// TotalNoProjeto, Incluidos and Recusados are recomputed from Vinculos on every read, so
        /// they always match the list. For example, five links with three Incluido give "3 de 5"
        /// and two rejected entries.
        /// </summary>
        public int TotalNoProjeto { get { return Vinculos.Count; } }
        public int Incluidos { get { return System.Linq.Enumerable.Count(Vinculos, v => v.Status == StatusVinculoIFC.Incluido); } }
        public System.Collections.Generic.IEnumerable<VinculoIFCInfo> Recusados
        {
            get { return System.Linq.Enumerable.Where(Vinculos, v => v.Status != StatusVinculoIFC.Incluido); }
        }
        /// <summary>
        /// When false and a link mode was requested, ResumoCurto reports the mechanism as
        /// unsupported instead of giving counts.
        /// </summary>
        public bool MecanismoDisponivel;

        // Resumo curto para anexar em MessageBox do export de conteúdo.
        public string ResumoCurto()
        {
            // Returns null when no link export was requested, so callers append nothing to their
            // message.
            if (ModoPedido == IFCLinkedFileExport.NaoExportar) return null; // usuario nao pediu nada — silencio
            if (!MecanismoDisponivel) return "vínculos: NÃO suportados nesta versão do Revit (0 incluídos)";
            return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "vínculos: {0} de {1} incluídos", Incluidos, TotalNoProjeto);
        }
        public string DetalheRecusados()
        {
            var lista = new System.Collections.Generic.List<string>();
            foreach (var v in Recusados)
                lista.Add("  • " + v.Nome + " — " + (v.Motivo ?? v.Status.ToString()));
            // Null when every link was included, letting callers leave the section out entirely.
            return lista.Count > 0 ? string.Join(Environment.NewLine, lista) : null;
        }
    }
}
