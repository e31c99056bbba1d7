using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Artemis.BackEnd.Detalhamento;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    // ============================================================================
    // APAGAR DETALHES - antes de detalhar de novo.
    //
    // Para cada vista: apaga TODAS as anotacoes do detalhamento que sao da propria
    // vista (tags e cotas), sem olhar etapa - o irmao SubstituirDetalhesAction so
    // apaga as das etapas marcadas. Tudo numa transacao, desfazivel no Ctrl+Z.
    // ============================================================================
    public static class ApagarDetalhesAction
    {
        /// <summary>Apaga as tags e cotas de cada vista e devolve quantas saíram; 0 sem documento,
        /// sem vistas ou quando a transação não grava.</summary>
        public static int Execute(Document doc, IList<ElementId> vistasIds, Action<int, int> progresso = null)
        {
            if (doc == null || vistasIds == null || vistasIds.Count == 0) return 0;
            int apagadas = 0;
            var detalhes = new List<string>();
            using (var tx = new Transaction(doc, "RaltaTix - Apagar detalhes"))
            {
                tx.Start();
                try
                {
                    int n = 0;
                    foreach (ElementId vistaId in vistasIds)
                    {
                        n++;
                        try { if (progresso != null) progresso(n, vistasIds.Count); } catch { }
                        View v = doc.GetElement(vistaId) as View;
                        if (v == null || v.IsTemplate) continue;
                        var ids = new List<ElementId>();
                        foreach (Type tipo in new[] { typeof(IndependentTag), typeof(Dimension) })
                            ids.AddRange(new FilteredElementCollector(doc).OfClass(tipo)
                                .Where(e => e.OwnerViewId == v.Id).Select(e => e.Id));
                        int naVista = 0;
                        // Uma a uma: a que falha nao leva as outras junto.
                        foreach (ElementId id in ids)
                        {
                            try { if (doc.GetElement(id) != null) { doc.Delete(id); naVista++; } }
                            catch { }
                        }
                        apagadas += naVista;
                        detalhes.Add("  [APAGAR] vista '" + v.Name + "': " + naVista + " de " + ids.Count + " anotacao(oes) apagada(s)");
                    }
                    if (tx.Commit() != TransactionStatus.Committed) apagadas = 0;
                }
                catch
                {
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    throw;
                }
            }
            try
            {
                BatchLog.Log("========== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " -- APAGAR DETALHES -- "
                    + vistasIds.Count + " vista(s) | " + apagadas + " anotacao(oes) apagada(s) ==========");
                foreach (string d in detalhes) BatchLog.Log(d);
            }
            catch { }
            return apagadas;
        }
    }
}
