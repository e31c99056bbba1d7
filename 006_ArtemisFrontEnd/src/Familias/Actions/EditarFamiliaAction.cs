/*
 * Opens the selected family in the Revit family editor. The family document is kept in the
 * caller's ref fields, apart from the preview's documents. Before the new family opens, any family
 * already open through these refs is closed without saving. A counter marks the call as in
 * progress so other code can check EmCurso.
 */
using System;
using System.Windows;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>Abre uma familia no editor do Revit (EditFamily), mantendo handle separado da previa.</summary>
    public static class EditarFamiliaAction
    {
        /// <summary>Verdadeiro enquanto uma edicao de familia esta em curso.</summary>
        internal static bool EmCurso => _emCurso > 0;
        /// <summary>
        /// This is a counter rather than a bool, so nested calls keep EmCurso true until the
        /// outermost one returns.
        /// </summary>
        private static int _emCurso;

        public static Document Execute(
            Document doc, Window window, FamiliaInfo famSelecionada,
            ref Document familyDocAberto, ref View viewPreviewAberta,
            Action atualizarDados, Action refreshPrevia)
        {
            _emCurso++;
            try
            {
                return _Executar(doc, window, famSelecionada, ref familyDocAberto, ref viewPreviewAberta, atualizarDados, refreshPrevia);
            }
            finally
            {
                // The decrement sits in finally, so the counter comes back down even when
                // _Executar throws.
                _emCurso--;
            }
        }

        private static Document _Executar(
            Document doc, Window window, FamiliaInfo famSelecionada,
            ref Document familyDocAberto, ref View viewPreviewAberta,
            Action atualizarDados, Action refreshPrevia)
        {
            CachePreviaTag.Limpar(doc);
            // The preview's cache and documents are released before the null check, so they are
            // freed on every call.
            PreviaMotor.SoltarDocumentos("Editar familia");

            if (famSelecionada == null) return null;
            try
            {
                if (!(doc.GetElement(famSelecionada.PrimeiroSimboloId) is FamilySymbol sym) || sym.Family == null)
                    return null;

                // The disk preview cache for this family name is dropped because editing can
                // change the family.
                CachePreviaDisco.EsquecerFamilia(famSelecionada.Nome, "Editar familia");
                // Only one family document is held at a time. The old one is closed without saving
                // before EditFamily replaces it.
                FecharFamiliaAberta(ref familyDocAberto, ref viewPreviewAberta);
                familyDocAberto = doc.EditFamily(sym.Family);

                if (familyDocAberto != null)
                {
                    // The tag cache is stored while the family document is open, and only then
                    // does atualizarDados run, so it reads current data.
                    Artemis.Shared.FamiliaTagCache.GuardarDaFamiliaAberta(doc, sym.Family, familyDocAberto);
                    atualizarDados?.Invoke();
                }

                window.WindowState = WindowState.Normal;
                window.Activate();

                refreshPrevia?.Invoke();
            }
            catch (Exception ex)
            {
                window.WindowState = WindowState.Normal;
                DialogoAviso.Erro(window,
                    "Tente de novo. Se o erro continuar, copie os detalhes abaixo e envie ao suporte do RaltaTix.",
                    "Não foi possível abrir a família no editor",
                    new OpcoesAviso { Detalhes = ex.Message });
            }
            // Returns the same value left in the familyDocAberto ref. After an error this can be
            // null, because the previous document has already been closed.
            return familyDocAberto;
        }

        /// <summary>
        /// Does nothing when no family document is open. Otherwise it closes the document without
        /// saving, ignores close errors and clears both refs so the caller cannot keep a view of a
        /// closed document.
        /// </summary>
        public static void FecharFamiliaAberta(ref Document familyDocAberto, ref View viewPreviewAberta)
        {
            if (familyDocAberto != null)
            {
                try { familyDocAberto.Close(false); } catch { }
                familyDocAberto = null;
                viewPreviewAberta = null;
            }
        }
    }
}
