/*
 * Exports a Revit 3D view to a .glb file kept under a byte cap, after colouring pipework by
 * system, by family/type or by individual segment. Each public entry point checks its arguments,
 * colours the model inside a transaction that it always rolls back, and then hands the view to a
 * size loop. The size loop walks a ladder of detail levels, with and without linked models. Within
 * each rung it raises a minimum element volume until the written file fits the cap. The legacy
 * path runs one Revit export per attempt on the calling thread, while the default path runs the
 * same search on a worker thread. Static state (the effective cap, the wrote-this-run flag and the
 * dropped-links flag) is reset at the start of each run and read by the search and by cancel
 * handling.
 */
namespace Artemis.Exportar.Sketchfab
{
    using global::System.Threading.Tasks;

    using Artemis.Exportar.IFCColorido;

    using global::Autodesk.Revit.DB;

    /// <summary>
    /// Orquestra a exportacao da vista 3D para .glb (Gl Transmission Format Binary), formato usado para upload no Sketchfab.
    /// A tubulacao e colorizada por SISTEMA, FAMILIA/TIPO ou SEGMENTO antes do export.
    ///
    /// Teto de tamanho: 100 MiB (ou o teto de teste em GlbOpcoes.MaxBytesTeste).
    /// Marca <see cref="UltimoExportDescartouVinculos"/> quando a busca caiu no ramo degradado de remocao de vinculos.
    ///
    /// Estrategia adaptativa: Fine + Links -> Fine sem Links -> Medium + Links -> ... Dentro de cada estrategia o volume
    /// minimo de elemento sobe passo a passo ate o arquivo caber no teto.
    /// </summary>
    public static class PipelineExportGlb
    {
        // Teto MAXIMO absoluto do .glb entregue: 100 MiB.
        private const long MAX_BYTES = 100L * 1024 * 1024;

        /// <summary>Alvo inferior da faixa ideal: 85 MiB.</summary>
        private const long MIN_BYTES = 85L * 1024 * 1024;

        /// <summary>
        /// Caps the total number of export passes across all strategies of one run, not per
        /// strategy. Both search loops check it before every pass, so a run makes at most 200
        /// passes.
        /// </summary>
        private const int MAX_ITERACOES_ADAPTATIVO = 200;

        /// <summary>
        /// Effective byte cap for the current run. It starts at MAX_BYTES and is overwritten in
        /// _ExportarComAlvoTamanho before any pass, either with the test cap when that is positive
        /// or with MAX_BYTES.
        /// </summary>
        private static long _maxExec = MAX_BYTES;

        /// <summary>
        /// Read-only access to _maxExec, used by both search loops, by _StatusOk and as the limit
        /// handed to GlbWriter.Escrever.
        /// </summary>
        internal static long MaxEfetivo
        {
            get
            {
                return _maxExec;
            }
        }

        /// <summary>True se a ultima execucao caiu no ramo degradado de descarte de vinculos.</summary>
        public static bool UltimoExportDescartouVinculos { get; private set; }

        /// <summary>
        /// Set by _ExecutarPassUnico after each write and by _MarcarGravou, and reset only in
        /// _IniciarExecucao. It decides whether a cancel deletes the output and whether a failed
        /// search still reports success.
        /// </summary>
        private static bool _gravouNestaExecucao;

        /// <summary>Marca que ALGUM caminho desta execucao gravou em disco. So ai um cancelamento precisa apagar o .glb.</summary>
        internal static void _MarcarGravou() => _gravouNestaExecucao = true;

        /// <summary>Inicio da execucao comum aos pontos de entrada: zera a marca de gravacao e abre o diario.</summary>
        private static void _IniciarExecucao(string rotuloDiario)
        {
            // Must be reset before any pass, so that a file left by an earlier run is neither
            // deleted on cancel nor counted as this run's output.
            _gravouNestaExecucao = false;
            CronometroExport.Iniciar(rotuloDiario);
        }

        /// <summary>Cancelamento: o arquivo de saida so e apagado se algo ja gravou nesta execucao.</summary>
        private static void _AoCancelar(string caminhoGlbSaida, System.Action<string> onLog)
        {
            onLog("Exportacao cancelada pelo usuario - revertendo o projeto.");
            // Without a write in this run, any file at the path belongs to an earlier run and is
            // kept.
            if (!_gravouNestaExecucao)
            {
                return;
            }

            // Delete failures are swallowed, so the cancel path still returns false to the caller
            // instead of throwing from inside a catch block.
            try
            {
                if (System.IO.File.Exists(caminhoGlbSaida))
                {
                    System.IO.File.Delete(caminhoGlbSaida);
                }
            }
            catch
            {
            }
        }

        /// <summary>Colorizacao por SISTEMA + export GLB.</summary>
        public static bool ExecutarPorSistema(Document doc, View3D vista3D, System.Collections.Generic.List<SistemaInfo> sistemas, string caminhoGlbSaida, System.Action<string> onLog, bool incluirVinculos = false)
        {
            // A null logger is replaced by a no-op, so every later onLog call, including those
            // made inside the search, can skip null checks.
            if (onLog is null)
            {
                onLog = _ => { };
            }

            if (doc is null)
            {
                throw new System.ArgumentNullException(nameof(doc));
            }

            if (vista3D is null)
            {
                throw new System.ArgumentNullException(nameof(vista3D));
            }

            if (sistemas is null)
            {
                throw new System.ArgumentNullException(nameof(sistemas));
            }

            if (string.IsNullOrWhiteSpace(caminhoGlbSaida))
            {
                throw new System.ArgumentException("caminhoGlbSaida vazio.", nameof(caminhoGlbSaida));
            }

            // The output folder is created before the transaction, so a missing directory cannot
            // fail the first write after the whole colouring has been done.
            _GarantirPasta(caminhoGlbSaida);

            // The transaction only holds temporary colour and detail-level changes. It is never
            // committed, and the finally block rolls it back so the model is left as it was.
            using (var t = new Transaction(doc, "RaltaTix - Exportar GLB (por sistema)"))
            {
                // The diary is opened before Start, so the rollback timing and Encerrar in the
                // finally block always have an open run to report on, even if Start throws.
                _IniciarExecucao("glb/sistema");
                var sucesso = false;
                t.Start();
                try
                {
                    onLog("Aplicando colorizacao por sistema...");
                    // First cancellation checkpoint. A cancel here reaches the handler below
                    // before anything was written, so no file is deleted.
                    CancelamentoExport.ChecarOuLancar();
                    ColorizadorPipes.AplicarPorSistema(doc, sistemas, null, vista3D);

                    using (CronometroExport.Medir("overrides_vista"))
                    {
                        ColorizadorPipes.AplicarOverridesNaVistaPorSistema(doc, vista3D, sistemas, onLog);
                    }

                    using (CronometroExport.Medir("regenerate"))
                    {
                        // Regenerating makes the colour changes and view overrides visible to the
                        // geometry that the first export pass reads.
                        doc.Regenerate();
                    }

                    // sucesso is stored before returning so the finally block can pass the real
                    // outcome to CronometroExport.Encerrar.
                    sucesso = _ExportarComAlvoTamanho(doc, vista3D, caminhoGlbSaida, incluirVinculos, onLog);
                    return sucesso;
                }
                catch (System.OperationCanceledException)
                {
                    // Cancellation can arrive from any pass, including exceptions converted inside
                    // _ExecutarPassUnico. The partial .glb is removed only if this run wrote it.
                    _AoCancelar(caminhoGlbSaida, onLog);
                    return false;
                }
                catch (System.Exception ex)
                {
                    // Any other failure is logged and turned into false, so callers only see
                    // exceptions from the argument checks above.
                    onLog("ERRO na exportacao GLB: " + ex.Message);
                    return false;
                }
                finally
                {
                    using (CronometroExport.Medir("rollback"))
                    {
                        // HasStarted and HasEnded are checked so that rollback is skipped when
                        // Start itself threw or the transaction has already ended.
                        if (t.HasStarted() && !t.HasEnded())
                        {
                            t.RollBack();
                        }
                    }

                    CronometroExport.Encerrar(sucesso);
                }
            }
        }

        /// <summary>Colorizacao por FAMILIA/TIPO + export GLB.</summary>
        public static bool ExecutarPorFamilia(Document doc, View3D vista3D, System.Collections.Generic.List<TipoTuboInfo> tipos, string caminhoGlbSaida, System.Action<string> onLog, bool incluirVinculos = false)
        {
            if (onLog is null)
            {
                onLog = _ => { };
            }

            if (doc is null)
            {
                throw new System.ArgumentNullException(nameof(doc));
            }

            if (vista3D is null)
            {
                throw new System.ArgumentNullException(nameof(vista3D));
            }

            if (tipos is null)
            {
                throw new System.ArgumentNullException(nameof(tipos));
            }

            if (string.IsNullOrWhiteSpace(caminhoGlbSaida))
            {
                throw new System.ArgumentException("caminhoGlbSaida vazio.", nameof(caminhoGlbSaida));
            }

            _GarantirPasta(caminhoGlbSaida);

            // Same flow as the system entry point; only the colouring calls, the transaction name
            // and the diary label differ.
            using (var t = new Transaction(doc, "RaltaTix - Exportar GLB (por familia)"))
            {
                _IniciarExecucao("glb/familia");
                var sucesso = false;
                t.Start();
                try
                {
                    onLog("Aplicando colorizacao por familia/tipo...");
                    CancelamentoExport.ChecarOuLancar();
                    // The document-level colouring receives null as its logger here, while its
                    // view-override step below receives onLog.
                    ColorizadorPipes.AplicarPorFamilia(doc, tipos, null, vista3D);

                    using (CronometroExport.Medir("overrides_vista"))
                    {
                        ColorizadorPipes.AplicarOverridesNaVistaPorFamilia(doc, vista3D, tipos, onLog);
                    }

                    using (CronometroExport.Medir("regenerate"))
                    {
                        doc.Regenerate();
                    }

                    sucesso = _ExportarComAlvoTamanho(doc, vista3D, caminhoGlbSaida, incluirVinculos, onLog);
                    return sucesso;
                }
                catch (System.OperationCanceledException)
                {
                    _AoCancelar(caminhoGlbSaida, onLog);
                    return false;
                }
                catch (System.Exception ex)
                {
                    onLog("ERRO na exportacao GLB: " + ex.Message);
                    return false;
                }
                finally
                {
                    using (CronometroExport.Medir("rollback"))
                    {
                        if (t.HasStarted() && !t.HasEnded())
                        {
                            t.RollBack();
                        }
                    }

                    CronometroExport.Encerrar(sucesso);
                }
            }
        }

        /// <summary>Colorizacao por SEGMENTO INDIVIDUAL de tubo + export GLB: cada segmento recebe sua propria cor.</summary>
        public static bool ExecutarPorSegmento(Document doc, View3D vista3D, System.Collections.Generic.List<SegmentoTuboInfo> segmentos, string caminhoGlbSaida, System.Action<string> onLog, bool incluirVinculos = false)
        {
            if (onLog is null)
            {
                onLog = _ => { };
            }

            if (doc is null)
            {
                throw new System.ArgumentNullException(nameof(doc));
            }

            if (vista3D is null)
            {
                throw new System.ArgumentNullException(nameof(vista3D));
            }

            if (segmentos is null)
            {
                throw new System.ArgumentNullException(nameof(segmentos));
            }

            if (string.IsNullOrWhiteSpace(caminhoGlbSaida))
            {
                throw new System.ArgumentException("caminhoGlbSaida vazio.", nameof(caminhoGlbSaida));
            }

            _GarantirPasta(caminhoGlbSaida);

            // Same flow as the other two entry points, but here the document-level colouring also
            // receives the logger.
            using (var t = new Transaction(doc, "RaltaTix - Exportar GLB (por segmento)"))
            {
                _IniciarExecucao("glb/segmento");
                var sucesso = false;
                t.Start();
                try
                {
                    onLog("Aplicando colorizacao por segmento de tubulacao...");
                    CancelamentoExport.ChecarOuLancar();
                    ColorizadorPipes.AplicarPorSegmento(doc, segmentos, onLog, vista3D);

                    using (CronometroExport.Medir("overrides_vista"))
                    {
                        ColorizadorPipes.AplicarOverridesNaVistaPorSegmento(doc, vista3D, segmentos, onLog);
                    }

                    using (CronometroExport.Medir("regenerate"))
                    {
                        doc.Regenerate();
                    }

                    sucesso = _ExportarComAlvoTamanho(doc, vista3D, caminhoGlbSaida, incluirVinculos, onLog);
                    return sucesso;
                }
                catch (System.OperationCanceledException)
                {
                    _AoCancelar(caminhoGlbSaida, onLog);
                    return false;
                }
                catch (System.Exception ex)
                {
                    onLog("ERRO na exportacao GLB: " + ex.Message);
                    return false;
                }
                finally
                {
                    using (CronometroExport.Medir("rollback"))
                    {
                        if (t.HasStarted() && !t.HasEnded())
                        {
                            t.RollBack();
                        }
                    }

                    CronometroExport.Encerrar(sucesso);
                }
            }
        }

        /// <summary>Laco de tamanho do glb. Caminho LEGADO: um Export do Revit por passada. Caminho padrao: a busca roda em thread de trabalho sobre <c>PassoEmMemoria</c> enquanto o Revit e bombeado por <c>BombaRevit</c>.</summary>
        private static bool _ExportarComAlvoTamanho(Document doc, View3D vista3D, string caminhoGlbSaida, bool incluirVinculos, System.Action<string> onLog)
        {
            // A positive test cap replaces the 100 MiB limit for this run, and zero or a negative
            // value keeps MAX_BYTES. Example: MaxBytesTeste = 10485760 gives a 10 MB cap and
            // triggers the warning below.
            var maxTeste = GlbOpcoes.MaxBytesTeste;
            _maxExec = maxTeste > 0 ? maxTeste : MAX_BYTES;
            var legado = GlbOpcoes.CaminhoLegado;

            // Cronometro: 1 = caminho em memoria, 0 = legado
            CronometroExport.Definir("glb_modo_memoria", !legado ? 1L : 0L);

            if (MaxEfetivo != MAX_BYTES)
            {
                // Uses integer division, so a cap of 15728640 bytes is logged as 15 MB and a cap
                // that is not a whole number of MB is rounded down.
                onLog("[GLB] AVISO (so teste): teto de tamanho = " + (MaxEfetivo / 1048576L) + " MB, nao os 100 MB do Sketchfab.");
            }

            if (legado)
            {
                onLog("[GLB] laco de tamanho: LEGADO (1 Export por pass).");
                return _ExportarComAlvoTamanhoLegado(doc, vista3D, caminhoGlbSaida, incluirVinculos, onLog);
            }

            // Built on the calling thread before the worker starts, so _Buscar only reads the
            // list.
            var estrategias = _Estrategias(incluirVinculos);
            using (var bomba = new BombaRevit(onLog))
            {
                // The executor that _Buscar drives. It receives the pump and the same effective
                // cap that the legacy path uses.
                var passo = new PassoEmMemoria(doc, vista3D, caminhoGlbSaida, incluirVinculos, bomba, MaxEfetivo);
                Task<bool> busca = null;
                try
                {
                    // The search runs on a thread-pool thread, and the worker logs through
                    // bomba.Log rather than calling onLog directly.
                    busca = Task.Run(() => _Buscar(estrategias, passo, incluirVinculos, bomba.Log));
                    bomba.Servir(busca, GlbOpcoes.Bombear);
                    // GetAwaiter().GetResult() rethrows the worker's own exception rather than an
                    // AggregateException, so an OperationCanceledException from a pass still
                    // reaches the entry point's cancel handler.
                    return busca.GetAwaiter().GetResult();
                }
                finally
                {
                    // Runs even when Task.Run or Servir throws, in which case busca may still be
                    // null. The diary report follows so the executor's figures are logged on every
                    // exit.
                    bomba.Encerrar(busca);
                    passo.RelatarDiario(onLog);
                }
            }
        }

        /// <summary>Escada de detail level (Fine + Links -> Fine sem Links -> Medium + Links -> Medium sem Links -> Coarse), mesma ordem do laco legado.</summary>
        private static System.Collections.Generic.List<(string, Autodesk.Revit.DB.ViewDetailLevel, bool)> _Estrategias(bool incluirVinculos)
        {
            // Example: incluirVinculos = true yields five rungs (Fine with links, Fine without,
            // Medium with links, Medium without, Coarse with links). False yields three rungs,
            // Fine, Medium and Coarse, all carrying false.
            var estrategias = new System.Collections.Generic.List<(string, Autodesk.Revit.DB.ViewDetailLevel, bool)>();
            estrategias.Add(("Fine + vinculos", Autodesk.Revit.DB.ViewDetailLevel.Fine, incluirVinculos));
            if (incluirVinculos)
            {
                estrategias.Add(("Fine sem vinculos", Autodesk.Revit.DB.ViewDetailLevel.Fine, false));
            }

            estrategias.Add(("Medium + vinculos", Autodesk.Revit.DB.ViewDetailLevel.Medium, incluirVinculos));
            if (incluirVinculos)
            {
                estrategias.Add(("Medium sem vinculos", Autodesk.Revit.DB.ViewDetailLevel.Medium, false));
            }

            // Coarse has no links-free fallback rung; it keeps the caller's flag.
            estrategias.Add(("Coarse", Autodesk.Revit.DB.ViewDetailLevel.Coarse, incluirVinculos));
            return estrategias;
        }

        /// <summary>Caminho LEGADO (um Export do Revit por passada): mede o tamanho real do arquivo gravado a cada tentativa.</summary>
        private static bool _ExportarComAlvoTamanhoLegado(Document doc, View3D vista3D, string caminhoGlbSaida, bool incluirVinculos, System.Action<string> onLog)
        {
            // Preserva o DetailLevel da vista pra restaurar no final
            Autodesk.Revit.DB.ViewDetailLevel detailLevelOriginal;
            // If reading the current level fails, Medium is the level restored on exit.
            try
            {
                detailLevelOriginal = vista3D.DetailLevel;
            }
            catch
            {
                detailLevelOriginal = Autodesk.Revit.DB.ViewDetailLevel.Medium;
            }

            // Same ladder as _Estrategias, but with named tuple fields that the loop below reads.
            var estrategias = new System.Collections.Generic.List<(string Descricao, Autodesk.Revit.DB.ViewDetailLevel Nivel, bool IncluirVinculos)>();
            estrategias.Add(("Fine + vinculos", Autodesk.Revit.DB.ViewDetailLevel.Fine, incluirVinculos));
            if (incluirVinculos)
            {
                estrategias.Add(("Fine sem vinculos", Autodesk.Revit.DB.ViewDetailLevel.Fine, false));
            }

            estrategias.Add(("Medium + vinculos", Autodesk.Revit.DB.ViewDetailLevel.Medium, incluirVinculos));
            if (incluirVinculos)
            {
                estrategias.Add(("Medium sem vinculos", Autodesk.Revit.DB.ViewDetailLevel.Medium, false));
            }

            estrategias.Add(("Coarse", Autodesk.Revit.DB.ViewDetailLevel.Coarse, incluirVinculos));

            // Reset before the first pass so that a value from a previous run never survives into
            // this one.
            UltimoExportDescartouVinculos = false;
            var idxEstrategia = 0;
            var totalIter = 0;

            while (idxEstrategia < estrategias.Count && totalIter < MAX_ITERACOES_ADAPTATIVO)
            {
                var est = estrategias[idxEstrategia];
                onLog("");
                onLog("=== Estrategia " + (idxEstrategia + 1) + "/" + estrategias.Count + ": " + est.Descricao + " ===");

                // The level is applied on the view and regenerated before the pass, so the export
                // for this rung sees the requested level.
                _AplicarNivelDetalhe(doc, vista3D, est.Nivel);

                // Each rung restarts the volume threshold at zero, so its first pass filters
                // nothing by volume.
                var volMin = 0.0;

                var tamanho = _ExecutarPassUnico(doc, vista3D, caminhoGlbSaida, est.Nivel, est.IncluirVinculos, volMin, ++totalIter, onLog);

                // A size of 0 means the pass failed, so it is excluded here even though 0 is under
                // the cap.
                if (tamanho > 0 && tamanho <= MaxEfetivo)
                {
                    onLog(_StatusOk(est.Descricao, tamanho));
                    // The dropped-links flag is set only when the caller asked for links and the
                    // accepted rung exports without them.
                    if (incluirVinculos && !est.IncluirVinculos)
                    {
                        UltimoExportDescartouVinculos = true;
                        onLog("⚠️ ATENCAO: os VINCULOS foram REMOVIDOS para o arquivo caber em " + (MaxEfetivo / 1024 / 1024) + " MB. O .glb entregue NAO contem os vinculos que voce marcou. Reduza o escopo da vista 3D (section box) ou exporte os vinculos em um arquivo separado.");
                    }

                    try
                    {
                        vista3D.DetailLevel = detailLevelOriginal;
                    }
                    catch
                    {
                    }

                    // Returns whether the file exists rather than true, so a file that is missing
                    // after the write still counts as failure.
                    return System.IO.File.Exists(caminhoGlbSaida);
                }

                // A failed first pass gives no baseline size to measure drops against, so the rung
                // is abandoned.
                if (tamanho == 0)
                {
                    idxEstrategia++;
                    continue;
                }

                // passo is the increase in volume threshold tried next, and tierAtual is the
                // target drop per accepted step in MB. The accepted band runs from tier/2 to
                // tier+1; for example, tier 1 accepts drops between 0.5 and 2 MB.
                const double PASSO_INICIAL_M3 = 5e-05;
                var passo = PASSO_INICIAL_M3;
                var passoMin = 1e-06;
                var passoMax = 0.05;
                const int TIER_INICIAL = 1;
                const int TIER_MAXIMO = 20;
                var tierAtual = TIER_INICIAL;
                var maxTentativas = TIER_MAXIMO;

                while (tamanho > MaxEfetivo && totalIter < MAX_ITERACOES_ADAPTATIVO)
                {
                    // Each trial is relative to the last accepted volMin, so rejected trials never
                    // move the baseline.
                    var tentativa = volMin + passo;
                    var novoTamanho = _ExecutarPassUnico(doc, vista3D, caminhoGlbSaida, est.Nivel, est.IncluirVinculos, tentativa, ++totalIter, onLog);

                    if (novoTamanho == 0)
                    {
                        idxEstrategia++;
                        break;
                    }

                    // The drop is measured against the last accepted size, not the previous pass.
                    // A file larger than the baseline gives a negative drop, which lands in the
                    // grow-step branch.
                    var queda = tamanho - novoTamanho;
                    var quedaMB = queda / 1024.0 / 1024.0;
                    var limiteQuedaSuperior = tierAtual + 1.0;
                    var limiteQuedaInferior = tierAtual / 2.0;

                    // Drop too large: the threshold does not advance and the step halves. Starting
                    // from 5e-05 it takes six halvings (about 7.8e-07) to fall below passoMin,
                    // which raises the tier by one and resets the step.
                    if (quedaMB > limiteQuedaSuperior)
                    {
                        onLog(string.Format("→ queda -{0:0.0} MB > tier {1} MB. Reverto e tento passo menor.", quedaMB, tierAtual));
                        passo *= 0.5;
                        if (passo < passoMin)
                        {
                            tierAtual++;
                            passo = PASSO_INICIAL_M3;
                            onLog("→ passo abaixo do minimo. Subindo para tier " + tierAtual + " MB.");
                            // Reaching tier 21 ends the step loop for this rung.
                            if (tierAtual > maxTentativas)
                            {
                                onLog("→ tier maximo atingido. Encerrando estrategia.");
                                break;
                            }
                        }

                        continue;
                    }

                    // Drop too small: below 0.05 MB the step doubles, otherwise it grows by half.
                    // Example: at tier 4 (band 2 to 5 MB), a 1 MB drop multiplies the step by 1.5.
                    if (quedaMB < limiteQuedaInferior)
                    {
                        if (quedaMB < 0.05)
                        {
                            passo *= 2.0;
                        }
                        else
                        {
                            passo *= 1.5;
                        }

                        // Once the step exceeds 0.05, the tier rises and the step restarts at
                        // 0.025. This widens the accepted band instead of growing the step without
                        // limit.
                        if (passo > passoMax)
                        {
                            tierAtual++;
                            passo = passoMax * 0.5;
                            onLog("→ passo no maximo, queda ainda baixa. Subindo para tier " + tierAtual + " MB.");
                            if (tierAtual > maxTentativas)
                            {
                                onLog("→ tier maximo atingido. Encerrando estrategia.");
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Drop inside the band: the trial threshold and its size become the new
                        // baseline.
                        volMin = tentativa;
                        tamanho = novoTamanho;
                        onLog(string.Format("✓ avancando: volMin={0:0.######} m³, tier={1} MB, queda={2:0.0} MB.", volMin, tierAtual, quedaMB));
                    }

                    // tamanho changes only on an accepted step, so success is reached right after
                    // an accepted pass, whose file is the one on disk.
                    if (tamanho <= MaxEfetivo)
                    {
                        onLog(_StatusOk(est.Descricao + " (volMin=" + volMin.ToString("0.######") + " m³, tier=" + tierAtual + " MB)", tamanho));
                        try
                        {
                            vista3D.DetailLevel = detailLevelOriginal;
                        }
                        catch
                        {
                        }

                        return System.IO.File.Exists(caminhoGlbSaida);
                    }
                }

                // Reached when the step loop ends by the tier limit or the iteration limit while
                // the size is still over the cap.
                idxEstrategia++;
            }

            // No rung fit: the last pass's file is left in place (it may exceed the cap), and true
            // is still returned if this run wrote it and it exists.
            onLog("Aviso: nao foi possivel cair em " + (MaxEfetivo / 1024 / 1024) + " MB com nenhuma combinacao. Considere reduzir o escopo da vista 3D.");
            try
            {
                vista3D.DetailLevel = detailLevelOriginal;
            }
            catch
            {
            }

            return _gravouNestaExecucao && System.IO.File.Exists(caminhoGlbSaida);
        }

        /// <summary>Laco de busca do caminho em memoria: escada de estrategias + ajuste do volume minimo de elemento, cada tentativa medida pelo executor.</summary>
        private static bool _Buscar(System.Collections.Generic.List<(string Descricao, Autodesk.Revit.DB.ViewDetailLevel Nivel, bool IncluirVinculos)> estrategias, IPassoDeExport executor, bool incluirVinculos, System.Action<string> onLog)
        {
            // Mirrors the legacy loop step for step but delegates each pass to the executor, so
            // the two loops must be changed together to keep their results identical.
            UltimoExportDescartouVinculos = false;
            var idxEstrategia = 0;
            var totalIter = 0;
            while (idxEstrategia < estrategias.Count && totalIter < MAX_ITERACOES_ADAPTATIVO)
            {
                var est = estrategias[idxEstrategia];
                onLog("");
                onLog("=== Estrategia " + (idxEstrategia + 1) + "/" + estrategias.Count + ": " + est.Descricao + " ===");
                // Takes the place that _AplicarNivelDetalhe has in the legacy loop.
                executor.EntrarNivel(est.Nivel);

                var volMin = 0.0;
                var tamanho = executor.Executar(est.Nivel, est.IncluirVinculos, volMin, ++totalIter);

                if (tamanho > 0 && tamanho <= MaxEfetivo)
                {
                    onLog(_StatusOk(est.Descricao, tamanho));
                    if (incluirVinculos && !est.IncluirVinculos)
                    {
                        UltimoExportDescartouVinculos = true;
                        onLog("⚠️ ATENCAO: os VINCULOS foram REMOVIDOS para o arquivo caber em " + (MaxEfetivo / 1024 / 1024) + " MB. O .glb entregue NAO contem os vinculos que voce marcou. Reduza o escopo da vista 3D (section box) ou exporte os vinculos em um arquivo separado.");
                    }

                    // Concluir's result is the search result, so success depends on the executor
                    // delivering the accepted attempt, not only on the measured size.
                    return executor.Concluir();
                }

                if (tamanho == 0)
                {
                    idxEstrategia++;
                    continue;
                }

                const double PASSO_INICIAL_M3 = 5e-05;
                var passo = PASSO_INICIAL_M3;
                var passoMin = 1e-06;
                var passoMax = 0.05;
                const int TIER_INICIAL = 1;
                const int TIER_MAXIMO = 20;
                var tierAtual = TIER_INICIAL;
                var maxTentativas = TIER_MAXIMO;

                while (tamanho > MaxEfetivo && totalIter < MAX_ITERACOES_ADAPTATIVO)
                {
                    var tentativa = volMin + passo;
                    var novoTamanho = executor.Executar(est.Nivel, est.IncluirVinculos, tentativa, ++totalIter);
                    if (novoTamanho == 0)
                    {
                        idxEstrategia++;
                        break;
                    }

                    var queda = tamanho - novoTamanho;
                    var quedaMB = queda / 1024.0 / 1024.0;
                    // Computed in double so that odd tiers give halves. Example: tier 3 gives an
                    // upper bound of 4 MB and a lower bound of 1.5 MB.
                    var limiteQuedaSuperior = (double)(tierAtual + 1);
                    var limiteQuedaInferior = tierAtual / (double)2;

                    // Caso queda acima do tier: volta + reduz passo
                    if (quedaMB > limiteQuedaSuperior)
                    {
                        onLog(string.Format("→ queda -{0:0.0} MB > tier {1} MB. Reverto e tento passo menor.", quedaMB, tierAtual));
                        passo *= 0.5;
                        if (passo < passoMin)
                        {
                            tierAtual++;
                            passo = PASSO_INICIAL_M3;
                            onLog("→ passo abaixo do minimo. Subindo para tier " + tierAtual + " MB.");
                            if (tierAtual > maxTentativas)
                            {
                                onLog("→ tier maximo atingido. Encerrando estrategia.");
                                break;
                            }
                        }

                        continue;
                    }

                    // Caso queda abaixo do tier inferior: mantem volMin e aumenta passo
                    if (quedaMB < limiteQuedaInferior)
                    {
                        // A drop under 0.05 MB, including a negative drop, doubles the step rather
                        // than growing it by half.
                        if (quedaMB < 0.05)
                        {
                            passo *= 2.0;
                        }
                        else
                        {
                            passo *= 1.5;
                        }

                        if (passo > passoMax)
                        {
                            tierAtual++;
                            passo = passoMax * 0.5;
                            onLog("→ passo no maximo, queda ainda baixa. Subindo para tier " + tierAtual + " MB.");
                            if (tierAtual > maxTentativas)
                            {
                                onLog("→ tier maximo atingido. Encerrando estrategia.");
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Dentro do tier: avanca
                        volMin = tentativa;
                        tamanho = novoTamanho;
                        onLog(string.Format("✓ avancando: volMin={0:0.######} m³, tier={1} MB, queda={2:0.0} MB.", volMin, tierAtual, quedaMB));
                    }

                    if (tamanho <= MaxEfetivo)
                    {
                        onLog(_StatusOk(est.Descricao + " (volMin=" + volMin.ToString("0.######") + " m³, tier=" + tierAtual + " MB)", tamanho));
                        return executor.Concluir();
                    }
                }

                idxEstrategia++;
            }

            onLog("Aviso: nao foi possivel cair em " + (MaxEfetivo / 1024 / 1024) + " MB com nenhuma combinacao. Considere reduzir o escopo da vista 3D.");
            // Even after failure the executor is asked to conclude, so whatever it holds can still
            // be delivered; a file this run never wrote does not count.
            return executor.Concluir() && _gravouNestaExecucao;
        }

        /// <summary>
        /// Uma passada com Export do Revit: gera a geometria, grava o .glb e retorna o tamanho em bytes, ou 0 em falha.
        /// Zera o cache de texturas no INICIO da passada.
        /// </summary>
        internal static long _ExecutarPassUnico(Document doc, View3D vista3D, string caminhoGlbSaida, Autodesk.Revit.DB.ViewDetailLevel nivel, bool incVinc, double volMinM3, int iteracao, System.Action<string> onLog)
        {
            System.FormattableString heading = $"[iter {iteracao}] {nivel}{(incVinc ? "+vinc" : "-vinc")}, volMin={volMinM3:0.######} m³";
            onLog("Pass " + heading + " — gerando geometria...");
            // Checks before any work, so a cancel between passes stops before the next export
            // starts.
            CancelamentoExport.ChecarOuLancar();

            try
            {
                CronometroExport.Contar("passes", 1);

                // Cleared on every pass, so textures gathered at an earlier level or threshold are
                // not reused.
                TextureExtractor.LimparCache();

                // The volume threshold is handed to the export context and is the only input that
                // varies between passes of one rung.
                var context = new GlbExportContext(doc, vista3D, onLog, incVinc)
                {
                    VolumeMinElementoM3 = volMinM3
                };
                // With ShouldStopOnError false, the export carries on past element errors instead
                // of aborting the pass.
                var export = new CustomExporter(doc, context)
                {
                    IncludeGeometricObjects = true,
                    ShouldStopOnError = false,
                };

                using (CronometroExport.Medir("export_revit"))
                {
                    export.Export(vista3D);
                }

                // A second checkpoint between export and write, so a cancel during a long export
                // leaves no new file.
                CancelamentoExport.ChecarOuLancar();

                onLog("Gravando .glb...");
                using (CronometroExport.Medir("escritor_glb"))
                {
                    // The writer receives the meshes gathered by the context and also the run's
                    // cap.
                    GlbWriter.Escrever(caminhoGlbSaida, context.Meshes.Values, onLog, MaxEfetivo);
                }

                // Set only after Escrever returns, so a write that throws leaves the flag
                // unchanged.
                _gravouNestaExecucao = true;

                var tamanho = 0L;
                try
                {
                    // If the size cannot be read, it stays 0, which both search loops treat as a
                    // failed pass.
                    tamanho = new System.IO.FileInfo(caminhoGlbSaida).Length;
                }
                catch
                {
                }

                // Integer division records whole megabytes; for example, 104857599 bytes is
                // recorded as 99.
                CronometroExport.Definir("mb_ultimo_pass", tamanho / (1024 * 1024));
                onLog(string.Format("→ {0:0.0} MB ({1} meshes).", tamanho / 1024.0 / 1024.0, context.Meshes.Count));
                return tamanho;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                // An exception raised while a cancel is pending is turned into
                // OperationCanceledException, keeping the original as the inner exception. The
                // entry point then runs its cancel handling instead of the loop carrying on.
                if (CancelamentoExport.Pedido)
                {
                    throw new System.OperationCanceledException("Exportacao cancelada pelo usuario.", ex);
                }

                onLog("ERRO no pass: " + ex.Message);
                // 0 tells the search loops the pass failed; they then stop refining the current
                // rung.
                return 0;
            }
        }

        /// <summary>
        /// Builds the acceptance message, with bounds in whole MB from integer division. Example:
        /// 90 MiB with the default cap reports the ideal band 85 to 100 MB, and 40 MiB reports it
        /// is below 85 MB. With a test cap under 85 MiB, every accepted file reports below target.
        /// </summary>
        private static string _StatusOk(string passDescr, long tamanho)
        {
            var tamanhoMB = tamanho / 1024.0 / 1024.0;
            var alvoInf = MIN_BYTES / 1024 / 1024;
            var alvoSup = MaxEfetivo / 1024 / 1024;
            var status = tamanho >= MIN_BYTES
                ? string.Format("na faixa ideal [{0}-{1} MB]", alvoInf, alvoSup)
                : string.Format("abaixo do alvo inferior ({0} MB) — vista nao tem volume suficiente", alvoInf);
            return string.Format("✓ Aceito: {0}. Tamanho final: {1:0.0} MB ({2}).", passDescr, tamanhoMB, status);
        }

        /// <summary>Aplica o DetailLevel na vista 3D e regenera o documento, se o nivel ainda nao for o pedido.</summary>
        internal static void _AplicarNivelDetalhe(Document doc, View3D vista3D, Autodesk.Revit.DB.ViewDetailLevel nivel)
        {
            // If the current level cannot be read, the level is set anyway.
            bool jahMesmo;
            try
            {
                jahMesmo = vista3D.DetailLevel == nivel;
            }
            catch
            {
                jahMesmo = false;
            }

            if (jahMesmo)
            {
                return;
            }

            // Failures while setting or regenerating are swallowed, and the pass then runs at
            // whatever level the view has.
            try
            {
                vista3D.DetailLevel = nivel;
                doc.Regenerate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// GetDirectoryName gives an empty or null result for a bare file name or a root path, and
        /// then nothing is created. CreateDirectory also creates any missing parent folders.
        /// </summary>
        private static void _GarantirPasta(string caminhoArquivo)
        {
            var pasta = System.IO.Path.GetDirectoryName(caminhoArquivo);
            if (!string.IsNullOrEmpty(pasta) && !System.IO.Directory.Exists(pasta))
            {
                System.IO.Directory.CreateDirectory(pasta);
            }
        }
    }
}
