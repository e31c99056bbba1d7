using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Artemis.Exportar.IFCColorido
{
    /// <summary>
    /// Atribui a cor escolhida aos tubos do export.
    ///
    /// Os tubos de um sistema (ou segmento) podem usar tipos diferentes, entao
    /// eles sao agrupados por PipeType: para cada grupo duplica-se o tipo de
    /// origem, cria-se um material a partir da cor e o tipo duplicado passa a
    /// apontar para ele; depois os tubos trocam para o tipo duplicado.
    /// Tambem oferece overrides graficos por elemento na vista.
    /// </summary>
    public static class ColorizadorPipes
    {
        /// <summary>
        /// Mapeia tipo-duplicado → (sistema, tipo-original) para que as overrides por
        /// sistema, aplicadas depois, possam buscar a sub-cor do tipo original.
        /// </summary>
        private static readonly Dictionary<long, (ElementId sistema, ElementId tipoOriginal)> _mapNovoTipoOriginal
            = new Dictionary<long, (ElementId, ElementId)>();

        /// <summary>
        /// Snapshot dos tubos de cada segmento, preenchido em AplicarPorSegmento
        /// (antes da troca de tipo) e consumido em AplicarOverridesNaVistaPorSegmento.
        /// Reseta a cada AplicarPorSegmento.
        /// </summary>
        private static readonly Dictionary<long, List<ElementId>> _tubosPorSegmentoSnapshot
            = new Dictionary<long, List<ElementId>>();

        /// <summary>
        /// Aplica a cor de cada sistema no modelo: para cada tipo de tubo do sistema
        /// cria um PipeType duplicado cujo material aponta para um Material colorido
        /// e troca os tubos desse grupo para o tipo duplicado.
        ///
        /// vistaFiltro (opcional): se nao-nulo, restringe a leitura dos tubos
        /// aos da vista; se a leitura pela vista falhar, le o projeto inteiro.
        /// </summary>
        public static void AplicarPorSistema(
            Document doc, List<SistemaInfo> sistemas, Action<string> onLog = null, View vistaFiltro = null)
        {
            // Grouping reads the pipes once before any change, so the type swaps below do not
            // alter the groups being iterated.
            Dictionary<(ElementId sistema, ElementId tipoOriginal), List<Element>> grupos;
            using (CronometroExport.Medir("agrupar"))
                grupos = _AgruparPorSistemaETipo(doc, vistaFiltro);

            // Preenche o mapa tipo novo → tipo original (para o override pegar a sub-cor certa).
            _mapNovoTipoOriginal.Clear();

            // These caches live for one call only. A key can repeat only when the same
            // SystemTypeId appears in more than one SistemaInfo entry, and then the material and
            // duplicated type from the first entry are reused instead of creating new ones.
            Dictionary<string, ElementId> matPorChave = new Dictionary<string, ElementId>();
            Dictionary<string, ElementId> tipoPorChave2 = new Dictionary<string, ElementId>();

            foreach (SistemaInfo s in sistemas)
            {
                // A system without a chosen colour is skipped entirely, even when its SubTipos
                // carry colours.
                if (s.SystemTypeId == null || s.CorEscolhida == null) continue;
                string sisNome = _SanitizarNome(s.Nome);

                foreach (var kv in grupos)
                {
                    // Every group is scanned for every system, so the cost is systems × groups.
                    // This is fine while the number of groups stays small.
                    if (kv.Key.sistema != s.SystemTypeId) continue;
                    CancelamentoExport.ChecarOuLancar();
                    ElementId tipoOriginalId = kv.Key.tipoOriginal;
                    List<Element> serie = kv.Value;
                    if (serie.Count == 0) continue;

                    PipeType tipoOriginal = doc.GetElement(tipoOriginalId) as PipeType;
                    if (tipoOriginal == null) continue;

                    // Cor base: a escolhida no sistema; se o usuario definiu uma cor por
                    // tipo (SubTipos), essa cor substitui a do sistema para esse tipo.
                    Color corAplicar = s.CorEscolhida;
                    if (s.SubTipos != null)
                    {
                        // When the same type appears twice in SubTipos, only the first entry
                        // counts.
                        SistemaSubTipoInfo st = s.SubTipos.FirstOrDefault(x => x.TipoId == tipoOriginalId);
                        if (st != null && st.CorEscolhida != null) corAplicar = st.CorEscolhida;
                    }

                    // Material/tipo sao cacheados por chave (Id do sistema + Id do tipo original)
                    // dentro desta chamada.
                    string chave = $"{Autodesk.Revit.DB.ElementIdCompat.ValorId(s.SystemTypeId)}|{Autodesk.Revit.DB.ElementIdCompat.ValorId(tipoOriginalId)}";
                    ElementId novoMatId;
                    if (!matPorChave.TryGetValue(chave, out novoMatId))
                    {
                        // Six hex characters of a Guid, e.g. "3f9a1c", give 16^6 ≈ 16.7 million
                        // values. That keeps names short but does not guarantee they are unique.
                        string guidMat = Guid.NewGuid().ToString("N").Substring(0, 6);  // curto
                        using (CronometroExport.Medir("troca_cor"))
                            novoMatId = _CriarMaterial(doc, "ARTEMIS_IFC_" + sisNome + "_" + guidMat, corAplicar);
                        matPorChave[chave] = novoMatId;
                    }

                    ElementId novoTipoId;
                    if (!tipoPorChave2.TryGetValue(chave, out novoTipoId))
                    {
                        string guidTipo = Guid.NewGuid().ToString("N").Substring(0, 6);  // curto
                        string srcNome = _SanitizarNome(tipoOriginal.Name);
                        PipeType novoTipo;
                        using (CronometroExport.Medir("troca_cor"))
                        {
                            try
                            {
                                novoTipo = tipoOriginal.Duplicate("ARTEMIS_IFC_" + sisNome + "_" + srcNome + "_" + guidTipo) as PipeType;
                            }
                            catch (Exception ex)
                            {
                                if (onLog != null) onLog($"[Colorizador] Falha ao duplicar '{tipoOriginal.Name}' para '{s.Nome}': {ex.Message}");
                                // When duplication fails, the material made above is already in
                                // the document and cached under this key, so a later entry with
                                // the same key reuses it and tries the duplicate again. The pipes
                                // of this group keep their type.
                                continue;
                            }
                            // A null result from Duplicate skips the group quietly, with no log
                            // line.
                            if (novoTipo == null) continue;
                            _AssociarMaterial(novoTipo, novoMatId);
                        }
                        novoTipoId = novoTipo.Id;
                        tipoPorChave2[chave] = novoTipoId;
                        // The key is the numeric Id of the new type; the overrides look it up
                        // later to find the original type.
                        _mapNovoTipoOriginal[Autodesk.Revit.DB.ElementIdCompat.ValorId(novoTipoId)] = (s.SystemTypeId, tipoOriginalId);
                    }

                    using (CronometroExport.Medir("troca_tipo"))
                        _TrocarTipoDosTubos(doc, serie, novoTipoId, null, onLog);

                    if (onLog != null) onLog($"[Colorizador] '{s.Nome}' ({tipoOriginal.Name}): {serie.Count} tubos");
                    _PumpUI();
                }
            }
        }

        private static void _PumpUI()
        {
            try
            {
                var disp = System.Windows.Application.Current?.Dispatcher;
                // Invoking an empty action at Background priority returns only after the
                // dispatcher has handled pending work of higher priority, which lets the window
                // repaint between groups. With no WPF application, Current is null and nothing
                // happens.
                if (disp != null) disp.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch { }
        }

        /// <summary>
        /// Aplica a cor de cada tipo de tubo em cima do modelo: duplica o tipo,
        /// associa um Material com a cor, e troca todos os tubos do tipo.
        ///
        /// vistaFiltro (opcional): se nao-nulo, restringe a leitura dos
        /// tubos aos da vista; sem ele, le todos os tubos do projeto.
        /// </summary>
        public static void AplicarPorFamilia(
            Document doc, List<TipoTuboInfo> tipos, Action<string> onLog = null, View vistaFiltro = null)
        {
            // Agrupa todos os tubos por tipo.
            Dictionary<ElementId, List<Element>> grupos;
            using (CronometroExport.Medir("agrupar"))
                grupos = _AgruparTubosPorTipo(doc, vistaFiltro);

            foreach (TipoTuboInfo ti in tipos)
            {
                if (ti.TipoId == null) continue;
                // A type with no pipes in the read, or only in another view when filtered, is
                // skipped without a log line.
                if (!grupos.TryGetValue(ti.TipoId, out List<Element> serie)) continue;
                if (serie.Count == 0) continue;

                CancelamentoExport.ChecarOuLancar();
                PipeType tipoOriginal = doc.GetElement(ti.TipoId) as PipeType;
                if (tipoOriginal == null) continue;

                string tipoNome = _SanitizarNome(ti.Nome);
                string guid = Guid.NewGuid().ToString("N").Substring(0, 6);  // curto
                PipeType novoTipo;
                using (CronometroExport.Medir("troca_cor"))
                {
                    // The material is created before the duplicate is attempted, so when Duplicate
                    // throws the material stays in the document unused.
                    ElementId matId = _CriarMaterial(doc, "ARTEMIS_IFC_" + tipoNome + "_" + guid, ti.CorEscolhida);

                    try
                    {
                        novoTipo = tipoOriginal.Duplicate("ARTEMIS_IFC_" + tipoNome + "_" + guid) as PipeType;
                    }
                    catch (Exception ex)
                    {
                        if (onLog != null) onLog("[Colorizador] Falha ao duplicar tipo '"
                                                 + ti.Nome + "': " + ex.Message);
                        continue;
                    }
                    // A null result leaves the material created above unused, and the pipes stay
                    // on the original type.
                    if (novoTipo == null) continue;

                    _AssociarMaterial(novoTipo, matId);
                }

                using (CronometroExport.Medir("troca_tipo"))
                    _TrocarTipoDosTubos(doc, serie, novoTipo.Id, null, onLog);

                if (onLog != null) onLog($"[Colorizador] Tipo '{ti.Nome}': {serie.Count} tubos -> {novoTipo.Name}");
            }
        }

        /// <summary>
        /// Aplica uma cor por segmento: para cada tipo de tubo do segmento clona o tipo,
        /// associa um material (um por segmento) com a cor escolhida e troca os tubos
        /// para o tipo clonado, regravando o segmento nos tubos quando necessario.
        /// </summary>
        public static void AplicarPorSegmento(
            Document doc, List<SegmentoTuboInfo> segmentos, Action<string> onLog = null, View vistaFiltro = null)
        {
            if (doc == null || segmentos == null) return;

            Dictionary<(ElementId segmento, ElementId tipoOriginal), List<Element>> grupos;
            using (CronometroExport.Medir("agrupar"))
                grupos = _AgruparPorSegmentoETipo(doc, vistaFiltro);

            // Snapshot segmento -> tubos desse segmento, capturado antes da troca de tipo.
            // Usado depois em AplicarOverridesNaVistaPorSegmento.
            _tubosPorSegmentoSnapshot.Clear();
            // The snapshot is taken before any type change, keyed by the segment's numeric Id, and
            // merges the pipes of every type in that segment into one list. Clearing it first
            // means segments from an earlier call never leak into this one.
            foreach (var kv in grupos)
            {
                long segLong = Autodesk.Revit.DB.ElementIdCompat.ValorId(kv.Key.segmento);
                List<ElementId> ids;
                if (!_tubosPorSegmentoSnapshot.TryGetValue(segLong, out ids))
                {
                    ids = new List<ElementId>();
                    _tubosPorSegmentoSnapshot[segLong] = ids;
                }
                foreach (Element t in kv.Value)
                    ids.Add(t.Id);
            }

            foreach (SegmentoTuboInfo s in segmentos)
            {
                // Entries with a missing segment or no colour are skipped before any material is
                // created.
                if (s.SegmentoId == null || s.SegmentoId == ElementId.InvalidElementId || s.CorEscolhida == null) continue;
                string segNome = _SanitizarNome(s.Nome);

                // One material is shared by every type in the segment. It is created lazily with
                // the first non-empty group, so a segment with no pipes creates none. Its name
                // takes the guid of that first group.
                ElementId matNovo = ElementId.InvalidElementId;

                foreach (var kv in grupos)
                {
                    if (kv.Key.segmento != s.SegmentoId) continue;
                    CancelamentoExport.ChecarOuLancar();
                    ElementId tipoOriginalId = kv.Key.tipoOriginal;
                    List<Element> serie = kv.Value;
                    if (serie.Count == 0) continue;

                    PipeType tipoOriginal = doc.GetElement(tipoOriginalId) as PipeType;
                    if (tipoOriginal == null) continue;

                    // A new suffix for every group keeps duplicate names apart even when two
                    // sanitized names collide after the 40-character cut.
                    string guidTipo = Guid.NewGuid().ToString("N").Substring(0, 6);
                    PipeType novoTipo;
                    using (CronometroExport.Medir("troca_cor"))
                    {
                        if (matNovo == ElementId.InvalidElementId)
                        {
                            matNovo = _CriarMaterial(doc, "ARTEMIS_IFC_SEG_" + segNome + "_" + guidTipo, s.CorEscolhida);
                        }

                        try
                        {
                            novoTipo = tipoOriginal.Duplicate("ARTEMIS_IFC_SEG_" + segNome + "_" + _SanitizarNome(tipoOriginal.Name) + "_" + guidTipo) as PipeType;
                        }
                        catch (Exception ex)
                        {
                            if (onLog != null) onLog($"[Colorizador] Falha ao duplicar '{tipoOriginal.Name}' para o segmento '{s.Nome}': {ex.Message}");
                            continue;
                        }
                        if (novoTipo == null) continue;

                        _AssociarMaterial(novoTipo, matNovo);
                    }

                    // This counts pipes whose segment was actually rewritten, not pipes whose type
                    // changed.
                    int reverInglorio = 0;
                    using (CronometroExport.Medir("troca_tipo"))
                        reverInglorio = _TrocarTipoDosTubos(doc, serie, novoTipo.Id, s.SegmentoId, onLog);

                    if (onLog != null) onLog($"[Colorizador] '{s.Nome}' ({tipoOriginal.Name}): {serie.Count} tubos" + (reverInglorio > 0 ? $" (segmento regravado em {reverInglorio})" : ""));
                    _PumpUI();
                }
            }
        }

        /// <summary>
        /// Troca todos os tubos para novoTipoId. Tenta primeiro uma unica chamada em lote
        /// (Element.ChangeTypeId com a lista inteira); se ela for recusada, troca tubo a tubo.
        /// Se segmentoParaForcar for informado, regrava o segmento em cada tubo.
        /// Retorna quantos tubos tiveram o segmento regravado.
        /// </summary>
        private static int _TrocarTipoDosTubos(
            Document doc, List<Element> tubos, ElementId novoTipoId,
            ElementId segmentoParaForcar, Action<string> onLog)
        {
            int versegmento = 0;

            // The whole list goes to one ChangeTypeId call first. Only if that call throws does
            // the loop below retry each pipe on its own.
            bool lote_ok = false;
            {
                try
                {
                    var idsTubos = new List<ElementId>(tubos.Count);
                    foreach (Element t in tubos)
                        idsTubos.Add(t.Id);

                    Autodesk.Revit.DB.Element.ChangeTypeId(doc, idsTubos, novoTipoId);

                    lote_ok = true;
                }
                catch (Exception eLote)
                {
                    if (onLog != null) onLog("[Colorizador] Troca em lote recusada (" + eLote.Message + ") - trocando tubo a tubo.");
                }
            }

            if (lote_ok)
            {
                // After a successful batch every pipe is counted as swapped. Segment rewrite
                // failures below do not reduce that count.
                CronometroExport.Contar("tubos_trocados", tubos.Count);

                // The segment is rewritten only after the batch type change, so the value written
                // here is the last one applied to each pipe.
                if (segmentoParaForcar != null)
                {
                    foreach (Element t in tubos)
                    {
                        try
                        {
                            if (_ForcarSegmento(t, segmentoParaForcar)) versegmento++;
                        }
                        catch (Exception ex)
                        {
                            if (onLog != null) onLog($"[Colorizador] Swap falhou tubo {t.Id}: {ex.Message}");
                        }
                    }
                }
                return versegmento;
            }

            int trocados = 0;

            foreach (Element t in tubos)
            {
                try
                {
                    // A pipe that refuses the type is logged and skipped; the rest of the list
                    // continues.
                    t.ChangeTypeId(novoTipoId);
                    trocados++;

                    // The segment is forced only when that pipe's type change succeeded, because
                    // the exception skips this line.
                    if (segmentoParaForcar != null && _ForcarSegmento(t, segmentoParaForcar))
                        versegmento++;
                }
                catch (Exception ex)
                {
                    if (onLog != null) onLog($"[Colorizador] Swap falhou tubo {t.Id}: {ex.Message}");
                }
            }
            // Only successful per-pipe swaps are counted here.
            CronometroExport.Contar("tubos_trocados", trocados);
            return versegmento;
        }

        /// <summary>
        /// Reescreve o parametro de segmento do tubo com o Id do segmento.
        /// Se o tubo ja apontar para o segmento esperado, nao escreve nada.
        /// Retorna true se efetivamente mudou algo.
        /// </summary>
        private static bool _ForcarSegmento(Element tubo, ElementId segmentoEsperado)
        {
            try
            {
                // This cast picks the parameter by a raw integer. A missing, read-only or
                // non-ElementId parameter returns false and leaves the pipe untouched.
                var p = tubo.get_Parameter(((BuiltInParameter)(-1140277L)));
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.ElementId)
                    return false;

                ElementId atual = p.AsElementId();
                // The write is skipped when the pipe already points at the segment, so the
                // returned count includes only pipes that actually changed.
                if (atual != null && atual == segmentoEsperado)
                    return false;

                return(p.Set(segmentoEsperado));
            }
            catch { return false; }
        }

        /// <summary>
        /// Le os tubos do export respeitando a vista quando possivel. Se a leitura pela
        /// vista falhar, cai no projeto inteiro.
        /// Alimenta contadores de diagnostico do cronometro.
        /// </summary>
        private static LeituraTubos _LerTubosDoExport(Document doc, View vista)
        {
            LeituraTubos ler = null;
            if (vista != null)
            {
                // Any failure reading by view counts one fallback and drops to reading the whole
                // project. The caller cannot tell which of the two reads it got.
                try { ler = LeituraTubos.Ler(doc, vista); }
                catch (Exception) { ler = null; CronometroExport.Contar("fallback_projeto_inteiro", 1L); }
            }
            if (ler == null)
                ler = LeituraTubos.Ler(doc, null);

            if (CronometroExport.Ativo)
            {
                CronometroExport.Definir("tubos_vista", ler.Total);
                try
                {
                    // Counting every pipe in the project costs a full collector pass, so it runs
                    // only while the timer is active. With no view, the read total already is the
                    // project count.
                    int projeto = vista == null
                        ? ler.Total
                        : new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PipeCurves).WhereElementIsNotElementType().GetElementCount();
                    CronometroExport.Definir("tubos_projeto", projeto);
                }
                catch { }
            }
            return ler;
        }

        /// <summary>
        /// Agrupa os tubos por tipo de sistema + tipo do tubo. Tubos sem sistema
        /// ou sem tipo sao ignorados.
        /// </summary>
        private static Dictionary<(ElementId sistema, ElementId tipoOriginal), List<Element>> _AgruparPorSistemaETipo(
            Document doc, View vista)
        {
            var grupos = new Dictionary<(ElementId, ElementId), List<Element>>();
            foreach (var tubo in _LerTubosDoExport(doc, vista).Tubos)
            {
                try
                {
                    ElementId sis = tubo.SistemaTipoId;
                    // Pipes with no system type or no pipe type are dropped here, so they never
                    // change type.
                    if (sis == null || sis == ElementId.InvalidElementId) continue;
                    ElementId ty = tubo.TipoId;
                    if (ty == null || ty == ElementId.InvalidElementId) continue;

                    var key = (sis, ty);
                    if (!grupos.TryGetValue(key, out var lista)) { lista = new List<Element>(); grupos[key] = lista; }
                    lista.Add(tubo.Elemento);
                }
                catch { }
            }
            return grupos;
        }

        /// <summary>
        /// Agrupa os tubos por segmento + tipo do tubo. Tubos sem segmento
        /// ou sem tipo sao ignorados.
        /// </summary>
        private static Dictionary<(ElementId segmento, ElementId tipoOriginal), List<Element>> _AgruparPorSegmentoETipo(
            Document doc, View vista)
        {
            var grupos = new Dictionary<(ElementId, ElementId), List<Element>>();
            foreach (var tubo in _LerTubosDoExport(doc, vista).Tubos)
            {
                try
                {
                    ElementId seg = tubo.SegmentoId;
                    if (seg == null || seg == ElementId.InvalidElementId) continue;
                    ElementId ty = tubo.TipoId;
                    if (ty == null || ty == ElementId.InvalidElementId) continue;

                    var key = (seg, ty);
                    if (!grupos.TryGetValue(key, out var lista)) { lista = new List<Element>(); grupos[key] = lista; }
                    lista.Add(tubo.Elemento);
                }
                catch { }
            }
            return grupos;
        }

        /// <summary>
        /// Agrupa os tubos por tipo de sistema. Tubos sem sistema sao ignorados.
        /// </summary>
        private static Dictionary<ElementId, List<Element>> _AgruparTubosPorSistema(
            Document doc, View vista)
        {
            var grupos = new Dictionary<ElementId, List<Element>>();
            foreach (var tubo in _LerTubosDoExport(doc, vista).Tubos)
            {
                try
                {
                    // Usa SistemaTipoId (tipo do sistema), igual nos demais agrupamentos.
                    ElementId sis = tubo.SistemaTipoId;
                    if (sis == null || sis == ElementId.InvalidElementId) continue;
                    if (!grupos.TryGetValue(sis, out var lista)) { lista = new List<Element>(); grupos[sis] = lista; }
                    lista.Add(tubo.Elemento);
                }
                catch { }
            }
            return grupos;
        }

        /// <summary>
        /// Unlike the other grouping methods, this loop has no try, so an exception from one pipe
        /// ends the whole grouping.
        /// </summary>
        private static Dictionary<ElementId, List<Element>> _AgruparTubosPorTipo(
            Document doc, View vista)
        {
            var grupos = new Dictionary<ElementId, List<Element>>();
            foreach (var tubo in _LerTubosDoExport(doc, vista).Tubos)
            {
                ElementId ty = tubo.TipoId;
                if (ty == null || ty == ElementId.InvalidElementId) continue;
                if (!grupos.TryGetValue(ty, out var lista)) { lista = new List<Element>(); grupos[ty] = lista; }
                lista.Add(tubo.Elemento);
            }
            return grupos;
        }

        private static ElementId _CriarMaterial(Document doc, string nome, Color cor)
        {
            ElementId matId = Material.Create(doc, nome);
            var mat = doc.GetElement(matId) as Material;
            if (mat != null && cor != null)
            {
                try
                {
                    // The colour is copied into a new Color. A failing setter leaves the material
                    // with its default look, but it is still returned.
                    mat.Color = new Color(cor.Red, cor.Green, cor.Blue);
                    mat.Transparency = 0;
                    mat.Shininess = 64;
                }
                catch { }
            }
            return matId;
        }

        private static void _AssociarMaterial(PipeType tipo, ElementId matId)
        {
            // With no valid material there is nothing to point at, so the type keeps the
            // original's materials.
            if (tipo == null || matId == null || matId == ElementId.InvalidElementId) return;

            // 1) Parametro de material do tipo.
            try
            {
                // The parameter is picked by casting a raw integer to BuiltInParameter. When the
                // type has no such parameter, the result is null and the step is skipped.
                Parameter matParam = tipo.get_Parameter(((BuiltInParameter)(-1002107L)));
                if (matParam != null && !matParam.IsReadOnly) matParam.Set(matId);
            }
            catch { }

            // 2) Segundo parametro de material (so se guardar ElementId).
            try
            {
                Parameter fabParam = tipo.get_Parameter(((BuiltInParameter)(-1140202L)));
                if (fabParam != null && !fabParam.IsReadOnly && fabParam.StorageType == StorageType.ElementId)
                    fabParam.Set(matId);
            }
            catch { }

            // 3) Regras de roteamento (segmentos) associadas ao tipo.
            try
            {
                // Steps 3 and 4 touch more than the duplicate. Step 3 writes to the element a
                // segment rule points at, not to the duplicated type, so the change is seen
                // wherever that element is used.
                RoutingPreferenceManager rpm = tipo.RoutingPreferenceManager;
                if (rpm != null)
                {
                    int numRules = rpm.GetNumberOfRules(Autodesk.Revit.DB.RoutingPreferenceRuleGroupType.Segments);
                    for (int i = 0; i < numRules; i++)
                    {
                        RoutingPreferenceRule rule = rpm.GetRule(Autodesk.Revit.DB.RoutingPreferenceRuleGroupType.Segments, i);
                        if (rule == null) continue;

                        ElementId regraMatId = rule.MEPPartId;
                        if (regraMatId == null || regraMatId == ElementId.InvalidElementId) continue;

                        Element regraMatElem = tipo.Document.GetElement(regraMatId);
                        if (regraMatElem == null) continue;

                        try
                        {
                            var pMat = regraMatElem.get_Parameter(((BuiltInParameter)(-1002107L)));
                            if (pMat != null && !pMat.IsReadOnly) pMat.Set(matId);
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // 4) Qualquer parametro cujo nome contenha "Material".
            try
            {
                // Any writable ElementId parameter whose name contains "Material", in any case,
                // gets the same Id. This can rewrite parameters already set in steps 1 and 2 with
                // the same value.
                foreach (Parameter p in tipo.Parameters)
                {
                    if (p == null || p.Definition == null) continue;
                    if (p.StorageType != StorageType.ElementId) continue;
                    if (p.IsReadOnly) continue;
                    string nome = p.Definition.Name;
                    if (nome.IndexOf("Material", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    try { p.Set(matId); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Aplica overrides GRAFICOS POR ELEMENTO na vista: para cada tubo de um sistema
        /// com cor definida, faz 'view.SetElementOverrides(elementId, OverrideGraphicSettings)'
        /// com a cor (linha de projecao, superficie e corte) e preenchimento solido.
        /// Considera so os tubos da vista.
        /// </summary>
        public static void AplicarOverridesNaVistaPorSistema(
            Document doc, View vista, List<SistemaInfo> sistemas, Action<string> onLog = null)
        {
            // Missing arguments return quietly and nothing is logged.
            if (doc == null || vista == null || sistemas == null) return;

            ElementId solidFillPatternId = _ResolverSolidFillId(doc);
            var grupos = _AgruparPorSistemaETipo(doc, vista);

            foreach (SistemaInfo s in sistemas)
            {
                if (s.SystemTypeId == null || s.CorEscolhida == null) continue;
                foreach (var kv in grupos)
                {
                    if (kv.Key.sistema != s.SystemTypeId) continue;

                    // Se o tipo for um duplicado 'ARTEMIS_IFC_*', usa o tipo original para a sub-cor.
                    ElementId tipoParaSub = kv.Key.tipoOriginal;
                    // After AplicarPorSistema the pipes in the view already sit on the duplicated
                    // types, so this key holds a duplicate's Id; the map turns it back into the
                    // original type so the per-type sub-colour is still found. If the map has no
                    // entry (a different call, or a type never duplicated), the key's type is used
                    // as it is.
                    if (_mapNovoTipoOriginal.TryGetValue(Autodesk.Revit.DB.ElementIdCompat.ValorId(kv.Key.tipoOriginal), out var tuplaSis))
                        tipoParaSub = tuplaSis.tipoOriginal;

                    // Cor base do sistema; a sub-cor do tipo substitui so para ele.
                    Color corAplicar = s.CorEscolhida;
                    if (s.SubTipos != null)
                    {
                        SistemaSubTipoInfo st = s.SubTipos.FirstOrDefault(x => x.TipoId == tipoParaSub);
                        if (st != null && st.CorEscolhida != null) corAplicar = st.CorEscolhida;
                    }

                    OverrideGraphicSettings ovr = _CriarOverride(corAplicar, solidFillPatternId);
                    int aplicados = 0;
                    foreach (Element tubo in kv.Value)
                    {
                        // A pipe the view refuses is skipped silently and left out of the count.
                        try { vista.SetElementOverrides(tubo.Id, ovr); aplicados++; }
                        catch { }
                    }
                    if (onLog != null) onLog($"[Colorizador] Override vista '{s.Nome}' / tipoOriginal={tipoParaSub}: {aplicados} tubos");
                }
            }
        }

        /// <summary>
        /// Aplica overrides GRAFICOS POR ELEMENTO na vista: para cada tubo do tipo
        /// (buscado na vista), pinta a cor escolhida para esse tipo.
        /// </summary>
        public static void AplicarOverridesNaVistaPorFamilia(
            Document doc, View vista, List<TipoTuboInfo> tipos, Action<string> onLog = null)
        {
            if (doc == null || vista == null || tipos == null) return;

            ElementId solidFillPatternId = _ResolverSolidFillId(doc);
            var grupos = _AgruparTubosPorTipo(doc, vista);

            foreach (TipoTuboInfo ti in tipos)
            {
                if (ti.TipoId == null || ti.CorEscolhida == null) continue;
                if (!grupos.TryGetValue(ti.TipoId, out var lista)) continue;

                OverrideGraphicSettings ovr = _CriarOverride(ti.CorEscolhida, solidFillPatternId);
                int aplicados = 0;
                foreach (Element tubo in lista)
                {
                    try { vista.SetElementOverrides(tubo.Id, ovr); aplicados++; }
                    catch { }
                }
                if (onLog != null) onLog($"[Colorizador] Override vista tipo '{ti.Nome}': {aplicados} tubos");
            }
        }

        /// <summary>
        /// Aplica overrides GRAFICOS POR ELEMENTO na vista, por SEGMENTO: para cada tubo do
        /// segmento, pinta a cor escolhida. Usa o snapshot de AplicarPorSegmento quando houver.
        /// </summary>
        public static void AplicarOverridesNaVistaPorSegmento(
            Document doc, View vista, List<SegmentoTuboInfo> segmentos, Action<string> onLog = null)
        {
            if (doc == null || vista == null || segmentos == null) return;

            ElementId solidFillPatternId = _ResolverSolidFillId(doc);

            foreach (SegmentoTuboInfo s in segmentos)
            {
                if (s.SegmentoId == null || s.SegmentoId == ElementId.InvalidElementId || s.CorEscolhida == null) continue;

                List<ElementId> candidatos;
                // The snapshot is static and outlives the call, so when it holds this segment it
                // is used even if it was taken with a different view filter than this vista. Only
                // a segment missing from it causes a fresh read of the view.
                if (!_tubosPorSegmentoSnapshot.TryGetValue(Autodesk.Revit.DB.ElementIdCompat.ValorId(s.SegmentoId), out candidatos))
                {
                    // Fallback para caso chamem override sem ter chamado AplicarPorSegmento.
                    candidatos = new List<ElementId>();
                    foreach (var kv in _AgruparPorSegmentoETipo(doc, vista))
                    {
                        if (kv.Key.segmento != s.SegmentoId) continue;
                        foreach (Element el in kv.Value) candidatos.Add(el.Id);
                    }
                }

                OverrideGraphicSettings ovr = _CriarOverride(s.CorEscolhida, solidFillPatternId);
                int aplicados = 0;
                foreach (var id in candidatos)
                {
                    try { vista.SetElementOverrides(id, ovr); aplicados++; }
                    catch { }
                }
                if (onLog != null) onLog($"[Colorizador] Override vista segmento '{s.Nome}': {aplicados} tubos");
            }
        }

        /// <summary>
        /// Each setter has its own try, so one refusal does not stop the others. Without a solid
        /// fill pattern, only the colours are set.
        /// </summary>
        private static OverrideGraphicSettings _CriarOverride(Color cor, ElementId solidFillId)
        {
            var ovr = new OverrideGraphicSettings();
            try { ovr.SetProjectionLineColor(cor); } catch { }
            try { ovr.SetSurfaceForegroundPatternColor(cor); } catch { }
            try { ovr.SetCutForegroundPatternColor(cor); } catch { }
            if (solidFillId != null && solidFillId != ElementId.InvalidElementId)
            {
                try { ovr.SetSurfaceForegroundPatternId(solidFillId); } catch { }
                try { ovr.SetCutForegroundPatternId(solidFillId); } catch { }
                try { ovr.SetSurfaceForegroundPatternVisible(true); } catch { }
                try { ovr.SetCutForegroundPatternVisible(true); } catch { }
            }
            return ovr;
        }

        private static ElementId _ResolverSolidFillId(Document doc)
        {
            try
            {
                var fps = new FilteredElementCollector(doc)
                    .OfClass(typeof(FillPatternElement));
                foreach (FillPatternElement fpe in fps)
                {
                    var fp = fpe.GetFillPattern();
                    // The first solid fill pattern found wins. With none, InvalidElementId is
                    // returned and overrides get colours only.
                    if (fp != null && fp.IsSolidFill)
                        return fpe.Id;
                }
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        private static string _SanitizarNome(string nome)
        {
            // The fallback is "Sistema" for type and segment names too. For example, "Agua:
            // Fria/Quente" becomes "Agua FriaQuente". Anything longer than 40 characters is cut to
            // 40.
            if (string.IsNullOrEmpty(nome)) return "Sistema";
            char[] invalid = { ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~', '\"', '\\', '/', '\n', '\r', '\t' };
            string limpo = new string(nome.Where(c => !invalid.Contains(c)).ToArray()).Trim();
            if (limpo.Length > 40) limpo = limpo.Substring(0, 40);
            return string.IsNullOrEmpty(limpo) ? "Sistema" : limpo;
        }
    }
}
