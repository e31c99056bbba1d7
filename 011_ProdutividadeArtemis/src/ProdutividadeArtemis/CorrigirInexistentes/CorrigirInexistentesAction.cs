/*
 * Scans every non-type element for references that no longer resolve and repairs them with the
 * first replacement the document offers. Varrer only reads and returns ProblemaInexistente
 * records; Corrigir takes those records, looks each element up again by id, and applies the fix
 * chosen by the problem kind. One pipe can yield two records, one for its system and one for its
 * type. Corrigir writes to the model, so it needs an open transaction.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ProdutividadeArtemis.CorrigirInexistentes
{
    /// <summary>
    /// One detected problem: the element id, the kind that picks the fix in Corrigir, and the text
    /// shown to the user.
    /// </summary>
    public class ProblemaInexistente
    {
        public ElementId ElementoId;
        public TipoProblema Tipo;
        public string Descricao;
    }

    /// <summary>Acha tubos com sistema ou tipo que já não existe e instâncias sem tipo/família, e corrige
    /// apontando para o primeiro sistema, tipo ou símbolo existente.</summary>
    public static class CorrigirInexistentesAction
    {
        public static List<ProblemaInexistente> Varrer(Document doc)
        {
            var lista = new List<ProblemaInexistente>();
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                if (e is Pipe)
                {
                    // A pipe without the system parameter gives null and is not flagged; an id
                    // that does not resolve to a PipingSystemType, an invalid one included, counts
                    // as a missing system.
                    ElementId sis = e.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId();
                    if (sis != null && !(doc.GetElement(sis) is PipingSystemType))
                        lista.Add(new ProblemaInexistente { ElementoId = e.Id, Tipo = TipoProblema.SistemaInexistente, Descricao = "Tubo " + e.Id + ": sistema inexistente" });
                    if (!(doc.GetElement(e.GetTypeId()) is PipeType))
                        lista.Add(new ProblemaInexistente { ElementoId = e.Id, Tipo = TipoProblema.TipoInexistente, Descricao = "Tubo " + e.Id + ": tipo inexistente" });
                }
                else if (e is FamilyInstance fi && (fi.Symbol == null || doc.GetElement(fi.Symbol.Id) == null || fi.Symbol.Family == null))
                    lista.Add(new ProblemaInexistente { ElementoId = e.Id, Tipo = TipoProblema.SimboloNulo, Descricao = e.Name + " " + e.Id + ": familia/tipo inexistente" });
            }
            return lista;
        }

        /// <summary>Devolve quantos problemas corrigiu; a transação fica com quem chama.</summary>
        public static int Corrigir(Document doc, List<ProblemaInexistente> problemas)
        {
            // Replacements are looked up once for the whole run; FirstElementId gives
            // InvalidElementId when the document has none, and problems of that kind are then left
            // uncorrected.
            ElementId sistema = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).FirstElementId();
            ElementId tipoTubo = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).FirstElementId();
            int corrigidos = 0;
            foreach (var p in problemas)
            {
                Element e = doc.GetElement(p.ElementoId);
                // Elements deleted since the scan are skipped without counting.
                if (e == null) continue;
                if (p.Tipo == TipoProblema.SistemaInexistente && sistema != ElementId.InvalidElementId)
                {
                    // Counted only when Set reports success.
                    if (e.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).Set(sistema)) corrigidos++;
                }
                else if (p.Tipo == TipoProblema.TipoInexistente && tipoTubo != ElementId.InvalidElementId)
                {
                    // ChangeTypeId returns no success flag here, so the fix counts once the call
                    // returns without throwing.
                    e.ChangeTypeId(tipoTubo);
                    corrigidos++;
                }
                else if (p.Tipo == TipoProblema.SimboloNulo)
                {
                    // Primeiro símbolo da mesma categoria que ainda tem família
                    var s = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                        .FirstOrDefault(x => x.Family != null && x.Category?.Id == e.Category?.Id);
                    // When no symbol of the same category still has a family, the instance is left
                    // unchanged and uncounted.
                    if (s != null) { e.ChangeTypeId(s.Id); corrigidos++; }
                }
            }
            return corrigidos;
        }
    }
}
