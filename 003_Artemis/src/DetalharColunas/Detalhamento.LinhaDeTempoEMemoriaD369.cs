/*
 * Logs stage timings for the column detailing batch and keeps, in memory, the pipe direction that
 * a plan view votes for so that later sections and 3D views in the same batch can reuse it. The
 * ET05 timing line is either copied from a closing summary or rebuilt by recounting the cached
 * cold scan against the current items. The D-369 memory works in two halves: plan views in a
 * naming-only pass register votes per batch, and non-plan views then map each of their vertical
 * pipes to the voted pipes in the same connected run. `_PrepararMemoriaD369` must run before
 * `_VotosDeMemoriaD369`, because it fills the map that the lookup reads. Almost every logging
 * method swallows its own exceptions, so a failed log line never stops detailing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Drawing;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Structure;

using Rectangle = System.Drawing.Rectangle;


namespace DetalharColunas
{
    public partial class Detalhamento
    {
        /// <summary>
        /// Turns the cold scan's list of untagged elements into parallel arrays (id, midpoint X/Y,
        /// bottom and top Z, radius in feet, has-name flag) indexed together. It then drops the
        /// element list, so a second call returns early and leaves the arrays already built.
        /// </summary>
        private void PrepararSemSiglaEt05(CronoFrioEt05 f)
        {
            if (f == null || f.SemSigla == null) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int n = f.SemSigla.Count;
            int k = 0;
            long[] id = new long[n];
            double[] x = new double[n];
            double[] y = new double[n];
            double[] zb = new double[n];
            double[] zt = new double[n];
            double[] r = new double[n];
            bool[] ctag = new bool[n];
            // `k` counts only the elements that were fully read. An element without a location
            // curve, or one that throws partway through, leaves its slot to be overwritten by the
            // next element.
            foreach (var e in f.SemSigla)
            {
                try
                {
                    Autodesk.Revit.DB.Curve c = (e.Location as Autodesk.Revit.DB.LocationCurve)?.Curve;
                    if (c == null) continue;
                    var p0 = c.GetEndPoint(0); var p1 = c.GetEndPoint(1);
                    id[k] = Autodesk.Revit.DB.ElementIdCompat.ValorId(e.Id);
                    x[k] = (p0.X + p1.X) / 2.0; y[k] = (p0.Y + p1.Y) / 2.0;
                    // Storing min and max of the two endpoint Z values makes the bottom/top order
                    // independent of how the curve was drawn.
                    zb[k] = System.Math.Min(p0.Z, p1.Z); zt[k] = System.Math.Max(p0.Z, p1.Z);
                    r[k] = M2Ft(GetRaioMm(e));
                    ctag[k] = !string.IsNullOrEmpty(_NomeAtualDaColuna(e));
                    k++;
                }
                catch { }
            }
            // Trims every array to the `k` elements actually read. This keeps all seven the same
            // length, which the index loop in `LinhaDeTempoEt05` depends on.
            System.Array.Resize(ref id, k); System.Array.Resize(ref x, k); System.Array.Resize(ref y, k);
            System.Array.Resize(ref zb, k); System.Array.Resize(ref zt, k); System.Array.Resize(ref r, k);
            System.Array.Resize(ref ctag, k);
            f.SemId = id; f.SemX = x; f.SemY = y; f.SemZb = zb; f.SemZt = zt; f.SemR = r; f.SemComNome = ctag;
            f.SemSigla = null; // libera a lista de elementos
            f.MsSemSigla = sw.ElapsedMilliseconds;
        }
        /// <summary>
        /// Writes the two ET05 timing lines. When a closing summary exists it is used as is.
        /// Otherwise the cold cache is checked against this project and the candidate closure is
        /// recomputed, only to count seeds and candidates for the log.
        /// </summary>
        private void LinhaDeTempoEt05(CronoTrechos t, System.Collections.Generic.List<Artemis.BackEnd.Detalhamento.ItemColunaProjeto> itens, Artemis.BackEnd.Detalhamento.OpcoesPlanoColuna op, long msTotal, ResumoFechoEt05 fecho)
        {
            try
            {
                // Marks the start of segment 9 on the call's stopwatch before anything is read
                // from it.
                t.Entra(9);
                if (fecho != null)
                {
                    LinhaDeTempoDoFecho(t, fecho, msTotal);
                    return;
                }
                // `frioLoc` true means the cold scan was made fresh in this call. In that case its
                // key is not checked and its per-segment times are reported.
                var cfrioLoc = _cronoFrioDoLote; var frioLoc = _frioNovoEt05;
                // Varredura do lote só vale para o projeto de onde veio (chave caminho+título).
                if (cfrioLoc != null && !frioLoc)
                {
                    string chaveLinha = null;
                    // With batch measurements off, or if reading the document path throws, the key
                    // stays null. A cached scan then survives only if its own key is also null.
                    try { if (Artemis.BackEnd.Detalhamento.MedidasDoLote.Ligado) chaveLinha = "col-projeto|" + _doc.PathName + "|" + _doc.Title; } catch { chaveLinha = null; }
                    if (!string.Equals(cfrioLoc.Chave, chaveLinha, System.StringComparison.Ordinal)) cfrioLoc = null;
                }
                var sw4 = System.Diagnostics.Stopwatch.StartNew();
                int estN4; EstadoDosTubos(out estN4);
                long msEstado = sw4.ElapsedMilliseconds;
                PrepararSemSiglaEt05(cfrioLoc);
                sw4.Restart();
                // -1 in the log means no recount was possible because there was no usable cold
                // scan.
                int sementes4 = -1; int candidatos4 = -1; int semNomeMorno = 0;
                if (cfrioLoc != null && cfrioLoc.SemId != null)
                {
                    var rowsUn = new System.Collections.Generic.List<Artemis.BackEnd.Detalhamento.TuboLeve>(itens.Count + cfrioLoc.SemId.Length);
                    var naVist = new System.Collections.Generic.List<bool>(itens.Count + cfrioLoc.SemId.Length);
                    var sementesL = new System.Collections.Generic.List<Artemis.BackEnd.Detalhamento.ItemColunaProjeto>();
                    var idsVista = new System.Collections.Generic.HashSet<long>();
                    // Items already in the view become seeds and their ids are remembered. Every
                    // other item becomes a light row whose flag says whether it already has a
                    // name.
                    foreach (var it in itens)
                    {
                        if (it == null) continue;
                        if (it.NaVista) { sementesL.Add(it); idsVista.Add(it.Id); continue; }
                        rowsUn.Add(new Artemis.BackEnd.Detalhamento.TuboLeve { Id = it.Id, X = it.X, Y = it.Y, ZBase = it.ZBase, ZTopo = it.ZTopo, RaioFt = it.RaioFt });
                        naVist.Add(!string.IsNullOrEmpty(it.NomeAtual));
                    }
                    for (int i = 0; i < cfrioLoc.SemId.Length; i++)
                    {
                        // Skips cold-scan entries that are already view seeds, so a pipe is never
                        // both a seed and a row.
                        if (idsVista.Contains(cfrioLoc.SemId[i])) continue;
                        rowsUn.Add(new Artemis.BackEnd.Detalhamento.TuboLeve { Id = cfrioLoc.SemId[i], X = cfrioLoc.SemX[i], Y = cfrioLoc.SemY[i], ZBase = cfrioLoc.SemZb[i], ZTopo = cfrioLoc.SemZt[i], RaioFt = cfrioLoc.SemR[i] });
                        naVist.Add(cfrioLoc.SemComNome[i]);
                        semNomeMorno++;
                    }
                    // The all-false array has one slot per row. Only the count of the returned
                    // candidates is used; the closure itself is discarded.
                    var fechoMorno = Artemis.BackEnd.Detalhamento.FechoColuna.Candidatos(rowsUn, new bool[rowsUn.Count], naVist, sementesL, op.TolEixoMinFt, op.GapZFt);
                    candidatos4 = fechoMorno.Count;
                    // Despite the name, this counts rows flagged as having a name, not the seed
                    // list. For example, 3 named off-view items plus 2 named cold entries gives 5.
                    sementes4 = 0; foreach (bool cv in naVist) if (cv) sementes4++;
                }
                long msFecho = sw4.ElapsedMilliseconds;
                var arr4 = t.Ms(1);
                long msFrio = 0, msMorno = 0;
                // Cold time covers segments 0–1 of the scan's stopwatch and warm time covers 2–4.
                // Both are reported only for a fresh scan, because a cached scan's times belong to
                // an earlier view.
                if (cfrioLoc != null && frioLoc) { msFrio = cfrioLoc.Tempo.Ms(0) + cfrioLoc.Tempo.Ms(1); msMorno = cfrioLoc.Tempo.Ms(2) + cfrioLoc.Tempo.Ms(3) + cfrioLoc.Tempo.Ms(4); }
                string lado = cfrioLoc == null ? "sem contagem da varredura" : (frioLoc ? "varredura nova" : "do cache do lote");
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // The total is split as cold = this call's segment 1 and warm = total minus that.
                // For example, total 900 ms with segment 1 at 300 ms logs frio 300 + morno 600.
                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(inv, "  [ET05-TEMPO] A(enumerar) {0} ms | B(parametros+sigla) {1} ms ({2} verticais, {3} com sigla) | estado {4} ms ({5} tubos) | nomes {6} ms | fecho {7} ms ({8} sementes, {9} candidatos de {10}) | plano {11} ms | gravacao {12} ms | total {13} ms = frio {14} ms + morno {15} ms | {16}", msFrio, msMorno, cfrioLoc != null ? cfrioLoc.Verticais : -1, cfrioLoc != null ? cfrioLoc.ComSigla : -1, msEstado, estN4, t.Ms(3), msFecho, sementes4, candidatos4, cfrioLoc != null ? cfrioLoc.Verticais : -1, t.Ms(5), t.Ms(7), msTotal, arr4, msTotal - arr4, lado));
                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(inv, "  [ET05-TEMPO] laco frio ({0}): {1} tubos enumerados, {2} verticais, {3} com entrada, {4} com sigla | coletor {5} ms | vertical {6} ms | entrada sem parametros {7} ms | parametros {8} ms | sigla {9} ms || chamada: vista {10} ms | itens {11} ms | antes do plano {12} ms | prepasse {13} ms | fim {14} ms | so-conta: {15} sem sigla no fecho, lidos em {16} ms | caminho leve ao lado (sombra ou tentativa): {17} ms", lado,
                    cfrioLoc != null ? cfrioLoc.Tubos : -1, cfrioLoc != null ? cfrioLoc.Verticais : -1, cfrioLoc != null ? cfrioLoc.ComEntrada : -1, cfrioLoc != null ? cfrioLoc.ComSigla : -1,
                    cfrioLoc != null && frioLoc ? cfrioLoc.Tempo.Ms(0) : 0L, cfrioLoc != null && frioLoc ? cfrioLoc.Tempo.Ms(1) : 0L, cfrioLoc != null && frioLoc ? cfrioLoc.Tempo.Ms(2) : 0L,
                    cfrioLoc != null && frioLoc ? cfrioLoc.Tempo.Ms(3) : 0L, cfrioLoc != null && frioLoc ? cfrioLoc.Tempo.Ms(4) : 0L,
                    t.Ms(0), t.Ms(2), t.Ms(4), t.Ms(6), t.Ms(8), semNomeMorno, cfrioLoc != null && frioLoc ? cfrioLoc.MsSemSigla : 0L, t.Ms(12)));
            }
            catch (Exception exL) { try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [ET05-TEMPO] falhou (ignorado): " + exL.Message); } catch { } }
        }

        /// <summary>
        /// Fills the same first line format from the closing summary's own stopwatch, so the two
        /// paths give lines that compare field by field. Segments 11 and 13 stand in for
        /// enumeration and parameters.
        /// </summary>
        private void LinhaDeTempoDoFecho(CronoTrechos t, ResumoFechoEt05 r, long msTotal)
        {
            Detalhamento.CronoTrechos je = r.Relogio;
            // Enumeration plus parameters make the cold part. For example, 120 ms + 80 ms gives al
            // = 200, and with total 1000 the warm part is 800.
            long li = je.Ms(11), gl = je.Ms(13), al = li + gl;
            string md = "fecho: " + (r.DoCache ? "do cache do lote" : "varredura nova") + ", " + r.PesadosNovos.ToString() + " pesados novos";
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(inv, "  [ET05-TEMPO] A(enumerar) {0} ms | B(parametros+sigla) {1} ms ({2} verticais, {3} com sigla) | estado {4} ms ({5} tubos) | nomes {6} ms | fecho {7} ms ({8} sementes, {9} candidatos de {10}) | plano {11} ms | gravacao {12} ms | total {13} ms = frio {14} ms + morno {15} ms | {16}", li, gl, r.K, r.M, je.Ms(10), r.Ids, je.Ms(3), je.Ms(12), r.Sementes, r.Candidatos, r.K, t.Ms(5), t.Ms(7), msTotal, al, msTotal - al, md));
	    // Unlike the other path, the items time comes from the summary's segment 2 rather than the
	    // call's own stopwatch.
	    Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(inv, "  [ET05-TEMPO] laco frio (fecho): {0} tubos enumerados, {1} verticais, {2} com sigla entre os candidatos || chamada: vista {3} ms | itens {4} ms | antes do plano {5} ms | prepasse {6} ms | fim {7} ms", r.Tubos, r.K, r.M, t.Ms(0), je.Ms(2), t.Ms(4), t.Ms(6), t.Ms(8)));
        }
        /// <summary>
        /// Logs write timings in two blocks: `g[0]` for the view and `g[1]` for the rest of the
        /// project, each with five segments (open, read, apply, mirror, commit). The array needs at
        /// least two entries; with fewer, the index throws and the catch drops the line.
        /// </summary>
        private void LinhaDaGravacaoEt05(Detalhamento.CronoTrechos[] g, long msAlvo, int gravV, int gravF, int espV, int espF)
        {
            try
            {
                // Nothing was written or mirrored and no time was spent on tag targets, so the
                // line is skipped.
                if (gravV + gravF + espV + espF == 0 && msAlvo == 0) return;
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(inv,
                    "  [ET05-GRAVA] vista: abrir {0} ms | ler {1} ms | aplicar {2} ms | espelhar {3} ms | commit {4} ms ({5} gravados, {6} espelhados) || resto do projeto: abrir {7} ms | ler {8} ms | aplicar {9} ms | espelhar {10} ms | commit {11} ms ({12} gravados, {13} espelhados) || alvo das tags {14} ms",
                    g[0].Ms(0), g[0].Ms(1), g[0].Ms(2), g[0].Ms(3), g[0].Ms(4), gravV, espV,
                    g[1].Ms(0), g[1].Ms(1), g[1].Ms(2), g[1].Ms(3), g[1].Ms(4), gravF, espF, msAlvo));
            }
            catch { }
        }
        /// <summary>
        /// Closes the ET04 stopwatch at segment 13 and logs segments 0–12 with their sum. The
        /// totals come from the `_et04*` counters filled during that stage.
        /// </summary>
        private void LinhaDeTempoEt04()
        {
            try
            {
                var t = _tempoEt04;
                if (t == null) return;
                // Entering segment 13 ends segment 12, so the sum in the loop below includes the
                // last running segment.
                t.Entra(13);
                long total = 0;
                for (int i = 0; i < 13; i++) total += t.Ms(i);
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(inv,
                    "  [ET04-TEMPO] coletor {0} ms | prefiltro {1} ms | sonda {2} ms | filtros {3} ms | caixa {4} ms | percurso {5} ms | parametros {6} ms | filtro5 {7} ms | sentido {8} ms | recorte {9} ms | entrada {10} ms | dedup {11} ms | fim {12} ms | total {13} ms | {14} tubos na vista, {15} verticais, {16} sondados, {17} colunas{18}",
                    t.Ms(0), t.Ms(1), t.Ms(2), t.Ms(3), t.Ms(4), t.Ms(5), t.Ms(6), t.Ms(7), t.Ms(8), t.Ms(9), t.Ms(10), t.Ms(11), t.Ms(12), total, _et04Tubos, _et04Verticais, _et04Sondados, _et04Colunas, SoNomear ? " (pre-passada)" : ""));
            }
            catch { }
        }

        // ===== Memória D-369 =====
        private static bool MemoriaD369Ligada()
        {
            // Memory is used only when stages run continuously in one batch. The config key
            // defaults to on when it is missing.
            return Artemis.BackEnd.Detalhamento.EtapasEmVoo.Continuo
                && Artemis.BackEnd.Detalhamento.CfgLeitura.LerBoolCfg("coluna_sentido_planta_em_memoria", true);
        }
        /// <summary>
        /// In a plan view during the naming-only pass, stores each tube's direction as a vote for
        /// the batch. The key is plan view id, level elevation and symbol type id.
        /// </summary>
        private void RegistrarVotoDaPlantaD369(System.Collections.Generic.List<TuboEntry> tubos)
        {
            try
            {
                if (!_ehPlanta || !SoNomear || tubos == null || !MemoriaD369Ligada()) return;
                var vp = _view as Autodesk.Revit.DB.ViewPlan;
                // Negative infinity marks an unknown level, both when the view is not a plan with
                // a generating level and when reading it throws.
                double nivel = double.NegativeInfinity;
                try { if (vp != null && vp.GenLevel != null) nivel = vp.GenLevel.Elevation; } catch { }
                long planta = Autodesk.Revit.DB.ElementIdCompat.ValorId(_view.Id);
                int lidos = 0;
                foreach (var voto in tubos)
                {
                    // -1 means no symbol type. `_VotosDeMemoriaD369` then keeps the vote's own
                    // direction instead of looking it up by type.
                    long tipo = -1;
                    try { var fs = _SimboloSemEfeito(voto); if (fs != null) tipo = Autodesk.Revit.DB.ElementIdCompat.ValorId(fs.Id); }
                    catch { }
                    Artemis.BackEnd.Detalhamento.VotoDaPlantaDoLote.Registrar(
                        Artemis.BackEnd.Detalhamento.EtapasEmVoo.LoteId, voto.ElId, planta, nivel, tipo, voto.sentido);
                    lidos++;
                    // O sentido do representante vale também para os outros membros do grupo.
                    System.Collections.Generic.List<TuboEntry> grupo;
                    // Members inherit the representative's vote, but `lidos` counts
                    // representatives only, so the logged number can be lower than the number of
                    // votes stored.
                    if (_membrosPorRepr.TryGetValue(voto.ElId, out grupo) && grupo != null)
                        foreach (var membro in grupo)
                            if (membro != null)
                                Artemis.BackEnd.Detalhamento.VotoDaPlantaDoLote.Registrar(
                                    Artemis.BackEnd.Detalhamento.EtapasEmVoo.LoteId, membro.ElId, planta, nivel, tipo, voto.sentido);
                }
                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "  [D-369-MEM] planta {0}: {1} coluna(s) com o sentido guardado para os cortes e 3D do lote (cfg {2})",
                    planta, lidos, "coluna_sentido_planta_em_memoria"));
            }
            catch { }
        }

        /// <summary>
        /// For non-plan views, builds `_tubosMemoriaD369`, which maps each vertical pipe to the
        /// voted pipe ids in its connected run. It stays null in plan views, when memory is off or
        /// when the batch has no votes.
        /// </summary>
        private void _PrepararMemoriaD369()
        {
            _tubosMemoriaD369 = null;
            if (_ehPlanta || !MemoriaD369Ligada()) return;
            var tuboneBruto = Artemis.BackEnd.Detalhamento.VotoDaPlantaDoLote.Tubos(
                Artemis.BackEnd.Detalhamento.EtapasEmVoo.LoteId);
            if (tuboneBruto.Count == 0) return;
            var tubone = new HashSet<long>(tuboneBruto);
            var itensForma = new System.Collections.Generic.List<Artemis.BackEnd.Detalhamento.ItemColunaProjeto>();
            var vistosForma = new System.Collections.Generic.HashSet<long>();
            // `vistosForma` stops a pipe from being added twice when it is both voted and a view
            // candidate. Non-vertical pipes, and pipes without a project entry, are left out of
            // the grouping.
            Action<Autodesk.Revit.DB.Element> consumirNo = e =>
            {
                if (e == null) return;
                long id = Autodesk.Revit.DB.ElementIdCompat.ValorId(e.Id);
                if (!vistosForma.Add(id) || !TuboEhVertical(e)) return;
                var entrada = _EntradaDoProjeto(e);
                if (entrada != null) itensForma.Add(ItemDePrumada(entrada));
            };
            foreach (long p in tuboneBruto)
            {
                // A voted id that no longer resolves, or that throws, is skipped. The candidate
                // loop below has no such guard.
                try { consumirNo(_doc.GetElement(Autodesk.Revit.DB.ElementIdCompat.DeId(p))); } catch { }
            }
            if (_candidatosDaVista != null)
                foreach (Autodesk.Revit.DB.Element e in _candidatosDaVista) consumirNo(e);
            _tubosMemoriaD369 = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<long>>();
            foreach (var membros in Artemis.BackEnd.Detalhamento.PrumadaColuna.Componentes(
                itensForma, DIFERENCIAR_FASE, M2Ft(DIST_RUIM_MM), M2Ft(LIMITE_FAM_MM)))
            {
                // Every member of a run maps to the same shared list of its voted ids. For
                // example, run {10, 11, 12} with a vote only on 11 gives 10→[11], 11→[11] and
                // 12→[11].
                var rep = membros.Select(md_ => md_.Id).ToList();
                var dele = rep.Where(tubone.Contains).ToList();
                if (dele.Count == 0) continue; // os membros deste pedaço não estão no lote
                foreach (var m in rep) _tubosMemoriaD369[m] = dele;
            }
        }

        /// <summary>
        /// Collects copies of all votes for the voted pipes in a tube's run. It returns an empty
        /// list when the tube is not mapped or the memory was not prepared.
        /// </summary>
        private System.Collections.Generic.List<Artemis.BackEnd.Detalhamento.VotoDaPlantaDoLote.Voto> _VotosDeMemoriaD369(
            long tubo, System.Collections.Generic.Dictionary<long, string> porTipo)
        {
            var deste = new System.Collections.Generic.List<Artemis.BackEnd.Detalhamento.VotoDaPlantaDoLote.Voto>();
            System.Collections.Generic.List<long> rep;
            if (_tubosMemoriaD369 == null || !_tubosMemoriaD369.TryGetValue(tubo, out rep)) return deste;
            foreach (var r in rep)
            {
                foreach (var v in Artemis.BackEnd.Detalhamento.VotoDaPlantaDoLote.Votos(
                    Artemis.BackEnd.Detalhamento.EtapasEmVoo.LoteId, r))
                {
                    string SN;
                    // When a vote's type is known and found in `porTipo`, the direction comes from
                    // the type table. For example, Tipo 500 with 500 in `porTipo` takes that
                    // entry.
                    if (v.Tipo < 0 || porTipo == null || !porTipo.TryGetValue(v.Tipo, out SN))
                        SN = v.Sentido; // sem tipo conhecido: fica o sentido do voto
                    // A new vote is built so that the stored batch vote keeps its original
                    // direction.
                    deste.Add(new Artemis.BackEnd.Detalhamento.VotoDaPlantaDoLote.Voto
                    {
                        Planta = v.Planta, Nivel = v.Nivel, Tipo = v.Tipo, Sentido = SN
                    });
                }
            }
            return deste;
        }
        /// <summary>
        /// Logs how many columns in this view got their direction from memory. At most 20 of them
        /// are listed, in ascending id order, to keep the line short.
        /// </summary>
        private void LogMemoriaD369()
        {
            try
            {
                if (_sentidoD369PelaMemoria.Count == 0) return;
                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "  [D-369-MEM] vista {0}: {1} coluna(s) com o sentido pela planta do lote em memoria (sem depender de ela ja ter gravado): {2}",
                    Autodesk.Revit.DB.ElementIdCompat.ValorId(_view.Id), _sentidoD369PelaMemoria.Count,
                    string.Join(", ", _sentidoD369PelaMemoria.OrderBy(x => x).Take(20))));
            }
            catch { }
        }
    }
}
