using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>Resultado adiantado de um cluster: os indices escolhidos (na ordem de comp) e o que a busca relatou.</summary>
        private sealed class ClusterEspeculadoNego
        {
            public List<int> Comp;
            public int[] Escolha;
            public int Movidas;
            public bool Resolvido;
            public bool Registrar;
            public long Testes;
        }

        /// <summary>
        /// Adianta, no inicio da rodada, a busca dos clusters em conflito que nao dependem das
        /// congeladas (sem terminal): cada um e resolvido sobre uma copia dos indices, na ordem da
        /// rodada. specbEMelhor diz se ha resultado adiantado para usar; null sem nada adiantado.
        /// </summary>
        private Dictionary<int, ClusterEspeculadoNego> EspecularRodadaNego(List<ConexaoPosicionada> cols, int[] idx,
            Dictionary<int, List<int>> porRaiz, HashSet<int> raizesConflito, bool incTerm, bool[] congelado,
            List<HashSet<int>> fixos, List<HashSet<int>> fixosNao, Func<List<PossibilidadeTag>> estadoFixos, out bool specbEMelhor)
        {
            specbEMelhor = false;
            // Com congelamento, cada cluster depende do arranjo das congeladas no momento da sua vez:
            // nada pode ser adiantado.
            if (!NEGO_PARALELO || incTerm) return null;
            var alvo = porRaiz.Where(kv => kv.Value.Count >= 2 && raizesConflito.Contains(kv.Key)
                && !fixos.Any(f => kv.Value.All(f.Contains))
                && !fixosNao.Any(f => f.Count == kv.Value.Count && kv.Value.All(f.Contains))).ToList();
            if (alvo.Count < 2) return null;
            var res = new Dictionary<int, ClusterEspeculadoNego>();
            _parRodadas++;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            foreach (var kv in alvo)
            {
                var comp = new List<int>(kv.Value);
                comp.Sort();
                var copia = (int[])idx.Clone();
                long testes = 0;
                int mov = ResolverClusterIncremental(cols, comp, copia, ref testes, out bool resolvido, out bool registrar);
                res[kv.Key] = new ClusterEspeculadoNego
                {
                    Comp = comp, Escolha = comp.Select(i => copia[i]).ToArray(), Movidas = mov,
                    Resolvido = resolvido, Registrar = registrar, Testes = testes
                };
                _parClusters++;
            }
            _parMsParalelo += sw.ElapsedMilliseconds;
            specbEMelhor = res.Count > 0;
            return res;
        }

        /// <summary>
        /// Usa o resultado adiantado do cluster quando ele e do mesmo conjunto e os seus membros
        /// continuam livres; senao resolve agora.
        /// </summary>
        private int ResolverOuUsarEspeculadoNego(List<ConexaoPosicionada> cols, List<int> comp, int[] idx, ref long testes,
            out bool resolvido, out bool registrar, int raiz, Dictionary<int, ClusterEspeculadoNego> especulados,
            bool specbEMelhor, bool[] congelado)
        {
            if (specbEMelhor && especulados != null && especulados.TryGetValue(raiz, out var e)
                && e.Comp.SequenceEqual(comp) && !comp.Any(i => congelado[i]))
            {
                for (int k = 0; k < comp.Count; k++) idx[comp[k]] = e.Escolha[k];
                testes += e.Testes;
                resolvido = e.Resolvido;
                registrar = e.Registrar;
                _parUsados++;
                return e.Movidas;
            }
            return ResolverClusterIncremental(cols, comp, idx, ref testes, out resolvido, out registrar);
        }

        private void LogParaleloNego()
        {
            if (_parRodadas == 0) return;
            NegLog($"  [NEGOCIA] adiantamento: {_parRodadas} rodada(s), {_parClusters} cluster(s) resolvido(s) adiantado(s), {_parUsados} usado(s), {_parMsParalelo} ms — cfg conexao_negociacao_paralelo");
        }

        /// <summary>
        /// Modo graduado: o choque de cabecas paga NEGO_REPARO_PESO_CABECA na fracao da cabeca de a
        /// coberta pela de b (piso PISO_GRAD_CONEXAO); linha sobre cabeca paga o peso dela; o resto, o piso.
        /// </summary>
        private int GravidadeGraduadaConexao(PossibilidadeTag a, PossibilidadeTag b, bool rCab, bool rLeaderX, bool rLeaderCab)
        {
            int piso = Math.Max(1, PISO_GRAD_CONEXAO);
            if (rCab)
            {
                double ou = 2 * _meiaU - Math.Abs(a.u - b.u), ov = 2 * _meiaV - Math.Abs(a.v - b.v);
                if (ou > 0 && ov > 0)
                {
                    double frac = Math.Min(1.0, ou * ov / Math.Max(4 * _meiaU * _meiaV, 1e-12));
                    return Math.Max(piso, (int)Math.Ceiling(NEGO_REPARO_PESO_CABECA * frac));
                }
            }
            if (rLeaderCab) return Math.Max(piso, NEGO_REPARO_PESO_LEADER_CABECA);
            return piso;
        }

        /// <summary>
        /// D-466: quando a fase 2 roda depois (com o mapa de obstaculos ja com o que as outras etapas
        /// planejaram), cada leque volta ao leque de antes do corte, sem as posicoes que agora batem
        /// num obstaculo; a escolha inicial passa a ser a primeira livre.
        /// </summary>
        private void AdaptarLequesD466Conexao(ResultadoFase1 resultado, List<(double, double, ElementEntry)> tagsPosicionadas)
        {
            if (resultado == null) return;
            int adaptados = 0;
            foreach (var c in resultado.posicionadas)
            {
                if (c?.entry == null || !_lequePreCorteD466.TryGetValue(c.Id, out var preCorte) || preCorte == null) continue;
                var ign = new HashSet<long> { c.Id };
                var livres = preCorte.Where(p => ContarConflitos(p.u, p.v, ign) == 0).ToList();
                if (livres.Count == 0) continue;
                c.leque = livres;
                var ini = livres[0];
                c.idxInicial = Math.Max(0, (c.lequeAmplo ?? livres).IndexOf(ini));
                c.uTag = ini.u; c.vTag = ini.v; c.rot = ini.rot; c.nota = ini.nota;
                c.leaderMm = ini.leaderMm; c.distMm = ini.distMm; c.densidade = ini.densidade;
                c.entry.UTag = ini.u; c.entry.VTag = ini.v; c.entry.LeaderVertical = ini.rot.leaderVertical;
                c.entry.UToque = ini.rot.uToque; c.entry.VToque = ini.rot.vToque; c.entry.UCot = ini.rot.cotU; c.entry.VCot = ini.rot.cotV;
                for (int i = 0; i < tagsPosicionadas.Count; i++)
                    if (ReferenceEquals(tagsPosicionadas[i].Item3, c.entry)) { tagsPosicionadas[i] = (ini.u, ini.v, c.entry); break; }
                adaptados++;
            }
            _lequePreCorteD466.Clear();
            LogMotor($"  [D466] (conexao) {adaptados} leque(s) refeito(s) contra o mapa de obstaculos atual");
        }
    }
}
