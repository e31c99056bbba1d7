/*
 * Extends the leaders of family tags that have no dot on their end so the end reaches the body of
 * the tagged element, and records every decision in a TelemetriaPontaD210. Prolongar works in four
 * passes: it reads every free leader end, elbow and head into view-plane UV, registers all of them
 * as obstacles, plans each dot-less end with PontaSemBolinhaD210, and then writes the accepted
 * plans in one transaction with one subtransaction per tag. After a successful commit it rereads
 * each written end to confirm where it actually landed. PreprocessadorD210 runs during the commit:
 * it deletes Revit warnings and turns any remaining error into a rollback of the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento;

// Prolonga ate o corpo a ponta das tags de familia sem bolinha e conta tudo em TelemetriaPontaD210.
internal static class ProlongadorPontaD210
{
    /// <summary>
    /// Name shown for the single outer transaction, so the whole batch is one undo step in Revit.
    /// </summary>
    const string TRANSACAO = "RaltaTix - Ponta sem bolinha encosta na peca (D-210)";

    /// <summary>
    /// Reading, planning and rereading all go through this same projection, so the final check
    /// compares like with like.
    /// </summary>
    static void Uv(XYZ p, XYZ right, XYZ up, out double u, out double v)
        => MedidorCaixaTexto.Uv(p, right, up, out u, out v);

    internal static void Prolongar(Document doc, IList<ItemPontaD210> itens,
                                   CachePontaPorTipo cache, XYZ right, XYZ up,
                                   double uvPorMm, TelemetriaPontaD210 tel)
    {
        // Reset also sets Ligado to false, so the flag is read again afterwards; it is read before
        // the early return so the summary still shows the mode for an empty batch.
        tel.Reset();
        tel.Rodou = true;
        tel.Recebidas = itens != null ? itens.Count : 0;
        tel.Ligado = CfgLeitura.LerBoolCfg("ponta_sem_bolinha_prolongar", true);

        // The negated comparison also stops a NaN scale, not just zero or negative ones.
        if (itens == null || itens.Count == 0 || !(uvPorMm > 0)) return;

        // Leitura de TODOS os itens ANTES de escrever qualquer um: os obstaculos
        // do lote saem das posicoes originais.
        var lidos = new List<Lido>(itens.Count);
        foreach (var it in itens)
        {
            tel.Itens++;
            // Ponta ANCORADA (Attached): o Revit crava a ponta -> nao mexe.
            try { if (it.Tag.LeaderEndCondition != LeaderEndCondition.Free) { tel.Ancoradas++; continue; } }
            catch { tel.NaoLidas++; continue; }
            var lido = new Lido { It = it };
            // A failed or null end read drops the tag entirely; elbow and head below are optional
            // and simply stay null.
            try { lido.Fim = it.Tag.GetLeaderEnd(it.Ref); }
            catch { tel.NaoLidas++; continue; }
            if (lido.Fim == null) { tel.NaoLidas++; continue; }
            try { lido.Cot = it.Tag.GetLeaderElbow(it.Ref); } catch { }
            try { lido.Cab = it.Tag.TagHeadPosition; } catch { }
            Uv(lido.Fim, right, up, out lido.Pu, out lido.Pv);
            if (lido.Cot != null) { Uv(lido.Cot, right, up, out lido.Cu, out lido.Cv); lido.TemCot = true; }
            if (lido.Cab != null) { Uv(lido.Cab, right, up, out lido.Hu, out lido.Hv); lido.TemCab = true; }
            lidos.Add(lido);
        }

        // Obstacles are built from every read item, including those with a dot that will not move,
        // so planned ends also avoid their boxes and leaders.
        var obs = new ObstaculosPontaD210(0.05 * uvPorMm);
        for (int k = 0; k < lidos.Count; k++)
        {
            var l = lidos[k];
            // Caixa de texto de cada tag do lote.
            if (l.It.TemCaixaTexto && l.TemCab)
            {
                // The text box centre is the head plus the item's offset, with half-widths on each
                // side; without a head position the box cannot be placed and is skipped.
                double txu = l.Hu + l.It.TxOffU, txv = l.Hv + l.It.TxOffV;
                obs.AddCaixa(k, txu - l.It.TxMeiaU, txv - l.It.TxMeiaV,
                                txu + l.It.TxMeiaU, txv + l.It.TxMeiaV);
            }
            // Linha visivel da ponta ate a cabeca, passando pelo cotovelo quando houver.
            if (l.TemCot)
            {
                if (l.TemCab) obs.AddLinha(k, l.Hu, l.Hv, l.Cu, l.Cv); // cabeca -> cotovelo
                obs.AddLinha(k, l.Cu, l.Cv, l.Pu, l.Pv);               // cotovelo -> ponta
            }
            else if (l.TemCab) obs.AddLinha(k, l.Hu, l.Hv, l.Pu, l.Pv);
            // Corpo do alvo, quando medido.
            if (l.It.Dentro != null && l.It.TemCaixaCorpo)
                obs.AddCorpo(l.It.IdAlvo, l.It.Dentro, l.It.CorpoU0, l.It.CorpoV0, l.It.CorpoU1, l.It.CorpoV1);
        }
        tel.ObsCaixas = obs.Caixas;
        tel.ObsLinhas = obs.Linhas;
        tel.ObsCorpos = obs.Corpos;

        var porEscrever = new List<Plano>();
        for (int i = 0; i < lidos.Count; i++)
        {
            var lido = lidos[i];
            var it = lido.It;
            try
            {
                // Bolinha ja existente: caso do conjunto, deixa quieto.
                if (cache.TemBolinha(doc, it.Tag)) { tel.ComBolinha++; tel.AlvosComBolinha.Add(it.IdAlvo); continue; }
                tel.SemBolinha++;
                tel.AlvosSemBolinha.Add(it.IdAlvo);

                double origemU, origemV;
                PontaSemBolinhaD210.EscolherOrigem(lido.Pu, lido.Pv, lido.TemCot, lido.Cu, lido.Cv,
                                                   lido.TemCab, lido.Hu, lido.Hv, uvPorMm * 0.001,
                                                   out origemU, out origemV);

                // A negative resolution is clamped to 0 before deriving the radii and clearance.
                double r = System.Math.Max(0, it.ResolucaoMm);
                double[] raiosMm = PontaSemBolinhaD210.RaiosFundoMm(r);
                double[] raios = new double[raiosMm.Length];
                // Radii come in mm and are scaled to UV; with uvPorMm = 2, a 0.5 mm radius becomes
                // 1.0 UV.
                for (int k = 0; k < raios.Length; k++) raios[k] = raiosMm[k] * uvPorMm;
                double folgaUv = PontaSemBolinhaD210.FolgaMm(r) * uvPorMm;
                double limiteUv = 2.0 * uvPorMm;   // sem corpo a frente em 2 mm -> parar ali

                // The index i is the same k used when this item's obstacles were registered. The
                // search radius is the 2 mm limit plus clearance, first radius and one extra mm;
                // with uvPorMm = 2, folga 0.4 and raio 1.0 it is 4 + 0.4 + 1.0 + 2 = 7.4 UV.
                Func<double, double, bool> livre = obs.Para(i, it.IdAlvo, it.Dentro, lido.Pu, lido.Pv,
                                                            limiteUv + folgaUv + raios[0] + uvPorMm);

                // Cleared per item so that a -3 result reports the obstacle hit while planning
                // this tag, not an earlier one.
                obs.UltimoTipo = 0; obs.UltimoMotivo = null;
                double novoU, novoV, andadoUv;
                int resultado = PontaSemBolinhaD210.PlanejarPonta(
                    false, it.Dentro, livre,
                    origemU, origemV, lido.Pu, lido.Pv,
                    0.05 * uvPorMm, limiteUv, folgaUv, raios,
                    out novoU, out novoV, out andadoUv);

                // Codes 0 and 4 mean already inside (with and without margin), 1 and 3 mean extend
                // (3 shallow), -1, -2 and -3 leave the end outside, and any other code counts as
                // no ruler.
                switch (resultado)
                {
                    case 0:
                        tel.JaDentro++;
                        break;
                    case 4:
                        tel.JaDentroRaso++;
                        break;
                    case 1:
                    case 3:
                        bool raso = resultado == 3;
                        if (raso) tel.AProlongarRaso++;
                        else tel.AProlongar++;
                        // Only the exact value "mascara" counts toward the mask; any other value,
                        // null included, is counted as the envelope.
                        if (it.Regua == "mascara") tel.PelaMascara++; else tel.PelaEnvoltoria++;
                        porEscrever.Add(new Plano { L = lido, UN = novoU, VN = novoV,
                            AndadoMm = andadoUv / uvPorMm,
                            RaioUv = raios[0],
                            Raso = raso });
                        break;
                    case -1:
                        tel.SemCorpo++; tel.AnotarFora(it.IdAlvo, "sem corpo a frente"); break;
                    case -2:
                        tel.SemDirecao++; tel.AnotarFora(it.IdAlvo, "sem direcao"); break;
                    case -3:
                        tel.Bloqueadas++;
                        if (obs.UltimoTipo == 1) tel.BloqCaixa++;
                        else if (obs.UltimoTipo == 2) tel.BloqLinha++;
                        else tel.BloqCorpo++;
                        tel.AnotarFora(it.IdAlvo, "cruzaria " + (obs.UltimoMotivo ?? "outra coisa"));
                        break;
                    default:
                        tel.SemRegua++;
                        break;
                }
            }
            catch (Exception ex)
            {
                tel.ErrosItem++;
                // Only the first exception's text is kept; later ones are still counted and noted
                // per target.
                if (tel.Erro == null) tel.AnotarErro(ex);
                tel.AnotarFora(it.IdAlvo, "erro " + ex.GetType().Name);
            }
        }

        // Returns before any transaction is opened when no plan was accepted.
        if (porEscrever.Count == 0) return;   // nada andou: nao abre transacao

        // In dry-run all counters are already filled, but nothing is written.
        if (!tel.Ligado) { tel.Transacao = "nao aberta (dry-run)"; return; }

        // Cada tag numa subtransacao: a escrita recusada volta sozinha, sem derrubar o lote.
        var gravados = new List<Plano>();
        int cotRest = 0, posRest = 0;
        var processador = new PreprocessadorD210();
        using (var t = new Transaction(doc, TRANSACAO))
        {
            try
            {
                t.Start();
                try
                {
                    var opc = t.GetFailureHandlingOptions();
                    opc.SetFailuresPreprocessor(processador);
                    // If the preprocessor's error causes a rollback, the failure messages are
                    // cleared instead of being shown to the user.
                    opc.SetClearAfterRollback(true);
                    t.SetFailureHandlingOptions(opc);
                }
                catch { /* sem o processador tambem nao mata a corrida */ }

                foreach (var p in porEscrever)
                {
                    var tag = p.L.It.Tag;
                    var refer = p.L.It.Ref;
                    int cotAntes = 0, posAntes = 0;
                    using (var sub = new SubTransaction(doc))
                    {
                        try
                        {
                            sub.Start();
                            // The new end is rebuilt from planned UV, with the original end point
                            // passed along to the conversion.
                            tag.SetLeaderEnd(refer, MedidorCaixaTexto.Pt(p.UN, p.VN, p.L.Fim, right, up));
                            // Mover a ponta pode arrastar cotovelo e cabeca: volta os originais.
                            if (p.L.Cot != null)
                            {
                                XYZ cotAgora = null;
                                try { cotAgora = tag.GetLeaderElbow(refer); } catch { }
                                // Revit may move the elbow along with the end; anything beyond
                                // 1e-9 in internal units is put back and counted, and a value that
                                // cannot be read is also restored.
                                if (cotAgora == null || cotAgora.DistanceTo(p.L.Cot) > 1e-9)
                                {
                                    tag.SetLeaderElbow(refer, p.L.Cot);
                                    cotAntes++;
                                }
                            }
                            if (p.L.Cab != null && tag.TagHeadPosition.DistanceTo(p.L.Cab) > 1e-9)
                            {
                                tag.TagHeadPosition = p.L.Cab;
                                posAntes++;
                            }
                            // Restore counts are added only after the subtransaction commits, so a
                            // refused tag adds nothing to them.
                            sub.Commit();
                            gravados.Add(p);
                            cotRest += cotAntes;
                            posRest += posAntes;
                        }
                        catch (Exception ex)
                        {
                            // The failure can come from Start or Commit as well as the setters, so
                            // rollback is attempted only while the subtransaction is still open.
                            try { if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack(); } catch { }
                            tel.Desfeitas++;
                            tel.AnotarFora(p.L.It.IdAlvo, "escrita recusada e desfeita (" + ex.GetType().Name + ")");
                        }
                    }
                }
                // The preprocessor runs here; a leftover Revit error turns the result into a
                // rollback status, so subtransaction commits alone do not mean anything was saved.
                var status = t.Commit();
                tel.Transacao = status.ToString()
                    + (processador.Avisos > 0 ? ", " + processador.Avisos + " aviso(s) apagado(s)" : "")
                    + (processador.Erros > 0 ? ", " + processador.Erros + " erro(s) do Revit" : "");
                // Transacao nao gravada: nada do lote ficou, conta em NaoGravadas.
                if (status != TransactionStatus.Committed)
                {
                    tel.NaoGravadas += gravados.Count;
                    foreach (var p in gravados) tel.AnotarFora(p.L.It.IdAlvo, "transacao " + status);
                    gravados.Clear();
                }
            }
            catch (Exception ex)
            {
                // Rolls back only if the exception left the transaction still started.
                try { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); } catch { }
                tel.Transacao = "RollBack (" + ex.GetType().Name + ")";
                tel.NaoGravadas += gravados.Count;
                gravados.Clear();   // o rollback derrubou tudo, mesmo o que "passou" no try
            }
        }
        // Restore counts are published only when the batch was really saved; otherwise they keep
        // the value set by Reset.
        if (gravados.Count > 0) { tel.CotoveloRestaurado = cotRest; tel.CabecaRestaurada = posRest; }

        foreach (var p in gravados)
        {
            var it = p.L.It;
            tel.Escritas++;
            if (p.AndadoMm > tel.AndadoMaxMm) tel.AndadoMaxMm = p.AndadoMm;
            tel.AndadoSomaMm += p.AndadoMm;
            // The list of extended targets is capped at 16 entries; totals keep counting all of
            // them.
            if (tel.Prolongadas.Count < 16)
                tel.Prolongadas.Add(string.Format(CultureInfo.InvariantCulture, "{0}=+{1:0.00}mm{2}",
                    it.IdAlvo, p.AndadoMm, p.Raso ? "(rasa)" : ""));

            // Releitura da ponta que FICOU: com margem, so dentro, ou fora.
            try
            {
                double suU, suV;
                Uv(it.Tag.GetLeaderEnd(it.Ref), right, up, out suU, out suV);
                // Reads the end that stayed in the document: inside with the planned depth, inside
                // only on the ruler, or outside; a failed reread counts as outside.
                if (PontaSemBolinhaD210.DentroComFundo(it.Dentro, suU, suV, p.RaioUv)) tel.Confirmadas++;
                else if (it.Dentro(suU, suV)) tel.ConfirmadasRasas++;
                else { tel.ForaAposEscrita++; tel.AnotarFora(it.IdAlvo, "fora depois de escrita"); }
            }
            catch { tel.ForaAposEscrita++; tel.AnotarFora(it.IdAlvo, "releitura falhou"); }
        }
    }

    /// <summary>
    /// Snapshot of one free tag taken before any write. Pu/Pv, Cu/Cv and Hu/Hv are end, elbow and
    /// head in UV, and the Tem flags tell whether elbow and head were read.
    /// </summary>
    sealed class Lido
    {
        public ItemPontaD210 It;
        public XYZ Fim, Cot, Cab;
        public double Pu, Pv, Cu, Cv, Hu, Hv;
        public bool TemCot, TemCab;
    }

    sealed class Plano
    {
        public Lido L;
        public double UN, VN;          // ponta nova, em UV
        /// <summary>
        /// Distance moved, converted from UV back to mm, used for max, sum and the listed entries.
        /// </summary>
        public double AndadoMm;
        public double RaioUv;
        public bool Raso;
    }

    // Apaga os avisos; erro do Revit que sobrar desfaz a transacao.
    sealed class PreprocessadorD210 : IFailuresPreprocessor
    {
        public int Avisos, Erros;
        /// <summary>
        /// Warnings are deleted and counted. Error or corruption severity marks the batch for
        /// rollback, and a severity that cannot be read is treated as None and ignored.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            bool ficouErro = false;
            try
            {
                foreach (var f in fa.GetFailureMessages())
                {
                    FailureSeverity sev = FailureSeverity.None;
                    try { sev = f.GetSeverity(); } catch { }
                    if (sev == FailureSeverity.Warning)
                    {
                        try { fa.DeleteWarning(f); Avisos++; }
                        catch { /* nao apagavel: fica e o commit trata */ }
                        continue;
                    }
                    if (sev == FailureSeverity.Error || sev == FailureSeverity.DocumentCorruption) { Erros++; ficouErro = true; }
                }
            }
            catch { }
            return ficouErro ? FailureProcessingResult.ProceedWithRollBack
                             : FailureProcessingResult.Continue;
        }
    }
}
