/*
 * Runs one tagging pass for hydro-sanitary fittings in the active Revit view. It loads preferences
 * and tag families, validates the view and computes its UV extent, then collects and filters
 * targets and maps existing tags as obstacles. Tags are placed by reapplication, by blocks, or by
 * a placement engine, and are then inserted and saved. The steps share instance fields (_uidoc,
 * _doc, _view, _right, _up, _viewUv, _condicoes, _symTag, _symPorCondicao), so preferences must
 * load before tag families, and the view must be verified before any UV work. When the sweep
 * engine keeps running, insertion and saving are deferred under the view id and picked up by a
 * later call for that same view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.Shared;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento
    {
        // ════════════════════════════════════════════════════════════════
        // PASSE NA VISTA: preferências → parâmetros → famílias → vista → alvos → filtros →
        // obstáculos → entradas → reaplicação/blocos → motor (ou clássico) → lançar e guardar
        // ════════════════════════════════════════════════════════════════
        internal Result ExecutarNaVista(UIDocument uidoc)
        {
            // A null document fails before any field is assigned, so fields from an earlier run
            // stay untouched.
            if (uidoc == null) return Result.Failed;
            _uidoc = uidoc;
            _doc = uidoc.Document;
            // Um acabamento deixado para esta vista por um passe anterior tem a vez.
            if (EtapasEmVoo.Ligado)
            {
                // The pending finish is looked up by the resolved view's id and the key "peca",
                // the same key used when deferring below. If one exists, it is removed and run
                // instead of a fresh pass, and its result is returned.
                var vistaPend = VistaDoLote.Resolver(uidoc);
                if (vistaPend != null && EtapasEmVoo.Retirar(ElementIdCompat.ValorId(vistaPend.Id), "peca") is Func<Result> pend) return pend();
            }

            // Reload failures are swallowed, so the pass continues with whatever configuration
            // values were already loaded.
            try { Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar(); } catch { }
            // Must run before CarregarFamiliasTag, which reads _cfgFamiliaPeca and _condicoes
            // filled here.
            CarregarPreferencias();
            if (!FamiliaDaTagAntesDeGravar()) return Result.Failed;
            CriarParametrosArtemis();
            GravarSiglaDiametroAltura();
            if (!CarregarFamiliasTag()) return Result.Failed;
            CancelamentoRapido.AbortarSeCancelado();
            if (!VerificarVista()) return Result.Failed;

            var alvos = ColetarAlvos();
            GravarAlvosForaDoConjuntoDoLote(alvos);
            // An empty view counts as a success, not a failure; only a log line records it.
            if (alvos.Count == 0) { LogarSaidaSilenciosa("Nenhuma peca na vista."); return Result.Succeeded; }
            CarregarDimensoesTags(alvos);

            // Returns both the untagged targets and the tags already in the view; the second list
            // feeds the obstacle map.
            var (elegiveis, tagsDaVista) = FiltrarJaTagueados(alvos);
            if (elegiveis.Count == 0) { LogarSaidaSilenciosa("Todas as pecas ja possuem tag."); return Result.Succeeded; }
            elegiveis = PularPecasQueAPblTiraria(elegiveis);
            elegiveis = FiltrarPorDensidadePeca(elegiveis);
            if (elegiveis.Count == 0) { LogarSaidaSilenciosa("Nenhuma peca apos filtro de poluicao."); return Result.Succeeded; }

            // As tags que já estão na vista entram como obstáculos.
            MapearObstaculos(tagsDaVista);
            CancelamentoRapido.AbortarSeCancelado();
            DesenharDebugObstaculos();
            ConstruirCacheConectores();
            PrepararConfigsPosicionamento();
            List<AlvoEntry> entries = PrepararEntries(elegiveis);
            // With no entries the method returns before inserting or saving anything.
            if (entries.Count == 0) return Result.Succeeded;
            // As mais altas na vista primeiro; as seguintes desviam delas.
            entries.Sort((a, b) => b.vEl.CompareTo(a.vEl));

            // The full list is kept apart because entries shrinks below, and GuardarPeca always
            // receives this full list, reapplied entries included.
            var todas = new List<AlvoEntry>(entries);
            var reaplicadas = ReaplicarPeca(entries, out string como);
            if (reaplicadas.Count > 0)
            {
                var setReap = new HashSet<AlvoEntry>(reaplicadas);
                // Only the entries that were not reapplied go on to blocks and the engine.
                entries = entries.Where(e => !setReap.Contains(e)).ToList();
                GarantirPontaDeSetaDaTagPeca(reaplicadas);
                InserirTags(reaplicadas);
                // The obstacle map is rebuilt from a fresh scan so the remaining entries avoid the
                // tags just inserted. The rebuild is skipped when nothing remains.
                if (entries.Count > 0) MapearObstaculos(FiltrarJaTagueados(alvos).tagsDaVista);
            }
            NegLogPeca(string.Format("  [REAPLICA] (peca) {0} de {1} reaplicada(s) ({2}) | {3} vao pelo motor",
                reaplicadas.Count, todas.Count, como, entries.Count));
            if (entries.Count > 0)
                entries = TentarBlocosPeca(entries, () => MapearObstaculos(FiltrarJaTagueados(alvos).tagsDaVista));
            if (entries.Count == 0)
            {
                // Everything was placed by reapplication or blocks, so the pass only saves and
                // succeeds.
                NegLogPeca("  [REAPLICA] (peca) gravar: " + GuardarPeca(todas));
                return Result.Succeeded;
            }

            if (MOTOR_NOVO_PECA) AvisarMotorPecaAusente();
            var posicionadas = new List<(double u, double v, AlvoEntry e)>();
            if (MOTOR_VARREDURA_PECA)
            {
                MotorVarreduraPeca(entries, posicionadas);
                // O motor seguiu em voo: o lançamento fica registrado para a vista.
                if (_vooTarefaPeca != null)
                {
                    // Copying the field into a local fixes which task the lambda waits on, even if
                    // _vooTarefaPeca is reassigned later.
                    var tarefa = _vooTarefaPeca;
                    // Splits the work into two delegates: one waits on the running task, the other
                    // inserts and saves. Both are stored under the view id and "peca" for the
                    // lookup at the top of a later call. The current call returns Succeeded
                    // without inserting anything.
                    EtapasEmVoo.AdiarDividido(ElementIdCompat.ValorId(_view.Id), "peca",
                        () => tarefa.Wait(), () => _LancarEGuardarPecas(entries, todas));
                    return Result.Succeeded;
                }
            }
            else
            {
                LogMotorVarreduraDesligado();
                LogNegociacaoSemMotorPeca();
                var tagsPos = new List<(double, double, AlvoEntry)>();
                // Classic path: each entry is placed on its own, and the resulting positions are
                // then stacked to resolve conflicts.
                PosicionarIndividual(entries, tagsPos);
                EmpilharConflitos(entries, tagsPos.Select(t => (t.Item1, t.Item2, t.Item3)).ToList());
            }
            return _LancarEGuardarPecas(entries, todas);
        }

        /// <summary>
        /// Shared finish for both the synchronous path and the deferred split.
        /// </summary>
        private Result _LancarEGuardarPecas(List<AlvoEntry> entries, List<AlvoEntry> todas)
        {
            GarantirPontaDeSetaDaTagPeca(entries);
            MostrarEfeitoTentativasPeca(entries);
            var (ok, err) = InserirTags(entries);
            NegLogPeca("  [REAPLICA] (peca) gravar: " + GuardarPeca(todas));
            // Fails only when nothing was inserted and at least one error occurred. For example,
            // ok=0 and err=3 gives Failed, ok=2 and err=3 gives Succeeded, and ok=0 and err=0
            // gives Succeeded.
            return ok == 0 && err > 0 ? Result.Failed : Result.Succeeded;
        }

        // ════════════════════════════════════════════════════════════════
        // PREFERÊNCIAS
        // ════════════════════════════════════════════════════════════════
        private void CarregarPreferencias()
        {
            _cfgFamiliaPeca = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("selfam_peca", "");
            _tipoTagDefault = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("seltipo_peca", "");
            // The list is reset before reading so conditions from a previous run never carry over.
            // Any exception resets it to empty again, discarding conditions that were read
            // partway.
            _condicoes = new List<CondicaoPeca>();
            try
            {
                string prefPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "preferencias.cfg");
                if (File.Exists(prefPath))
                    foreach (string ln in Artemis.FrontEnd.Shared.CfgTexto.LerLinhas(prefPath))
                    {
                        // Only lines with the peca_condicao= prefix count, and only the text after
                        // the prefix is deserialized.
                        if (!ln.StartsWith("peca_condicao=")) continue;
                        var c = CondicaoPeca.Desserializar(ln.Substring("peca_condicao=".Length));
                        // Conditions with no rules or a blank tag family name are dropped.
                        if (c != null && c.Regras.Count > 0 && !string.IsNullOrWhiteSpace(c.TagFamiliaNome))
                            _condicoes.Add(c);
                    }
            }
            catch { _condicoes = new List<CondicaoPeca>(); }

            CarregarFiltrosIgnorarPeca();
            CarregarDensidadePeca();
            CarregarPesosObstaculoPeca();
            CarregarFlagsDoCustoLeaderPeca();
            CarregarFlagsDoMotorPeca();
            CarregarFlagsDoMotorVarreduraPeca();
            CarregarFlagsDaSilhuetaPeca();
            CarregarFlagsDoLequePeca();
            CarregarFlagsDaNegociacaoPeca();
            CarregarFlagsDaPontaPorConectorPeca();
            CarregarFlagsDoAlvoConectorPeca();
            CarregarFlagsDoClassificadorConectorPeca();
        }

        // ════════════════════════════════════════════════════════════════
        // VISTA
        // ════════════════════════════════════════════════════════════════
        private bool VerificarVista()
        {
            var vl = VistaDoLote.Resolver(_uidoc);
            // Templates and unresolved views stop the pass.
            if (vl == null || vl.IsTemplate)
            {
                LogarSaidaSilenciosa("ERRO: abra uma vista valida (Planta, Corte, Elevacao, 3D, etc.).");
                return false;
            }
            if (vl is View3D v3 && !v3.IsLocked)
            {
                LogarSaidaSilenciosa("ERRO: a vista 3D precisa estar com orientacao bloqueada.");
                return false;
            }
            _view = vl;
            // _escala feeds MmP, which turns sheet millimetres into model feet.
            _escala = vl.Scale;
            _right = vl.RightDirection;
            _up = vl.UpDirection;
            // _right and _up must be set first, because UvBoundsOfBb projects points onto them.
            CalcViewUv();
            return true;
        }

        // Recorte da vista (com os offsets de anotação) ∩ section box; _viewUvModelo sem os offsets.
        private void CalcViewUv()
        {
            (double L, double R, double B, double T)? crop = null, cropGeo = null, sb = null;
            // crop widens the geometric crop by the annotation offsets, while cropGeo keeps it
            // bare.
            if (_view.CropBoxActive)
            {
                try
                {
                    var cbox = _view.CropBox;
                    var c = UvBoundsOfBb(cbox, cbox.Transform);
                    cropGeo = (c.uMin, c.uMax, c.vMin, c.vMax);
                    double l = 0, r = 0, b = 0, t = 0;
                    try
                    {
                        var mgr = _view.GetCropRegionShapeManager();
                        // The offsets are multiplied by the scale; a non-positive scale is treated
                        // as 1. For example, an offset of 0.01 at scale 50 becomes 0.5.
                        double sc = _view.Scale > 0 ? _view.Scale : 1.0;
                        if (mgr != null)
                        {
                            l = mgr.LeftAnnotationCropOffset * sc; r = mgr.RightAnnotationCropOffset * sc;
                            b = mgr.BottomAnnotationCropOffset * sc; t = mgr.TopAnnotationCropOffset * sc;
                        }
                    }
                    catch { }
                    // If reading the offsets throws, they stay 0 and crop equals the geometric
                    // crop.
                    crop = (c.uMin - l, c.uMax + r, c.vMin - b, c.vMax + t);
                }
                catch { }
            }
            if (_view is View3D v3 && v3.IsSectionBoxActive)
            {
                try
                {
                    var box = v3.GetSectionBox();
                    var s = UvBoundsOfBb(box, box.Transform);
                    sb = (s.uMin, s.uMax, s.vMin, s.vMax);
                }
                catch { }
            }
            // _viewUv, with the annotation offsets, is what ForaDaVista tests; _viewUvModelo keeps
            // the geometric bounds.
            _viewUv = _Intersecao(crop, sb);
            _viewUvModelo = _Intersecao(cropGeo, sb);
        }

        private static (double L, double R, double B, double T)? _Intersecao(
            (double L, double R, double B, double T)? a, (double L, double R, double B, double T)? b)
        {
            // With one side missing the other is returned, and with both missing the result is
            // null.
            if (a == null || b == null) return a ?? b;
            double l = Math.Max(a.Value.L, b.Value.L), r = Math.Min(a.Value.R, b.Value.R);
            double bo = Math.Max(a.Value.B, b.Value.B), t = Math.Min(a.Value.T, b.Value.T);
            // An empty overlap falls back to b, the section box. For example, crop (0,10,0,10) and
            // box (20,30,0,10) give l=20 and r=10, so the box is returned.
            return l < r && bo < t ? (l, r, bo, t) : b;
        }

        // ════════════════════════════════════════════════════════════════
        // TAGS
        // ════════════════════════════════════════════════════════════════
        private bool CarregarFamiliasTag()
        {
            var todas = new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>().ToList();
            // The result is keyed by family name, as the TryGetValue lookup on condition family
            // names below relies on.
            var fams = ColetarFamiliasTagPeca(todas);
            if (fams.Count == 0) { LogarSaidaSilenciosa("ERRO: nenhuma familia de tag de peca encontrada."); return false; }

            _symTag = ResolverTagPrincipalPeca(fams, out EscolhaFamiliaTagConexao modo);
            // A family configured in preferences but missing from the project aborts the pass
            // instead of falling back to another family.
            if (modo == EscolhaFamiliaTagConexao.SelecionadaNaoResolvida)
            {
                EscolhaConfigurada.LogarAusencia(_cfgFamiliaPeca, "família de tag de peça", "neste projeto");
                LogarSaidaSilenciosa("ERRO: família de tag de peça \"" + (_cfgFamiliaPeca ?? "").Trim() + "\" (Preferências) não existe neste projeto.");
                return false;
            }
            if (_symTag == null) { LogarSaidaSilenciosa("ERRO: tipo de tag nao encontrado."); return false; }
            LogarSaidaSilenciosa(FamiliaTagPecaAcessorio.LinhaEscolha(CategoriaTagRaltaTix.TagPecaHidrossanitaria, modo, _symTag, "selfam_peca", _cfgFamiliaPeca));

            // Tag por (família, tipo) das Condições de peça; sem o tipo pedido, o preferido ou o primeiro.
            _symPorCondicao = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
            // The principal symbol plus every condition symbol are gathered so a single Ativar
            // call activates them all.
            var ativar = new List<FamilySymbol> { _symTag };
            foreach (var cd in _condicoes ?? new List<CondicaoPeca>())
            {
                // The key is family|type under a case-insensitive comparer, so repeated conditions
                // are resolved only once.
                string k = cd.TagFamiliaNome + "|" + cd.TagTipoNome;
                if (_symPorCondicao.ContainsKey(k)) continue;
                // Skipping leaves no key in the dictionary, so GetSymForEl falls through to rules
                // or the principal tag for these elements.
                if (!fams.TryGetValue(cd.TagFamiliaNome, out Family fam))
                {
                    LogarSaidaSilenciosa("[condicao] familia de tag '" + cd.TagFamiliaNome +
                        "' (peca_condicao) nao esta neste projeto: os elementos dela recebem a tag principal");
                    continue;
                }
                var syms = fam.GetFamilySymbolIds().Select(id => _doc.GetElement(id) as FamilySymbol).Where(s => s != null).ToList();
                // Type choice order: the named type, then TIPO_TAG_PREFERIDO, then the family's
                // first symbol.
                FamilySymbol sym = syms.FirstOrDefault(s => !string.IsNullOrWhiteSpace(cd.TagTipoNome) && s.Name == cd.TagTipoNome)
                    ?? syms.FirstOrDefault(s => s.Name == TIPO_TAG_PREFERIDO) ?? syms.FirstOrDefault();
                if (sym == null) continue;
                _symPorCondicao[k] = sym;
                ativar.Add(sym);
            }
            FamiliaTagPecaAcessorio.Ativar(_doc, ativar, "Ativar tags de peca");

            // The pass's success now depends on resolving the per-rule tags.
            return ResolverTagsPorRegraPeca(fams);
        }

        // Símbolo da tag de um elemento (prioridade: Condição > Regra > Principal).
        private FamilySymbol GetSymForEl(Element el)
        {
            try
            {
                if (_condicoes != null && _condicoes.Count > 0 && el != null)
                {
                    // Only the first matching condition is used, and only when its symbol was
                    // resolved at load time.
                    var c = AvaliadorCondicoesPeca.PrimeiraQueCasa(el, _condicoes);
                    if (c != null && _symPorCondicao != null
                        && _symPorCondicao.TryGetValue(c.TagFamiliaNome + "|" + c.TagTipoNome, out FamilySymbol s) && s != null)
                        return s;
                }
            }
            catch { }
            // Exceptions while evaluating conditions or rules are swallowed, so every failure ends
            // at the principal tag _symTag.
            try
            {
                var sym = el != null ? SymPorRegraPeca(el) : null;
                if (sym != null) return sym;
            }
            catch { }
            return _symTag;
        }
    }
}
