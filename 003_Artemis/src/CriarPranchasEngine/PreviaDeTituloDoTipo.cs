using System;
using System.IO;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>
    /// Exporta a prancha com o tipo do viewport jah aplicado e recorta a parte do titulo, para o
    /// usuario ver o resultado ANTES de gravar: tipo de viewport e lista de escolha e o modelo tem
    /// tipos amontoados em canteiro. Transacao isolada, revertida no fim:
    /// a previa nao pode virar alteracao real nem desfazer de passo do plano.
    /// </summary>
    public static class PreviaDeTituloDoTipo
    {
        public static string Exportar(Document doc, long viewportId, long tipoId, string pasta, out string motivo)
        {
            motivo = null;
            try
            {
                Viewport vp = doc?.GetElement(ElementIdCompat.DeId(viewportId)) as Viewport;
                if (vp == null) { motivo = "nenhuma vista gravada para experimentar o tipo"; return null; }
                ViewSheet fl = doc.GetElement(vp.SheetId) as ViewSheet;
                if (fl == null) { motivo = "prancha não encontrada"; return null; }

                string arquivo;
                Outline marca; BoundingBoxUV folha;
                // The group wraps both the committed type change and the export. Its rollback then
                // removes the change after the image exists.
                using (TransactionGroup grupo = new TransactionGroup(doc, "RaltaTix - prévia do título"))
                {
                    grupo.Start();
                    try
                    {
                        using (Transaction t = new Transaction(doc, "RaltaTix - prévia do título"))
                        {
                            FailureHandlingOptions fh = t.GetFailureHandlingOptions();
                            // Failures are cleared on rollback and kept out of modal dialogs, so
                            // the preview never stops to ask the user.
                            fh.SetClearAfterRollback(true);
                            fh.SetFailuresPreprocessor(new global::CriarPranchasEngine.AplicadorDePranchas._SemAvisoModal());
                            t.SetFailureHandlingOptions(fh);
                            t.Start();
                            vp.ChangeTypeId(ElementIdCompat.DeId(tipoId));
                            // The document is regenerated so the label outline reflects the new
                            // type, not the old one.
                            doc.Regenerate();
                            marca = vp.GetLabelOutline();
                            folha = fl.Outline;
                            // The commit is needed for the export to see the new type. The group
                            // rollback still undoes it.
                            t.Commit();
                        }
                        arquivo = ExportadorDeFolhaTemporaria.Exportar(doc, fl.Id, pasta, "titulo_tipo" + tipoId, 2400);
                    }
                    finally { if (grupo.HasStarted()) grupo.RollBack(); } // nada do tipo ficou no modelo
                }

                if (arquivo == null) { motivo = "o Revit não gerou a imagem"; return null; }
                // An empty label outline means the chosen type draws no title.
                if (marca == null || marca.IsEmpty || folha == null) { motivo = "o tipo não desenha título"; return null; }
                double lar = folha.Max.U - folha.Min.U, alt = folha.Max.V - folha.Min.V;
                if (lar <= 0 || alt <= 0) { motivo = "folha sem tamanho"; return null; }
                // Ticks in the name keep repeated previews of the same type from overwriting each
                // other.
                string saida = Path.Combine(pasta, "titulo_tipo" + tipoId + "_recorte_" + DateTime.UtcNow.Ticks + ".png");
                // The fractions are relative to the sheet. X is measured from the left and Y from
                // the top, because the image rows run downward. On a sheet spanning U 0..2, a mark
                // starting at 0.5 gives a left edge of 0.25.
                return RecorteDeImagem.Pedaco(arquivo,
                    (marca.MinimumPoint.X - folha.Min.U) / lar,
                    (folha.Max.V - marca.MaximumPoint.Y) / alt,
                    (marca.MaximumPoint.X - folha.Min.U) / lar,
                    (folha.Max.V - marca.MinimumPoint.Y) / alt, saida);
            }
            catch (Exception e) { motivo = e.Message; return null; }
        }
    }
}
