/*
 * Records the head position of every instance tag in the given tag categories, and later puts back
 * any tag head that moved. Fotografar must run before the operation that might move tags, and
 * ConferirEDevolver after it. The Retrato they share holds positions keyed by numeric id value,
 * plus the capture time. ConferirEDevolver restores all moved heads in one transaction, counts
 * restored tags and tags that still differ, then logs and returns a summary line built by
 * LinhaCabeca. GravarSeDiferente and CategoriasPecaAcessorio are small helpers for callers.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    public static class CabecaDeTagPreservada
    {
        /// <summary>
        /// Returns true only when Set is actually called. A null or read-only parameter, an equal
        /// string value per ValorIgual, or a refusal from PodeGravar all return false without
        /// writing. The equality check applies only to string storage, so other storage types are
        /// written whenever the parameter is writable.
        /// </summary>
        public static bool GravarSeDiferente(Parameter p, string valor)
        {
            if (p == null || p.IsReadOnly)
                return false;
            if (p.StorageType == StorageType.String
                && RegrasComunsPecaAcessorio.ValorIgual(p.AsString(), valor))
                return false;
            if (!Artemis.Shared.GrupoDoRevit.PodeGravar(p))
                return false;
            p.Set(valor);
            return true;
        }

        public static List<BuiltInCategory> CategoriasPecaAcessorio()
        {
            // A new list is built on each call, so a caller can change it without affecting other
            // callers.
            return new List<BuiltInCategory>
            {
                BuiltInCategory.OST_PipeFittingTags,
                BuiltInCategory.OST_PipeAccessoryTags,
                BuiltInCategory.OST_MultiCategoryTags,
            };
        }

        /// <summary>
        /// Snapshot passed from Fotografar to ConferirEDevolver. Ms is the capture time, which is
        /// added to the restore time in the final line.
        /// </summary>
        public sealed class Retrato
        {
            public long Ms;
            public int Tags { get { return Cabecas.Count; } }
            /// <summary>
            /// Keyed by numeric id value, so capturing the same id twice keeps only the later
            /// position.
            /// </summary>
            internal readonly Dictionary<long, XYZ> Cabecas = new Dictionary<long, XYZ>();
        }

        public static Retrato Fotografar(Document doc, List<BuiltInCategory> categoriasDeTag)
        {
            var r = new Retrato();
            var sw = RelogioMotor.StartNew();
            try
            {
                // OfClass narrows the collection to IndependentTag, and the multicategory filter
                // keeps the listed categories. Element types are excluded.
                var filtro = new ElementMulticategoryFilter(categoriasDeTag);
                var tags = new FilteredElementCollector(doc)
                    .OfClass(typeof(IndependentTag))
                    .WherePasses(filtro)
                    .WhereElementIsNotElementType();
                foreach (Element e in tags)
                {
                    var it = e as IndependentTag;
                    if (it == null) continue;
                    try
                    {
                        // A tag whose head cannot be read is skipped. The outer catch keeps
                        // whatever was captured before a failure, and the time is still recorded.
                        r.Cabecas[ElementIdCompat.ValorId(it.Id)] = it.TagHeadPosition;
                    }
                    catch { }
                }
            }
            catch { }
            r.Ms = sw.ElapsedMilliseconds;
            return r;
        }

        public static string ConferirEDevolver(Document doc, Retrato antes,
            string motor, string etapa)
        {
            // tags counts moved heads, conso counts successful restores, and deriv counts heads
            // still differing afterwards. idP and dx, dy, dz describe the first moved tag, and idP
            // stays -1 when none moved.
            int tags = 0, conso = 0, deriv = 0;
            long idP = -1;
            double dx = 0, dy = 0, dz = 0;
            var sw = RelogioMotor.StartNew();
            var lista = new List<KeyValuePair<IndependentTag, XYZ>>();
            // A null snapshot checks nothing and reports zeros. Tags deleted since the snapshot,
            // or that no longer resolve to a tag, are skipped.
            if (antes != null)
                foreach (KeyValuePair<long, XYZ> kv in antes.Cabecas)
                {
                    IndependentTag it = null;
                    try { it = doc.GetElement(ElementIdCompat.DeId(kv.Key)) as IndependentTag; }
                    catch { }
                    if (it == null) continue;
                    XYZ depois;
                    try { depois = it.TagHeadPosition; } catch { continue; }
                    if (depois == null || kv.Value == null) continue;
                    if (!RegrasComunsPecaAcessorio.CabecaMudou(
                            kv.Value.X, kv.Value.Y, kv.Value.Z, depois.X, depois.Y, depois.Z))
                        continue;
                    // Displacement is after minus before. For example, before (1,2,0) and after
                    // (1.5,2,0) give dx 0.5, dy 0, dz 0.
                    if (idP < 0)
                    {
                        idP = kv.Key;
                        dx = depois.X - kv.Value.X;
                        dy = depois.Y - kv.Value.Y;
                        dz = depois.Z - kv.Value.Z;
                    }
                    lista.Add(new KeyValuePair<IndependentTag, XYZ>(it, kv.Value));
                }
            tags = lista.Count;
            if (tags > 0)
            {
                // All restores share one transaction, and a failure on one tag does not stop the
                // others. If Start or Commit throws, an open transaction is rolled back and conso
                // is reset to 0.
                using (Transaction tr = new Transaction(doc, "RaltaTix - D-008 cabeca de tag preservada"))
                {
                    try
                    {
                        tr.Start();
                        foreach (KeyValuePair<IndependentTag, XYZ> k in lista)
                        {
                            try { k.Key.TagHeadPosition = k.Value; conso++; }
                            catch { }
                        }
                        tr.Commit();
                    }
                    catch
                    {
                        try { if (tr.HasStarted() && !tr.HasEnded()) tr.RollBack(); }
                        catch { }
                        conso = 0;
                    }
                }
                // Positions are re-read after the transaction, whether it committed or not. A head
                // that still differs from the snapshot per CabecaMudou counts as drift, and so
                // does a head that cannot be read.
                foreach (KeyValuePair<IndependentTag, XYZ> k in lista)
                {
                    try
                    {
                        XYZ d = k.Key.TagHeadPosition;
                        if (RegrasComunsPecaAcessorio.CabecaMudou(
                                k.Value.X, k.Value.Y, k.Value.Z, d.X, d.Y, d.Z))
                            deriv++;
                    }
                    catch { deriv++; }
                }
            }
            // The elapsed time sums snapshot time and this method's time. A null snapshot
            // contributes 0 tags and 0 ms.
            string linha = RegrasComunsPecaAcessorio.LinhaCabeca(motor, etapa,
                antes == null ? 0 : antes.Tags,
                tags, conso, deriv, idP, dx, dy, dz,
                (antes == null ? 0L : antes.Ms) + sw.ElapsedMilliseconds);
            // A logging failure does not stop the line from being returned.
            try { BatchLog.Log(linha); } catch { }
            return linha;
        }
    }
}
