/*
 * Compares the view range of marked plan views with the ranges set in the Preferences, and can
 * rewrite one plan's range to match. Avaliar reads the RaltaTix marks and the project levels once.
 * It then turns each usable view id into an EstadoVistaComparavel through _Ler and hands the whole
 * list to DivergenciaPreferencias.Comparar. CorrigirFaixa works out the discipline and type from
 * the view's mark, moves to the primary plan, and refuses the change if a view template controls
 * the range. It then settles the top level and applies the range in one transaction. _LerFaixa,
 * _Plano and _ModeloControla are shared by both paths, and every distance is stored in metres
 * relative to the plan's own level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace CriarVistas
{
    // Divergencia das vistas do projeto com as Preferencias
    // (docs/PRD_v1.5_Preferencias_Diagnostico.md, sec. 3).
    public static partial class DivergenciaPreferenciasRevit
    {
        /// <summary>
        /// Feet per metre: Revit elevations and offsets are in feet, so multiplying by this gives
        /// metres (10 ft × 0.3048 = 3.048 m).
        /// </summary>
        private const double FT_M = 0.3048;

        // Le o estado das vistas-marcadas abertas no projeto (secao 3.1).
        // `riscadas`: ids das vistas a ignorar (as planilhas
        // marcadas "nao aplicar").
        public static ResultadoDivergencia Avaliar(Document doc,
            IEnumerable<ElementId> ids, ICollection<long> riscadas,
            IDictionary<long, long> nivelTopoPorNivel)
        {
            // A null doc or ids still goes through Comparar, with an empty list, so the caller
            // always gets a ResultadoDivergencia.
            var estados = new List<EstadoVistaComparavel>();
            if (doc == null || ids == null)
                return DivergenciaPreferencias.Comparar(estados);

            // The marks are read once for all views; if reading fails, null is passed on to _Ler
            // instead of aborting the whole survey.
            IDictionary<long, MarcaVistaRaltaTix> marcas = null;
            try { marcas = MarcadorVistaRaltaTix.LerTodas(doc); }
            catch { marcas = null; }

            // Pavimentos do projeto como (id, elevacao em pes) - a faixa do
            // Revit fala em nivel, a Preferencia em metro.
            var niveis = new List<KeyValuePair<long, double>>(
                new FilteredElementCollector(doc)
                    .OfClass(typeof(Level)).Cast<Level>()
                    .Select(l => new KeyValuePair<long, double>(
                        l.Id.ValorId(), l.Elevation)));

            // One ordinal-keyed counter dictionary is shared by every _Ler call in this pass.
            var cont = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ElementId id in ids)
            {
                View v = null;
                try { v = doc.GetElement(id) as View; }
                catch { }
                // A failed or non-View lookup is skipped like a missing view, and view templates
                // are never evaluated.
                if (v == null || v.IsTemplate) continue;
                long eid = id.ValorId();
                // A null riscadas means nothing is ignored.
                if (riscadas != null && riscadas.Contains(eid))
                    continue;
                try
                {
                    estados.Add(_Ler(doc, v, eid, marcas, niveis,
                        nivelTopoPorNivel, cont));
                }
                catch (Exception ex)
                {
                    // Uma vista ilegivel nao derruba o levantamento; entra com
                    // a razao no balde de "nao lida".
                    estados.Add(new EstadoVistaComparavel
                    {
                        Id = eid,
                        NomeVista = _Nome(v),
                        SemDado = "erro ao ler ("
                            + ex.GetType().Name + ": " + ex.Message + ")"
                    });
                }
            }
            return DivergenciaPreferencias.Comparar(estados);
        }

        private static void _LerFaixa(Document doc, ViewPlan plan, Level lv,
            DisciplinaVistaDef d, string tipo, List<KeyValuePair<long, double>> niveis,
            IDictionary<long, long> nivelTopoPorNivel, EstadoVistaComparavel e)
        {
            // The plan's level elevation, in feet, is the zero for every distance written below.
            double z0 = lv.Elevation;
            PlanViewRange r = plan.GetViewRange();
            // Each plane becomes metres above or below the plan's level, or NaN when its reference
            // level cannot be resolved.
            e.TopoNaVista = _Plano(doc, r, PlanViewPlane.TopClipPlane, lv);
            e.CorteNaVista = _Plano(doc, r, PlanViewPlane.CutPlane, lv);
            e.BaseNaVista = _Plano(doc, r, PlanViewPlane.BottomClipPlane, lv);
            e.PrefTopo = d.FaixaTopoDe(tipo);
            e.PrefBase = d.FaixaBaseDe(tipo);
            e.PrefCorte = d.FaixaCorteDe(tipo);
            e.PrefTopoRef = d.FaixaTopoRefDe(tipo);
            e.PrefBaseRef = d.FaixaBaseRefDe(tipo);

            // Niveis acima/abaixo do pavimento (folga de 1 mm na comparacao).
            double folga = 0.001 / FT_M;
            // Ascending metre distances to every higher level; with the plan at 0 m and levels at
            // 6 m and 3 m this gives [3.0, 6.0].
            e.NiveisAcima = niveis.Where(n => n.Value > z0 + folga)
                .Select(n => (n.Value - z0) * FT_M).OrderBy(x => x).ToArray();
            List<double> abaixo = niveis.Where(n => n.Value < z0 - folga)
                .Select(n => n.Value).ToList();
            // Only the nearest lower level is kept, as a negative distance; levels at -3 m and -6
            // m give -3.0. It is null when there is none.
            e.NivelAbaixo = abaixo.Count > 0
                ? (double?)((abaixo.Max() - z0) * FT_M) : null;

            // Rotulo do nivel de topo: o indice ESCOLHIDO nesta sessao, nao o
            // da planta. Planta sem escolha fica sem rotulo.
            long nivelId;
            // A negative id in the map means no choice was made for this level.
            if (nivelTopoPorNivel != null
                && nivelTopoPorNivel.TryGetValue(lv.Id.ValorId(), out nivelId)
                && nivelId >= 0L)
            {
                // The chosen level is used only if it is really above the plan; otherwise
                // NivelTopoEscolhido is left unset.
                foreach (KeyValuePair<long, double> n in niveis)
                    if (n.Key == nivelId && n.Value > z0 + folga)
                    {
                        e.NivelTopoEscolhido = (n.Value - z0) * FT_M;
                        break;
                    }
            }
            e.CompararFaixa = true;  // planta: a faixa conta na divergencia
        }

        // Aplica a faixa da Preferencia na vista (uma transacao); os trechos
        // tocados vao para `avisos`. Mesmo mecanismo da aba Layout do Editor:
        // respeita controle do modelo de vista e o nivel de topo escolhido.
        // null = cumprido; caso contrario, o motivo de nao ter corrigido.
        public static string CorrigirFaixa(Document doc, View v,
            IDictionary<long, long> nivelTopoPorNivel, List<string> avisos)
        {
            // Returns null on success, otherwise a reason meant to be shown to the user.
            if (doc == null || v == null) return "a vista nao existe mais";

            // (disciplina, papel, tipo) pela marca do RaltaTix - o mesmo jeito
            // do levantamento.
            MarcaVistaRaltaTix marca = null;
            // Any failure while reading the marks ends up as the "no mark" reason below.
            try
            {
                IDictionary<long, MarcaVistaRaltaTix> marcas =
                    MarcadorVistaRaltaTix.LerTodas(doc);
                if (marcas != null) marcas.TryGetValue(v.Id.ValorId(), out marca);
            }
            catch { }
            if (marca == null) return "sem a marca do RaltaTix";
            string tipo;
            // Only role "area" (type "planta") and role "sub" (type "depend") are accepted; any
            // other role is refused.
            if (marca.Papel == "area") tipo = "planta";
            else if (marca.Papel == "sub") tipo = "depend";
            else return "so planta tem faixa de vista";

            DisciplinaVistaDef d = DisciplinasVista.Por(marca.Disciplina);
            if (d == null)
                return "a disciplina \"" + marca.Disciplina
                    + "\" nao existe mais nas Preferencias";

            // A planta propria (secundaria: as dependentes copiam).
            View plan0 = v;
            try
            {
                ElementId pid = v.GetPrimaryViewId();
                if (pid != null && pid != ElementId.InvalidElementId)
                {
                    View p = doc.GetElement(pid) as View;
                    if (p != null) plan0 = p;
                }
            }
            catch { }
            ViewPlan plan = plan0 as ViewPlan;
            if (plan == null) return "nao e planta";

            // A faixa pode vir TRAVADA pelo modelo de vista atribuido a planta.
            View modelo = null;
            try
            {
                if (plan.ViewTemplateId != null
                    && plan.ViewTemplateId != ElementId.InvalidElementId)
                    modelo = doc.GetElement(plan.ViewTemplateId) as View;
            }
            catch { }
            // If the assigned template controls PLAN_VIEW_RANGE, nothing is changed and the
            // template is named in the reason.
            if (_ModeloControla(modelo,
                BuiltInParameter.PLAN_VIEW_RANGE))
                return "o modelo \"" + modelo.Name
                    + "\" controla a faixa (corrija no modelo de vista)";

            Level lv = plan.GenLevel;
            if (lv == null) return "planta sem nivel";

            // Topo da planta de teto, pela cadeia: nivel escolhido nesta
            // sessao → o indice lido da planta entre os niveis com elevacao
            // maior que o pavimento → o imediatamente acima (legado).
            ElementId topoAlvo = null;
            long escolhido;
            // First choice is the level picked in this session; failing that, the top index
            // currently used by the plan.
            if (nivelTopoPorNivel != null
                && nivelTopoPorNivel.TryGetValue(lv.Id.ValorId(), out escolhido)
                && escolhido >= 0L)
                topoAlvo = escolhido.DeId();
            else
            {
                try
                {
                    List<KeyValuePair<long, double>> niveis =
                        new FilteredElementCollector(doc).OfClass(typeof(Level))
                            .Cast<Level>().Select(l => new KeyValuePair<long, double>(
                                l.Id.ValorId(), l.Elevation)).ToList();
                    EstadoVistaComparavel prev = new EstadoVistaComparavel
                    {
                        Id = plan.Id.ValorId(),
                        NomeVista = _Nome(plan)
                    };
                    // _LerFaixa fills a throwaway state with a null choice map, so the index is
                    // computed from the plan's current range alone.
                    _LerFaixa(doc, plan, lv, d, tipo, niveis, null, prev);
                    int ord = DivergenciaPreferencias
                        .IndiceNivelTopoDaVista(prev);
                    // Only a positive index is used; otherwise topoAlvo stays null.
                    if (ord > 0)
                    {
                        // The same 1 mm slack as _LerFaixa, so the list lines up with the one the
                        // index was computed against.
                        double folg = 0.001 / 0.3048, z0 = lv.Elevation;
                        List<KeyValuePair<long, double>> acima = niveis
                            .Where(n => n.Value > z0 + folg).OrderBy(n => n.Value)
                            .ToList();
                        // With three levels above and ord 2, the third-lowest level above is kept;
                        // an index past the end is ignored.
                        if (ord < acima.Count)
                        {
                            topoAlvo = acima[ord].Key.DeId();
                            Level up = doc.GetElement(topoAlvo) as Level;
                            if (avisos != null)
                                avisos.Add("Vista \"" + _Nome(v)
                                    + "\": topo mantido no nível \""
                                    + (up != null ? up.Name : acima[ord].Key.ToString())
                                    + "\" (o da vista; nenhum escolhido nesta sessão)");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On failure topoAlvo stays null and the reason is added to avisos.
                    topoAlvo = null;
                    if (avisos != null)
                        avisos.Add("Vista \"" + _Nome(v)
                            + "\": nivel de topo da vista nao lido ("
                            + ex.Message + ") - usei o imediatamente acima");
                }
            }

            List<string> tocadas = new List<string>();
            // AplicarFaixaVista records each touched part in tocadas inside this single
            // transaction.
            using (Transaction tr = new Transaction(doc,
                "RaltaTix — Corrigir faixa de vista"))
            {
                tr.Start();
                ViewCreator.AplicarFaixaVista(plan,
                    d.FaixaTopoDe(tipo), d.FaixaBaseDe(tipo), d.FaixaCorteDe(tipo),
                    tocadas, topoAlvo,
                    d.FaixaTopoRefDe(tipo), d.FaixaBaseRefDe(tipo));
                tr.Commit();
            }
            if (avisos != null) avisos.AddRange(tocadas);
            // The first "nao consegui aplicar" message becomes the return value, even though the
            // transaction has already committed; the other messages only reach avisos.
            foreach (string t in tocadas)
                if (t != null && t.IndexOf("nao consegui aplicar",
                    StringComparison.Ordinal) >= 0)
                    return t;
            return null;
        }

        private static double _Plano(Document doc, PlanViewRange r,
            PlanViewPlane plano, Level lv)
        {
            // Principio: NUNCA devolve valor falso (= divergencia inventada).
            ElementId lid = r.GetLevelId(plano);
            double off = r.GetOffset(plano);
            double? baseZ = null;
            // No reference level gives NaN, so an unreadable plane is never reported as a
            // divergence.
            if (lid == null || lid == ElementId.InvalidElementId)
                return double.NaN;
            // Current or the plan's own level both mean the plane is measured from the plan's
            // level.
            if (lid == PlanViewRange.Current || lid == lv.Id)
                baseZ = lv.Elevation;
            else
            {
                Level l = doc.GetElement(lid) as Level;
                if (l != null) baseZ = l.Elevation;
            }
            if (!baseZ.HasValue) return double.NaN;
            // Plan level at 10 ft, plane on a level at 20 ft with a 2 ft offset: (20 + 2 − 10) ×
            // 0.3048 = 3.6576 m.
            return (baseZ.Value + off - lv.Elevation) * FT_M;
        }

        // O modelo de vista controla algum desses params? Mesma regra da aba
        // Layout do Editor.
        private static bool _ModeloControla(View modelo,
            params BuiltInParameter[] bips)
        {
            if (modelo == null) return false;
            try
            {
                // A parameter counts as controlled when it is among the template's parameters but
                // not in the non-controlled set.
                HashSet<long> notCtrl = new HashSet<long>(
                    modelo.GetNonControlledTemplateParameterIds()
                        .Select(i => i.ValorId()));
                HashSet<long> draft = new HashSet<long>(
                    modelo.GetTemplateParameterIds().Select(i => i.ValorId()));
                foreach (BuiltInParameter b in bips)
                {
                    // The enum value is compared with the numeric values of the template's
                    // parameter ids.
                    long ibip = (int)b;
                    if (draft.Contains(ibip) && !notCtrl.Contains(ibip))
                        return true;
                }
            }
            catch { }
            return false;
        }

        private static string _Nome(View v)
        {
            // A null name or a failing read both give an empty string, so message building never
            // fails.
            try { return v.Name ?? ""; } catch { return ""; }
        }
    }
}
