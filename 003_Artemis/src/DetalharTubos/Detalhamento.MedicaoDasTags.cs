/*
 * Measures every tag symbol against every pipe type by placing temporary tags inside a transaction
 * that is always rolled back at its end, so the model is left as it was while the in-memory
 * measurements survive. MedirTagSizes first collects the symbols and one representative pipe per
 * type. If the batch store and its setting are on, it tags pending pairs in lightweight views and
 * then in the real view, regenerating once per pass. A per-pair loop then reuses stored batch
 * measurements, or measures candidate pipes one at a time and stores new results. The results land
 * in _cacheDimMedido, keyed by symbol id and then type id, and ObterDimensoesMedidas reads them
 * back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.UI;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Fills _cacheDimMedido[symbolId][typeId] with (width, height, dx, dy): the tag's
        /// bounding-box size in the UV plane and the offset of the box centre from the tag head.
        /// ObterDimensoesMedidas finds nothing for a pair until this has run for it.
        /// </summary>
        private void MedirTagSizes(System.Collections.Generic.List<Autodesk.Revit.DB.Element> tubos)
        {
            // The cache is emptied before the three preparation calls, which run in this order
            // ahead of symbol gathering, so a pair only has a value if those calls or this run put
            // it there.
            _cacheDimMedido.Clear();
            HerdarMedidasDaVistaTubo();
            ResetGiroTubo();
            // Distinct non-null symbols from the pipe models come first; the arrow symbols in
            // _symsFlechaTubo are appended only when absent, so each symbol is measured once.
            List<Autodesk.Revit.DB.FamilySymbol> simbolos = TodosOsSimbolosDosModelosTubo()
                .Where(sc => sc?.Sym != null)
                .Select(sc => sc.Sym)
                .Distinct()
                .ToList();
            foreach (Detalhamento.SymClass sc in _symsFlechaTubo)
            {
                if (sc?.Sym != null && !simbolos.Contains(sc.Sym))
                    simbolos.Add(sc.Sym);
            }
            // The dependent-symbol preparation runs even when the list is empty, and the method
            // returns right after it in that case, skipping all timing, logging and the
            // transaction.
            PrepararSimbolosDependentesTubo(simbolos);
            if (simbolos.Count == 0) return;

            ZerarMedidaDeitadaTubo();
            Stopwatch cronometro = Stopwatch.StartNew();
            Dictionary<long, Autodesk.Revit.DB.Element> representantes = RepresentantesDaMedidaTubo(tubos);
            long msRepresentantes = cronometro.ElapsedMilliseconds;
            // msClasse is the part of the representative lookup charged to reading the slope
            // class, clamped to 0..msRepresentantes. Example: _semInclinacaoMs 120 and
            // msRepresentantes 80 gives msClasse 80, so the representatives stage is charged 0; a
            // negative _semInclinacaoMs gives 0.
            long msClasse = Math.Max(0L, Math.Min(_semInclinacaoMs, msRepresentantes));
            // Timing is wrapped so that a metrics failure never stops the measuring; the stopwatch
            // restart makes the next stage count from here.
            try
            {
                Artemis.BackEnd.Detalhamento.TempoPorEtapa.Somar("dentro:tubo:M_representantes", msRepresentantes - msClasse);
                if (ClasseInclinacaoLigadaTubo())
                    Artemis.BackEnd.Detalhamento.TempoPorEtapa.Somar("dentro:tubo:M_classe_inclinacao", msClasse);
                cronometro.Restart();
            }
            catch { }

            // Diagnostic only: symbol×type pairs are sorted into four counts for the log line, and
            // nothing here changes what gets measured.
            if (_semInclinacaoTubos > 0)
            {
                try
                {
                    int paresIguais = 0, paresSeparados = 0, paresDaClasseMedidos = 0, paresDaClasseSemTubo = 0;
                    foreach (Autodesk.Revit.DB.FamilySymbol sym in simbolos)
                    {
                        long idSym = IdSymF(sym);
                        bool depende = SimboloDependeDaInclinacaoTubo(idSym);
                        foreach (KeyValuePair<long, Autodesk.Revit.DB.Element> rep in representantes)
                        {
                            bool semValor = Artemis.BackEnd.Detalhamento.ClasseDaInclinacaoTubo.EhSemValor(rep.Key);
                            bool comRestrito = Artemis.BackEnd.Detalhamento.ClasseDaInclinacaoTubo.EhComRestrito(rep.Key);
                            // A symbol that does not depend on slope counts a pair as "equal" only
                            // when the type is neither no-value nor restricted; such pairs with
                            // either flag are not counted anywhere.
                            if (!depende)
                            {
                                if (!semValor && !comRestrito) paresIguais++;
                            }
                            else if (comRestrito)
                            {
                                paresSeparados++;
                            }
                            else if (semValor)
                            {
                                // For a slope-dependent symbol with a no-value type, ParSeMedeTubo
                                // decides whether the pair is counted as measured or as having no
                                // pipe to receive the tag.
                                if (ParSeMedeTubo(idSym, rep.Key)) paresDaClasseMedidos++;
                                else paresDaClasseSemTubo++;
                            }
                        }
                    }
                    LogTubo("  [TUBO-MEDIDA-CLASSE] (07/11, item 21 conserto 1a + R1) " + _semInclinacaoTubos +
                        " tubo(s) com a inclinacao SEM VALOR (\"Nao calculado\") em " + _semInclinacaoTipos +
                        " tipo(s) | regra do Rui: " +
                        (_passadaSemDoisGruposTubo
                            ? "passada SEM os 2 grupos (sessao) = igual, nao separa"
                            : _modelosIguaisTubo + " modelo(s) iguais Com x Sem, " + _modelosDiferentesTubo + " diferente(s)") +
                        "; simbolos: " + (_simbolosDependentesTubo != null ? _simbolosDependentesTubo.Count : 0) +
                        " separado(s), " + _simbolosIguaisTubo + " igual(is) | pares: " + paresIguais +
                        " iguais (a chave de sempre), " + paresSeparados + " separados com inclinacao (|ci2), " +
                        paresDaClasseMedidos + " da classe medidos (|ci2), " + paresDaClasseSemTubo +
                        " da classe sem tubo que receba (nao medidos) | leitura da classe " + msClasse +
                        " ms | cfg dv_tubo_medida_classe_inclinacao=true");
                }
                catch { }
            }

            // chaveVista is null when the batch store is off; a null key then stops both the
            // batch-time skip at 116 and the storing at 365.
            string chaveVista = Artemis.BackEnd.Detalhamento.MedidasDoLote.Ligado
                ? Artemis.BackEnd.Detalhamento.MedidasDoLote.ChaveDaVista(_view)
                : null;

            // Every tag created below is temporary: the transaction is rolled back at 386, and the
            // cache is only in memory, so it keeps the values.
            using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(_doc, "RaltaTix - Medir tags tubos"))
            {
                t.Start();
                // Maps a pair key to the pipe the batch last tried and whether that attempt closed
                // the pair; the per-pair loop uses it to skip closed pairs and to avoid re-trying
                // the same pipe.
                var tentativasLote = new Dictionary<string, (long IdTubo, bool Fechou)>(StringComparer.Ordinal);
                // The batch path needs both the store switch and the dv_tubo_medida_lote setting
                // (default true).
                if (Artemis.BackEnd.Detalhamento.MedidasDoLote.Ligado &&
                    Artemis.BackEnd.Detalhamento.CfgLeitura.LerBoolCfg("dv_tubo_medida_lote", true))
                {
                    var criadas = new List<(long IdSym, long IdTipo, Autodesk.Revit.DB.Element Tubo, Autodesk.Revit.DB.IndependentTag Tag)>();
                    var falhas = new List<(long IdSym, long IdTipo, long IdTubo, string Motivo)>();
                    var pendentes = new List<(Autodesk.Revit.DB.FamilySymbol Sym, long IdSym, long IdTipo, Autodesk.Revit.DB.Element Tubo, Autodesk.Revit.DB.XYZ Ponto)>();

                    foreach (Autodesk.Revit.DB.FamilySymbol sym in simbolos)
                    {
                        long idSym = Autodesk.Revit.DB.ElementIdCompat.ValorId(sym.Id);
                        // Creates the inner dictionary up front so the writes at 220 and 344 can
                        // index it directly.
                        if (!_cacheDimMedido.ContainsKey(idSym))
                            _cacheDimMedido[idSym] = new Dictionary<long, (double, double, double, double)>();
                        foreach (KeyValuePair<long, Autodesk.Revit.DB.Element> rep in representantes)
                        {
                            long idTipo = rep.Key;
                            // Pairs that are not to be measured, or that are already measured in
                            // this view, are skipped here and again in the per-pair loop.
                            if (!ParSeMedeTubo(idSym, idTipo) || JaMedidoNaVistaTubo(idSym, idTipo)) continue;
                            // The key joins "tubo", the symbol id, the type id, the view key and a
                            // mark from MarcaDaChaveDoPar, which receives whether the symbol
                            // depends on slope, e.g. "tubo|12|34|" + view key + mark.
                            string chaveLote = chaveVista == null ? null :
                                "tubo|" + idSym + "|" + idTipo + "|" + chaveVista +
                                Artemis.BackEnd.Detalhamento.ClasseDaInclinacaoTubo.MarcaDaChaveDoPar(SimboloDependeDaInclinacaoTubo(idSym));
                            object guardada;
                            // A stored object[] means the per-pair loop will reuse it, so no tag
                            // is placed for this pair in the batch.
                            if (chaveLote != null &&
                                Artemis.BackEnd.Detalhamento.MedidasDoLote.TentarObj(chaveLote, out guardada) &&
                                guardada is object[])
                                continue;

                            // Only the first candidate is taken in the batch; later candidates are
                            // tried only by the per-pair loop.
                            Autodesk.Revit.DB.Element candidato = null;
                            foreach (Autodesk.Revit.DB.Element cand in CandidatosDaMedidaTubo(idSym, idTipo, rep.Value))
                            {
                                candidato = cand;
                                break;
                            }
                            if (candidato == null) continue;
                            try
                            {
                                Autodesk.Revit.DB.LocationCurve lc = candidato.Location as Autodesk.Revit.DB.LocationCurve;
                                // A pipe without a LocationCurve is dropped silently and is
                                // neither pending nor a failure.
                                if (lc == null) continue;
                                // The tag point is the curve midpoint: Evaluate with normalized
                                // parameter 0.5.
                                pendentes.Add((sym, idSym, idTipo, candidato, lc.Curve.Evaluate(0.5, true)));
                            }
                            catch (Exception ex)
                            {
                                // Exceptions while reading the location are kept and recorded
                                // after the passes, at 259, through AnotarTentativaDaMedidaTubo.
                                falhas.Add((idSym, idTipo, Autodesk.Revit.DB.ElementIdCompat.ValorId(candidato.Id), MotivoDaFalhaDaMedidaTubo(ex)));
                            }
                        }
                    }

                    int medidas = 0;
                    int regeneracoes = 0;
                    // A null session leaves vistasLeves all null, so pass 0 tags nothing and pass
                    // 1 measures every pending pair in the real view.
                    Artemis.BackEnd.Detalhamento.VistaLeveDeMedida.Sessao sessao =
                        Artemis.BackEnd.Detalhamento.VistaLeveDeMedida.Abrir(_doc, _view, tubos.Count, "tubo");
                    // This array is read by the pendentes index, so it needs one slot per pending
                    // entry, including anything Preparar returns in its place.
                    Autodesk.Revit.DB.View[] vistasLeves = new Autodesk.Revit.DB.View[pendentes.Count];
                    if (sessao != null && pendentes.Count > 0)
                    {
                        var elementos = new List<Autodesk.Revit.DB.Element>(pendentes.Count);
                        var pontos = new List<Autodesk.Revit.DB.XYZ>(pendentes.Count);
                        foreach (var p in pendentes)
                        {
                            elementos.Add(p.Tubo);
                            pontos.Add(p.Ponto);
                        }
                        vistasLeves = sessao.Preparar(elementos, pontos);
                    }
                    // The session is exposed only while the passes run and is cleared in finally
                    // even if a pass throws.
                    _leveMedidaTubo = sessao;
                    try
                    {
                        // Passada 0 mede nas vistas leves; passada 1 mede na vista real o que nao tem
                        // vista leve ou falhou nela.
                        var falhasLeve = new List<int>();
                        for (int passada = 0; passada < 2; passada++)
                        {
                            criadas.Clear();
                            Stopwatch cronoPassada = Stopwatch.StartNew();
                            var indicesCriados = new List<int>();
                            for (int i = 0; i < pendentes.Count; i++)
                            {
                                bool temLeve = vistasLeves[i] != null;
                                // Pass 0 takes only entries with a lightweight view. Pass 1 takes
                                // entries without one plus those listed in falhasLeve. Example:
                                // views [v, null, v] where entry 2 fails in pass 0 means pass 1
                                // handles entries 1 and 2.
                                bool pular = passada == 0 ? !temLeve : temLeve && !falhasLeve.Contains(i);
                                if (pular) continue;
                                var p = pendentes[i];
                                Autodesk.Revit.DB.View vistaTag = passada == 0 ? vistasLeves[i] : _view;
                                try
                                {
                                    // The tag is created without a leader and with its head at the
                                    // midpoint; the head position is set again after creation.
                                    Autodesk.Revit.DB.IndependentTag tag = Autodesk.Revit.DB.IndependentTag.Create(
                                        _doc, p.Sym.Id, vistaTag.Id, new Autodesk.Revit.DB.Reference(p.Tubo), false,
                                        Autodesk.Revit.DB.TagOrientation.Horizontal, p.Ponto);
                                    try { Artemis.BackEnd.Detalhamento.BatchMetrics.RegistrarTag("Tubos", tag); } catch { }
                                    tag.HasLeader = false;
                                    tag.TagHeadPosition = p.Ponto;
                                    criadas.Add((p.IdSym, p.IdTipo, p.Tubo, tag));
                                    indicesCriados.Add(i);
                                }
                                catch (Exception ex)
                                {
                                    // A creation failure in pass 0 is only queued for pass 1; in
                                    // pass 1 it becomes a final failure.
                                    if (passada == 0)
                                        falhasLeve.Add(i);
                                    else
                                        falhas.Add((p.IdSym, p.IdTipo, Autodesk.Revit.DB.ElementIdCompat.ValorId(p.Tubo.Id), MotivoDaFalhaDaMedidaTubo(ex)));
                                }
                            }
                            // One Regenerate per pass serves all tags created in that pass, making
                            // their bounding boxes readable without regenerating per tag.
                            if (criadas.Count > 0)
                            {
                                _doc.Regenerate();
                                regeneracoes++;
                                if (passada == 1)
                                    Artemis.BackEnd.Detalhamento.VistaLeveDeMedida.AnotarRegeneracao(_view, cronoPassada.ElapsedMilliseconds);
                                int medidasPassada = 0;
                                for (int i = 0; i < criadas.Count; i++)
                                {
                                    var c = criadas[i];
                                    string motivo = null;
                                    try
                                    {
                                        // Example: a box spanning U 2..6 and V 1..2 with the head
                                        // at (3, 1.5) gives width 4, height 1, dx 1 and dy 0,
                                        // before DesgirarMedidaDoEt05Tubo may adjust all four by
                                        // ref.
                                        Autodesk.Revit.DB.BoundingBoxXYZ bb = c.Tag.get_BoundingBox(VistaDaTagMedidaTubo(c.Tag));
                                        if (bb != null)
                                        {
                                            var uv = BbParaUv(bb);
                                            if (uv.HasValue)
                                            {
                                                double largura = uv.Value.Item3 - uv.Value.Item1;
                                                double altura = uv.Value.Item4 - uv.Value.Item2;
                                                double cabU, cabV;
                                                UvDePt(c.Tag.TagHeadPosition, out cabU, out cabV);
                                                double dx = (uv.Value.Item1 + uv.Value.Item3) / 2d - cabU;
                                                double dy = (uv.Value.Item2 + uv.Value.Item4) / 2d - cabV;
                                                DesgirarMedidaDoEt05Tubo(c.Tag, c.Tubo, c.IdSym, c.IdTipo, ref largura, ref altura, ref dx, ref dy);
                                                _cacheDimMedido[c.IdSym][c.IdTipo] = (largura, altura, dx, dy);
                                                medidas++;
                                                medidasPassada++;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        motivo = MotivoDaFalhaDaMedidaTubo(ex);
                                    }
                                    Dictionary<long, (double, double, double, double)> porTipo;
                                    // Success is judged by the cache holding the pair, so in pass
                                    // 0 a missing box, no UV or an exception sends the pair on to
                                    // the real view instead of recording it.
                                    bool medido = _cacheDimMedido.TryGetValue(c.IdSym, out porTipo) && porTipo.ContainsKey(c.IdTipo);
                                    if (passada == 0 && !medido)
                                    {
                                        // criadas and indicesCriados are appended together, so
                                        // index i maps a created tag back to its pendentes index.
                                        falhasLeve.Add(indicesCriados[i]);
                                    }
                                    else
                                    {
                                        long idTubo = Autodesk.Revit.DB.ElementIdCompat.ValorId(c.Tubo.Id);
                                        // Only pairs that were finally measured, or that were
                                        // tried in the real view, are recorded, and their outcome
                                        // is kept for the per-pair loop.
                                        bool fechou = AnotarTentativaDaMedidaTubo(c.IdSym, c.IdTipo, idTubo, motivo);
                                        tentativasLote[ChaveMedidaTubo(c.IdSym, c.IdTipo)] = (idTubo, fechou);
                                    }
                                }
                                if (sessao != null)
                                {
                                    if (passada == 0)
                                        sessao.ContarLeve(medidasPassada, cronoPassada.ElapsedMilliseconds);
                                    else
                                        sessao.ContarOriginal(criadas.Count, cronoPassada.ElapsedMilliseconds);
                                }
                            }
                        }
                    }
                    finally
                    {
                        _leveMedidaTubo = null;
                    }
                    if (sessao != null)
                        sessao.Logar();
                    // Location and real-view failures are recorded only now, so they also enter
                    // tentativasLote before the per-pair loop.
                    foreach (var falha in falhas)
                    {
                        bool fechou = AnotarTentativaDaMedidaTubo(falha.IdSym, falha.IdTipo, falha.IdTubo, falha.Motivo);
                        tentativasLote[ChaveMedidaTubo(falha.IdSym, falha.IdTipo)] = (falha.IdTubo, fechou);
                    }
                    Artemis.BackEnd.Detalhamento.MedidaUnicaDaVista.Contar(_view, "tubo", medidas, regeneracoes, cronometro.ElapsedMilliseconds);
                    try
                    {
                        Artemis.BackEnd.Detalhamento.TempoPorEtapa.Somar("dentro:tubo:M_lote", cronometro.ElapsedMilliseconds);
                        cronometro.Restart();
                    }
                    catch { }
                }

                // This loop runs whether or not the batch ran. It reuses stored measurements,
                // measures pairs the batch did not close, and stores new results.
                foreach (Autodesk.Revit.DB.FamilySymbol sym in simbolos)
                {
                    long idSym = Autodesk.Revit.DB.ElementIdCompat.ValorId(sym.Id);
                    if (!_cacheDimMedido.ContainsKey(idSym))
                        _cacheDimMedido[idSym] = new Dictionary<long, (double, double, double, double)>();
                    foreach (KeyValuePair<long, Autodesk.Revit.DB.Element> rep in representantes)
                    {
                        long idTipo = rep.Key;
                        if (!ParSeMedeTubo(idSym, idTipo) || JaMedidoNaVistaTubo(idSym, idTipo)) continue;
                        string chaveLote = chaveVista == null ? null :
                            "tubo|" + idSym + "|" + idTipo + "|" + chaveVista +
                            Artemis.BackEnd.Detalhamento.ClasseDaInclinacaoTubo.MarcaDaChaveDoPar(SimboloDependeDaInclinacaoTubo(idSym));

                        object guardada;
                        if (Artemis.BackEnd.Detalhamento.MedidasDoLote.TentarObj(chaveLote, out guardada))
                        {
                            object[] dados = guardada as object[];
                            if (dados != null)
                            {
                                // Stored values are kept divided by the view scale and multiplied
                                // back here. Example: a stored width of 0.05 with scale 2 yields
                                // 0.1.
                                var medida = ((double, double, double, double))dados[0];
                                double escala = Artemis.BackEnd.Detalhamento.MedidasDoLote.Escala(_view);
                                _cacheDimMedido[idSym][idTipo] = (medida.Item1 * escala, medida.Item2 * escala, medida.Item3 * escala, medida.Item4 * escala);
                                try
                                {
                                    // If the mode map is null, ZerarMedidaDeitadaTubo is called
                                    // before writing; any failure in labelling the mode is ignored
                                    // and the reused measurement stands.
                                    if (_modoMedidaTubo == null)
                                        ZerarMedidaDeitadaTubo();
                                    _modoMedidaTubo[ChaveMedidaTubo(idSym, idTipo)] = dados[1]?.ToString() + " (reaproveitada do lote, D-449)";
                                }
                                catch { }
                                // A reused pair is closed and skips measuring and the storing
                                // block below.
                                FecharParDaMedidaTubo(idSym, idTipo);
                                continue;
                            }
                        }

                        (long IdTubo, bool Fechou) tentativa;
                        bool tentou = tentativasLote.TryGetValue(ChaveMedidaTubo(idSym, idTipo), out tentativa);
                        // Candidates are tried only when the batch did not record a closing
                        // attempt; the pipe the batch already tried is skipped.
                        if (!tentou || !tentativa.Fechou)
                        {
                            foreach (Autodesk.Revit.DB.Element cand in CandidatosDaMedidaTubo(idSym, idTipo, rep.Value))
                            {
                                if (tentou && Autodesk.Revit.DB.ElementIdCompat.ValorId(cand.Id) == tentativa.IdTubo) continue;
                                string motivo = null;
                                try
                                {
                                    Autodesk.Revit.DB.LocationCurve lc = cand.Location as Autodesk.Revit.DB.LocationCurve;
                                    // This continue bypasses AnotarTentativaDaMedidaTubo, so a
                                    // candidate without a LocationCurve leaves no attempt record.
                                    if (lc == null) continue;
                                    Autodesk.Revit.DB.XYZ ponto = lc.Curve.Evaluate(0.5, true);
                                    Autodesk.Revit.DB.IndependentTag tag = Autodesk.Revit.DB.IndependentTag.Create(
                                        _doc, sym.Id, _view.Id, new Autodesk.Revit.DB.Reference(cand), false,
                                        Autodesk.Revit.DB.TagOrientation.Horizontal, ponto);
                                    try { Artemis.BackEnd.Detalhamento.BatchMetrics.RegistrarTag("Tubos", tag); } catch { }
                                    tag.HasLeader = false;
                                    tag.TagHeadPosition = ponto;
                                    Stopwatch cronoRegen = Stopwatch.StartNew();
                                    // Unlike the batch, each candidate costs its own regeneration,
                                    // logged under "tubo (laco)".
                                    _doc.Regenerate();
                                    Artemis.BackEnd.Detalhamento.MedidaUnicaDaVista.Contar(_view, "tubo (laco)", 0, 1, cronoRegen.ElapsedMilliseconds);
                                    Autodesk.Revit.DB.BoundingBoxXYZ bb = tag.get_BoundingBox(_view);
                                    if (bb != null)
                                    {
                                        var uv = BbParaUv(bb);
                                        if (uv.HasValue)
                                        {
                                            double largura = uv.Value.Item3 - uv.Value.Item1;
                                            double altura = uv.Value.Item4 - uv.Value.Item2;
                                            double cabU, cabV;
                                            UvDePt(tag.TagHeadPosition, out cabU, out cabV);
                                            double centroU = (uv.Value.Item1 + uv.Value.Item3) / 2d;
                                            double centroV = (uv.Value.Item2 + uv.Value.Item4) / 2d;
                                            double dx = centroU - cabU;
                                            double dy = centroV - cabV;
                                            DesgirarMedidaDoEt05Tubo(tag, cand, idSym, idTipo, ref largura, ref altura, ref dx, ref dy);
                                            _cacheDimMedido[idSym][idTipo] = (largura, altura, dx, dy);
                                            // The two rotation probes run only when the batch
                                            // store is off.
                                            if (!Artemis.BackEnd.Detalhamento.MedidasDoLote.Ligado)
                                                RegistrarSondaGiro(tag, cand, ponto, largura, altura, dx, dy);
                                            if (!Artemis.BackEnd.Detalhamento.MedidasDoLote.Ligado)
                                                SondaGiroEmOutroTuboDoTipoTubo(sym, idTipo, largura, altura, dx, dy);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    motivo = MotivoDaFalhaDaMedidaTubo(ex);
                                }
                                // A true result from AnotarTentativaDaMedidaTubo ends the search;
                                // false moves on to the next candidate, including after a failure.
                                if (AnotarTentativaDaMedidaTubo(idSym, idTipo, Autodesk.Revit.DB.ElementIdCompat.ValorId(cand.Id), motivo))
                                    break;
                            }
                        }
                        // The pair is closed whatever the outcome, including when no candidate
                        // produced a measurement.
                        FecharParDaMedidaTubo(idSym, idTipo);
                        try
                        {
                            Dictionary<long, (double, double, double, double)> porTipo;
                            string modo = null;
                            // A result is stored only with a key, a cached measurement and a mode
                            // that does not start with MODO_PONTO_TUBO or "SEM MEDIDA"; of those,
                            // only "deitada" and "em pe" modes are saved, divided by the scale to
                            // match the multiply at 294.
                            if (chaveLote != null &&
                                _cacheDimMedido.TryGetValue(idSym, out porTipo) && porTipo.ContainsKey(idTipo) &&
                                _modoMedidaTubo != null &&
                                _modoMedidaTubo.TryGetValue(ChaveMedidaTubo(idSym, idTipo), out modo) && modo != null &&
                                !modo.StartsWith(MODO_PONTO_TUBO) && !modo.StartsWith("SEM MEDIDA"))
                            {
                                if (modo.StartsWith("deitada") || modo.StartsWith("em pe"))
                                {
                                    var medida = porTipo[idTipo];
                                    double escala = Artemis.BackEnd.Detalhamento.MedidasDoLote.Escala(_view);
                                    Artemis.BackEnd.Detalhamento.MedidasDoLote.GuardarObj(chaveLote, new object[]
                                    {
                                        (medida.Item1 / escala, medida.Item2 / escala, medida.Item3 / escala, medida.Item4 / escala),
                                        modo
                                    });
                                }
                            }
                        }
                        catch { }
                    }
                }
                // Rolling back removes every temporary tag created in both the batch and the
                // per-pair loop.
                t.RollBack();
            }

            try
            {
                Artemis.BackEnd.Detalhamento.TempoPorEtapa.Somar("dentro:tubo:M_laco", cronometro.ElapsedMilliseconds);
                cronometro.Restart();
            }
            catch { }
            // These three steps run after the rollback, in this order, and are timed together as
            // M_pos.
            EmprestarMedidaDeitadaTubo();
            LogMedidaDeitadaTubo();
            GuardarMedidasDaVistaTubo();
            try
            {
                Artemis.BackEnd.Detalhamento.TempoPorEtapa.Somar("dentro:tubo:M_pos", cronometro.ElapsedMilliseconds);
            }
            catch { }
        }

        /// <summary>
        /// Returns the cached (width, height, dx, dy) for the symbol and the pipe's measurement
        /// type. It returns null when either argument is null or when the pair was not measured.
        /// The type id comes from TipoDaMedidaDoParTubo so it matches the cache keys.
        /// </summary>
        private (double, double, double, double)? ObterDimensoesMedidas(Autodesk.Revit.DB.FamilySymbol sym, Autodesk.Revit.DB.Element pipe)
        {
            if (sym == null || pipe == null)
                return null;
            long idSym = IdSymF(sym);
            long idTipo = TipoDaMedidaDoParTubo(idSym, pipe);
            Dictionary<long, (double, double, double, double)> porTipo;
            (double, double, double, double) medida;
            if (_cacheDimMedido.TryGetValue(idSym, out porTipo) && porTipo.TryGetValue(idTipo, out medida))
                return medida;
            return null;
        }

        /// <summary>
        /// Feet to millimetres at exactly 304.8 mm per foot; for example, 0.5 ft gives 152.4 mm.
        /// </summary>
        private static double Ft2Mm(double ft)
        {
            return ft * 304.8;
        }

        /// <summary>
        /// Maps a category to a short text label; any category not listed falls back to "fisico".
        /// </summary>
        private static string RotuloDaCategoriaFisica(Autodesk.Revit.DB.BuiltInCategory cat)
        {
            switch (cat)
            {
                case Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves:
                    return "tubo";
                case Autodesk.Revit.DB.BuiltInCategory.OST_PipeFitting:
                    return "conexao";
                case Autodesk.Revit.DB.BuiltInCategory.OST_PipeAccessory:
                    return "acessorio";
                case Autodesk.Revit.DB.BuiltInCategory.OST_PlumbingFixtures:
                    return "PECA HIDRO";
                case Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment:
                    return "equipamento";
                case Autodesk.Revit.DB.BuiltInCategory.OST_DuctCurves:
                    return "duto";
                case Autodesk.Revit.DB.BuiltInCategory.OST_DuctFitting:
                    return "conexao-duto";
                default:
                    return "fisico";
            }
        }

        /// <summary>
        /// True only for plumbing fixtures and mechanical equipment; every other category gives
        /// false.
        /// </summary>
        private static bool CategoriaGrandeParaGeomVisivel(Autodesk.Revit.DB.BuiltInCategory cat)
        {
            return cat == Autodesk.Revit.DB.BuiltInCategory.OST_PlumbingFixtures
                || cat == Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment;
        }
    }
}
