using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;
using Artemis.Exportar.IFCColorido;

namespace Artemis.Exportar.Sketchfab
{
    // Mede o .glb em memória: uma gravação por nível (ViewDetailLevel), re-montada e medida a cada
    // pass sem nova viagem ao Revit.
    //   - Por nível, quatro estados: Nenhum, Fiel, Infiel ou Falhou.
    //   - Infidelidade ou falta de memória desliga a gravação: este nível e os seguintes usam o
    //     caminho vivo.
    //   - A gravação roda na thread do Revit (Pedir); a montagem e a medição ficam fora dela.
    //   - Falha da gravação com vínculos não derruba a gravação sem vínculos.
    //   - Ao concluir, o último pass é escrito no arquivo e a view volta ao DetailLevel de antes.
    internal sealed class PassoEmMemoria : IPassoDeExport
    {
        private enum Estado { Nenhum, Fiel, Infiel, Falhou }

        private readonly Document _doc;
        private readonly View3D _v;
        private readonly string _arq;
        private readonly bool _incPedido;
        private readonly BombaRevit _revit;
        private readonly long _max;
        private readonly Action<string> _log;
        private readonly System.Threading.CancellationToken _ct;
        private readonly ViewDetailLevel _dlOriginal;

        private GlbGravacao _grav;
        private ViewDetailLevel _nivelGrav;
        private Estado _estado = Estado.Nenhum;
        private bool _incGrav;
        private bool _comVincFalhou;
        private ViewDetailLevel? _dlAplicado;
        private bool _desligada;          // infidelidade em qualquer nível: tudo o resto usa o caminho vivo
        private Pendente _pend;

        private int _exports;             // instrumentação: viagens reais ao Revit nesta exportação
        private int _indeterminadas;      // passes decididos sem medir
        private int _tentativas;
        private readonly Dictionary<string, long> _memo = new Dictionary<string, long>();

        // Diário: estado por nível (chave do diário = "glb_<Nivel>_<campo>").
        private readonly Dictionary<ViewDetailLevel, NivelStats> _stats = new Dictionary<ViewDetailLevel, NivelStats>();
        private readonly List<ViewDetailLevel> _ordemNiveis = new List<ViewDetailLevel>();
        private sealed class NivelStats
        {
            public int Exports, Replays, Vivos, Indeterminadas;
            public long GravMB, VBruto, VUnico;
            public string Guarda, Motivo;
        }

        public PassoEmMemoria(Document doc, View3D v, string arq, bool incPedido,
                              BombaRevit revit, long max)
        {
            _doc = doc; _v = v; _arq = arq; _incPedido = incPedido; _revit = revit; _max = max;
            _log = revit.Log; _ct = revit.Token;
            try { _dlOriginal = v.DetailLevel; } catch { _dlOriginal = ViewDetailLevel.Medium; }
        }

        private NivelStats _S(ViewDetailLevel n)
        {
            NivelStats s;
            if (!_stats.TryGetValue(n, out s)) { s = new NivelStats(); _stats[n] = s; _ordemNiveis.Add(n); }
            return s;
        }

        public void EntrarNivel(ViewDetailLevel nivel) { }

        public long Executar(ViewDetailLevel nivel, bool inc, double vol, int iter)
        {
            _ct.ThrowIfCancellationRequested();
            var cul = CultureInfo.InvariantCulture;
            var rotulo = string.Format(cul, "[iter {0}] {1}{2}, volMin={3:0.######} m³",
                                       iter, nivel, inc ? "+vinc" : "-vinc", vol);
            _log("Pass " + rotulo + " — medindo em memoria...");

            _GarantirGravacao(nivel, inc);
            // A failed linked recording only blocks passes that ask for links; passes without
            // links fall through and may still be served by a re-recording made without links.
            if (inc && _comVincFalhou) return 0L;
            if (_estado == Estado.Falhou) return 0L;
            if (_estado == Estado.Infiel) return _Vivo(nivel, inc, vol, iter);

            // The memo key uses the round-trip format so two volumes that print alike but differ
            // in bits never share a measured size.
            var chave = nivel + "|" + inc + "|" + vol.ToString("R", CultureInfo.InvariantCulture);
            long tam;
            if (_memo.TryGetValue(chave, out tam))
            {
                CronometroExport.Contar("passes", 1);
                // A memo hit still becomes the pending pass, so the final write always reproduces
                // the last size returned to the caller.
                _pend = new Pendente { Nivel = nivel, Inc = inc, Vol = vol, Tam = tam };
                return tam;
            }

            try
            {
                var ns = _S(nivel);
                var indeterminado = false;
                using (CronometroExport.Medir("medir_glb"))
                {
                    bool indet;
                    var meshes = _grav.Montar(vol, inc, _ct, out indet);
                    if (indet)
                    {
                        _indeterminadas++; ns.Indeterminadas++;
                        indeterminado = true;
                    }
                    else
                    {
                        CronometroExport.Contar("passes", 1);
                        ns.Replays++;
                        // The unique vertex count is logged once per level; V_raw divided by it
                        // gives the deduplication ratio, for example 300000 raw and 100000 unique
                        // gives r=3.00.
                        if (ns.Replays == 1)
                        {
                            long uv = 0;
                            foreach (var m in meshes) uv += m.Positions.Count / 3;
                            ns.VUnico = uv;
                            _log(string.Format(cul, "[GLB] {0}: V_raw={1} V'={2} (r={3:0.00}).",
                                                nivel, ns.VBruto, uv, uv > 0 ? (double)ns.VBruto / uv : 0.0));
                        }
                        tam = GlbWriter.Medir(meshes, _log, _max, _grav.Texturas, _ct);
                    }
                }
                // An indeterminate replay cannot be sized in memory, so this pass is answered by a
                // real export and is not memoized.
                if (indeterminado) return _Vivo(nivel, inc, vol, iter);

                _tentativas++;
                _memo[chave] = tam;
                _pend = new Pendente { Nivel = nivel, Inc = inc, Vol = vol, Tam = tam };
                CronometroExport.Definir("mb_ultimo_pass", tam / (1024 * 1024));
                _log(string.Format(cul, "→ {0:0.0} MB.", tam / 1024.0 / 1024.0));
                return tam;
            }
            catch (OperationCanceledException) { throw; }
            catch (OutOfMemoryException)
            {
                // Sem memória para o replay: a gravação é descartada, este nível e os seguintes
                // usam o caminho vivo e não fica pass pendente.
                _grav = null; _estado = Estado.Infiel; _desligada = true;
                var os = _S(nivel); os.Guarda = "OOM"; os.Motivo = "sem memoria no replay; caminho vivo";
                _memo.Clear(); _pend = null;
                _CompactarLoh();
                _log("[GLB] sem memoria para medir em memoria: este nivel e os seguintes "
                     + "usam o caminho vivo.");
                return _Vivo(nivel, inc, vol, iter);
            }
            catch (Exception ex)
            {
                // Replay code may surface cancellation as another exception type; it is rethrown
                // as a cancellation so callers stop instead of reading 0 as a failed pass.
                if (_ct.IsCancellationRequested)
                    throw new OperationCanceledException("Exportacao cancelada pelo usuario.", ex);
                _log("ERRO no pass: " + ex.Message);
                // Zero means the pass failed; the caller gets no size and nothing becomes pending.
                return 0L;
            }
        }

        public bool Concluir()
        {
            _ct.ThrowIfCancellationRequested();
            // Verificação do último pass contra o export vivo, só com GlbOpcoes.VerificarVivo ligado.
            if (GlbOpcoes.VerificarVivo && _pend != null && _estado == Estado.Fiel
                && _grav != null && _nivelGrav == _pend.Nivel)
                _VerificarComExportVivo();
            // The pending pass is written before the detail level is restored, because
            // re-recording or the live path may still change it.
            _EscreverPendente();
            // Cancellation while restoring the detail level is swallowed so Concluir still reports
            // whether the file exists.
            try { _revit.Pedir<int>(() => { try { _v.DetailLevel = _dlOriginal; } catch { } return 0; }); }
            catch (OperationCanceledException) { }
            _log("[GLB] CustomExporter.Export: " + _exports
                 + " (o laco antigo faria 1 por pass, ate 200); passes indeterminados: " + _indeterminadas);
            CronometroExport.Definir("exports_revit", _exports);
            return File.Exists(_arq);
        }

        // Uma gravação por nível; reaproveitada quando o nível se repete.
        private void _GarantirGravacao(ViewDetailLevel nivel, bool inc)
        {
            // Fiel and Infiel do not depend on inc, so a repeated level reuses the recording
            // regardless of the link flag.
            if (_estado != Estado.Nenhum && _nivelGrav == nivel)
            {
                // Se a gravação com os vínculos falhou e o pedido agora é sem eles, tenta de novo
                // sem os vínculos. Os estados Fiel/Infiel independem de inc.
                if (_estado == Estado.Falhou && !inc && _incGrav) _Gravar(nivel, false);
                return;
            }
            // Changing level drops the previous recording first so two recordings are never held
            // at the same time.
            _grav = null; _nivelGrav = nivel; _comVincFalhou = false;
            var ns = _S(nivel);
            if (_desligada)
            {
                // Gravação desligada por um nível anterior: este nível usa o caminho vivo.
                _estado = Estado.Infiel;
                if (ns.Guarda == null) { ns.Guarda = "desligada"; ns.Motivo = "gravacao desligada por guarda de um nivel anterior"; }
                return;
            }
            // Links are recorded only when both this pass and the export request ask for them.
            _Gravar(nivel, inc && _incPedido);
        }

        private void _Gravar(ViewDetailLevel nivel, bool comVinc)
        {
            _incGrav = comVinc;
            // A exportação fica na thread do Revit: o replay dos meshes (só leitura, em memória) é que
            // sai de lá para não congelar a UI.
            var g = _revit.Pedir(() => _GravarNaThreadDoRevit(nivel, comVinc));
            var ns = _S(nivel);
            if (g == null)
            {
                _estado = Estado.Falhou;
                // Marks only the linked attempt as failed, so a later pass without links may
                // re-record.
                if (comVinc) _comVincFalhou = true;
                return;
            }
            // Integer division truncates, so a recording under 1 MB is logged as 0.
            ns.GravMB = g.BytesGravados / (1024 * 1024);
            ns.VBruto = g.VertBrutos;
            if (!g.Fiel)
            {
                // An unfaithful recording disables recording for every later level too, not just
                // this one.
                _estado = Estado.Infiel; _desligada = true;
                ns.Guarda = g.Guarda; ns.Motivo = g.Infidelidade;
                _log("[GLB] gravação infiel (" + g.Infidelidade
                     + "): este nivel e os seguintes usam o caminho vivo.");
                return;
            }
            _grav = g; _estado = Estado.Fiel;
            var cul = CultureInfo.InvariantCulture;
            _log(string.Format(cul, "[GLB] gravação{0} {1}: {2} escopos, {3} fragmentos, "
                 + "V_raw={4}, {5} MB (heap {6} MB).",
                 comVinc ? "" : " (sem vinculos)", nivel, g.Escopos.Count, g.Frags.Count,
                 g.VertBrutos, g.BytesGravados / (1024 * 1024),
                 GC.GetTotalMemory(false) / (1024 * 1024)));
        }

        // Aplica o nível, exporta a view para a gravação e recolhe as texturas se ela ficou fiel.
        private GlbGravacao _GravarNaThreadDoRevit(ViewDetailLevel nivel, bool comVinc)
        {
            _AplicarNivel(nivel);
            // Clearing here keeps textures from an earlier export out of this recording.
            TextureExtractor.LimparCache();       // o cache tem escopo de export

            var g = new GlbGravacao(GlbOpcoes.LimiteGravacaoBytes);
            _exports++; _S(nivel).Exports++;
            CronometroExport.Contar("exports_gravacao", 1);
            try
            {
                var ctx = new GlbExportContext(_doc, _v, _log, comVinc, g);
                var ce = new CustomExporter(_doc, ctx);
                ce.IncludeGeometricObjects = true;
                ce.ShouldStopOnError = false;
                using (CronometroExport.Medir("export_revit")) ce.Export(_v);
            }
            catch (Exception ex)
            {
                // Uma exceção só derruba a gravação enquanto ela ainda se declara fiel.
                CancelamentoExport.ChecarOuLancar();
                // When the recording already declared itself unfaithful, the exception is ignored
                // and the caller sees Infiel instead of Falhou.
                if (g.Fiel) { _log("ERRO no pass: " + ex.Message); return null; }
            }
            CancelamentoExport.ChecarOuLancar();
            // Textures are captured only for a faithful recording, since an unfaithful one is
            // never replayed.
            if (g.Fiel) g.CapturarTexturas();
            return g;
        }

        // Só troca o nível da view quando ele muda.
        private void _AplicarNivel(ViewDetailLevel n)
        {
            // Skips the change when this level is already applied to the view.
            if (_dlAplicado.HasValue && _dlAplicado.Value == n) return;
            PipelineExportGlb._AplicarNivelDetalhe(_doc, _v, n);
            _dlAplicado = n;
        }

        private long _Vivo(ViewDetailLevel n, bool inc, double vol, int it)
        {
            _exports++; _S(n).Vivos++;
            var tam = _revit.Pedir(() =>
            {
                _AplicarNivel(n);
                return PipelineExportGlb._ExecutarPassUnico(_doc, _v, _arq, n, inc, vol, it, _log);
            });
            // A successful live pass wrote the real file itself, so nothing is left to replay at
            // the end.
            if (tam > 0) _pend = null;              // o passo viu seu efeito na saída real
            return tam;
        }

        private void _EscreverPendente()
        {
            var p = _pend; if (p == null) return;
            if (_estado != Estado.Fiel || _nivelGrav != p.Nivel)
            {
                // A gravação atual não é a do nível do último pass: regrava esse nível.
                _log("[GLB] regravando o nivel " + p.Nivel + " para gravar o ultimo pass (caminho raro, +1 Export).");
                // Resetting the state forces _GarantirGravacao to record again even when the level
                // matches.
                _estado = Estado.Nenhum; _comVincFalhou = false;
                _GarantirGravacao(p.Nivel, p.Inc);
                if (_estado != Estado.Fiel)
                {
                    // Sem gravação fiel: o último pass é escrito pelo caminho vivo.
                    if (_Vivo(p.Nivel, p.Inc, p.Vol, 0) > 0) _pend = null;
                    return;
                }
            }
            bool indet;
            var meshes = _grav.Montar(p.Vol, p.Inc, _ct, out indet);
            if (indet)
            {
                if (_Vivo(p.Nivel, p.Inc, p.Vol, 0) > 0) _pend = null;
                return;
            }
            var cache = _grav.Texturas;
            // Only the texture cache is kept; dropping the recording lets its memory be reclaimed
            // before the file is written.
            _grav = null;                         // libera a gravação antes do arquivo final
            _ct.ThrowIfCancellationRequested();
            _log("Gravando .glb...");
            var abriu = false;
            try
            {
                using (CronometroExport.Medir("escritor_glb"))
                    GlbWriter.Escrever(_arq, meshes, _log, _max, cache, _ct, () => { abriu = true; PipelineExportGlb._MarcarGravou(); });
            }
            catch (Exception)
            {
                // Não deixa um arquivo parcial no disco.
                if (abriu) { try { File.Delete(_arq); } catch { } }
                throw;
            }
            var tamFinal = new FileInfo(_arq).Length;
            // A mismatch is only logged; the written file is kept.
            if (tamFinal != p.Tam)
                _log("AVISO [GLB]: tamanho medido (" + p.Tam + ") difere do gravado (" + tamFinal + ").");
            _pend = null;
        }

        // Compacta o heap de objetos grandes depois de faltar memória no replay.
        private static void _CompactarLoh()
        {
            // CompactOnce applies to the next full blocking collection only, which the following
            // GC.Collect triggers.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode
                = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
        }

        // Verificação do último pass: grava o replay em memória num arquivo auxiliar, roda o caminho
        // vivo no arquivo final e compara os dois por SHA-256.
        private void _VerificarComExportVivo()
        {
            var p = _pend;
            // The replay goes to a side file because the live export overwrites the final file.
            var aux = _arq + ".mem";
            try
            {
                bool indet;
                var meshes = _grav.Montar(p.Vol, p.Inc, _ct, out indet);
                if (indet) { _log("[GLB] verificacao com export vivo: PULADA (ultimo pass indeterminado)."); return; }
                GlbWriter.Escrever(aux, meshes, _log, _max, _grav.Texturas, _ct, null);
                _exports++; _S(p.Nivel).Vivos++;
                var tamVivo = _revit.Pedir(() =>
                {
                    _AplicarNivel(p.Nivel);
                    return PipelineExportGlb._ExecutarPassUnico(_doc, _v, _arq, p.Nivel, p.Inc, p.Vol, 0, _log);
                });
                // tamVivo <= 0 é falha do export vivo: não conta como equivalência.
                var igual = tamVivo > 0 && _Sha(aux) == _Sha(_arq);
                _log("[GLB] verificacao com export vivo: " + (igual ? "IDENTICO" : "DIVERGE")
                     + " (" + new FileInfo(aux).Length + " x " + tamVivo + " bytes).");
                CronometroExport.Definir("glb_verificacao_identico", igual ? 1 : 0);
                // The live export has already written the final file, so the pending pass is
                // cleared and _EscreverPendente does nothing.
                _pend = null;
            }
            finally { try { if (File.Exists(aux)) File.Delete(aux); } catch { } }
        }

        private static string _Sha(string f)
        {
            using (var fs = File.OpenRead(f))
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs));
        }

        // Diário por nível, na ordem em que os níveis apareceram.
        public void RelatarDiario(Action<string> onLog)
        {
            try
            {
                foreach (var n in _ordemNiveis)
                {
                    var s = _stats[n];
                    var guarda = s.Guarda ?? "nenhuma";
                    var pre = "glb_" + n + "_";
                    CronometroExport.Definir(pre + "exports", s.Exports);
                    CronometroExport.Definir(pre + "replays", s.Replays);
                    CronometroExport.Definir(pre + "vivos", s.Vivos);
                    CronometroExport.Definir(pre + "indeterminadas", s.Indeterminadas);
                    CronometroExport.Definir(pre + "grav_mb", s.GravMB);
                    CronometroExport.Definir(pre + "guarda_disparou", s.Guarda != null ? 1 : 0);
                    var linha = string.Format(CultureInfo.InvariantCulture,
                        "glb nivel={0} exports={1} replays={2} vivos={3} indeterminadas={4} guarda={5} grav_mb={6} v_raw={7} v_unico={8}{9}",
                        n, s.Exports, s.Replays, s.Vivos, s.Indeterminadas, guarda, s.GravMB,
                        s.VBruto, s.VUnico,
                        s.Motivo == null ? "" : " motivo=\"" + s.Motivo.Replace('"', '\'') + "\"");
                    CronometroExport.Linha(linha);
                    if (onLog != null && (s.Guarda != null || s.Indeterminadas > 0))
                        onLog("[GLB] " + linha);
                }
            }
            catch { }
        }

        private sealed class Pendente { public ViewDetailLevel Nivel; public bool Inc; public double Vol; public long Tam; }
    }
}
