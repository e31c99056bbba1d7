/*
 * Builds a new Revit project holding one layout's title block type, listed views, viewport types
 * and loose sheet pieces, and saves it as a file in a folder. GravarRvt drives every step, and
 * each copy goes through _Copiar. _Copiar runs the copy in its own transaction on the new project,
 * deletes warnings, rolls back on an error, and returns the first new id or -1. These ids are
 * written back onto the layout items, and counts, failure texts, file size and elapsed time go
 * into the result. PacotesAbertos holds documents and packages by name and closes the documents
 * unsaved when disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>
    /// Grava <c>conteudo.rvt</c> com o miolo de um layout: o tipo do carimbo, as vistas,
    /// os tipos dos viewports e as peças soltas na folha, num projeto novo.
    /// </summary>
    public static class ExportadorDoLayout
    {
        /// <summary>
        /// Joined to the target folder in GravarRvt; an existing file with this name is overwritten
        /// on save.
        /// </summary>
        public const string ARQUIVO = "conteudo.rvt";

        /// <summary>
        /// Tipos com nome repetido no destino: usa-se o tipo do destino.
        /// </summary>
        private sealed class TiposIguais : IDuplicateTypeNamesHandler
        {
            /// <summary>
            /// When a copied element brings a type whose name already exists in the new project,
            /// the project's own type is kept and the incoming one is dropped.
            /// </summary>
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args) => DuplicateTypeAction.UseDestinationTypes;
        }

        /// <summary>
        /// Builds fresh options on every call, each carrying the duplicate-type handler.
        /// </summary>
        private static CopyPasteOptions _Opcoes()
        {
            var o = new CopyPasteOptions();
            o.SetDuplicateTypeNamesHandler(new TiposIguais());
            return o;
        }

        /// <summary>Transação sem janela de aviso: avisos são apagados; um erro desfaz a transação.</summary>
        private sealed class SemJanela : IFailuresPreprocessor
        {
            /// <summary>
            /// Warnings met before any error are deleted. The first error stops the loop and
            /// requests a rollback. With only warnings, processing continues and the commit can
            /// succeed.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                foreach (FailureMessageAccessor f in a.GetFailureMessages())
                {
                    if (f.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(f);
                    else
                    {
                        FailureHandlingOptions o = a.GetFailureHandlingOptions();
                        // Clears the failures once the rollback is done, so they are not reported
                        // afterwards.
                        o.SetClearAfterRollback(true);
                        a.SetFailureHandlingOptions(o);
                        return FailureProcessingResult.ProceedWithRollBack;
                    }
                }
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>Roda a cópia numa transação própria no destino; devolve o id do primeiro copiado ou -1.</summary>
        private static long _Copiar(Document destino, string nome, Func<ICollection<ElementId>> copiar, out string erro)
        {
            erro = null;
            using (Transaction t = new Transaction(destino, nome))
            {
                FailureHandlingOptions o = t.GetFailureHandlingOptions();
                o.SetFailuresPreprocessor(new SemJanela());
                t.SetFailureHandlingOptions(o);
                // Started before the delegate runs because CopyElements into the new project needs
                // an open transaction there.
                t.Start();
                try
                {
                    ICollection<ElementId> ids = copiar();
                    // A rollback requested by SemJanela shows up here as a status other than
                    // Committed.
                    if (t.Commit() != TransactionStatus.Committed) { erro = "o Revit recusou"; return -1; }
                    // A committed copy that returned no ids still yields -1. When several ids come
                    // back, only the first is reported.
                    return ids != null && ids.Count > 0 ? ElementIdCompat.ValorId(ids.First()) : -1;
                }
                catch (Exception e)
                {
                    // Covers exceptions from the delegate or from Commit; the transaction is
                    // rolled back only if it is still open.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    erro = e.Message;
                    return -1;
                }
            }
        }

        /// <summary>
        /// Grava <c>conteudo.rvt</c> numa pasta, com as vistas de <paramref name="idDoItem"/>
        /// (chave do item -> id no projeto da obra) e a folha.
        /// </summary>
        public static ResultadoDoConteudo GravarRvt(Document doc, PacoteDeLayout p, IDictionary<string, long> idDoItem, long folhaId, string pasta)
        {
            var r = new ResultadoDoConteudo { Arquivo = Path.Combine(pasta, ARQUIVO) };
            var cron = System.Diagnostics.Stopwatch.StartNew();
            Document pac = null;
            try
            {
                // Blank project with imperial units; every copy below lands in it.
                pac = doc.Application.NewProjectDocument(UnitSystem.Imperial);
                // Null when the id is not a sheet; the title block, viewport types and loose
                // pieces are then skipped.
                var folha = doc.GetElement(ElementIdCompat.DeId(folhaId)) as ViewSheet;

                // carimbo: copia-se o tipo da instância que está na folha
                ElementId idCarimbo = ElementId.InvalidElementId;
                // Only the first title block item is used.
                var carimbo = p.Itens.FirstOrDefault(i => i.Tipo == TipoDeItemDoLayout.Carimbo);
                if (carimbo != null && folha != null)
                {
                    r.Total++;
                    // Finds the title block instance owned by the sheet; its type is copied, not
                    // the instance.
                    Element inst = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                        .WhereElementIsNotElementType().ToElements()
                        .FirstOrDefault(e => ElementIdCompat.ValorId(e.OwnerViewId) == folhaId);
                    // Prefilled so a missing instance is reported with this text; when _Copiar
                    // runs, the out parameter overwrites it.
                    string erro = "sem carimbo na folha";
                    long idCar = inst == null ? -1 : _Copiar(pac, "carimbo", () =>
                        ElementTransformUtils.CopyElements(doc, new List<ElementId> { inst.GetTypeId() }, pac, Transform.Identity, _Opcoes()), out erro);
                    carimbo.IdNoPacote = idCar;
                    // Used later to create the package sheet; it stays InvalidElementId if the
                    // copy failed.
                    if (idCar >= 0) { r.Copiados++; idCarimbo = ElementIdCompat.DeId(idCar); }
                    else r.Falhas.Add(carimbo.Nome + ": " + erro);
                }

                // legendas, vistas de desenho e tabelas: cada uma numa transação à parte
                foreach (ItemDoLayout item in p.Itens.Where(x => x.Destino != DestinoDoItem.NaoLevar
                    && (x.Tipo == TipoDeItemDoLayout.Legenda || x.Tipo == TipoDeItemDoLayout.VistaDeDesenho || x.Tipo == TipoDeItemDoLayout.Tabela)))
                {
                    long eidO;
                    // Items with no mapped id are skipped and not counted in Total.
                    if (idDoItem == null || !idDoItem.TryGetValue(item.Chave, out eidO)) continue;
                    r.Total++;
                    ElementId eid = ElementIdCompat.DeId(eidO);
                    string erro;
                    item.IdNoPacote = _Copiar(pac, "vista", () =>
                        ElementTransformUtils.CopyElements(doc, new List<ElementId> { eid }, pac, Transform.Identity, _Opcoes()), out erro);
                    if (item.IdNoPacote >= 0) r.Copiados++;
                    else r.Falhas.Add(item.Nome + ": " + erro);
                }

                // tipos dos viewports da folha: um por tipo distinto
                if (folha != null)
                {
                    // Holds type id values; Add returns false for a type already seen, so each
                    // distinct type is copied once. Results and errors of these copies are not
                    // recorded.
                    var tipos = new HashSet<long>();
                    foreach (ElementId idV in folha.GetAllViewports())
                    {
                        Viewport v = doc.GetElement(idV) as Viewport;
                        ElementId tid;
                        if (v != null && tipos.Add(ElementIdCompat.ValorId(v.GetTypeId())))
                        {
                            tid = v.GetTypeId(); string er;
                            _Copiar(pac, "tipo do titulo", () => ElementTransformUtils.CopyElements(doc, new List<ElementId> { tid }, pac, Transform.Identity, _Opcoes()), out er);
                        }
                    }
                }

                // peças soltas na folha: copiadas da folha da obra para uma folha nova no pacote
                var soltos = p.Itens.Where(x => x.Destino != DestinoDoItem.NaoLevar && (
                    x.Tipo == TipoDeItemDoLayout.Imagem || x.Tipo == TipoDeItemDoLayout.Texto
                    || x.Tipo == TipoDeItemDoLayout.Forma || x.Tipo == TipoDeItemDoLayout.GrupoDeDetalhe
                    || x.Tipo == TipoDeItemDoLayout.FamiliaNaFolha)).ToList();
                // Runs only when there are loose items and the source sheet was found.
                if (soltos.Count > 0 && folha != null)
                {
                    ViewSheet folhaPac = null;
                    using (Transaction t = new Transaction(pac, "folha"))
                    {
                        t.Start();
                        // With InvalidElementId the sheet is created without a title block. This
                        // transaction has no failure preprocessor.
                        folhaPac = ViewSheet.Create(pac, idCarimbo);
                        t.Commit();
                    }
                    foreach (ItemDoLayout item in soltos)
                    {
                        long eidO;
                        // Unlike the view loop, a negative mapped id is skipped here too.
                        if (idDoItem == null || !idDoItem.TryGetValue(item.Chave, out eidO) || eidO < 0) continue;
                        r.Total++;
                        ElementId eid = ElementIdCompat.DeId(eidO);
                        string erro;
                        item.IdNoPacote = _Copiar(pac, "item", () =>
                            ElementTransformUtils.CopyElements(folha, new List<ElementId> { eid }, folhaPac, Transform.Identity, _Opcoes()), out erro);
                        if (item.IdNoPacote >= 0) r.Copiados++;
                        else r.Falhas.Add(item.Nome + ": " + erro);
                    }
                }

                // Creates the folder if missing; an existing folder is left as is.
                Directory.CreateDirectory(pasta);
                pac.SaveAs(r.Arquivo, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 });
                // Bytes to MiB; for example 5242880 bytes / 1048576 gives 5.0.
                r.Mb = new FileInfo(r.Arquivo).Length / 1048576.0;
            }
            catch (Exception e) { r.Erro = e.Message; }
            finally
            {
                // Closed without saving in every outcome once created; an exception from Close is
                // swallowed so the timing below is still set.
                try { pac?.Close(false); } catch { }
                // Recorded on success and on failure alike.
                r.Segundos = cron.Elapsed.TotalSeconds;
            }
            return r;
        }
    }

    /// <summary>
    /// Documentos e pacotes abertos num lote; os documentos são fechados sem gravar ao descartar.
    /// </summary>
    public sealed class PacotesAbertos : IDisposable
    {
        /// <summary>
        /// Ordinal comparison makes the keys case-sensitive.
        /// </summary>
        public readonly Dictionary<string, Document> Documentos = new Dictionary<string, Document>(StringComparer.Ordinal);
        public readonly Dictionary<string, PacoteDeLayout> Pacotes = new Dictionary<string, PacoteDeLayout>(StringComparer.Ordinal);
        public void Dispose()
        {
            // Each document is closed without saving, and a failure on one does not stop the rest.
            // Pacotes is not cleared here.
            foreach (Document d in Documentos.Values) { try { d.Close(false); } catch { } }
            Documentos.Clear();
        }
    }
}
