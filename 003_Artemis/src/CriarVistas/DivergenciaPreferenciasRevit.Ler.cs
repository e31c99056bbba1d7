using System.Collections.Generic;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace CriarVistas
{
    public static partial class DivergenciaPreferenciasRevit
    {
        // Retrato de uma vista marcada: modelo, escala e (plantas) a faixa, lado a lado com o
        // que as Preferencias da disciplina pedem para o papel dela.
        private static EstadoVistaComparavel _Ler(Document doc, View v, long eid,
            IDictionary<long, MarcaVistaRaltaTix> marcas, List<KeyValuePair<long, double>> niveis,
            IDictionary<long, long> nivelTopoPorNivel, Dictionary<string, int> cont)
        {
            // An early return with SemDado makes Comparar count the view as having no data and
            // compare nothing for it.
            var e = new EstadoVistaComparavel { Id = eid, NomeVista = _Nome(v) };
            MarcaVistaRaltaTix marca = null;
            if (marcas != null) marcas.TryGetValue(eid, out marca);
            if (marca == null) { e.SemDado = "sem a marca do RaltaTix"; return e; }
            e.Papel = marca.Papel;
            e.Disciplina = marca.Disciplina;
            string papel = (marca.Papel ?? "").Trim().ToLowerInvariant();
            // The role is counted in cont before the discipline and role checks, so rejected roles
            // are counted too. cont must not be null.
            cont[papel] = (cont.TryGetValue(papel, out int n) ? n : 0) + 1;
            DisciplinaVistaDef d = DisciplinasVista.Por(marca.Disciplina);
            if (d == null) { e.SemDado = "a disciplina \"" + marca.Disciplina + "\" nao existe mais nas Preferencias"; return e; }

            // papel da marca -> (tipo do modelo, tipo da escala); a sub-area segue o modelo da mae
            string tipoModelo, tipoEscala;
            // area compares the prancha template and the areas scale. mae compares the prancha
            // template with no scale. sub compares the subareas scale only. corte, elevacao and 3d
            // use their own name for both.
            switch (papel)
            {
                case "area": tipoModelo = "prancha"; tipoEscala = "areas"; break;
                case "mae": tipoModelo = "prancha"; tipoEscala = null; break;
                case "sub": tipoModelo = null; tipoEscala = "subareas"; break;
                case "corte": case "elevacao": case "3d": tipoModelo = papel; tipoEscala = papel; break;
                default: e.SemDado = "papel \"" + marca.Papel + "\" sem Preferencias"; return e;
            }
            if (tipoModelo != null)
            {
                // With no template, ModeloNaVista is "", which Comparar shows as "(nenhum)".
                View modelo = v.ViewTemplateId != null && v.ViewTemplateId != ElementId.InvalidElementId
                    ? doc.GetElement(v.ViewTemplateId) as View : null;
                e.ModeloNaVista = modelo != null ? modelo.Name : "";
                e.ModeloNasPref = d.Template(tipoModelo);
            }
            e.EscalaNaVista = v.Scale;
            if (tipoEscala == null) e.MotivoSemEscala = "vista-mae: a escala segue as sub-areas";
            else e.EscalaNasPref = d.Escala(tipoEscala);

            ViewPlan plan = v as ViewPlan;
            // Only the area and sub roles read the range.
            if (papel == "area" || papel == "sub")
            {
                // A dependente le a faixa da planta-mae, que e quem a guarda.
                ElementId pid = v.GetPrimaryViewId();
                // If the primary id does not resolve to a plan, the view itself is used.
                if (pid != null && pid != ElementId.InvalidElementId) plan = doc.GetElement(pid) as ViewPlan ?? plan;
                if (plan == null || plan.GenLevel == null) e.MotivoSemFaixa = "planta sem nivel";
                else _LerFaixa(doc, plan, plan.GenLevel, d, papel == "area" ? "planta" : "depend", niveis, nivelTopoPorNivel, e);
            }
            return e;
        }
    }
}
