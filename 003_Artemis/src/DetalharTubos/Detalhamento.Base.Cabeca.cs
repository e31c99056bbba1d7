/*
 * Records where each leader tag's head was asked to go at Create. After regenerating, the batch
 * goes to `CabecasAposCreateTubo`, with the methods of a `LoteCabecasTubo` passed as callbacks.
 * The `_cabecaCreateTubo` counters become log lines. The rest counts leaderless tags for D-217 by
 * model, offset direction and offset, once plainly and once prefixed by the model-list label. All
 * D-217 counts share one ordinal dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace DetalharTubos
{
    // 05.5.1 (D-143) do lado do Revit: a cabeca pedida de cada tag criada com leader, a
    // reatribuicao depois do Create (sobre LoteCabecasTubo) e o diario do D-217.
    public partial class Detalhamento
    {
        private CabecaCreateTubo NovaCabecaCreateTubo(Plano p, IndependentTag ut, XYZ pCab, double uIns, double vIns)
        {
            return new CabecaCreateTubo { Tag = ut, PtHead = pCab, UPed = uIns, VPed = vIns, DuDir = p.DuDir, DvDir = p.DvDir };
        }

        private void ReatribuirCabecasAposCreateTubo(List<CabecaCreateTubo> cabecasCT)
        {
            // Returns with nothing done when the switch is off or the list is null or empty.
            if (!REATRIBUIR_CABECA_TUBO || cabecasCT == null || cabecasCT.Count == 0) return;
            // Created lazily and reused, so counters add up over successive batches.
            if (_cabecaCreateTubo == null) _cabecaCreateTubo = new TelemetriaCabecaCreateTubo();
            // Regenerates so positions read back reflect the tags just created; any failure is
            // swallowed and the batch still runs.
            try { _doc.Regenerate(); } catch { }
            var lote = new LoteCabecasTubo { dono = this, lote = cabecasCT };
            CabecasAposCreateTubo(cabecasCT, lote.UvDaCabeca, lote.Retrato, lote.CaixaUv, lote.AplicarPosicoes, lote.Encerrar);
        }

        // orientacao e leader da tag, para conferir que o set da cabeca nao os mudou
        private static string RetratoTagTubo(IndependentTag tag)
        {
            if (tag == null) return null;
            // Gives "orientation|leader condition" or "orientation|sem leader"; comparing before
            // and after the head is set shows whether either changed.
            return tag.TagOrientation + "|" + (tag.HasLeader ? "leader " + tag.LeaderEndCondition : "sem leader");
        }

        private void LinhaCabecaCreateTubo(CabecaCreateTubo cab, double k)
        {
            // Logs only records that have an `Estado`.
            if (cab == null || string.IsNullOrEmpty(cab.Estado)) return;
            LogTubo(string.Format(CultureInfo.InvariantCulture, "    [CABECA-CREATE] tag {0}: {1}",
                cab.Tag != null ? ElementIdCompat.ValorId(cab.Tag.Id) : -1L, cab.Estado));
        }

        private string TrechoCabecaCreateTubo()
        {
            TelemetriaCabecaCreateTubo t = _cabecaCreateTubo;
            // A dash means no batch has run yet.
            if (t == null) return "cabeca apos Create: -";
            return string.Format(CultureInfo.InvariantCulture, "cabeca apos Create: {0} reatribuida(s), {1} voltaram, {2} nao conferida(s)",
                t.Reatribuidas, t.Voltaram, t.NaoConferidas);
        }

        private void LogResumoCabecaCreateTubo()
        {
            TelemetriaCabecaCreateTubo t = _cabecaCreateTubo;
            // Nothing is logged when no tag with a leader was seen.
            if (t == null || t.ComLeader == 0) return;
            LogTubo(string.Format(CultureInfo.InvariantCulture,
                "  [CABECA-CREATE] (05.5.1) {0} tag(s) com leader, {1} ja no lugar, {2} no lote ({3} lote(s)) | {4} | falha de escrita {5}, sem leitura {6} | criada longe: max {7:0.00} mm | final: {8} no plano, {9} fora (max {10:0.00} mm)",
                t.ComLeader, t.JaNoLugar, t.TagsNoLote, t.Lotes, TrechoCabecaCreateTubo(), t.FalhaEscrita, t.SemLeitura,
                t.CriadoMax, t.NoPlanoFinal, t.ForaFinal, t.FinalMax));
        }

        // ---- D-217: offset dos modelos nas tags sem leader ----

        private void ZerarD217Tubo()
        {
            _d217TagsComOffset = _d217TagsSemOffset = 0;
            _d217TagsPorModelo = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        private static string ChaveD217Tubo(string nome, int sentido, double offsetMm)
        {
            // For example ("A", -1, 2.5) gives "A -2.5", and an offset of 1.23456 gives "+1.235";
            // a direction of 0 counts as "+".
            return (nome ?? "?") + (sentido < 0 ? " -" : " +") + offsetMm.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // nome da lista de modelos (com / sem inclinacao, ou a sessao)
        private string RotuloDaListaD217Tubo(List<ModeloResolvidoTubo> modelosLL)
        {
            if (_sessaoTubo != null) return "sessao '" + _sessaoTubo.Nome + "'";
            // This label applies when both fields point to the same list object.
            if (ReferenceEquals(modelosLL, _modelosComIncTubo) && ReferenceEquals(modelosLL, _modelosSemIncTubo)) return "COM=SEM";
            // Decided by reference identity, so a list that matches neither field is labelled "SEM
            // inclinacao".
            return ReferenceEquals(modelosLL, _modelosComIncTubo) ? "COM inclinacao" : "SEM inclinacao";
        }

        // conta a tag sem leader pelo modelo e sentido do offset que ela levou
        private void RegistrarOffsetD217Tubo(Plano p)
        {
            if (p == null) return;
            // A zero offset is tested exactly.
            if (p.OffsetMm != 0) _d217TagsComOffset++; else _d217TagsSemOffset++;
            // Guards the case where `ZerarD217Tubo` has not run.
            if (_d217TagsPorModelo == null) _d217TagsPorModelo = new Dictionary<string, int>(StringComparer.Ordinal);
            string chave = ChaveD217Tubo(p.Modelo, p.OffsetSentido, p.OffsetMm);
            // A missing key leaves n at 0, so the first tag stores 1.
            _d217TagsPorModelo.TryGetValue(chave, out int n);
            _d217TagsPorModelo[chave] = n + 1;
            // Uses the with-inclination list when a session is active, the pipe is null, or the
            // pipe is inclined in the view.
            string lista = RotuloDaListaD217Tubo(_sessaoTubo != null || p.Pipe == null || TuboComInclinacaoNaVista(p.Pipe) ? _modelosComIncTubo : _modelosSemIncTubo);
            // Prefixed key, for example "COM inclinacao || A +2.5".
            _d217TagsPorModelo.TryGetValue(lista + " || " + chave, out n);
            _d217TagsPorModelo[lista + " || " + chave] = n + 1;
        }

        // quantas tags levaram o offset: desta lista e, na primeira linha do tipo, o total
        private static string TextoTagsD217Tubo(int daLista, int total, bool primeiraNaLista, bool primeiraDoTipo)
        {
            if (!primeiraNaLista) return "(repetido)";
            // Example: 3 from this list and 5 in total, on the type's first line, gives "3 tag(s)
            // (5 no total)"; when the two counts are equal, only "3 tag(s)".
            return daLista + " tag(s)" + (primeiraDoTipo && total != daLista ? " (" + total + " no total)" : "");
        }
    }
}
