/*
 * Writes the dialog's edits back into a Revit document and reports counts and messages into the
 * shared ResultadoAplicar. NumerosENomes compares each existing sheet in the edit with its
 * snapshot in Retrato, renumbers the changed ones in one sub-transaction from the step plan built
 * by PlanoDeNumeracao.Montar, and then renames sheets one at a time. Parametros writes each
 * element field according to the parameter's storage type. TipoDoViewport is called once per
 * viewport, and the dictionary passed to it carries the duplicated types from one call to the
 * next. Because a SubTransaction needs an open Revit transaction, these methods must be called
 * inside one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/*
 * Grava no Revit o que o diálogo editou: número e nome das pranchas,
 * parâmetros de elementos e o tipo dos viewports.
 *
 * A renumeração roda numa sub-transação só, seguindo o plano de números
 * temporários, para que dois números trocados entre si não colidam. Se
 * um passo falhar, nenhuma prancha muda de número.
 */
namespace CriarPranchasEngine
{
    public static class GravadorDeParametros
    {
        public static void NumerosENomes(Autodesk.Revit.DB.Document doc, EdicaoPranchas ed, ResultadoAplicar r)
        {
            // ---- número: primeiro as mudanças (fase 1 libera os números) ----
            List<FolhaARenumerar> mudam = new List<FolhaARenumerar>();
            // Holds the Ids of the sheets that change number, so that the scan below can treat
            // every other sheet's number as fixed.
            HashSet<long> deFora = new HashSet<long>();
            foreach (var p in ed.Pranchas)
            {
                // New sheets have no Revit element yet, and deleted ones are not touched. Only
                // sheets that still have a snapshot are compared.
                if (p.Nova || p.Apagada) continue;
                var fl = ed.Retrato.Folha(p.Chave);
                if (fl == null) continue;
                // The comparison is ordinal, so a change only in case, such as "a1" to "A1", still
                // counts as a renumbering. A null number on either side is read as "".
                if (!string.Equals(fl.Numero ?? "", p.Numero ?? "", StringComparison.Ordinal))
                {
                    mudam.Add(new FolhaARenumerar
                    {
                        Id = fl.Id, Atual = fl.Numero ?? "", Final = p.Numero ?? "",
                    });
                    deFora.Add(fl.Id);
                }
            }
            if (mudam.Count > 0)
            {
                // ocupados fora do grupo que muda
                List<string> fixos = new List<string>();
                // Scans every sheet in the document, not only the ones in the edit, because any of
                // them can already hold a wanted number.
                foreach (Autodesk.Revit.DB.ViewSheet s in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.ViewSheet)).Cast<Autodesk.Revit.DB.ViewSheet>())
                {
                    if (!deFora.Contains(Autodesk.Revit.DB.ElementIdCompat.ValorId(s.Id))) fixos.Add(s.SheetNumber);
                }
                List<string> erros;
                // The plan can route a sheet through a number with the "~ARTX-" prefix. For
                // example, if X goes from A1 to A2 while Y goes from A2 to A1, X first takes a
                // temporary number, so A2 is free when it needs it.
                List<PassoDeNumero> plano = PlanoDeNumeracao.Montar(mudam, fixos, out erros, "~ARTX-");
                r.Erros.AddRange(erros);
                using (Autodesk.Revit.DB.SubTransaction sub = new Autodesk.Revit.DB.SubTransaction(doc))
                {
                    sub.Start();
                    try
                    {
                        foreach (PassoDeNumero pd in plano)
                        {
                            Autodesk.Revit.DB.ViewSheet vs = doc.GetElement(
                                Autodesk.Revit.DB.ElementIdCompat.DeId(pd.Id)) as Autodesk.Revit.DB.ViewSheet;
                            // Throwing here, instead of skipping the step, sends control to the
                            // catch below, which undoes every step already applied.
                            if (vs == null) throw new InvalidOperationException("a prancha não existe mais");
                            vs.SheetNumber = pd.Valor;
                            // Reads the number back after setting it and compares the two through
                            // ChaveNum. If Revit kept some other value, the whole plan fails.
                            if (EdicaoPranchas.ChaveNum(vs.SheetNumber) != EdicaoPranchas.ChaveNum(pd.Valor))
                                throw new InvalidOperationException("o Revit não aceitou o número " + pd.Valor);
                        }
                        sub.Commit();
                        // Temporary steps are left out of the count, so only steps that set a
                        // final number are counted.
                        r.Renumeradas += plano.Count(x => !x.Temporario);
                    }
                    catch (Exception ex)
                    {
                        // The rollback undoes every number set in this sub-transaction, and a
                        // single message explains why.
                        sub.RollBack();
                        r.Erros.Add("Numeração não gravada (nenhuma prancha mudou): " + ex.Message);
                    }
                }
            }

            // ---- nome: prancha por prancha ----
            foreach (var p in ed.Pranchas)
            {
                if (p.Nova || p.Apagada) continue;
                var fl = ed.Retrato.Folha(p.Chave);
                if (fl == null) continue;
                // An unchanged name is skipped, so nothing is written for it.
                if (string.Equals(fl.Nome ?? "", p.Nome ?? "", StringComparison.Ordinal)) continue;
                try
                {
                    Autodesk.Revit.DB.ViewSheet vs = doc.GetElement(Autodesk.Revit.DB.ElementIdCompat.DeId(fl.Id))
                        as Autodesk.Revit.DB.ViewSheet;
                    if (vs == null) { r.Erros.Add("Nome de " + p.Numero + ": a prancha não existe mais"); continue; }
                    // Each rename has its own try, so one refused name is recorded and the
                    // remaining sheets are still renamed.
                    vs.Name = p.Nome;
                    r.Renomeadas++;
                }
                catch (Exception ex) { r.Erros.Add("Nome de " + p.Numero + ": " + ex.Message); }
            }
        }

        public static void Parametros(Autodesk.Revit.DB.Document doc, EdicaoPranchas ed, ResultadoAplicar r)
        {
            foreach (var c in ed.CamposDeElemento)
            {
                string rotulo = c.NomeParametro + " de " + c.RotuloElemento;
                try
                {
                    Autodesk.Revit.DB.Element el = doc.GetElement(Autodesk.Revit.DB.ElementIdCompat.DeId(c.ElementoId));
                    if (el == null) { r.Erros.Add(rotulo + ": o elemento não existe mais"); continue; }
                    // Finds the parameter on the element by the field's key. When that fails, the
                    // field is reported and skipped, not thrown.
                    Autodesk.Revit.DB.Parameter par = LeitorDeElementos.Achar(el, c.ChaveParametro);
                    if (par == null) { r.Erros.Add(rotulo + ": o parâmetro não existe mais"); continue; }
                    if (par.IsReadOnly) { r.Erros.Add(rotulo + ": somente leitura"); continue; }
                    // Em grupo, só grava parâmetro que pode variar entre as instâncias.
                    if (el.GroupId != null && el.GroupId != Autodesk.Revit.DB.ElementId.InvalidElementId
                        && !((par.Definition as Autodesk.Revit.DB.InternalDefinition)?.VariesAcrossGroups ?? false))
                    { r.Erros.Add(rotulo + ": pertence a um grupo e é igual em todas as instâncias"); continue; }
                    bool ok;
                    // Integer and ElementId values are parsed with the invariant culture, so "12"
                    // is accepted and "1,5" is reported as invalid. Double values go through
                    // SetValueString, which reads the text in the document's display units.
                    switch (par.StorageType)
                    {
                        case Autodesk.Revit.DB.StorageType.String:
                            ok = par.Set(c.Valor ?? ""); break;
                        case Autodesk.Revit.DB.StorageType.Integer:
                            int i;
                            if (!int.TryParse(c.Valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                            { r.Erros.Add(rotulo + ": valor inválido"); continue; }
                            ok = par.Set(i); break;
                        case Autodesk.Revit.DB.StorageType.Double:
                            ok = par.SetValueString(c.Valor ?? ""); break;
                        case Autodesk.Revit.DB.StorageType.ElementId:
                            long idv;
                            if (!long.TryParse(c.Valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out idv))
                            { r.Erros.Add(rotulo + ": valor inválido"); continue; }
                            ok = par.Set(Autodesk.Revit.DB.ElementIdCompat.DeId(idv)); break;
                        default:
                            // Inside the switch, continue moves straight on to the next field, so
                            // the success counters are not reached.
                            r.Erros.Add(rotulo + ": tipo sem gravação"); continue;
                    }
                    // Set returns false when Revit refuses the value, and that field is then not
                    // counted as written.
                    if (!ok) { r.Erros.Add(rotulo + ": o Revit recusou o valor"); continue; }
                    r.ParametrosGravados++;
                    // Records which fields were written, as "elementId|key", for example "12345|"
                    // followed by the parameter key.
                    r.ParametrosOk.Add(c.ElementoId.ToString(CultureInfo.InvariantCulture) + "|" + c.ChaveParametro);
                }
                catch (Exception ex) { r.Erros.Add(rotulo + ": " + ex.Message); }
            }
        }

        /*
         * Tipo do viewport escolhido no diálogo (Id de um tipo existente).
         * Se o diálogo pediu um tipo novo, ele é duplicado do tipo base uma vez
         * por combinação (base, família do título, mostrar título) e os viewports
         * seguintes reaproveitam o mesmo.
         * Só troca se o tipo MUDOU (não regrava o que já está certo).
         */
        public static void TipoDoViewport(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Viewport vp,
            VistaNaFolha v, Dictionary<string, long> criados, ResultadoAplicar r)
        {
            if (vp == null || v == null) return;
            long alvo = v.TipoViewportId;

            // Tipo novo pedido pelo diálogo? Duplicar UMA vez por combinação.
            if (v.NovoTipo != null)
            {
                // Two viewports that ask for the same base type, title family and show setting
                // build the same key, so they share one duplicated type.
                string chave = v.NovoTipo.BaseId + "|" + v.NovoTipo.FamiliaTituloId + "|" + v.NovoTipo.MostrarTitulo;
                long jaCriado;
                if (!criados.TryGetValue(chave, out jaCriado))
                {
                    Autodesk.Revit.DB.ElementType baseT = doc.GetElement(Autodesk.Revit.DB.ElementIdCompat.DeId(v.NovoTipo.BaseId)) as Autodesk.Revit.DB.ElementType;
                    // Returns without touching the viewport, so it keeps its current type.
                    if (baseT == null) { r.Erros.Add("Tipo de viewport de " + v.Nome + ": o tipo base não existe mais"); return; }
                    Autodesk.Revit.DB.ElementType dup = baseT.Duplicate(v.NovoTipo.Nome);
                    // Família do título e se o título aparece, no tipo novo
                    Autodesk.Revit.DB.Parameter fam = dup.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.VIEWPORT_ATTR_LABEL_TAG);
                    // The null check skips the write when the duplicated type lacks the parameter.
                    fam?.Set(Autodesk.Revit.DB.ElementIdCompat.DeId(v.NovoTipo.FamiliaTituloId));
                    Autodesk.Revit.DB.Parameter mos = dup.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL);
                    mos?.Set(v.NovoTipo.MostrarTitulo);
                    jaCriado = Autodesk.Revit.DB.ElementIdCompat.ValorId(dup.Id);
                    // The new Id is stored in the caller's dictionary. Passing the same dictionary
                    // for every viewport is what allows the type to be reused; a new dictionary on
                    // each call would duplicate the type again.
                    criados[chave] = jaCriado;
                    r.TiposViewportCriados++;
                }
                alvo = jaCriado;
            }

            // A negative target, such as the -1 of an invalid Id, leaves the viewport as it is.
            if (alvo < 0) return;
            // When the viewport already has the target type, nothing is written and the counter
            // stays unchanged.
            if (Autodesk.Revit.DB.ElementIdCompat.ValorId(vp.GetTypeId()) == alvo) return;
            vp.ChangeTypeId(Autodesk.Revit.DB.ElementIdCompat.DeId(alvo));
            r.ViewportsTrocados++;
        }
    }
}
