using System;
using System.Numerics;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Domínios da busca de um cluster da negociação em bits: por nível da busca, uma máscara das
    /// candidatas ainda admitidas de cada nível futuro. O forward-check de um nível é um E da
    /// máscara com as candidatas livres da recém-atribuída. Acima do teto de memória as máscaras
    /// não são montadas e a busca segue escalar.
    /// </summary>
    public sealed class DominioBitsNego
    {
        private readonly int _k;
        private readonly int[] _nCands;
        private readonly long _tetoBytes;
        private readonly bool[][] _vivas;
        private readonly int[] _janelas;
        private readonly Action<long, long> _aoAlocar;
        private ulong[][] _masc;
        private ulong[][][] _dom;      // [nível][nível futuro] máscara sobre as posições de cand[futuro]
        private int[][] _posDe;        // [nível][candidata] posição em cand[nível], -1 fora
        private long _bytes;

        /// <param name="vivas">candidatas vivas por tag (null = todas).</param>
        /// <param name="janelas">janela por tag: só as primeiras entram (null = todas).</param>
        /// <param name="aoAlocar">(bytes antes, bytes depois) a cada montagem ou descarga das máscaras.</param>
        public DominioBitsNego(int k, int[] nCands, long tetoBytes, bool[][] vivas, int[] janelas, Action<long, long> aoAlocar)
        {
            _k = k;
            _nCands = nCands;
            _tetoBytes = tetoBytes;
            _vivas = vivas;
            _janelas = janelas;
            _aoAlocar = aoAlocar;
            DominioBitsCfg.Clusters++;
        }

        private static int Palavras(int n) => (n + 63) >> 6;

        /// <summary>
        /// Máscara inteira de cada nível (bit j = cand[nível][j]); null quando as máscaras de todos os
        /// níveis passariam do teto de bytes: o chamador faz a checagem escalar.
        /// </summary>
        public ulong[][] MascarasDasCandidatas(int[][] cand, int[] ordem)
        {
            long palavras = 0;
            for (int m = 0; m < _k; m++) palavras += Palavras(cand[m].Length);
            long bytes = palavras * 8L * (_k + 1);
            if (bytes > _tetoBytes)
            {
                DominioBitsCfg.ClustersCheios++;
                DominioBitsCfg.TagsEscalares += _k;
                for (int m = 0; m < _k; m++) DominioBitsCfg.CandidatasEscalares += cand[m].Length;
                return null;
            }
            var masc = new ulong[_k][];
            _posDe = new int[_k][];
            for (int m = 0; m < _k; m++)
            {
                int tag = ordem[m];
                masc[m] = new ulong[Palavras(cand[m].Length)];
                _posDe[m] = new int[Math.Max(_nCands[tag], 0)];
                Array.Fill(_posDe[m], -1);
                for (int j = 0; j < cand[m].Length; j++)
                {
                    int c = cand[m][j];
                    if (c >= _posDe[m].Length) continue;
                    if (_vivas != null && !_vivas[tag][c]) continue;
                    if (_janelas != null && c >= _janelas[tag]) continue;
                    _posDe[m][c] = j;
                    masc[m][j >> 6] |= 1UL << (j & 63);
                }
            }
            _dom = new ulong[_k + 1][][];
            for (int t = 0; t <= _k; t++)
            {
                _dom[t] = new ulong[_k][];
                for (int m = 0; m < _k; m++) _dom[t][m] = new ulong[masc[m].Length];
            }
            _masc = masc;
            _Alocou(bytes);
            DominioBitsCfg.Palavras += palavras * (_k + 1);
            if (bytes > DominioBitsCfg.BytesMax) DominioBitsCfg.BytesMax = bytes;
            return masc;
        }

        /// <summary>No nível 0 o domínio de cada nível é a máscara inteira; nos demais, o que o forward-check do anterior deixou.</summary>
        public void PrepararNivel(int t, int[] ordem, int[] assign)
        {
            if (_dom == null || t != 0) return;
            for (int m = 0; m < _k; m++) Array.Copy(_masc[m], _dom[0][m], _masc[m].Length);
        }

        /// <summary>A candidata <paramref name="i"/> do nível t choca com as já atribuídas (não está no domínio que sobrou).</summary>
        public bool Choca(int t, int[] ordem, int[] assign, int i, Func<int, int, int, int, bool> aresta)
        {
            DominioBitsCfg.Verificacoes++;
            int j = i < _posDe[t].Length ? _posDe[t][i] : -1;
            bool choca = j < 0 || (_dom[t][t][j >> 6] & (1UL << (j & 63))) == 0;
            if (choca) DominioBitsCfg.Conflitos++;
            return choca;
        }

        /// <summary>
        /// Domínios do nível t+1: os do nível t menos as candidatas que chocam com assign[t]. Devolve
        /// -1 se o teto de tempo estourou, 0 se algum nível futuro ficou sem candidata, e o número de
        /// níveis futuros protegidos (ao menos 1) quando todos têm saída.
        /// </summary>
        public int ForwardCheck(int t, int k, int[] ordem, int[] assign, int[][] cand, ulong[][] mascCand,
            Func<int, int, int, int, bool> aresta, ref long chk, RelogioMotor sw, int msTeto)
        {
            int tagT = ordem[t], escolhida = assign[t];
            for (int p = t + 1; p < k; p++)
            {
                ulong[] de = _dom[t][p], para = _dom[t + 1][p];
                bool algum = false;
                for (int w = 0; w < de.Length; w++)
                {
                    ulong bits = de[w], fica = bits;
                    while (bits != 0)
                    {
                        int b = BitOperations.TrailingZeroCount(bits);
                        bits &= bits - 1;
                        if ((++chk & 0xFFF) == 0 && sw != null && sw.ElapsedMilliseconds > msTeto) return -1;
                        if (aresta(tagT, escolhida, ordem[p], cand[p][(w << 6) + b]))
                        {
                            fica &= ~(1UL << b);
                            DominioBitsCfg.ConflitosReais++;
                        }
                    }
                    para[w] = fica;
                    if (fica != 0) algum = true;
                }
                if (!algum) return 0;
            }
            return Math.Max(1, k - t - 1);
        }

        /// <summary>Solta as máscaras ao fim da busca.</summary>
        public void Descarregar()
        {
            if (_dom == null) return;
            _dom = null;
            _posDe = null;
            _masc = null;
            _Alocou(0);
        }

        /// <summary>Fim do cluster: solta o que sobrou.</summary>
        public void Fechar() => Descarregar();

        private void _Alocou(long bytes)
        {
            long antes = _bytes;
            _bytes = bytes;
            if (antes != bytes) _aoAlocar?.Invoke(antes, bytes);
        }
    }
}
