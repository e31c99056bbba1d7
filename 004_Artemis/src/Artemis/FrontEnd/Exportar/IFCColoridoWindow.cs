/*
 * Supplies the IFC-specific parts of a colored-export window: its texts, file extension and
 * filter, a button that opens the IFC configuration dialog, the three export modes, and the notice
 * shown after an export. At construction it picks a default saved IFC configuration and keeps a
 * clone of it. The user can replace that working copy through the dialog. Each export run clones
 * the working copy again, sets the linked-file mode from IncluirVinculos and hands a fresh
 * ResultadoVinculosIFC to the pipeline. ResumoPosExport and AvisoPosExport read that result, so
 * they return null until an export has run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Interop;
using Artemis.Exportar.IFCColorido;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Exportar
{
    /// <summary>
    /// Janela de exportação IFC colorido. Aqui só entram o que é do IFC: as
    /// configurações padrão, a janela de configuração, o aviso dos vínculos e
    /// o pipeline próprio.
    /// </summary>
    public class IFCColoridoWindow : ExportColoridoWindowBase
    {
        /// <summary>
        /// Working copy of the chosen configuration, never the saved one. It is null when nothing
        /// is saved or listing failed, and it is replaced only by an accepted dialog selection.
        /// </summary>
        private IFCExportConfig _configIFC;
        /// <summary>
        /// Link outcome of the most recent export, filled by the pipeline. It is recreated on every
        /// run so the notice never shows counts from an earlier export.
        /// </summary>
        private ResultadoVinculosIFC _vincUltimoExport;

        public IFCColoridoWindow(Document doc, View3D view3D) : base(doc, view3D)
        {
            _ResolverConfigPadrao();
        }

        /// <summary>
        /// The view comes from _ResolverView3D and can be null when the document has no usable 3D
        /// view or the lookup fails.
        /// </summary>
        public IFCColoridoWindow(Document doc) : base(doc, _ResolverView3D(doc))
        {
            _ResolverConfigPadrao();
        }

        /// <summary>
        /// Parte da configuração salva como padrão e deixa o clone como
        /// selecionada. Sem configuração salva, fica sem configuração
        /// selecionada.
        /// </summary>
        private void _ResolverConfigPadrao()
        {
            try
            {
                // Picks the first configuration whose name starts with the fixed prefix, otherwise
                // the first in the list. An empty list leaves _configIFC null.
                var configs = IFCConfigRepository.Listar();

                // Padrão do RaltaTix; se não houver, qualquer uma.
                _configIFC =
                    configs.FirstOrDefault(c =>
                        c.Nome != null && c.Nome.StartsWith("RaltaTix"))
                    ?? configs.FirstOrDefault();

                if (_configIFC != null)
                    _configIFC = _configIFC.Clone(); // clone para não alterar a config original sem salvar
            }
            catch
            {
                // Any failure while listing ends with no selected configuration.
                // _ConfigComVinculos then falls back to a new IFCExportConfig.
                _configIFC = null;
            }
        }

        private static View3D _ResolverView3D(Document doc)
        {
            // With no document there is nothing to search, so the caller receives a null view.
            if (doc == null)
                return null;

            try
            {
                // 1. Se o usuário está em vista 3D ativa, usa ela:
                if (doc.ActiveView is View3D v
                    && !v.IsTemplate)
                    return v;

                // 2. Busca a primeira vista 3D válida do documento:
                var vistas =
                    new FilteredElementCollector(doc)
                        .OfClass(typeof(View3D))
                        .Cast<View3D>()
                        .Where(vista => !vista.IsTemplate);

                // A non-template 3D view is picked when the active view is not one, and the result
                // is null if none exists. Exceptions also end in null at the final return.
                return vistas.FirstOrDefault();
            }
            catch
            {
                // fallback silencioso
            }

            return null;
        }

        // Textos da janela --------------------------------------------------
        protected override string TituloJanela => "Exportar IFC Colorido";

        protected override string SubtituloJanela =>
            "Revise as cores por sistema ou por família e exporte.";

        protected override string ExtensaoArquivo => ".ifc";

        protected override string FiltroSaveDialog =>
            "Arquivo IFC (*.ifc)|*.ifc";

        protected override string HexCorBotaoExportar => "#7355C8";

        protected override string TutorialId => "ifc";

        // O exportador IFC tem as Configurações padrão (IFCExportConfiguration).
        protected override bool MostrarBotaoConfigIFC => true;

        // O botão QR Code fica recolhido nesta janela.
        protected override bool MostrarBotaoQrCode => false;

        protected override void OnAbrirConfigIFC()
        {
            try
            {
                var janela = new IFCConfigWindow(_configIFC)
                {
                    Owner = this
                };
                try
                {
                    // WPF pode falhar se o handle não virar parent corretamente.
                    var interop = new WindowInteropHelper(janela);
                    // The process main window handle is used as a fallback only when neither the
                    // WPF owner nor the native owner is set. Errors here are swallowed so the
                    // dialog still opens.
                    if (janela.Owner == null && interop.Owner == IntPtr.Zero)
                        interop.Owner = Process.GetCurrentProcess().MainWindowHandle;
                }
                catch { }

                // ShowDialog returns a nullable bool. Only an explicit true with a non-null
                // selection replaces the working copy, so closing or cancelling keeps the previous
                // configuration.
                var ok = janela.ShowDialog();
                if (ok == true && janela.ConfigSelecionada != null)
                    _configIFC = janela.ConfigSelecionada;
            }
            catch (Exception ex)
            {
                // Opening the dialog failed before any change was made, so _configIFC is untouched
                // and the next export uses it as it was.
                DialogoAviso.Erro(this,
                    "A exportação continua com a configuração atual. Tente abrir de novo; se o erro " +
                    "continuar, copie os detalhes e envie ao suporte do RaltaTix.",
                    "Não foi possível abrir as configurações do IFC",
                    new OpcoesAviso { Detalhes = ex.Message });
            }
        }

        // Pipeline próprio do IFC -------------------------------------------

        private IFCExportConfig _ConfigComVinculos()
        {
            // Sobre o clone, nunca sobre a config do usuário: os vínculos são
            // uma escolha desta exportação, não da configuração salva.
            var cfg = _configIFC != null ? _configIFC.Clone() : new IFCExportConfig();
            // Linked files go out as separate exports when the base window's IncluirVinculos is
            // set, and are skipped otherwise. This choice lives only on this per-run clone.
            cfg.ArquivosVinculados = IncluirVinculos
                ? IFCLinkedFileExport.ComoSeparados
                : IFCLinkedFileExport.NaoExportar;

            return cfg;
        }

        protected override bool ExecutarPorSistema(
            Document doc,
            View3D view,
            List<SistemaInfo> sistemas,
            string caminho,
            Action<string> onLog)
        {
            var cfg = _ConfigComVinculos();
            // The pipeline fills this object during the run. The post-export summary and notice
            // read it afterwards.
            _vincUltimoExport = new ResultadoVinculosIFC();

            return PipelineExportIFCColorido
                .ExecutarPorSistema(
                    doc, view, sistemas, caminho, onLog, cfg, _vincUltimoExport);
        }

        protected override bool ExecutarPorFamilia(
            Document doc,
            View3D view,
            List<TipoTuboInfo> tipos,
            string caminho,
            Action<string> onLog)
        {
            var cfg = _ConfigComVinculos();
            _vincUltimoExport = new ResultadoVinculosIFC();

            return PipelineExportIFCColorido
                .ExecutarPorFamilia(
                    doc, view, tipos, caminho, onLog, cfg, _vincUltimoExport);
        }

        protected override bool ExecutarPorSegmento(
            Document doc,
            View3D view,
            List<SegmentoTuboInfo> segmentos,
            string caminho,
            Action<string> onLog)
        {
            var cfg = _ConfigComVinculos();
            _vincUltimoExport = new ResultadoVinculosIFC();

            return PipelineExportIFCColorido
                .ExecutarPorSegmento(
                    doc, view, segmentos, caminho, onLog, cfg, _vincUltimoExport);
        }

        /// <summary>
        /// Returns null before the first export; otherwise it returns the result's own short
        /// summary.
        /// </summary>
        protected override string ResumoPosExport()
        {
            return _vincUltimoExport?.ResumoCurto();
        }

        protected override AvisoExportacao AvisoPosExport()
        {
            var v = _vincUltimoExport;
            // No notice is shown when no export has run or links were not requested.
            if (v == null || v.ModoPedido == IFCLinkedFileExport.NaoExportar)
                return null;

            // Todos os vínculos saíram no arquivo: uma nota de que saem com o
            // material original.
            if (v.MecanismoDisponivel && v.Incluidos == v.TotalNoProjeto
                && v.Incluidos > 0)
            {
                // All links made it into the file, for example 3 of 3 with the mechanism
                // available. This gives an informational note titled "Os 3 vínculos saíram com o
                // material original"; with exactly 1 link the singular title is used.
                return new AvisoExportacao
                {
                    Titulo = v.Incluidos == 1
                        ? "O vínculo saiu com o material original"
                        : "Os " + v.Incluidos + " vínculos saíram com o material original",
                    Mensagem =
                        "As cores do RaltaTix valem só para os elementos deste " +
                        "modelo; cada vínculo mantém o material do próprio " +
                        "arquivo, e não dá para colori-lo a partir deste " +
                        "projeto. Confira isso antes de enviar o arquivo.",
                    Alerta = false
                };
            }

            // Sem o mecanismo de vínculos, o arquivo sai sem eles.
            if (!v.MecanismoDisponivel)
            {
                // When the link mechanism is unavailable, this alert is shown regardless of the
                // counts, because the file was produced without links.
                return new AvisoExportacao
                {
                    Titulo = "Arquivo gerado sem os vínculos",
                    Mensagem =
                        "Nesta versão do Revit o RaltaTix não exporta " +
                        "vínculos dentro do mesmo arquivo IFC. Para entregar " +
                        "os vínculos, exporte cada arquivo vinculado " +
                        "separadamente e envie junto.",
                    Alerta = true
                };
            }

            // The mechanism is available but the project has no links, so only an informational
            // note is shown.
            if (v.TotalNoProjeto == 0)
            {
                return new AvisoExportacao
                {
                    Titulo = "O projeto não tem vínculos",
                    Mensagem =
                        "O arquivo foi gerado só com os elementos deste modelo.",
                    Alerta = false
                };
            }

            // This is the remaining case, where some links were refused. Blank names are shown as
            // a placeholder so each refused link still appears as an item.
            var nomes = v.Recusados
                .Select(x => string.IsNullOrWhiteSpace(x.Nome)
                    ? "(vínculo sem nome)" : x.Nome)
                .ToList();

            // Singular or plural wording is chosen from the number of refused names, not from the
            // project total.
            var msg = nomes.Count == 1
                ? "Este vínculo ficou de fora do arquivo:"
                : "Estes vínculos ficaram de fora do arquivo:";

            // Se alguns entraram, os outros saem com o material original. O
            // usuário não pode ficar adivinhando.
            if (v.Incluidos > 0)
                msg = "Os que entraram saem com o material do próprio arquivo " +
                      "vinculado (as cores do RaltaTix valem só para este " +
                      "modelo). " + msg;

            // The title reports included against total. For example, 1 included of 4 gives
            // "Arquivo gerado com 1 de 4 vínculos". The alert carries the names as items and the
            // per-link reasons as expandable details.
            return new AvisoExportacao
            {
                Titulo = "Arquivo gerado com " + v.Incluidos + " de "
                         + v.TotalNoProjeto
                         + (v.TotalNoProjeto == 1 ? " vínculo" : " vínculos"),
                Mensagem = msg,
                Alerta = true,
                Itens = nomes,
                Detalhes = v.DetalheRecusados(),
                RotuloDetalhes = "Ver o motivo de cada um",
                Nota = "Corrija o motivo e exporte de novo, ou exporte esses " +
                       "vínculos separadamente e envie junto."
            };
        }
    }
}
