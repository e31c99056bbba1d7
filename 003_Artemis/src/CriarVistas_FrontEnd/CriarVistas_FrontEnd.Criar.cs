/*
 * Creates the Revit views requested for one level inside a single transaction, driven by
 * per-discipline check dictionaries for areas, sub-areas and details. _CriarVistasNoRevit builds a
 * Criacao that holds the batch's shared state: templates, per-discipline lists of created views
 * and section ids, logs and counters. It then walks the areas through _CriarArea, which walks each
 * sub-area and its details through _CriarSub. Every view is requested through Criacao.CriarComNome
 * with a creation callback, so any creation happens inside the open transaction. Hiding and
 * plan-copy finalization run after all areas, and results reach the caller's lists only after the
 * commit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using CriarVistas;
using View = Autodesk.Revit.DB.View;

namespace CriarVistas_FrontEnd
{
    public partial class CriarVistas_FrontEnd : IExternalCommand
    {
        // Grupo do navegador gravado na sub-disciplina das vistas criadas.
        private static string _grupoNavegador = "Criar Vistas";

        /// <summary>
        /// Cria as vistas de um pavimento, numa transação: por área marcada a planta da área; por
        /// ambiente marcado a planta-mãe da escala e a dependente; por detalhe marcado o corte, a
        /// elevação ou a 3D. Vistas que já existem (pelo marcador ou pelo nome) não são recriadas.
        /// Devolve false quando a transação desfez tudo.
        /// </summary>
        private bool _CriarVistasNoRevit(Document doc, View viewAtiva, Level nivel, List<AreaPrincipal> areas,
            Dictionary<string, Dictionary<string, bool>> checksArea, Dictionary<string, Dictionary<string, bool>> checksSub,
            Dictionary<string, Dictionary<string, bool>> checksDet, List<ElementId> sessao, List<string> criadas,
            List<string> erros, Dictionary<long, HierarquiaVista> hier, ElementId nivelTopoId, int escalaAtualizada,
            DesfazerPadraoNomeCV desfazerPadrao, ContadorCota cota)
        {
            // The Criacao constructor takes its snapshot of existing view ids and looks up
            // templates before tx.Start, so what it records reflects the document before this
            // batch.
            Criacao c = new Criacao(doc, viewAtiva, nivel, nivelTopoId, erros, desfazerPadrao, cota);
            c.Diag("pavimento \"" + nivel.Name + "\": " + areas.Count + " area(s), " + c.discs.Count + " disciplina(s)"
                + (escalaAtualizada > 0 ? ", " + escalaAtualizada + " escala(s) atualizada(s) antes" : ""));
            // There is one transaction per level, so an exception in the area loop, the hiding
            // steps or the copy finalization rolls back every view of this level, not only the
            // failing one.
            using (Transaction tx = new Transaction(doc, "RaltaTix - Criar Vistas"))
            {
                tx.Start();
                try
                {
                    // An area without a bounding box is skipped entirely, including its sub-areas
                    // and details.
                    foreach (AreaPrincipal area in areas)
                        if (area != null && area.BB != null) _CriarArea(c, area, checksArea, checksSub, checksDet);
                    // 3D: o que a caixa deixou de fora fica oculto na vista.
                    foreach (var par in c.sbOcultar)
                        if (par.Item2 != null && par.Item2.Count > 0)
                            try { par.Item1.HideElements(par.Item2); } catch (Exception ex) { erros.Add("3D \"" + par.Item1.Name + "\": " + ex.Message); }
                    // Cortes de uma disciplina não aparecem nas plantas das outras.
                    foreach (DisciplinaVistaDef d in c.discs)
                    {
                        // A discipline with nothing to hide is skipped, as decided by
                        // TemCortesParaOcultar.
                        if (!c.TemCortesParaOcultar(d)) continue;
                        // Discipline d's section ids and elevation-marker ids are hidden together.
                        // Both lists exist for every sigla because the Criacao constructor creates
                        // them per discipline.
                        List<ElementId> ids = c.cortesPorDisc[d.Sigla].Concat(c.marcElevPorDisc[d.Sigla]).ToList();
                        // The ids are hidden only in the views of the other disciplines, so a
                        // discipline still sees its own sections. With a single discipline nothing
                        // is hidden.
                        foreach (DisciplinaVistaDef outra in c.discs.Where(o => o.Sigla != d.Sigla))
                            c.OcultarCortes(c.vistasPorDisc[outra.Sigla], ids, c.ResumoCortes(d));
                    }
                    // _copiaPlantas is null when plan copying is off in the config. When it is
                    // set, it is finalized before the commit so its changes belong to the same
                    // transaction.
                    if (c._copiaPlantas != null) c._copiaPlantas.Finalizar(doc, erros);
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Roll back only while the transaction is still started. A failure inside
                    // RollBack is swallowed, so the reported error is the original one.
                    try { if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack(); } catch { }
                    DiagVistas.Erro("_CriarVistasNoRevit " + nivel.Name, ex);
                    erros.Add("Pavimento \"" + nivel.Name + "\": nenhuma vista criada (" + ex.Message + ")");
                    // On false, the caller's session, hierarchy and created lists are left
                    // untouched because they are filled only after the commit.
                    return false;
                }
            }
            // Só o que ficou no documento entra na sessão e na hierarquia.
            sessao.AddRange(c.criadasIds);
            // An entry replaces any earlier hierarchy entry with the same id value.
            foreach (var h in c.hierLote) hier[h.Key] = h.Value;
            criadas.AddRange(c.criadasLog);
            // Name-pattern warnings reach erros only when the level committed.
            erros.AddRange(c._avisosPadrao);
            c.Diag("lote: " + c._novas + " nova(s), " + c._puladas + " ja existente(s), " + c._preExistentes + " pre-existente(s), "
                + c._marcadas + " marcada(s), " + c._falhasMarca + " falha(s) de marcador; " + c._contaPadrao.Linha());
            return true;
        }

        /// <summary>
        /// Processes one area. For each discipline it may create the area plan, then it handles
        /// every sub-area, so each sub-area is visited once per discipline.
        /// </summary>
        private static void _CriarArea(Criacao c, AreaPrincipal area, Dictionary<string, Dictionary<string, bool>> checksArea,
            Dictionary<string, Dictionary<string, bool>> checksSub, Dictionary<string, Dictionary<string, bool>> checksDet)
        {
            // An implicit area carries an empty name, so name patterns and titles receive "" for
            // the area part.
            EstadoArea ea = new EstadoArea
            {
                area = area, _areaNome = area.Implicita ? "" : (area.Nome ?? ""), criacao = c,
                plantaArea = new Dictionary<string, ViewPlan>(), rotPorDisc = new Dictionary<string, string>(),
                maesPorDisc = new Dictionary<string, Dictionary<int, ViewPlan>>(),
                depsPorDisc = new Dictionary<string, List<ViewPlan>>(),
                depsPorEscPorDisc = new Dictionary<string, Dictionary<int, List<ViewPlan>>>()
            };
            string chA = RegraCheckVista.ChaveArea(area);
            foreach (DisciplinaVistaDef d in c.discs)
            {
                string sg = d.Sigla;
                // The per-discipline entries are created before the sub-areas run, because
                // _CriarSub indexes ea.depsPorDisc[sg] and ea.depsPorEscPorDisc[sg] without
                // checking.
                ea.maesPorDisc[sg] = new Dictionary<int, ViewPlan>();
                ea.depsPorDisc[sg] = new List<ViewPlan>();
                ea.depsPorEscPorDisc[sg] = new Dictionary<int, List<ViewPlan>>();
                // An implicit area never gets its own plan, even when its check is marked.
                bool areaPedida = !area.Implicita && RegraCheckVista.Marcada(checksArea, sg, chA);
                if (areaPedida)
                {
                    string nome = AplicarPadrao(d.NomePlanta, ea._areaNome, "", "");
                    AlvoVistaCV alvo = c.Alvo(nome, "area", ea._areaNome, null, null, sg, area.Escala);
                    ViewPlan planta = null;
                    // The callback assigns planta through the closure. If CriarComNome does not
                    // run it, planta stays null.
                    c.CriarComNome(nome, alvo, n =>
                    {
                        // The plan is built on the current level from the area box and scale, with
                        // the discipline's "prancha" template.
                        planta = ViewCreator.CriarPlanta(c.doc, n, area.BB, area.Escala, c.tid[sg + "|prancha"], c.nivel.Id, c.erros, c.viewAtiva, sg, null, c._copiaPlantas, c._cfgCopia.PlantaRegen, "planta");
                        // Only views accepted by RegistrarCriada go into the per-discipline and
                        // area lists that later steps read.
                        if (planta != null && c.RegistrarCriada(planta, "area", ea._areaNome, null, null, sg))
                        {
                            c.vistasPorDisc[sg].Add(planta); c.vistasArea.Add(planta);
                            c.AplicarTitulo(planta, "titulo", sg, ea._areaNome);
                            // The view range comes from the discipline's "planta" settings, with
                            // the top and base references taken from nivelTopoId.
                            ViewCreator.AplicarFaixaVista(planta, d.FaixaTopoDe("planta"), d.FaixaBaseDe("planta"), d.FaixaCorteDe("planta"), c.erros, c.nivelTopoId, d.FaixaTopoRefDe("planta"), d.FaixaBaseRefDe("planta"));
                        }
                        c.criadasLog.Add(n);
                    });
                    // When no new plan was made, the existing view for the same target is used, so
                    // later steps still see the area plan. An existing view that is not a ViewPlan
                    // gives null.
                    ea.plantaArea[sg] = planta ?? c.VistaExistente(alvo) as ViewPlan;
                }
                ea.rotPorDisc[sg] = ea.RotuloGrupo(areaPedida, d.NomePlanta);
                foreach (SubArea sub in area.Subs)
                    if (sub != null && sub.BB != null) _CriarSub(c, ea, d, sub, checksSub, checksDet);
            }
        }

        /// <summary>
        /// Handles one sub-area for one discipline. A dependent plan is created under the parent
        /// plan for the sub-area's scale when the sub-area is marked, then each marked detail
        /// becomes a 3D view, a section or an elevation.
        /// </summary>
        private static void _CriarSub(Criacao c, EstadoArea ea, DisciplinaVistaDef d, SubArea sub,
            Dictionary<string, Dictionary<string, bool>> checksSub, Dictionary<string, Dictionary<string, bool>> checksDet)
        {
            string sg = d.Sigla;
            // When the sub-area is not marked no dependent is made, but its details are still
            // checked below.
            if (RegraCheckVista.Marcada(checksSub, sg, RegraCheckVista.ChaveSub(ea.area, sub)))
            {
                // When no parent plan comes back (null), the dependent and its callout are
                // skipped.
                ViewPlan mae = ea.MaeDaEscala(sub.Escala, sg, sub.BB);
                if (mae != null)
                {
                    string nome = AplicarPadrao(d.NomeDepend, ea._areaNome, sub.Nome, "");
                    AlvoVistaCV alvo = c.Alvo(nome, "sub", ea._areaNome, sub.Nome, null, sg, sub.Escala);
                    c.CriarComNome(nome, alvo, n =>
                    {
                        // A chamada mostra o identificador do tipo da mae (a dependente herda o tipo): o das Preferencias.
                        FamilySymbol simb = FamiliaTagPecaAcessorio.SimboloDaFamilia(c.doc, new FilteredElementCollector(c.doc).OfClass(typeof(Family))
                            .Cast<Family>().FirstOrDefault(f => f.Name == ArtemisConfig.AnotChamadaFamilia), ArtemisConfig.AnotChamadaTipos);
                        // When no symbol is resolved, the parent keeps its current type.
                        ElementId tipoMae = simb != null ? _ResolverOuCriarViewPlanType(c.doc, mae.GetTypeId(), simb.Id) : ElementId.InvalidElementId;
                        // The type change comes before CriarDependente, so the new dependent
                        // starts from the updated parent.
                        if (tipoMae != ElementId.InvalidElementId) mae.ChangeTypeId(tipoMae);
                        // The dependent receives the sub-area box and scale, and the whole area
                        // box is passed along with them.
                        ViewPlan dep = ViewCreator.CriarDependente(c.doc, mae, n, sub.BB, sub.Escala, c.erros, c.viewAtiva, sg, ea.area.BB);
                        if (dep != null && c.RegistrarCriada(dep, "sub", ea._areaNome, sub.Nome, null, sg))
                        {
                            ea.depsPorDisc[sg].Add(dep);
                            // Dependents are also grouped by scale, with each scale's list created
                            // on first use.
                            if (!ea.depsPorEscPorDisc[sg].ContainsKey(sub.Escala)) ea.depsPorEscPorDisc[sg][sub.Escala] = new List<ViewPlan>();
                            ea.depsPorEscPorDisc[sg][sub.Escala].Add(dep);
                            c.vistasPorDisc[sg].Add(dep); c.vistasArea.Add(dep);
                            c.AplicarTitulo(dep, "detalhe", sg, ea._areaNome, sub.Nome);
                            // Chamada da dependente na mae, girada com a sub-area; sem a forma girada, envolvente alinhada a mae.
                            if (!_CriarChamadaGirada(c.doc, mae, dep, sub.BB, RotacaoVista.AnguloDaCaixa(sub.BB), RotacaoVista.Angulo(mae), c.erros))
                            {
                                // In the fallback, both corners of the enclosing box are passed to
                                // CreateReferenceCallout with Z forced to 0.
                                RotacaoVista.EnvolventeNoReferencial(sub.BB, mae.CropBox, out XYZ p1, out XYZ p2);
                                ViewSection.CreateReferenceCallout(c.doc, mae.Id, dep.Id, new XYZ(p1.X, p1.Y, 0), new XYZ(p2.X, p2.Y, 0));
                            }
                        }
                        c.criadasLog.Add("  " + n);
                    });
                }
            }
            // Details are processed even when the sub-area itself was not marked. Each detail
            // needs its own check.
            foreach (DetalheItem det in sub.Detalhes)
            {
                if (det == null || !RegraCheckVista.Marcada(checksDet, sg, RegraCheckVista.ChaveDet(ea.area, sub, det))) continue;
                // A detail without its own box uses the sub-area box.
                BoundingBoxXYZ bb = det.BB ?? sub.BB;
                if (det.Tipo == TipoDetalhe.Tridimensional)
                {
                    // The chain Estado3D → Contexto3D → EstadoDetalhe → EstadoSub → EstadoArea
                    // gives Criar3D the area, sub-area and detail. The per-side counts are taken
                    // from the active view before any creation.
                    Estado3D e3 = new Estado3D { bb3 = bb, dd = d, contexto = new Contexto3D { cnt = ViewCreator.ContarPorLado(c.doc, c.viewAtiva, bb),
                        estadoDetalhe = new EstadoDetalhe { det = det, estadoSub = new EstadoSub { estadoArea = ea, _subNome = sub.Nome } } } };
                    string nome3 = AplicarPadrao(d.Nome3D, ea._areaNome, sub.Nome, det.Nome);
                    c.CriarComNome(nome3, c.Alvo(nome3, "3d", ea._areaNome, sub.Nome, det.Nome, sg, det.Escala), e3.Criar3D);
                    // continue keeps 3D details out of the section path below.
                    continue;
                }
                // Elevação: o motor não tem marcador de elevação; sai como corte na direção pedida.
                bool elev = det.Tipo == TipoDetalhe.Elevacao;
                // papel picks both the template key (sg|corte or sg|elevacao) and the title role.
                string papel = elev ? "elevacao" : "corte";
                string nomeC = AplicarPadrao(elev ? d.NomeElevacao : d.NomeCorte, ea._areaNome, sub.Nome, det.Nome);
                c.CriarComNome(nomeC, c.Alvo(nomeC, papel, ea._areaNome, sub.Nome, det.Nome, sg, det.Escala), n =>
                {
                    ViewSection v = ViewCreator.CriarCorte(c.doc, n, bb, det.Escala, c.tid[sg + "|" + papel], det.Direcao, c.erros, sg);
                    if (v != null && c.RegistrarCriada(v, papel, ea._areaNome, sub.Nome, det.Nome, sg))
                    {
                        // Section ids are collected per discipline and later hidden in the other
                        // disciplines' views.
                        c.cortesPorDisc[sg].Add(v.Id);
                        c.AplicarTitulo(v, papel, sg, ea._areaNome, sub.Nome, det.Nome);
                    }
                    c.criadasLog.Add("  " + (elev ? "Elevacao: " : "Corte: ") + n);
                });
            }
        }

        /// <summary>
        /// Links a sub-area's name to its area state. Here it is built only as part of the 3D
        /// detail context chain.
        /// </summary>
        private sealed class EstadoSub
        {
            public EstadoArea estadoArea;
            public string _subNome;
        }

        /// <summary>
        /// Couples a detail with its sub-area state, as the next link of the 3D context chain.
        /// </summary>
        private sealed class EstadoDetalhe
        {
            public EstadoSub estadoSub;
            public DetalheItem det;
        }

        // Contexto de uma 3D: o detalhe e a contagem por lado da caixa.
        private sealed class Contexto3D
        {
            public EstadoDetalhe estadoDetalhe;
            public Dictionary<string, int> cnt;
        }

        private sealed partial class Criacao
        {
            internal readonly Document doc;
            internal readonly View viewAtiva;
            internal readonly Level nivel;
            internal readonly ElementId nivelTopoId;
            internal readonly List<string> erros;
            internal readonly ContadorCota cota;
            internal readonly List<DisciplinaVistaDef> discs;
            // Modelo de vista por "sigla|tipo" (tipos de DisciplinasVista.TIPOS_MODELO).
            internal readonly Dictionary<string, ElementId> tid = new Dictionary<string, ElementId>();
            internal readonly CfgCopiaCV _cfgCopia;
            internal readonly CopiaPlantasCV _copiaPlantas;
            internal readonly Copia3DCV _copia3d;
            internal readonly HashSet<string> nomesExistentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Views created in this batch, per sigla. These are the views in which other
            /// disciplines' sections get hidden.
            /// </summary>
            internal readonly Dictionary<string, List<View>> vistasPorDisc = new Dictionary<string, List<View>>();
            /// <summary>
            /// Ids of the section and elevation views created in this batch, per sigla.
            /// </summary>
            internal readonly Dictionary<string, List<ElementId>> cortesPorDisc = new Dictionary<string, List<ElementId>>();
            internal readonly Dictionary<string, List<ElementId>> marcElevPorDisc = new Dictionary<string, List<ElementId>>();
            internal readonly List<View> vistasArea = new List<View>();
            internal readonly List<string> criadasLog = new List<string>();
            internal readonly List<ElementId> criadasIds = new List<ElementId>();
            /// <summary>
            /// Pairs of a 3D view and the ids to hide in it. They are applied only after every area
            /// has been processed.
            /// </summary>
            internal readonly List<(View3D, List<ElementId>)> sbOcultar = new List<(View3D, List<ElementId>)>();
            internal readonly Dictionary<long, HierarquiaVista> hierLote = new Dictionary<long, HierarquiaVista>();
            /// <summary>
            /// Numeric ids of every view present when Criacao is built, before this batch creates
            /// anything.
            /// </summary>
            private readonly HashSet<long> idsAntes = new HashSet<long>();
            private readonly IndiceVistasCV _indiceVistas;
            private readonly DesfazerPadraoNomeCV _desfazerLote;
            internal readonly ContagemPadraoNomeCV _contaPadrao = new ContagemPadraoNomeCV();
            internal readonly List<string> _avisosPadrao = new List<string>();
            private readonly HashSet<string> _nomesDoLote = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            private readonly HashSet<long> _marcadasNoLote = new HashSet<long>();
            private readonly Dictionary<long, string> _titGerado = new Dictionary<long, string>();
            /// <summary>
            /// Started at construction, so the timing covers the whole batch.
            /// </summary>
            private readonly Stopwatch _cronoCriar = Stopwatch.StartNew();
            private HashSet<string> _nomesModelos;
            private bool _subDiscGarantida;
            /// <summary>
            /// Counters printed in the closing summary line of _CriarVistasNoRevit.
            /// </summary>
            internal int _novas, _puladas, _preExistentes, _marcadas, _falhasMarca;
            private int _achadasPeloMarcador, _nomeDifereAchadas, _escalaPresumida, _subDiscGravadas, _subDiscSemParametro;

            internal Criacao(Document doc, View viewAtiva, Level nivel, ElementId nivelTopoId, List<string> erros, DesfazerPadraoNomeCV desfazer, ContadorCota cota)
            {
                this.doc = doc; this.viewAtiva = viewAtiva; this.nivel = nivel; this.nivelTopoId = nivelTopoId;
                // A null undo object is replaced by an empty one, so later code needs no null
                // check.
                this.erros = erros; this.cota = cota; _desfazerLote = desfazer ?? new DesfazerPadraoNomeCV();
                // Null disciplines are dropped, so every entry in discs has a Sigla to key on.
                discs = DisciplinasVista.Todas().Where(d => d != null).ToList();
                foreach (DisciplinaVistaDef d in discs)
                {
                    // Every per-discipline list is created up front, because later code indexes
                    // them by sigla without checks.
                    vistasPorDisc[d.Sigla] = new List<View>();
                    cortesPorDisc[d.Sigla] = new List<ElementId>();
                    marcElevPorDisc[d.Sigla] = new List<ElementId>();
                    foreach (string tipo in DisciplinasVista.TIPOS_MODELO)
                    {
                        string nomeModelo = d.Template(tipo);
                        ElementId id = ViewCreator.BuscarTemplate(doc, nomeModelo);
                        // A missing template is stored as InvalidElementId. Only a non-blank name
                        // that is not found is logged; a blank name stays silent.
                        tid[d.Sigla + "|" + tipo] = id;
                        if (id == ElementId.InvalidElementId && !string.IsNullOrWhiteSpace(nomeModelo))
                            Diag("modelo de vista \"" + nomeModelo + "\" (" + d.Sigla + " " + tipo + ") nao existe no projeto");
                    }
                }
                // Ids are stored as numeric values through ElementIdCompat, matching the long keys
                // used elsewhere.
                foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()) idsAntes.Add(ElementIdCompat.ValorId(v.Id));
                _indiceVistas = new IndiceVistasCV(IdentidadeVistaRevitCV.LerDocumento(doc, false));
                _cfgCopia = CopiaVistaCV.LerCfg();
                // null means plan copying is disabled.
                _copiaPlantas = _cfgCopia.Planta ? new CopiaPlantasCV(nivel.Id) : null;
                _copia3d = new Copia3DCV();
            }

            internal void Diag(string s) => DiagVistas.Log("Criar Vistas: " + s);

            // Alvo (identidade) da vista que o lote vai pedir.
            internal AlvoVistaCV Alvo(string nome, string papel, string area, string sub, string det, string sigla, int escala)
                => new AlvoVistaCV
                {
                    Nome = nome ?? "", Papel = papel ?? "", NivelUniqueId = nivel?.UniqueId ?? "", Pavimento = nivel?.Name ?? "",
                    Area = area ?? "", Sub = sub ?? "", Detalhe = det ?? "", Disciplina = sigla ?? "", Escala = escala
                };

            // A vista que já existe para o alvo (pelo marcador ou pelo nome), ou null.
            internal View VistaExistente(AlvoVistaCV alvo)
            {
                // The identity index is tried first, and the name lookup is only the fallback when
                // there is no existing match.
                CasamentoVistaCV cas = _indiceVistas.Casar(alvo);
                // A match whose element is not a View returns null without trying the name.
                if (cas != null && cas.Existe) return doc.GetElement(ElementIdCompat.DeId(cas.Id)) as View;
                return ViewCreator.VistaComNome(doc, alvo.Nome);
            }

            // Guarda no marcador o título gerado agora (cv_tgen), ou o remove quando não há.
            internal void GravarTituloGerado(View v, string siglaDisc)
            {
                // Exceptions are only logged, so a failure here never aborts the surrounding
                // transaction.
                try
                {
                    Parameter p = ParametroTitulo(v, siglaDisc);
                    // A title is recorded only when the parameter exists and the discipline has a
                    // non-empty "titulo" pattern. Otherwise null is recorded.
                    string titulo = p != null && (DisciplinasVista.TituloDe(siglaDisc, "titulo") ?? "").Length > 0 ? p.AsString() : null;
                    // The cache entry is written even when the view has no marker.
                    _titGerado[ElementIdCompat.ValorId(v.Id)] = titulo;
                    MarcaVistaRaltaTix marca = MarcadorVistaRaltaTix.Ler(v);
                    if (marca == null) return;
                    marca.Extra = CriarVistas.PadraoNomeVistaCV.ExtraComTituloGerado(marca.Extra ?? "", titulo, v.Name ?? "");
                    MarcadorVistaRaltaTix.Marcar(v, marca);
                }
                catch (Exception ex) { Diag("titulo gerado NAO gravado no marcador de \"" + v.Name + "\": " + ex.Message); }
            }

            // Hierarquia da vista criada (pavimento / área / ambiente / detalhe / disciplina).
            internal void Reg(ElementId id, string ar, string sb, string dt, string disc, bool mae)
            {
                // A second registration of the same id replaces the first. The entries reach the
                // caller's hierarchy only after the commit.
                hierLote[ElementIdCompat.ValorId(id)] = new HierarquiaVista
                {
                    Pavimento = nivel?.Name, Area = ar, Sub = sb, Detalhe = dt, Disciplina = disc, EhMaeDeDependentes = mae
                };
            }
        }
    }
}
