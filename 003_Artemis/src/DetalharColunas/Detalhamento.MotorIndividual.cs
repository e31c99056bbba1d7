using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.BackEnd.Detalhamento;

namespace DetalharColunas
{
    public partial class Detalhamento
    {
        // ====================================================================
        // Motor individual (fase 1): varredura, filtro de cada posicao, ramificacoes por leader
        // ====================================================================

        // Varredura densa: aneis em volta do corpo, 16 direcoes por anel, de 2 em 2 mm de folha,
        // ate VARREDURA_MAX_PTS posicoes.
        private List<(double u, double v, string rot)> GerarCandidatosVarredura(TuboEntry tubo)
        {
            var r = new List<(double u, double v, string rot)>();
            double raio = Math.Max(tubo.raioFt, 0);
            int nAng = 16, nAneis = VARREDURA_MAX_PTS / nAng;
            for (int k = 1; k <= nAneis; k++)
            {
                double d = MmP(2.0 * k);
                for (int a = 0; a < nAng; a++)
                {
                    double ang = 2 * Math.PI * a / nAng;
                    r.Add((tubo.uPipe + Math.Cos(ang) * (raio + d + _meiaU), tubo.vPipe + Math.Sin(ang) * (raio + d + _meiaV), k + "/" + a));
                }
            }
            return r;
        }

        // Os quatro extremos: esquerda, direita, acima e abaixo no raio maximo da varredura.
        private List<(double u, double v, string rot)> CandidatosExtremos(TuboEntry tubo)
        {
            double d = Math.Max(tubo.raioFt, 0) + MmP(VARREDURA_RAIO_MM);
            return new List<(double u, double v, string rot)>
            {
                (tubo.uPipe - d - _meiaU, tubo.vPipe, "EXT-E"), (tubo.uPipe + d + _meiaU, tubo.vPipe, "EXT-D"),
                (tubo.uPipe, tubo.vPipe + d + _meiaV, "EXT-C"), (tubo.uPipe, tubo.vPipe - d - _meiaV, "EXT-B"),
            };
        }

        // Filtro de uma posicao: 1 parte fora da vista, 2 fora do recorte, 3 densa demais, 4 a cabeca
        // bate numa anotacao, em outra coluna ou no proprio corpo; 9 fica, com a nota e o leader.
        private byte QualPosicao(TuboEntry tubo, double u, double v, HashSet<long> ignorar, out double distMm, out bool extremo,
            out double nota, out int entortMm, out int tamanhoLeaderMm, out double folgaBloqMm, out string rot,
            out double vRefCauda, out int toqueTramo)
        {
            distMm = DistAoCorpoMm(u, v, tubo);
            extremo = distMm >= VARREDURA_RAIO_MM - 1e-6;
            nota = 0; entortMm = 0; tamanhoLeaderMm = 0; folgaBloqMm = 0; rot = null; vRefCauda = double.NaN; toqueTramo = 0;
            if (ForaDaVista(u, v)) return 1;
            if (TagForaDoCropDaVista(u, v)) return 2;
            if (PontosDensidadeScore(u, v, ignorar) >= 4) return 3;
            if (TagSobreProprioCorpo(u, v, tubo) || (VETO_TAG_SOBRE_COLUNA && TagCobreOutraColunaAlvo(u, v, tubo, _colunasDaVista))) return 4;
            if (!CorpoAceitavel(u, v, ignorar, out int notaCorpo, out _)) return 4;
            var melhor = EscolherRoteamento(u, v, tubo, ignorar);
            nota = notaCorpo + ConflitoDoRoteamento(melhor, u, v, tubo, ignorar) * PESO_CRUZA_LEADER;
            double perna1 = DistMmFolha(u, v, melhor.cotU, melhor.cotV), perna2 = DistMmFolha(melhor.cotU, melhor.cotV, tubo.uPipe, melhor.vToque);
            tamanhoLeaderMm = (int)Math.Round(perna1 + perna2);
            entortMm = melhor.reto ? 0 : (int)Math.Round(Math.Min(perna1, perna2));
            folgaBloqMm = DistVisualAoVizinhoUv(u, v, _colunasDaVista ?? new List<TuboEntry>(), tubo.ElId);
            rot = melhor.leaderVertical ? "V" : "H";
            vRefCauda = melhor.vToque;
            return 9;
        }

        // Uma possibilidade por roteamento valido da posicao; os contadores dizem por que as outras
        // morreram: 0 densidade, 1 sem roteamento, 2 fora do recorte, 3 sobre outra coluna,
        // 4 conflito do leader, 5 obstaculos fisicos somados, 6 envelope fora da vista.
        private List<PossibilidadeTag> GerarRamificacoesPosicao(TuboEntry e, double u, double v, HashSet<long> ign,
            out int nDens, out int nRots, out int nFora, out int nSobre, out int nConfl, out int nFis, out int nEnv)
        {
            nDens = nRots = nFora = nSobre = nConfl = nFis = nEnv = 0;
            var r = new List<PossibilidadeTag>();
            var rots = RoteamentosValidos(u, v, e);
            if (rots.Count == 0) { nRots++; return r; }
            double dens = DensidadeNormalizada(u, v, ign);
            CorpoAceitavel(u, v, ign, out int notaCorpo, out _);
            foreach (var rot in rots)
            {
                if (VETO_TAG_SOBRE_COLUNA && TagCobreOutraColunaAlvo(rot.cotU, rot.cotV, e, _colunasDaVista)) { nSobre++; continue; }
                int confl = ConflitoDoRoteamento(rot, u, v, e, ign);
                if (confl > 0) nConfl++;
                nFis += notaCorpo > 0 ? 1 : 0;
                double leaderMm = DistMmFolha(u, v, rot.cotU, rot.cotV) + DistMmFolha(rot.cotU, rot.cotV, e.uPipe, rot.vToque);
                var p = new PossibilidadeTag
                {
                    u = u, v = v, dir = rot.leaderVertical ? "V" : "H", rot = rot,
                    nota = notaCorpo + confl * PESO_CRUZA_LEADER,
                    leaderMm = leaderMm, distMm = DistAoCorpoMm(u, v, e), densidade = dens, uPipe = e.uPipe,
                    envUMin = Math.Min(u - _meiaU, Math.Min(rot.cotU, e.uPipe)), envUMax = Math.Max(u + _meiaU, Math.Max(rot.cotU, e.uPipe)),
                    envVMin = Math.Min(v - _meiaV, Math.Min(rot.cotV, rot.vToque)), envVMax = Math.Max(v + _meiaV, Math.Max(rot.cotV, rot.vToque)),
                    foraCrop = TagForaDoCropDaVista(u, v) ? 1 : 0,
                };
                if (ForaDaVista(p.envUMin + _meiaU, p.envVMin + _meiaV) && ForaDaVista(p.envUMax - _meiaU, p.envVMax - _meiaV)) { nEnv++; continue; }
                r.Add(p);
            }
            return r;
        }

        // Arestas de choque entre o leque desta coluna e os das colunas ja lancadas na grade.
        private void ColetarArestasChoque(long id, List<PossibilidadeTag> leque, GradeChoques grade)
        {
            var vizinhos = new List<GradeChoques.Morador>();
            for (int i = 0; i < leque.Count; i++)
            {
                vizinhos.Clear();
                grade.Consultar(leque[i], vizinhos);
                foreach (var m in vizinhos)
                {
                    if (m.col == id || !TestarParChoque(leque[i], m.p, out bool cc, out bool ll, out bool lc)) continue;
                    _arestasMotor.Add(new ArestaChoqueMotor { elemA = id, idxA = i, elemB = m.col, idxB = m.idx, corpoCorpo = cc, leaderLeader = ll, leaderCorpo = lc });
                }
            }
            for (int i = 0; i < leque.Count; i++) grade.Lancar(id, i, leque[i]);
        }

        // Fase 2: negocia os leques das colunas posicionadas e passa as sem posicao pelo motor classico.
        private void PosicionarIndividualMotorParte2(List<TuboEntry> paraTagear, List<(double u, double v, TuboEntry e)> tagsPosicionadas,
            List<TuboEntry> semPosicao, ResultadoFase1 resultado)
        {
            resultado.semPosicao = semPosicao;
            if (NEGOCIACAO_LEQUE && resultado.posicionadas.Count >= 2)
                NegociarEntreTagsComEfeito(resultado, tagsPosicionadas);
            if (semPosicao.Count > 0)
            {
                BatchLog.Log("  [MOTOR] " + semPosicao.Count + " coluna(s) sem posicao no motor: vao pelo posicionamento classico");
                PosicionarIndividual(semPosicao, tagsPosicionadas);
            }
        }
    }
}
