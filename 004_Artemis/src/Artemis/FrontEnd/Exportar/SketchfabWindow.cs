/*
 * Window that exports the model as a .glb file. It builds on ExportColoridoWindowBase and
 * overrides only the titles, file type, save filter, button color, tutorial id and the three
 * export modes. Each mode forwards to the matching PipelineExportGlb method and adds the base's
 * IncluirVinculos choice. After an export, both the summary and the warning read the pipeline's
 * static UltimoExportDescartouVinculos flag, so they describe the most recent run only when read
 * after it finishes.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Artemis.Exportar.IFCColorido;
using Artemis.Exportar.Sketchfab;

namespace Artemis.FrontEnd.Exportar
{
    /// <summary>
    /// Janela para exportar o modelo no formato glTF .glb pra Sketchfab.
    /// Reusa a UI de ExportColoridoWindowBase e troca so a
    /// parte de escrita (PipelineExportGlb).
    /// </summary>
    public class SketchfabWindow : ExportColoridoWindowBase
    {
        public SketchfabWindow(Document doc, View3D view3D) : base(doc, view3D) { }

        // Construtor com 1 param (so Document) — resolve a View3D automaticamente.
        public SketchfabWindow(Document doc) : base(doc, _ResolverView3D(doc)) { }

        /// <summary>
        /// Prefers the active view when it is a 3D view that is not a template; otherwise it takes
        /// the first non-template 3D view in the document. A null document, no such view or any API
        /// error gives null.
        /// </summary>
        private static View3D _ResolverView3D(Document doc)
        {
            if (doc == null) return null;
            try
            {
                View3D av = doc.ActiveView as View3D;
                if (av != null && !av.IsTemplate) return av;
                foreach (View3D v in new FilteredElementCollector(doc).OfClass(typeof(View3D)))
                {
                    if (!v.IsTemplate) return v;
                }
            }
            catch { }
            return null;
        }

        protected override string TituloJanela { get { return "Exportar para Sketchfab (.glb)"; } }
        protected override string SubtituloJanela { get { return "Revise as cores por sistema ou por família e exporte."; } }
        protected override string ExtensaoArquivo { get { return ".glb"; } }
        protected override string FiltroSaveDialog { get { return "Arquivo GLB (*.glb)|*.glb"; } }
        // Botao de exportar usa o roxo da UI do Sketchfab (#7355C8).
        protected override string HexCorBotaoExportar { get { return "#7355C8"; } }
        protected override string TutorialId { get { return "skf"; } }

        /// <summary>
        /// Each export override returns the pipeline's result unchanged and reads IncluirVinculos
        /// at the moment of the call.
        /// </summary>
        protected override bool ExecutarPorSistema(Document doc, View3D view, List<SistemaInfo> sistemas, string caminho, System.Action<string> onLog)
        {
            return PipelineExportGlb.ExecutarPorSistema(doc, view, sistemas, caminho, onLog, IncluirVinculos);
        }

        protected override bool ExecutarPorFamilia(Document doc, View3D view, List<TipoTuboInfo> tipos, string caminho, System.Action<string> onLog)
        {
            return PipelineExportGlb.ExecutarPorFamilia(doc, view, tipos, caminho, onLog, IncluirVinculos);
        }

        protected override bool ExecutarPorSegmento(Document doc, View3D view, List<SegmentoTuboInfo> segmentos, string caminho, System.Action<string> onLog)
        {
            return PipelineExportGlb.ExecutarPorSegmento(doc, view, segmentos, caminho, onLog, IncluirVinculos);
        }

        // Sufixo no card "Projeto exportado" quando os vínculos foram cortados para
        // o arquivo caber no limite do Sketchfab.
        protected override string ResumoPosExport()
        {
            return PipelineExportGlb.UltimoExportDescartouVinculos ? "SEM os vínculos" : null;
        }

        /// <summary>
        /// The 100 MB figure appears only in the message text. This class performs no size check;
        /// the warning is shown or not purely according to the pipeline flag.
        /// </summary>
        protected override AvisoExportacao AvisoPosExport()
        {
            if (!PipelineExportGlb.UltimoExportDescartouVinculos) return null;
            return new AvisoExportacao
            {
                Titulo = "Arquivo gerado sem os vínculos",
                Mensagem = "Os vínculos que você marcou foram retirados para o arquivo caber no " +
                           "limite de 100 MB do Sketchfab. Para incluí-los, reduza a caixa de " +
                           "corte da vista 3D ou exporte os vínculos em um arquivo separado.",
                Alerta = true
            };
        }
    }
}
