/*
 * Runs the two save-time preview steps in order, disk previews then the pipe tag preview, each
 * inside its own try/catch so a failure in one still lets the other run, and returns one history
 * line per step. The Document overload only reads the version number, which is empty when the
 * document is null or reading fails, then delegates.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    // Ao salvar: grava as prévias no disco e devolve as linhas de histórico de cada etapa.
    public static class PreviasNoSalvarAction
    {
        public static List<string> Executar(Document doc, string quem)
        {
            string ano = "";
            try { if (doc != null) ano = doc.Application.VersionNumber ?? ""; }
            catch { ano = ""; }
            return Executar(ano, quem);
        }

        public static List<string> Executar(string ano, string quem)
        {
            var histórico = new List<string>();
            // ─── 1) Prévias no disco ───────────────────────────────────────────────
            try
            {
                var r = CachePreviaDisco.GarantirNoDisco(quem);
                histórico.Add(r.Linha);
            }
            catch (Exception x)
            {
                // A failure becomes a history line naming the exception type and message instead
                // of propagating.
                histórico.Add("[PREVIAS] D-307 salvar: FALHOU (" + x.GetType().Name + ": " + x.Message + ")");
            }

            // ─── 2) Prévia de Tag de Tubo ─────────────────────────────────────────
            try
            {
                int n, rev;
                List<string> mot;
                // Only the returned line is kept; the out counts and reasons are discarded.
                histórico.Add(PreviaTagNoTuboAction.PadraoNoDisco(ano, out n, out rev, out mot));
            }
            catch (Exception x)
            {
                histórico.Add("[PREVIAS] D-307 Tag de Tubo: FALHOU (" + x.GetType().Name + ": " + x.Message + ")");
            }
            return histórico;
        }
    }
}
