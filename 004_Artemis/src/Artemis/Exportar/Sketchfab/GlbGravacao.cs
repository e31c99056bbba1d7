using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Artemis.Exportar.Sketchfab
{
    // =====================================================================
    // GRAVAÇÃO LITERAL — caminho com memória ligada ao tamanho da CENA.
    //
    // Coletor fino: pra cada polymesh grava o fragmento INTEIRO (posições e normais em float,
    // triângulos, UVs e material resolvido, textura e fatores) em arenas planas.
    // Depois a montagem (Montar) poda escopos por vínculo e volume e junta os fragmentos por
    // chave de material, com dedup de vértices por posição e normal.
    // Ligado por padrão; ARTEMIS_GLB_LEGADO=1 ou glb_opcoes.txt legado=1 mantêm o caminho antigo.
    //
    //   G1  OnElementEnd sem o begin correspondente → gravação infiel.
    //   G2  OnMaterial exigido ANTES de cada OnPolymesh do escopo.
    //   G4  memória ligada à CENA (teto de GlbOpcoes.LimiteGravacaoBytes).
    //   G5  MaterialId com texturas diferentes em documentos diferentes → gravação infiel.
    // =====================================================================
    internal sealed class GlbGravacao
    {
        /// <summary>
        /// Ceiling in bytes for the running estimate in _bytes; crossing it marks the recording
        /// unfaithful (G4) and stops further recording.
        /// </summary>
        private readonly long _limite;
        private long _bytes;
        /// <summary>
        /// Largest fragment vertex and triangle counts seen; each build task sizes its Scratch
        /// buffers from these, so every fragment fits without resizing.
        /// </summary>
        private int _maxV;
        private int _maxT;
        private bool _precisaMaterial;
        public long BytesGravados
        {
            get { return _bytes; }
        }
        public long VertBrutos { get; private set; }
        public string Infidelidade { get; private set; }
        public bool Fiel
        {
            get { return Infidelidade == null; }
        }
        public string Guarda
        {
            // First two characters of the reason, which is the guard code such as "G1" or "G5",
            // since every reason set here starts with it.
            get { return Infidelidade != null ? Infidelidade.Substring(0, Math.Min(2, Infidelidade.Length)) : null; }
        }
        public readonly Arena<float> Pos = new Arena<float>();
        public readonly Arena<float> Nrm = new Arena<float>();
        public readonly Arena<float> Uv = new Arena<float>();
        public readonly Arena<int> Tri = new Arena<int>();
        public readonly List<GlbFrag> Frags = new List<GlbFrag>();
        public readonly List<GlbEscopo> Escopos = new List<GlbEscopo>();
        public readonly GlbTexturaCache Texturas = new GlbTexturaCache();

        // Pilha de escopos (−1 = fronteira de categoria pulada) e de IDS — o id vai junto para o
        // fechamento achar O SEU elemento mesmo com pares mal-balanceados do Revit.
        private readonly List<int> _pilha = new List<int>();

        /// <summary>
        /// Kept parallel to _pilha: same length, same positions. Every push and pop touches both
        /// lists together.
        /// </summary>
        private readonly List<long> _pilhaId = new List<long>();

        private readonly HashSet<int> _chavesComTextura = new HashSet<int>();

        /// <summary>
        /// Per MaterialId, the texture path already noted for each document key, null meaning no
        /// texture; G5 compares new documents against these.
        /// </summary>
        private readonly Dictionary<long, List<KeyValuePair<object, string>>> _tex = new Dictionary<long, List<KeyValuePair<object, string>>>();

        /// <summary>
        /// Case-insensitive, so one texture file reached through different casing is charged to the
        /// byte count only once.
        /// </summary>
        private readonly HashSet<string> _texVistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public GlbGravacao(long limiteBytes)
        {
            _limite = limiteBytes;
        }

        /// <summary>Marca a gravação como infiel; guarda só o primeiro motivo.</summary>
        public void Invalidar(string motivo)
        {
            if (Infidelidade == null)
            {
                Infidelidade = motivo;
            }
        }

        /// <summary>G5: textura do MaterialId, guardada por documento. Documento já visto devolve
        /// a textura anotada; documento novo resolve, e textura diferente da já anotada invalida.</summary>
        public string ResolverTextura(object chaveDoc, long materialId, Func<string> resolver)
        {
            List<KeyValuePair<object, string>> lst;
            // First lookup of a MaterialId creates its list, so a material's first document can
            // never trigger G5.
            if (!_tex.TryGetValue(materialId, out lst))
            {
                lst = new List<KeyValuePair<object, string>>();
                _tex[materialId] = lst;
            }
            foreach (KeyValuePair<object, string> par in lst)
            {
                if (object.Equals(par.Key, chaveDoc))
                {
                    return par.Value;
                }
            }
            string tex = resolver();
            // An empty resolver result is treated as null, so "" and null count as the same "no
            // texture" when documents are compared.
            if (string.IsNullOrEmpty(tex))
            {
                tex = null;
            }
            // Comparing against any one noted entry is enough: entries only get added after
            // matching the earlier ones or after the recording is already invalidated.
            foreach (KeyValuePair<object, string> par in lst)
            {
                if (!string.Equals(par.Value, tex, StringComparison.Ordinal))
                {
                    Invalidar("G5: MaterialId " + materialId + " com texturas diferentes em documentos diferentes");
                    break;
                }
            }
            lst.Add(new KeyValuePair<object, string>(chaveDoc, tex));
            return tex;
        }

        /// <summary>Próximo escopo de arte válido (descarta fronteiras puladas). Sobrevive a
        /// pares mal-balanceados do Revit (evento SEM par).</summary>
        private int _Topo()
        {
            int i = _pilha.Count - 1;
            // Skipped-category markers on top are popped here, so a parent is always a real scope
            // index or -1.
            while (i >= 0 && _pilha[i] < 0)
            {
                _pilha.RemoveAt(i);
                _pilhaId.RemoveAt(i);
                i--;
            }
            return i < 0 ? -1 : _pilha[i];
        }

        public void AbrirEscopo(bool emVinculo, long elementoId, double volM3)
        {
            int pai = _Topo();
            Escopos.Add(new GlbEscopo
            {
                Pai = pai,
                EmVinculo = emVinculo,
                ElementoId = elementoId,
                VolM3 = volM3,
                FragIni = Frags.Count
            });
            _pilha.Add(Escopos.Count - 1);
            _pilhaId.Add(elementoId);
            // A new scope needs its own OnMaterial before its first polymesh (G2).
            _precisaMaterial = true;
        }

        /// <summary>Categoria FORA do seed: a árvore do Revit não é interrompida — marcador
        /// nulo na pilha (o id vai junto pra o begin/end achar o seu).</summary>
        public void PularCategoria(long elementoId)
        {
            // Skipped-category markers already on top are popped before this one is pushed.
            _Topo();
            _pilha.Add(-1);
            _pilhaId.Add(elementoId);
        }

        public void FecharEscopo(long elementoId)
        {
            // Localiza o elemento id na pilha — achar é o contrato, não a guarda de aridade.
            int k = _pilha.Count - 1;
            // Only skipped-category markers whose id differs are discarded on the way down; a real
            // scope with a different id stops the search, so the close cannot pass an open
            // element.
            while (k >= 0 && _pilha[k] < 0 && _pilhaId[k] != elementoId)
            {
                _pilha.RemoveAt(k);
                _pilhaId.RemoveAt(k);
                k--;
            }
            if (k < 0 || _pilhaId[k] != elementoId)
            {
                // Fecho sem abertura (G1): não adivinha — invalida.
                Invalidar("G1: OnElementEnd fora de ordem");
                return;
            }
            // A value below zero means the match was a skipped category, which has no scope to
            // close.
            int marca = _pilha[k];
            _pilha.RemoveAt(k);
            _pilhaId.RemoveAt(k);
            if (marca < 0)
            {
                return;
            }
            Escopos[marca].FragFim = Frags.Count;
            if (Escopos[marca].Pai >= 0)
            {
                // Fragments recorded into the parent after this point get PosFilho, which lets
                // Montar detect parent geometry that comes after a pruned child.
                Escopos[Escopos[marca].Pai].FilhoFechado = true;
            }
            // Material state after a child closes is left over from the child, so the parent must
            // get a new OnMaterial.
            _precisaMaterial = true;
        }

        public void Material()
        {
            _precisaMaterial = false;
        }

        /// <summary>G2: polymesh exige OnMaterial depois da abertura ou do fechamento de escopo.</summary>
        public void ExigirMaterial()
        {
            if (_precisaMaterial)
            {
                Invalidar("G2: polymesh antes de OnMaterial no escopo (estado herdado)");
            }
        }

        /// <summary>UVs são precisas quando há textura ou a chave de material já teve textura.</summary>
        public bool PrecisaUv(int key, string tex)
        {
            return tex != null || _chavesComTextura.Contains(key);
        }

        /// <summary>Coletor fino: guarda o fragmento inteiro em arenas.</summary>
        public void Registrar(GlbFrag h, float[] pos, float[] nrm, float[] uv, int[] tri)
        {
            if (!Fiel)
            {
                return;
            }
            int escopo = _Topo();
            if (escopo < 0)
            {
                Invalidar("G2: polymesh fora de qualquer escopo");
                return;
            }
            if (_precisaMaterial)
            {
                Invalidar("G2: polymesh antes de OnMaterial no escopo");
                return;
            }
            // Custo do fragmento: vértices, triângulos, UVs e a entrada na lista de fragmentos.
            _bytes += h.NVert * 24L + h.NTri * 12L + (uv != null ? h.NVert * 8L : 0L) + 80L;
            if (h.Textura != null && _texVistas.Add(h.Textura))
            {
                // Cada arquivo de textura entra na conta uma vez.
                try
                {
                    _bytes += new FileInfo(h.Textura).Length;
                }
                catch
                {
                    // Textura inacessível não entra na conta.
                }
            }
            // G4: teto ligado À CENA (memória), nunca a arquivo pequeno.
            if (_bytes > _limite)
            {
                Invalidar("G4: teto de memoria da gravacao");
                return;
            }

            // The byte check comes first, so a fragment over the limit never reaches the arenas.
            h.Escopo = escopo;
            h.PosFilho = Escopos[escopo].FilhoFechado;
            // Normals are added right after positions with the same count, so both sit at VOff;
            // _Construir reads normals using h.VOff for that reason.
            h.VOff = Pos.Add(pos, h.NVert * 3);
            Nrm.Add(nrm, h.NVert * 3);
            h.UOff = uv != null ? Uv.Add(uv, h.NVert * 2) : -1;
            h.TOff = Tri.Add(tri, h.NTri * 3);
            if (h.Textura != null)
            {
                // Once a key has had a texture, later fragments with that key keep their UVs (see
                // PrecisaUv).
                _chavesComTextura.Add(h.Key);
            }
            VertBrutos += h.NVert;
            if (h.NVert > _maxV)
            {
                _maxV = h.NVert;
            }
            if (h.NTri > _maxT)
            {
                _maxT = h.NTri;
            }
            Frags.Add(h);
        }

        /// <summary>Captura cada textura distinta uma vez.</summary>
        public void CapturarTexturas()
        {
            HashSet<string> unicas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (GlbFrag h in Frags)
            {
                if (!string.IsNullOrEmpty(h.Textura) && unicas.Add(h.Textura))
                {
                    Texturas.Capturar(h.Textura);
                }
            }
        }

        public List<GlbMeshBuilder> Montar(double volMin, bool incVinc, CancellationToken ct, out bool indeterminado)
        {
            indeterminado = false;
            // PODA por escopo: vínculo e volume mínimo, herdando do pai.
            int nE = Escopos.Count;
            bool[] chega = new bool[nE];
            int[] primeiroFilhoMenor = new int[nE];
            for (int e = 0; e < nE; e++)
            {
                GlbEscopo esc = Escopos[e];
                primeiroFilhoMenor[e] = int.MaxValue;
                // Scopes are added parent before child, so chega[esc.Pai] is already set when a
                // child reads it. A pruned parent prunes its whole subtree.
                chega[e] = (esc.Pai < 0 || chega[esc.Pai])
                    && (!esc.EmVinculo || incVinc)
                    && (!(volMin > 0) || !(esc.VolM3 < volMin));
            }
            // MARCA de poda: menor FragFim de filho podado por escopo.
            for (int e = 0; e < nE; e++)
            {
                GlbEscopo esc = Escopos[e];
                // Only direct children of a kept parent are counted. A child whose FragFim was
                // never set is compared using its default value.
                if (!chega[e] && esc.Pai >= 0 && chega[esc.Pai] && esc.FragFim < primeiroFilhoMenor[esc.Pai])
                {
                    primeiroFilhoMenor[esc.Pai] = esc.FragFim;
                }
            }
            Dictionary<int, int> idx = new Dictionary<int, int>();
            List<GlbMeshBuilder> baldes = new List<GlbMeshBuilder>();
            List<List<int>> listas = new List<List<int>>();
            for (int f = 0; f < Frags.Count; f++)
            {
                // Checking cancellation only every 65536 fragments keeps the check cheap.
                if ((f & 0xFFFF) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }
                GlbFrag h = Frags[f];
                if (!chega[h.Escopo])
                {
                    continue;
                }
                // A parent fragment recorded after a child closed, where some pruned child ended
                // at or before it, makes the pruned geometry's order ambiguous. The build then
                // returns null and sets indeterminado, rather than guessing.
                if (h.PosFilho && primeiroFilhoMenor[h.Escopo] <= f)
                {
                    indeterminado = true;
                    return null;
                }
                int bi;
                // Buckets are keyed by material key. Color, PBR and texture come from the first
                // fragment with that key.
                if (!idx.TryGetValue(h.Key, out bi))
                {
                    bi = baldes.Count;
                    idx[h.Key] = bi;
                    baldes.Add(new GlbMeshBuilder
                    {
                        CorKey = h.Key,
                        ElementoId = h.ElementoId,
                        R = h.R,
                        G = h.G,
                        B = h.B,
                        A = h.A,
                        Metallic = h.Metallic,
                        Roughness = h.Roughness,
                        TexturaCaminho = h.Textura
                    });
                    listas.Add(new List<int>());
                }
                listas[bi].Add(f);
            }
            // Cada balde é INDEPENDENTE (dedup e memo são só dele): os scratch vão POR TAREFA
            // via localInit do próprio Parallel.For.
            try
            {
                Parallel.For(0, baldes.Count, new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Min(Environment.ProcessorCount, 4) }, () => new Scratch(_maxV, _maxT), (b, st, sc) =>
                {
                    _Construir(baldes[b], listas[b], sc);
                    // The bucket's index list is released as soon as it has been built, to free
                    // memory while other buckets are still running.
                    listas[b] = null;
                    return sc;
                }, sc => { });
            }
            catch (AggregateException ex)
            {
                // Only the first inner exception is rethrown, so callers see a single exception
                // instead of an AggregateException.
                throw ex.Flatten().InnerExceptions[0];
            }
            return baldes;
        }

        /// <summary>Conteúdo de uma malha: junta os fragmentos do balde com dedup de vértices.</summary>
        private void _Construir(GlbMeshBuilder mb, List<int> idxs, Scratch sc)
        {
            long tri = 0;
            foreach (int f in idxs)
            {
                tri += Frags[f].NTri;
            }
            bool comUv = mb.TexturaCaminho != null;
            // checked makes an index count above int.MaxValue throw instead of wrapping.
            mb.Indices = new List<uint>(checked((int)(tri * 3)));
            // Cache de dedup grande demais é descartado em vez de limpo, pra soltar a memória.
            if (sc.Cache.Count > 4194304)
            {
                sc.Cache = new Dictionary<long, uint>();
            }
            else
            {
                sc.Cache.Clear();
            }
            int nu = 0;
            foreach (int f in idxs)
            {
                GlbFrag h = Frags[f];
                Pos.Copiar(h.VOff, sc.P, h.NVert * 3);
                Nrm.Copiar(h.VOff, sc.N, h.NVert * 3);
                if (h.UOff >= 0)
                {
                    Uv.Copiar(h.UOff, sc.U, h.NVert * 2);
                }
                Tri.Copiar(h.TOff, sc.T, h.NTri * 3);
                // Fragments without UVs in a textured bucket get UV (0,0).
                nu = _Anexar(mb, sc, nu, comUv, h.UOff >= 0, h.NVert, h.NTri);
            }
            mb.Positions = new List<float>(new ArraySegment<float>(sc.Op, 0, nu * 3));
            mb.Normals = new List<float>(new ArraySegment<float>(sc.On, 0, nu * 3));
            mb.UVs = comUv ? new List<float>(new ArraySegment<float>(sc.Ou, 0, nu * 2)) : new List<float>();
            // Dedup state lives in Scratch and not on the mesh.
            mb.VertexDedupCache = null;
        }

        private static int _Anexar(
            GlbMeshBuilder mb,
            Scratch sc,
            int nu,
            bool comUv,
            bool temUv,
            int nVert,
            int nTri)
        {
            uint[] ind = sc.I;
            Dictionary<long, uint> memo = sc.Cache;
            for (int v = 0; v < nVert; v++)
            {
                float px = sc.P[3 * v];
                float py = sc.P[3 * v + 1];
                float pz = sc.P[3 * v + 2];
                // DEDUP por posição e normal (e UV em balde com textura).
                float nx = sc.N[3 * v];
                float ny = sc.N[3 * v + 1];
                float nz = sc.N[3 * v + 2];
                float vu = 0f;
                float vv = 0f;
                if (temUv & comUv)
                {
                    vu = sc.U[2 * v];
                    vv = sc.U[2 * v + 1];
                }
                // In a textured bucket the dedup key also mixes in the UV, so vertices with the
                // same position and normal but different UVs stay separate.
                long chave = GlbExportContext.HashVertice(px, py, pz, nx, ny, nz);
                if (comUv) chave = GlbExportContext.HashComUv(chave, vu, vv);
                uint achado;
                if (memo.TryGetValue(chave, out achado))
                {
                    // ind maps a fragment-local vertex to its bucket index and is reused for each
                    // fragment. Only the first nVert entries are valid.
                    ind[v] = achado;
                }
                else
                {
                    // Output arrays grow by at least doubling, so appending stays amortised
                    // constant time.
                    sc.Garantir(nu + 1, comUv);
                    sc.Op[3 * nu] = px;
                    sc.Op[3 * nu + 1] = py;
                    sc.Op[3 * nu + 2] = pz;
                    sc.On[3 * nu] = nx;
                    sc.On[3 * nu + 1] = ny;
                    sc.On[3 * nu + 2] = nz;
                    if (comUv)
                    {
                        sc.Ou[2 * nu] = vu;
                        sc.Ou[2 * nu + 1] = vv;
                    }
                    memo[chave] = (uint)nu;
                    ind[v] = (uint)nu;
                    nu++;
                }
            }
            for (int t = 0; t < nTri; t++)
            {
                mb.Indices.Add(ind[sc.T[3 * t]]);
                mb.Indices.Add(ind[sc.T[3 * t + 1]]);
                mb.Indices.Add(ind[sc.T[3 * t + 2]]);
            }
            return nu;
        }

        /// <summary>Scratch de montagem por tarefa.</summary>
        private sealed class Scratch
        {
            public float[] P;
            public float[] N;
            public float[] U;
            public int[] T;
            public uint[] I;

            /// <summary>
            /// Starts with room for 1024 vertices and grows through Garantir.
            /// </summary>
            public float[] Op = new float[1024 * 3];
            public float[] On = new float[1024 * 3];
            public float[] Ou = new float[1024 * 2];
            public Dictionary<long, uint> Cache = new Dictionary<long, uint>();

            public Scratch(int v, int t)
            {
                P = new float[v * 3];
                N = new float[v * 3];
                U = new float[v * 2];
                T = new int[t * 3];
                I = new uint[v];
            }

            public void Garantir(int nu, bool comUv)
            {
                if (Op.Length < nu * 3)
                {
                    int n = Math.Max(nu * 3, Op.Length * 2);
                    Array.Resize(ref Op, n);
                    Array.Resize(ref On, n);
                }
                if (comUv && Ou.Length < nu * 2)
                {
                    Array.Resize(ref Ou, Math.Max(nu * 2, Ou.Length * 2));
                }
            }
        }
    }
}
