using System;
using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;

namespace DetalharTubos
{
    // O leque de um tubo: as posicoes candidatas da tag ao longo do tubo (fase 1, colada; fase 2,
    // afastada com leader), cada uma com a nota dos obstaculos, e a regra que as ordena e escolhe
    // o START.
    public partial class Detalhamento
    {
        // o estado de uma geracao de leque: o tubo no plano UV e o grupo (variante, lado, simbolo)
        // cujas candidatas Adicionar monta
        private sealed class GeradorLequeTubo
        {
            public long idTubo;
            public HashSet<long> ignorar;
            public double duPipe, dvPipe, duPerp, dvPerp;
            public double a0U, a0V, a1U, a1V;
            public List<PossibilidadeTagTubo> leque = new List<PossibilidadeTagTubo>();
            public int nModelos;
            public int anel;
            public double dAtual;
            public bool alemDaPonta;
            public double alemEU, alemEV, alemDU, alemDV;
            public HashSet<long> alemIgnorar;

            private int _fase, _variante, _degrau, _sinal;
            private string _altura;
            private bool _preferida;
            private SymClass _sym;
            private double _w, _h, _offU, _offV, _off;

            public void Grupo(int fase, int variante, int degrau, string altura, int sinal, bool preferida, SymClass sym,
                double w, double h, double offU, double offV, double passoU, double passoV, double off)
            {
                _fase = fase; _variante = variante; _degrau = degrau; _altura = altura; _sinal = sinal;
                _preferida = preferida; _sym = sym; _w = w; _h = h; _offU = offU; _offV = offV; _off = off;
                alemDaPonta = false; anel = 0; dAtual = 0;
            }

            // monta a candidata com centro (cu, cv), s ao longo do tubo; fica fora a que sai do recorte
            public void Adicionar(Detalhamento dono, double cu, double cv, double s)
            {
                DirLegivelTubo(duPipe, dvPipe, out double c, out double sn);
                double meiaLen = _w / 2d, meiaAlt = _h / 2d;
                if (!dono.CaixaNoRecorteTubo(cu, cv, c, sn, meiaLen, meiaAlt)) return;
                var p = new PossibilidadeTagTubo
                {
                    u = cu, v = cv, cosT = c, sinT = sn, meiaLen = meiaLen, meiaAlt = meiaAlt, w = _w, h = _h,
                    offU = _offU, offV = _offV,
                    aabbHU = GeometriaTagGirada.MeiaEnvolventeU(c, sn, meiaLen, meiaAlt),
                    aabbHV = GeometriaTagGirada.MeiaEnvolventeV(c, sn, meiaLen, meiaAlt),
                    s = s, n = _off, variante = _variante, fase = _fase, degrau = _degrau, altura = _altura,
                    sinal = _sinal, alturaPreferida = _preferida, modeloMeio = _altura == "meio", sym = _sym,
                    comLeader = _fase == 2, anel = anel, alemDaPonta = alemDaPonta
                };
                p.envUMin = cu - p.aabbHU; p.envUMax = cu + p.aabbHU;
                p.envVMin = cv - p.aabbHV; p.envVMax = cv + p.aabbHV;
                if (p.comLeader)
                {
                    // o leader vai do pe no tubo (ou da ponta, alem dela) ao centro da tag
                    if (alemDaPonta) { p.ldU0 = alemEU; p.ldV0 = alemEV; }
                    else PeNoSegmentoTubo(cu, cv, a0U, a0V, a1U, a1V, out p.ldU0, out p.ldV0);
                    p.ldU1 = cu; p.ldV1 = cv;
                    double len = Math.Sqrt((cu - p.ldU0) * (cu - p.ldU0) + (cv - p.ldV0) * (cv - p.ldV0));
                    p.leaderMm = Math.Max(0d, dono.FtParaMmPapel(len - meiaAlt));
                    p.envUMin = Math.Min(p.envUMin, p.ldU0); p.envUMax = Math.Max(p.envUMax, p.ldU0);
                    p.envVMin = Math.Min(p.envVMin, p.ldV0); p.envVMax = Math.Max(p.envVMax, p.ldV0);
                    p.notaLeader = dono.NotaLeaderEstaticaTubo(p.ldU0, p.ldV0, p.ldU1, p.ldV1, alemIgnorar ?? ignorar);
                }
                p.distMm = dono.FtParaMmPapel(Math.Abs(s) + Math.Abs(dAtual));
                p.nota = dono.NotaEstaticaDaPossTubo(p, alemDaPonta ? alemIgnorar : ignorar);
                p.penalPref = PenalPrefTubo(_fase, _preferida, _degrau, nModelos);
                p.pesoApertoPonta = dono.ApertoPontaDaCandidataTubo(idTubo, cu, cv, c, sn, meiaLen, meiaAlt, dono.AnelPrimeiroD388());
                p.pesoAnelD388 = PesoAnelD388(dono.AnelPrimeiroD388(), p.anel, 0);
                leque.Add(p);
            }
        }

        private List<PossibilidadeTagTubo> GerarLequeTubo(Element pipe, List<SymClass>[] variantes, string[] posicoes,
            int sentidoAlvo, double uMid, double vMid, double duPipe, double dvPipe, double duPerp, double dvPerp,
            double lenUv, double raioTubo, double margem, HashSet<long> ignorar, double passo)
        {
            var g = new GeradorLequeTubo
            {
                idTubo = IdTuboF(pipe), ignorar = ignorar, duPipe = duPipe, dvPipe = dvPipe, duPerp = duPerp, dvPerp = dvPerp,
                a0U = uMid - duPipe * lenUv / 2d, a0V = vMid - dvPipe * lenUv / 2d,
                a1U = uMid + duPipe * lenUv / 2d, a1V = vMid + dvPipe * lenUv / 2d,
                nModelos = variantes == null ? 0 : variantes.Length
            };
            bool semSimbolo = false, semDimensao = false;
            int[] ordem = OrdemDasVariantesTubo(variantes, posicoes, sentidoAlvo, TemSimboloTubo,
                s => MedidaDoSimboloTubo(s, pipe)?.Item1, ref semSimbolo, ref semDimensao);
            double fit = FitFatorCabeTubo(_view is ViewPlan);
            bool algumaCoube = false;
            // a fase 2 (com leader) fica de fora quando o motor ja estourou o teto de tempo
            for (int fase = 1; fase <= (_tuboDegradado ? 1 : 2); fase++)
            {
                for (int q = 0; q < ordem.Length; q++)
                {
                    int v = ordem[q];
                    List<SymClass> simbolos = variantes[v];
                    if (simbolos == null || simbolos.Count == 0) continue;
                    string altura = PosDaVariante(posicoes, v);
                    int sinal = SinalDaAltura(altura).Item1;
                    SymClass alvo = SelecionarSymbol(simbolos, sentidoAlvo, sinal);
                    if (!TemSimboloTubo(alvo)) continue;
                    var medida = MedidaDoSimboloTubo(alvo, pipe);
                    if (!medida.HasValue) continue;
                    double w = medida.Value.Item1, h = medida.Value.Item2;
                    if (NaoCabeNoTubo(w, lenUv, fase == 1 ? fit : 1d)) continue;
                    algumaCoube = true;
                    // colada: a caixa encosta no tubo do lado da altura; com leader: um degrau a mais
                    double off = sinal * (raioTubo + h / 2d + margem) + OffsetFtTubo(alvo);
                    if (fase == 2) off += (sinal == 0 ? 1 : sinal) * (h + MmP(TUBO_PASSO_RADIAL_MM));
                    double passoU = w / 2d * Math.Abs(duPipe) + h / 2d * Math.Abs(duPerp);
                    double passoV = w / 2d * Math.Abs(dvPipe) + h / 2d * Math.Abs(dvPerp);
                    g.Grupo(fase, v, q, altura, sinal, q == 0, alvo, w, h, medida.Value.Item3, medida.Value.Item4, passoU, passoV, off);
                    double cu = uMid + duPerp * off, cv = vMid + dvPerp * off;
                    double folga = Math.Max(0d, (lenUv * (fase == 1 ? fit : 1d) - w) / 2d);
                    g.Adicionar(this, cu, cv, 0d);
                    for (double s = passo; s <= folga + 1e-9; s += passo)
                    {
                        g.Adicionar(this, cu + duPipe * s, cv + dvPipe * s, s);
                        g.Adicionar(this, cu - duPipe * s, cv - dvPipe * s, -s);
                    }
                }
                if (fase == 1) GerarAlemDaPontaTubo(g, pipe, variantes, posicoes, sentidoAlvo, lenUv, ordem);
            }
            if (!algumaCoube) _textoNaoCoubeTubo = true;
            return g.leque;
        }

        // a nota que conta na escolha: obstaculos mais a regua de distancia
        private static int NotaComReguaTubo(PossibilidadeTagTubo p) { return p.nota + p.notaRegua; }

        private int PenalPrefNegoTubo(PossibilidadeTagTubo p) { return p.penalPref; }

        // chave lexicografica: nota, depois a penalidade de preferencia, a faixa do leader e a distancia
        private static int CmpChaveMonotonaTubo(PossibilidadeTagTubo a, PossibilidadeTagTubo b)
        {
            int cmp = NotaComReguaTubo(a).CompareTo(NotaComReguaTubo(b));
            if (cmp != 0) return cmp;
            cmp = a.penalPref.CompareTo(b.penalPref);
            if (cmp != 0) return cmp;
            cmp = FaixaLeaderTubo(a.leaderMm).CompareTo(FaixaLeaderTubo(b.leaderMm));
            return cmp != 0 ? cmp : a.distMm.CompareTo(b.distMm);
        }

        // ordem estavel pela chave: empates ficam na ordem em que foram geradas
        private void OrdenarLequeTubo(List<PossibilidadeTagTubo> leque)
        {
            var idx = new Dictionary<PossibilidadeTagTubo, int>();
            for (int i = 0; i < leque.Count; i++) idx[leque[i]] = i;
            leque.Sort((a, b) =>
            {
                int cmp = CmpChaveMonotonaTubo(a, b);
                return cmp != 0 ? cmp : idx[a].CompareTo(idx[b]);
            });
        }

        // o START e a primeira candidata (na ordem) que nao bate numa tag ja posta; -1 sem nenhuma
        private int EscolherStartTubo(List<PossibilidadeTagTubo> leque)
        {
            for (int i = 0; i < leque.Count; i++)
                if (!ChocaComTagJaPostaTubo(leque[i])) return i;
            return -1;
        }

        private bool ChocaComTagJaPostaTubo(PossibilidadeTagTubo p)
        {
            if (TUBO_CONFLITO_OBB) return ChocaComTagJaPostaTuboObb(p);
            foreach (var t in _tagsColocadas)
                if (p.envUMin < t.uMax && p.envUMax > t.uMin && p.envVMin < t.vMax && p.envVMax > t.vMin) return true;
            return false;
        }
    }
}
