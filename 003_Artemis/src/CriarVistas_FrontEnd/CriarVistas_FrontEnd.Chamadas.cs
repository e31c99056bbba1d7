using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.CriarVistas;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using CriarVistas;

namespace CriarVistas_FrontEnd
{
    public partial class CriarVistas_FrontEnd : IExternalCommand
    {
        /// <summary>
        /// Cria a chamada de referencia da dependente na vista mae e depois aplica a ela
        /// uma forma de recorte propria, inclinada ate <paramref name="angDep"/>. Entre a
        /// criacao e a forma, o documento e regenerado. Devolve <c>false</c> quando nao deu:
        /// a chamada meio-formada e apagada, o motivo vai para o log e para <paramref name="erros"/>,
        /// e o chamador desenha a chamada como envolvente alinhada a mae.
        /// </summary>
        private static bool _CriarChamadaGirada(Document doc, View parent, View dep,
            BoundingBoxXYZ bb, double angDep, double angPai, List<string> erros)
        {
            string falha = null; // null == deu certo
            ElementId criada = null;
            // Qual Z ficou na forma (so para o log de diagnostico).
            string depurZ = "";
            try
            {
                // Snapshot of the callouts already on the parent; the new one is found by set
                // difference, because CreateReferenceCallout returns nothing to identify it.
                IList<ElementId> antes = parent.GetReferenceCallouts();
                var idsAntes = new System.Collections.Generic.HashSet<long>();
                foreach (ElementId i in antes) idsAntes.Add(ElementIdCompat.ValorId(i));
                // The creation rectangle is taken from the box reoriented by the parent's angle,
                // so the first callout is axis-aligned with the parent before the rotated shape
                // replaces it.
                BoundingBoxXYZ crop = RotacaoVista.Reorientar(bb, angPai);
                XYZ pMin = RotacaoVista.PontoParaMundo(crop, crop.Min);
                XYZ pMax = RotacaoVista.PontoParaMundo(crop, crop.Max);
                // Cria a chamada como envolvente retangular alinhada a mae, em Z=0.
                ViewSection.CreateReferenceCallout(doc, parent.Id, dep.Id,
                    new XYZ(pMin.X, pMin.Y, 0), new XYZ(pMax.X, pMax.Y, 0));
                // Regenerate before reading the callout list again, so the new callout shows up in
                // GetReferenceCallouts and can be told apart from the ones in idsAntes.
                doc.Regenerate();
                foreach (ElementId i in parent.GetReferenceCallouts())
                {
                    // Only the first id missing from the snapshot is taken; if several appear in
                    // one call, the rest are left alone.
                    if (!idsAntes.Contains(ElementIdCompat.ValorId(i))) { criada = i; break; }
                }
                if (criada == null)
                {
                    falha = "nao achei a chamada recem-criada (GetReferenceCallouts)";
                }
                else
                {
                    ViewCropRegionShapeManager csm = View.GetCropRegionShapeManagerForReferenceCallout(doc, criada);
                    if (csm == null || !csm.CanHaveShape)
                    {
                        falha = "a chamada nao aceita forma propria (CanHaveShape=false)";
                    }
                    else
                    {
                        // Quatro cantos do retangulo do bb, em ordem, levados ao mundo.
                        XYZ[] cantosCrop = {
                            new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
                            new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                            new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                            new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z)
                        };
                        // The corners are listed in loop order (min-min, max-min, max-max,
                        // min-max), so consecutive points form the rectangle's edges rather than
                        // its diagonals.
                        var mundo = cantosCrop.Select(p => RotacaoVista.PontoParaMundo(bb, p)).ToList();
                        // Forma fechada dos quatro cantos num Z dado.
                        Func<double, CurveLoop> retanguloEmZ = z =>
                        {
                            var cl = new CurveLoop();
                            // The index (k + 1) % 4 closes the loop: the fourth segment runs from
                            // corner 3 back to corner 0.
                            for (int k = 0; k < 4; k++)
                                cl.Append(Line.CreateBound(
                                    new XYZ(mundo[k].X, mundo[k].Y, z),
                                    new XYZ(mundo[(k + 1) % 4].X, mundo[(k + 1) % 4].Y, z)));
                            return cl;
                        };
                        // Tenta no Z da origem da mae e cai no 0 se nao colar
                        // (registrando qual ficou).
                        double z0 = 0.0;
                        // If the parent's origin cannot be read, z0 stays at 0 and the first
                        // attempt is already made at Z=0.
                        try { z0 = parent.Origin.Z; } catch { }
                        try
                        {
                            csm.SetCropShape(retanguloEmZ(z0));
                            depurZ = "z=origem";
                        }
                        catch (Exception exZ)
                        {
                            // When the origin Z is already zero, a retry at Z=0 would repeat the
                            // same shape, so the original error is rethrown to the outer catch
                            // instead.
                            if (Math.Abs(z0) < 1e-9) throw;
                            csm.SetCropShape(retanguloEmZ(0.0));
                            depurZ = "z=0 (" + exZ.Message + ")";
                        }
                        // Regenerate before GetCropShape so the shape that is read back is the
                        // applied one.
                        doc.Regenerate();
                        // Prova: o recorte lido de volta tem a forma (o angulo do
                        // primeiro segmento replica o angulo relativo do bb).
                        double? lido = null;
                        try
                        {
                            IList<CurveLoop> reLidos = csm.GetCropShape();
                            if (reLidos != null && reLidos.Count > 0)
                            {
                                var c = reLidos[0].FirstOrDefault() as Line;
                                if (c != null) lido = Math.Atan2(c.Direction.Y, c.Direction.X);
                            }
                        }
                        catch (Exception exL) { depurZ += " | GetCropShape: " + exL.Message; }
                        // With no shape read back, or a first curve that is not a Line, there is
                        // no angle, and the callout counts as failed.
                        bool formaOk = lido.HasValue;
                        if (formaOk)
                        {
                            // The read angle is compared to angDep up to a multiple of 90 degrees,
                            // because the stored loop may begin at any of the four edges. Example:
                            // reading 120 deg against angDep 30 deg gives a difference of 90,
                            // which rounds to one quarter turn with a remainder of 0, so it
                            // passes.
                            double diferencaAng = RotacaoVista.NormalizarAngulo(lido.Value - angDep);
                            formaOk = Math.Abs(diferencaAng
                                - Math.Round(diferencaAng / (Math.PI / 2)) * (Math.PI / 2)) < 1e-3;
                        }
                        try
                        {
                            // Logging is wrapped in try/catch so that a log failure cannot turn an
                            // applied shape into a failure.
                            Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format("  [cv-diag] CHAMADA \"{0}\" -> \"{1}\": forma propria a {2:0.###} deg (pai a {3:0.###})"
                                + " | lido {4} | {5} | elemento {6}",
                                parent.Name, dep.Name, angDep * 180 / Math.PI, angPai * 180 / Math.PI,
                                lido.HasValue ? (lido.Value * 180 / Math.PI).ToString("0.###") : "?",
                                depurZ, criada));
                        }
                        catch { }
                        // Cumprida: a forma relida tem o angulo certo.
                        if (formaOk) return true;
                        falha = "a forma relida nao tem o angulo do recorte ("
                            + (lido.HasValue ? (lido.Value * 180 / Math.PI).ToString("0.#") + " deg" : "sem forma") + ")";
                    }
                }
            }
            catch (Exception ex)
            {
                // Some exceptions carry an empty message; the type name is used so the log and
                // erros always show a reason.
                falha = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
            }
            // Caminho de falha unico: chamada meio-formada nao fica.
            try { if (criada != null) doc.Delete(criada); } catch { }
            try
            {
                Artemis.BackEnd.Detalhamento.BatchLog.Log("  [cv-diag] CHAMADA \"" + parent.Name + "\" -> \"" + dep.Name + "\": forma girada NAO aplicada (" + falha + ") — volta a envolvente");
            }
            catch { }
            erros.Add("Chamada: \"" + parent.Name + "\" -> \"" + dep.Name
                + "\": nao consegui inclinar a chamada (" + falha
                + ") — desenhada como envolvente alinhada a \"" + parent.Name + "\".");
            return false;
        }
        /// <summary>
        /// Returns a view type in the same family as typeIdAtual whose callout tag is simboloId. It
        /// reuses the current type, then any matching type, and otherwise duplicates the current
        /// one. InvalidElementId means none could be obtained.
        /// </summary>
        private static ElementId _ResolverOuCriarViewPlanType(Document doc, ElementId typeIdAtual, ElementId simboloId)
        {
            try
            {
                var baseType = doc.GetElement(typeIdAtual) as ViewFamilyType;
                if (baseType == null) return ElementId.InvalidElementId;
                if (_GetCalloutTagId(baseType) == simboloId) return typeIdAtual;

                var vf = baseType.ViewFamily;
                foreach (var chk in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>())
                {
                    try
                    {
                        // Only types of the same ViewFamily are accepted, so the view keeps its
                        // kind when the type changes.
                        if (chk.ViewFamily != vf) continue;
                        if (_GetCalloutTagId(chk) == simboloId) return chk.Id;
                    }
                    catch { }
                }

                string baseName = "";
                try { baseName = baseType.Name; } catch { }
                // A base type with an empty or unreadable name falls back to "Tipo" so the
                // duplicate still gets a usable name.
                if (string.IsNullOrEmpty(baseName)) baseName = "Tipo";
                string pref = baseName + " - RaltaTix Chamada";

                int n = 2;
                // Comparison ignores case, so a name differing only by case counts as taken.
                // Suffixes start at 2: "X - RaltaTix Chamada", then "X - RaltaTix Chamada 2", "3"
                // and so on.
                var usados = new System.Collections.Generic.HashSet<string>(
                    new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .Select(t => { try { return t.Name; } catch { return ""; } }),
                    System.StringComparer.OrdinalIgnoreCase);
                string novoNome = pref;
                while (usados.Contains(novoNome)) novoNome = pref + " " + (n++).ToString();

                ViewFamilyType dup = null;
                try { dup = baseType.Duplicate(novoNome) as ViewFamilyType; } catch { }
                if (dup == null) return ElementId.InvalidElementId;

                // Whether the tag write succeeds is not checked; the duplicate is returned even if
                // neither parameter could be set.
                _SetCalloutTagId(dup, simboloId);
                return dup.Id;
            }
            catch { return ElementId.InvalidElementId; }
        }
        /// <summary>
        /// InvalidElementId means neither the built-in parameter nor the named one could be read as
        /// an ElementId.
        /// </summary>
        private static ElementId _GetCalloutTagId(ViewFamilyType vft)
        {
            try
            {
                // Primeiro pelo BuiltInParameter do simbolo de chamada.
                var p = vft.get_Parameter(unchecked((BuiltInParameter)(-1008206L)));
                if (p != null && p.StorageType == StorageType.ElementId) return p.AsElementId();
            }
            catch { }

            try
            {
                // Depois pelo nome do parametro.
                var l = vft.LookupParameter("Identificador de chamada de detalhe");
                if (l != null && l.StorageType == StorageType.ElementId) return l.AsElementId();
            }
            catch { }

            return ElementId.InvalidElementId;
        }
        private static void _SetCalloutTagId(ViewFamilyType vft, ElementId simboloId)
        {
            // Mesma ordem de _GetCalloutTagId: BuiltInParameter primeiro, depois o
            // nome do parametro.
            try
            {
                var p = vft.get_Parameter(unchecked((BuiltInParameter)(-1008206L)));
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.ElementId)
                {
                    p.Set(simboloId);
                    // Return after the first successful write, so the named parameter is only
                    // tried when the built-in one is missing, read-only or not an ElementId.
                    return;
                }
            }
            catch { }

            try
            {
                var l = vft.LookupParameter("Identificador de chamada de detalhe");
                if (l != null && !l.IsReadOnly && l.StorageType == StorageType.ElementId)
                    l.Set(simboloId);
            }
            catch { }
        }
        private sealed class ContadorCota
        {
            public int? Restante;
            public int Criadas;
            public int DeFora;
        }

        private static readonly List<string> _avisosBiblioteca = new List<string>();

        /// <summary>
        /// Parametro de titulo da vista na disciplina (texto e gravavel), ou null.
        /// </summary>
        internal static Parameter ParametroTitulo(Autodesk.Revit.DB.View v, string siglaDisc)
        {
            if (v == null) return null;
            string chave = DisciplinasVista.TituloDe(siglaDisc, "titulo");
            if (string.IsNullOrEmpty(chave)) return null;
            // Only a writable text parameter is returned, so the caller can assign a string to it
            // without further checks.
            var p = v.LookupParameter(chave);
            return p != null && !p.IsReadOnly && p.StorageType == StorageType.String ? p : null;
        }

        /// <summary>
        /// Titulo da vista na disciplina, montado pelo padrao da disciplina.
        /// Null quando o padrao esta vazio ou o resultado fica vazio.
        /// </summary>
        internal static string TituloDaVista(string qual, string siglaDisc, string nomeVista, string a, string sb, string dt)
        {
            string tmpl = DisciplinasVista.TituloDe(siglaDisc, qual) ?? "";
            // A template that is null or only whitespace means the discipline has no title, so
            // null is returned rather than an empty string.
            if (tmpl.Trim().Length == 0) return null;
            string nomeDisc = DisciplinasVista.Por(siglaDisc)?.Nome;
            // When the discipline has no registered name, its abbreviation is used in its place.
            if (string.IsNullOrWhiteSpace(nomeDisc)) nomeDisc = siglaDisc ?? "";
            string titulo = Artemis.Shared.NomeVistaPadrao.Titulo(
                tmpl, nomeDisc, nomeVista, a ?? "", sb ?? "", dt ?? "");
            return titulo.Length == 0 ? null : titulo;
        }

        /// <summary>
        /// Nome sugerido de planta de subdisciplina: hierarquia exata + tipo da
        /// vista + disciplina. O pavimento so entra quando nao ha mais nada.
        /// </summary>
        internal static string NomeSugerido(CriarVistas.AlvoVistaCV a)
        {
            var segs = new System.Collections.Generic.List<string>();
            // Whitespace-only parts are skipped, and repeats after trimming appear once. Example:
            // Area "Bloco A", Sub "Bloco A" and Detalhe "Quadro" give "Bloco A - Quadro".
            foreach (var s in new[] { a.Area, a.Sub, a.Detalhe })
                if (!string.IsNullOrWhiteSpace(s) && !segs.Contains(s.Trim())) segs.Add(s.Trim());
            string papel = (a.Papel ?? "").ToLowerInvariant();
            // Checks run in order, so a role holding both "corte" and "sub" is named "Corte"; any
            // other non-empty role becomes "Planta", and an empty one becomes "Vista".
            string tipo = papel.Contains("corte") ? "Corte"
                : papel.Contains("elev") ? "Elevação"
                : papel.Contains("3d") ? "3D"
                : (papel.Contains("sub") || papel.Contains("depend")) ? "Planta"
                : (papel.Length > 0 ? "Planta" : "Vista");
            // The view type is only added when there is no Detalhe, since a detail name already
            // identifies the view.
            if (string.IsNullOrWhiteSpace(a.Detalhe)) segs.Add(tipo);
            // Because the type was just added whenever Detalhe was empty, segs can only be empty
            // here when Detalhe is whitespace, so the floor rarely appears.
            if (segs.Count == 0 && a.Pavimento != null && a.Pavimento.Trim().Length > 0)
                segs.Insert(0, a.Pavimento.Trim());
            string d = (a.Disciplina ?? "").Trim();
            string disc = d == "HID" ? "Hidraulico" : d == "ESG" ? "Sanitario" : d;
            string nome = string.Join(" - ", segs);
            // The discipline is joined with a space rather than " - ". Example: "Bloco A - Planta
            // Hidraulico".
            if (disc.Length > 0) nome = nome + " " + disc;
            return nome.Trim();
        }

        internal static string AplicarPadrao(string pattern, string a, string s = "", string d = "") => Artemis.Shared.NomeVistaPadrao.Aplicar(pattern, a, s, d);

        private sealed class CtxMarcasUmaConsulta
        {
            public Document Doc;
            public Dictionary<string, View> PorNome;
            public Dictionary<string, string> NomesNossos;
            public Dictionary<long, string> IdsElevNossos;
            public Dictionary<string, List<View>> VistasPorDisc;
            public BuiltInCategory[] CatsMarca;
            public BuiltInCategory[] CatsMarcaCorte;
            public BuiltInCategory[] CatsCategoria;
            public List<string> Erros;
            public Action<string> Diag;
        }
    }
}
