/*
 * Prepares pipe columns for tagging and naming inside the Revit command. Pipes that already have a
 * tag in the view, or are already planned targets, are dropped. The text parameter that will hold
 * each column's name is picked by a fixed fallback order. When that parameter belongs to the known
 * pair of column GUIDs, the pair is resolved, and a valid name can be mirrored into the other
 * member through the write policy. Shared tag parameters are bound to the pipe category in one
 * transaction, with a temporary shared-parameter file swapped in only while new definitions are
 * created. Numbering groups pipes by a prefix cascade and sorts each group by position before
 * passing it to the model numbering step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using static Artemis.Shared.PoliticaEscrita;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        // Remove da lista os tubos que já têm tag na vista (inclusive escondidas)
        // ou que já são alvo planejado; um membro de grupo conta pelo representante.
        private List<TuboEntry> FiltrarJaTagueados(List<TuboEntry> tubos)
        {
            // Pipe ids are kept as long values so that tag targets and group-member lookups can be
            // checked against them in constant time.
            var idsTubos = new HashSet<long>(tubos.Select(t => ElementIdCompat.ValorId(t.el.Id)));
            // Collects the ids to drop, each one being either the pipe's own id or its group
            // representative.
            var jaTagueados = new HashSet<long>();
            // Hidden tags count too, so a pipe tagged by an invisible tag is not tagged a second
            // time.
            foreach (IndependentTag tag in Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _view))
            {
                // A tag whose targets cannot be read is skipped instead of aborting the whole
                // filter.
                try
                {
                    foreach (ElementId alvoId in tag.GetTaggedLocalElementIds())
                    {
                        long id = ElementIdCompat.ValorId(alvoId);
                        // A tag on a group member marks its representative as tagged, provided the
                        // representative is a candidate pipe. For example, a tag on member 501
                        // whose representative 500 is in the list removes pipe 500.
                        if (idsTubos.Contains(id)) jaTagueados.Add(id);
                        else if (_membroParaRepr.TryGetValue(id, out long repr) && idsTubos.Contains(repr)) jaTagueados.Add(repr);
                    }
                }
                catch { }
            }
            // Targets already planned for column tags are treated like existing tags, which keeps
            // a pipe from being planned twice.
            foreach (long id in AlvosPlanejadosColuna())
            {
                if (idsTubos.Contains(id)) jaTagueados.Add(id);
                else if (_membroParaRepr.TryGetValue(id, out long repr) && idsTubos.Contains(repr)) jaTagueados.Add(repr);
            }
            // The remaining pipes keep their original order, and an empty input yields an empty
            // list.
            return tubos.Where(t => !jaTagueados.Contains(ElementIdCompat.ValorId(t.el.Id))).ToList();
        }

        // Ordem de escolha: params shared da Tag de Colunas (menos os excluídos),
        // depois o parâmetro "Coluna", depois Comentários da instância e, por fim,
        // qualquer texto gravável com "nomenc"/"column" no nome.
        private Parameter EscolherParametroNomenclatura(Element pipe)
        {
            // Each shared parameter read from the column tag is tried in order, and the first
            // writable text parameter found on the pipe wins.
            foreach (var pg in _paramsSharedDaTag)
            {
                Guid g = pg.guid;
                string nmTag = pg.nome ?? "";
                // The exclusion match is a case-sensitive substring test, so the name is
                // lower-cased first.
                if (_NomeContemExcluido(nmTag.ToLowerInvariant())) continue;
                try
                {
                    // Looking up by GUID finds the parameter whatever its display name is.
                    Parameter p = pipe.get_Parameter(g);
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                    {
                        // Par conhecido: decide entre os dois parâmetros do par.
                        if (g == GUID_COLUNA_D340 || g == COLUNA_PARAM_GUID)
                            return _DoParNomeColuna(pipe, p, g);
                        return p;
                    }
                }
                catch { /* segue o loop */ }
            }
            // Parâmetro de texto chamado "Coluna" (sem diferenciar maiúsculas).
            foreach (Parameter q in pipe.Parameters)
            {
                try
                {
                    // Only writable text parameters can receive the generated name, so anything
                    // else is skipped in every fallback pass.
                    if (q.StorageType != StorageType.String) continue;
                    if (q.IsReadOnly) continue;
                    if (q.Definition == null) continue;
                    string dn = q.Definition.Name ?? "";
                    if (string.Equals(dn, "Coluna", StringComparison.OrdinalIgnoreCase))
                        return q;
                }
                catch { }
            }
            // Fallback: Comentários da instância.
            try
            {
                // Instance Comments is used when the pipe has no dedicated column parameter.
                Parameter mp = pipe.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (mp != null && !mp.IsReadOnly && mp.StorageType == StorageType.String) return mp;
            }
            catch { }
            // Último fallback: texto gravável que não esteja na lista de excluídos.
            foreach (Parameter r in pipe.Parameters)
            {
                try
                {
                    if (r.StorageType != StorageType.String) continue;
                    if (r.IsReadOnly) continue;
                    if (r.Definition == null) continue;
                    // This last pass matches substrings of the lower-cased name. For example,
                    // "Column Name" becomes "column name" and matches, unless an excluded term
                    // also occurs in it.
                    string dn = (r.Definition.Name ?? "").ToLowerInvariant();
                    if (_NomeContemExcluido(dn)) continue;
                    if (dn.Contains("nomenc") || dn.Contains("column")) return r;
                }
                catch { }
            }
            // Null tells the caller that the pipe has no writable place for the name.
            return null;
        }

        /// <summary>
        /// Returns true on the first exclusion term contained in the name, and false when none
        /// matches.
        /// </summary>
        private static bool _NomeContemExcluido(string nomeLower)
        {
            foreach (string ex in PARAM_NOME_EXCLUIR)
                if (nomeLower.Contains(ex)) return true;
            return false;
        }

        // Par de parâmetros conhecidos: devolve o D340, a não ser que só o outro
        // tenha nomenclatura válida.
        private Parameter _DoParNomeColuna(Element pipe, Parameter achado, Guid guidAchado)
        {
            // Any failure while reading the pair falls back to the parameter that was found.
            try
            {
                // The partner GUID is the other half of the pair, whichever side was found first.
                Guid guidPar = (guidAchado == GUID_COLUNA_D340) ? COLUNA_PARAM_GUID : GUID_COLUNA_D340;
                Parameter outro = _ParamTextoGravavel(pipe, guidPar);
                // With no writable partner there is nothing to choose between.
                if (outro == null) return achado;
                Parameter d340   = (guidAchado == GUID_COLUNA_D340) ? achado : outro;
                Parameter reverso = (guidAchado == GUID_COLUNA_D340) ? outro : achado;
                bool d340Ok = EhNomenclaturaValida(d340.AsString());
                bool revOk  = EhNomenclaturaValida(reverso.AsString());
                // When both parameters or neither are valid, the D340 parameter is returned. The
                // other one is returned only when it is valid and D340 is not.
                return (revOk && !d340Ok) ? reverso : d340;
            }
            catch { return achado; }
        }

        /// <summary>
        /// Returns the parameter for the GUID only when it is a writable text parameter; otherwise,
        /// or when the lookup throws, it returns null.
        /// </summary>
        private static Parameter _ParamTextoGravavel(Element el, Guid guid)
        {
            try
            {
                Parameter p = el.get_Parameter(guid);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String) return p;
            }
            catch { }
            return null;
        }

/// <summary>
/// Copies a valid column name from one member of the known pair into the other and returns whether
/// the write succeeded. A non-shared parameter, a parameter outside the pair, a missing partner or
/// an invalid value all return false without writing.
/// </summary>
private bool _EspelharNomeColuna(Element pipe, Parameter p,
            Func<string, bool> doPlugin)
        {
            try
            {
                if (p == null || p.Definition == null || !p.IsShared) return false;
                Guid g;
                // Reading the GUID is wrapped separately, so a parameter that refuses it simply
                // means no mirroring.
                try { g = p.GUID; } catch { return false; }
                if (g != GUID_COLUNA_D340 && g != COLUNA_PARAM_GUID) return false;
                Guid outroG = (g == GUID_COLUNA_D340) ? COLUNA_PARAM_GUID : GUID_COLUNA_D340;
                Parameter outro = _ParamTextoGravavel(pipe, outroG);
                if (outro == null) return false;
                // The value is validated here. When doPlugin is null, the same nomenclature check
                // is handed to the write policy as its validator.
                string val = p.AsString();
                if (!EhNomenclaturaValida(val)) return false;
                // A escrita no espelho passa pela política de escrita.
                return Artemis.Shared.PoliticaEscrita.Aplicar(outro, val, doPlugin ?? new Func<string, bool>(s => EhNomenclaturaValida(s)), "Detalhar Colunas");
            }
            catch { return false; }
        }

        /// <summary>
        /// Makes each shared parameter of the column tag available on pipes. Definitions already
        /// bound in the document get the Pipe category added to their category set. Unknown ones
        /// are created and bound as instance text parameters on Pipes only.
        /// </summary>
        private void GarantirBindingsNoPipe()
        {
            // Nothing is bound when the tag exposes no shared parameters.
            if (_paramsSharedDaTag.Count == 0) return;
            Autodesk.Revit.ApplicationServices.Application app = _doc.Application;
            BindingMap bm = _doc.ParameterBindings;

            // Existing bindings are keyed by GUID, and only external definitions carry one, so
            // other project parameters are not collected here.
            var existentes = new Dictionary<Guid, (Definition def, Binding bind)>();
            try
            {
                // If the binding map cannot be walked, the method returns before touching the
                // document.
                DefinitionBindingMapIterator it = bm.ForwardIterator();
                while (it.MoveNext())
                {
                    ExternalDefinition ed = it.Key as ExternalDefinition;
                    if (ed != null)
                        existentes[ed.GUID] = (ed, it.Current as Binding);
                }
            }
            catch { return; }

            Category pipeCat = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_PipeCurves);
            if (pipeCat == null) return;
            // The category id is compared as a number when checking whether a binding already
            // covers pipes.
            long pipeId = ElementIdCompat.ValorId(pipeCat.Id);

            var paraAdicionar = new List<(Guid guid, string nome)>();
            var paraCriar = new List<(Guid guid, string nome)>();
            foreach (var pg in _paramsSharedDaTag)
            {
                // A parameter already bound in the document is extended rather than recreated,
                // since its GUID already exists there.
                if (existentes.ContainsKey(pg.guid)) paraAdicionar.Add(pg);
                else paraCriar.Add(pg);
            }

            string sharedBackup = null;
            string sharedTmp = null;
            DefinitionGroup grupoTmp = null;
            if (paraCriar.Count > 0)
            {
                try
                {
                    // The current shared-parameter path is saved so the finally block can restore
                    // it.
                    sharedBackup = app.SharedParametersFilename;
                    // A fresh, empty temporary file becomes the shared-parameter file, so new
                    // definitions are written there and not into the previously set file.
                    sharedTmp = Path.Combine(Path.GetTempPath(), "artemis_sp_" + Guid.NewGuid().ToString("N") + ".txt");
                    File.WriteAllText(sharedTmp, "");
                    app.SharedParametersFilename = sharedTmp;
                    // If any step here fails, grupoTmp stays null. The creation loop is then
                    // skipped, while existing bindings are still extended.
                    grupoTmp = app.OpenSharedParameterFile()?.Groups.Create("Artemis");
                }
                catch { grupoTmp = null; }
            }

            // These counters feed the debug log: updated bindings, created bindings and failures.
            int upd = 0, cri = 0, err = 0;
            try
            {
                using (Transaction t = new Transaction(_doc, "RaltaTix — Ajustar parametros do Pipe"))
                {
                    t.Start();
                    try
                    {
                        foreach (var pg in paraAdicionar)
                        {
                            try
                            {
                                var cur = existentes[pg.guid];
                                CategorySet catSet = null; bool isType = false;
                                // The new binding keeps the kind of the old one, type or instance;
                                // any other binding kind is skipped.
                                if (cur.bind is InstanceBinding ib) { catSet = ib.Categories; }
                                else if (cur.bind is TypeBinding tb) { catSet = tb.Categories; isType = true; }
                                if (catSet == null) continue;
                                bool jaTem = false;
                                foreach (object o in catSet)
                                    if (ElementIdCompat.ValorId((o as Category).Id) == pipeId) { jaTem = true; break; }
                                if (jaTem) continue;
                                // A new set is built because ReInsert replaces the existing
                                // binding wholesale with the enlarged category list.
                                CategorySet novoSet = app.Create.NewCategorySet();
                                foreach (Category c in catSet) novoSet.Insert(c);
                                novoSet.Insert(pipeCat);
                                Binding newBind = isType ? (Binding)app.Create.NewTypeBinding(novoSet)
                                                         : (Binding)app.Create.NewInstanceBinding(novoSet);
                                // upd counts only successful reinsertions.
                                if (bm.ReInsert(cur.def, newBind)) upd++;
                            }
                            catch { err++; }
                        }
                        if (grupoTmp != null)
                        {
                            foreach (var pg in paraCriar)
                            {
                                try
                                {
                                    // A definition needs a name, so a blank tag parameter name is
                                    // skipped without being counted.
                                    if (string.IsNullOrWhiteSpace(pg.nome)) continue;
                                    var opts = new ExternalDefinitionCreationOptions(pg.nome, SpecTypeId.String.Text);
                                    // Forcing the tag's GUID makes the new definition the same
                                    // shared parameter the tag reads.
                                    opts.GUID = pg.guid; opts.Visible = true;
                                    var nd = grupoTmp.Definitions.Create(opts) as ExternalDefinition;
                                    if (nd == null) { err++; continue; }
                                    CategorySet cats = app.Create.NewCategorySet(); cats.Insert(pipeCat);
                                    InstanceBinding nb = app.Create.NewInstanceBinding(cats);
                                    if (bm.Insert(nd, nb)) cri++; else err++;
                                }
                                catch { err++; }
                            }
                        }
                        // All binding changes commit together. An exception thrown outside the
                        // per-item handlers rolls back the whole batch.
                        t.Commit();
                    }
                    catch { try { t.RollBack(); } catch { } }
                }
            }
            finally
            {
                // Restaura SharedParametersFilename + limpa arquivo temp se foi usado.
                try
                {
                    if (sharedTmp != null)
                    {
                        // Restoring happens only when a temporary file was set up, and a null
                        // original path is restored as an empty string.
                        app.SharedParametersFilename = sharedBackup ?? "";
                        try { if (File.Exists(sharedTmp)) File.Delete(sharedTmp); } catch { }
                    }
                }
                catch { }
            }
            try
            {
                // The outcome counts go to a debug log under the user's application data folder,
                // and logging failures are ignored.
                Artemis.BackEnd.Detalhamento.DiarioDepuracao.Anexar(
                    System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Artemis", "debug_detalhar.txt"),
                    $"GarantirBindingsNoPipe: ajustados={upd} criados={cri} falhas={err}\n");
            }
            catch { }
        }

        /// <summary>
        /// Numbers column names per prefix group. A null or empty list still proceeds when the view
        /// already has columns, passing an empty grouping to the model step.
        /// </summary>
        private void NumerarColunas(List<TuboEntry> tubos)
        {
            bool jaTagueadas = (tubos == null || tubos.Count == 0);
            // Se não tem nada nem em _colunasDaVista, não há o que numerar.
            if (!_NomeUnicoRoda(tubos)) return;

            // modoFamilia is true only for the word familia in any letter case; any other value
            // means system mode.
            bool modoFamilia = string.Equals(_modoOrganizacao, "familia", System.StringComparison.OrdinalIgnoreCase);
            var porPrefixo = jaTagueadas
                ? new Dictionary<string, List<TuboEntry>>(StringComparer.Ordinal)
                : AgruparColunasPorPrefixo(tubos);

            NumerarColunasNoModelo(porPrefixo, modoFamilia);
        }

        // True quando há tubos a numerar ou colunas já presentes na vista.
        private bool _NomeUnicoRoda(List<TuboEntry> tubos)
        {
            // For example, an empty list with two columns already in the view gives true, so
            // naming still runs.
            return (tubos != null && tubos.Count > 0) || (_colunasDaVista != null && _colunasDaVista.Count > 0);
        }

        // Caminho "tudo já tagueado": só o nome único e a conferência dos alvos das tags.
        private void NomeUnicoSemTagNova()
        {
            try
            {
                Artemis.BackEnd.Detalhamento.BatchLog.Log("  ET.05 NumerarColunas (todas ja tagueadas: so o nome unico) -- inicio");
                // The empty list sends NumerarColunas down its already-tagged path.
                NumerarColunas(new List<TuboEntry>());
                // Passing null makes the check cover only the columns already present in the view.
                ConferirAlvoDasTags(ColunasDaVistaParaConferir(null));
                Artemis.BackEnd.Detalhamento.BatchLog.Log("  ET.05 NumerarColunas (todas ja tagueadas) -- fim");
            }
            catch (Exception exNn)
            {
                // Errors are logged and swallowed, so this path does not throw to its caller.
                try { Artemis.BackEnd.Detalhamento.BatchLog.LogErro("NomeUnicoSemTagNova", exNn); } catch { }
            }
        }

        // Tubos a tagear + colunas já presentes na vista, sem repetir id.
        private List<TuboEntry> ColunasDaVistaParaConferir(List<TuboEntry> paraTagear)
        {
            var visao = new List<TuboEntry>();
            var vistosConf = new HashSet<long>();
            // Pipes to tag come first, so when an id is in both lists the entry from paraTagear is
            // kept.
            IEnumerable<List<TuboEntry>> conjuntos = new List<TuboEntry>[] { paraTagear, _colunasDaVista };
            foreach (var conjunto in conjuntos)
            {
                if (conjunto == null) continue;
                foreach (var t in conjunto)
                    if (t != null && t.el != null && vistosConf.Add(ElementIdCompat.ValorId(t.el.Id))) visao.Add(t);
            }
            return visao;
        }

        /// <summary>
        /// Numbers with three or more digits are kept whole; for example, prefix AF with 105 gives
        /// AF105.
        /// </summary>
        private static string NomeNumerado(string prefixo, int n)
        {
            // Número com pelo menos dois dígitos (C00, C01, ...).
            return prefixo + n.ToString("00");
        }

        // Sigla mapeada para o item: chave principal pelo modo de organização
        // ("sistema" ou "familia"), a outra como fallback.
        private string SiglaDoItemNoMapeamento(TuboEntry t, bool paraExcecao = false)
        {
            // A null item or no mapping gives null, which lets the caller fall through to its next
            // rule.
            if (t == null || _nomenclaturaPorItem == null) return null;
            bool modoFamilia = string.Equals(_modoOrganizacao, "familia", System.StringComparison.OrdinalIgnoreCase);
            string chavePrincipal = modoFamilia ? (t.familiaTubo ?? "") : (t.sistema ?? "");
            string chaFallback    = modoFamilia ? (t.sistema ?? "") : (t.familiaTubo ?? "");
            // For exceptions, validity comes from MapeamentoColunaLegado.SiglaDoItemValeNaExcecao;
            // otherwise any non-blank sigla counts.
            var validar = new Func<string, bool>(sp => paraExcecao ? Artemis.FrontEnd.Shared.MapeamentoColunaLegado.SiglaDoItemValeNaExcecao(sp) : !string.IsNullOrWhiteSpace(sp));
            // For example, in family mode a pipe with familiaTubo "F1" and sistema "S1" looks up
            // "F1" first. "S1" is tried only if "F1" is missing or fails validation.
            if (!string.IsNullOrEmpty(chavePrincipal) && _nomenclaturaPorItem.TryGetValue(chavePrincipal, out var siga)
                && validar(siga))
                return siga;
            if (!string.IsNullOrEmpty(chaFallback) && _nomenclaturaPorItem.TryGetValue(chaFallback, out siga)
                && validar(siga))
                return siga;
            return null;
        }

        private string PrefixoDoTubo(TuboEntry t)
        {
            // Cascata: condição de coluna → sigla do item no mapeamento →
            // mapeamento de mesma disciplina → padrão da disciplina → "C".
            string prefixo = PrefixoPorCondicaoColuna(t);
            if (string.IsNullOrWhiteSpace(prefixo)) prefixo = SiglaDoItemNoMapeamento(t);
            if (string.IsNullOrWhiteSpace(prefixo))
            {
                // The discipline is guessed from the system, family and classification joined by
                // spaces. The first mapping key of the same discipline, in dictionary enumeration
                // order, supplies the prefix.
                string disciplina = _DisciplinaPorTexto(t.sistema + " " + t.familiaTubo + " " + t.classif);
                if (!string.IsNullOrEmpty(disciplina))
                {
                    foreach (var kvp in _nomenclaturaPorItem)
                        if (_DisciplinaPorTexto(kvp.Key) == disciplina) { prefixo = kvp.Value; break; }
                }
            }
            if (string.IsNullOrWhiteSpace(prefixo) && !string.IsNullOrEmpty(t.disciplina))
                PREFIXO_POR_DISCIPLINA.TryGetValue(t.disciplina, out prefixo);
            // Because of this default the result is never blank, so every pipe lands in a named
            // group.
            if (string.IsNullOrWhiteSpace(prefixo)) prefixo = "C";
            return prefixo;
        }

        // Prefixo do tubo com as regras de exceção desligadas; o estado das
        // regras é restaurado ao final.
        private string PrefixoSemContar(TuboEntry t)
        {
            // The current exception rules are saved so the finally block can restore them even
            // when PrefixoDoTubo throws.
            var excAntiga   = _regraColExcecao;
            var excSemItem = _regraColExcSiglaItem;
            var excPrefAntiga = _regraColExcPrefixo;
            int prefixoAntiga = _regraColPrefixo;
            _regraColExcecao    = null;
            _regraColExcSiglaItem = null;
            _regraColExcPrefixo = null;
            // A throw yields null instead of propagating.
            try { return PrefixoDoTubo(t); }
            catch { return null; }
            finally { _regraColExcecao = excAntiga; _regraColExcSiglaItem = excSemItem; _regraColExcPrefixo = excPrefAntiga; _regraColPrefixo = prefixoAntiga; }
        }


        private Dictionary<string, List<TuboEntry>> AgruparColunasPorPrefixo(List<TuboEntry> tubos)
        {
            // Ordinal comparison keeps prefixes that differ only by letter case in separate
            // groups.
            var porPrefixo = new Dictionary<string, List<TuboEntry>>(StringComparer.Ordinal);
            foreach (var t in tubos)
            {
                string prefixo = PrefixoDoTubo(t);
                if (!porPrefixo.TryGetValue(prefixo, out var lst))
                {
                    lst = new List<TuboEntry>();
                    porPrefixo[prefixo] = lst;
                }
                lst.Add(t);
            }
            // Ordena cada grupo por posição GLOBAL — numeração contínua.
            foreach (var kv in porPrefixo)
                kv.Value.Sort((a, b) =>
                {
                    // Sorting is ascending by cy, then by cx. For example, pipes at (cx 5, cy 2)
                    // and (cx 1, cy 2) tie on cy, so the one at cx 1 comes first.
                    int byY = a.cy.CompareTo(b.cy);
                    return byY != 0 ? byY : a.cx.CompareTo(b.cx);
                });
            return porPrefixo;
        }
    }
}
