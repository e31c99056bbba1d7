using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Motor da rede de fluxo da vista: a rede e lida do Revit para um Modelo (elementos com seus
    /// conectores e as ligacoes fisicas) e Resolver decide, a partir das fontes (reservatorio,
    /// placa, saida de bomba ou de equipamento, e a borda da vista quando nao ha outra), o sentido
    /// de cada ligacao e o conector por onde a agua entra em cada elemento (Montante).
    ///
    /// O grafo do Resultado tem um no por elemento de passagem (tubo, conexao, acessorio: Tipo 0)
    /// e um no por ponta (Tipo 2): cada conector de aparelho ou equipamento, cada conector na
    /// borda da vista e cada conector livre. Natureza da ponta: 1 borda, 2 peca que consome,
    /// 4 fonte, 8 equipamento, 11 misturador, 16 ponta livre. Aresta r liga A[r] a B[r] pelos
    /// conectores de chave ConA[r]/ConB[r]; SentidoFinal[r] e +1 de A para B, -1 de B para A, 0 sem sentido.
    /// </summary>
    public static partial class RedeFluxoVista
    {
        public enum ClasseAgua { Indefinida = 0, Fria = 1, Quente = 2, Recirculacao = 3 }

        public enum NoTipo { Tubo = 0, Virtual = 1, Ponta = 2 }

        public const int NAT_BORDA = 1, NAT_PECA = 2, NAT_FONTE = 4, NAT_EQUIPAMENTO = 8, NAT_MISTURADOR = 11, NAT_LIVRE = 16;

        /// <summary>Categorias tratadas como equipamento (as mesmas que o DetalharTubos le como equipamento).</summary>
        private static readonly long[] CATS_EQUIPAMENTO = { -2001140L, -2008234L, -2001350L, -2000151L };

        public sealed class Con
        {
            public long Elem;
            public int Chave;
            public double X, Y, Z, DX, DY, DZ;
            public bool TemDir, Dentro;
            public string Nome, Tipo;
            /// <summary>Elementos fisicamente ligados a este conector, e o id do conector do outro lado.</summary>
            public List<long> FisElem = new List<long>();
            public List<int> FisChave = new List<int>();
            /// <summary>0 sem leitura, 1 entra no elemento, 2 sai do elemento.</summary>
            public int Fluxo;
            public bool FluxoLido;
            public string NomeLido, TipoLido;
            public int Classe;
            public bool Livre { get { return FisElem.Count == 0; } }
            internal bool Borda;

            /// <summary>Comparado a uma chave de aresta (ConA/ConB), o conector vale a sua chave.</summary>
            public static implicit operator int(Con c) { return c == null ? int.MinValue : c.Chave; }
        }

        /// <summary>Os conectores de um elemento; IndexOf(chave) acha a posicao pela chave do conector.</summary>
        public sealed class ListaCons : List<Con>
        {
            public int IndexOf(int chave) { return FindIndex(c => c.Chave == chave); }
        }

        public sealed class Elem
        {
            public long Id, Categoria;
            public string PartType;
            public bool Tubo, Vertical;
            public ListaCons Cons = new ListaCons();
            public int Classe;
            public double CompM, DiamMm;
            public double[] Bb;
            public bool Reservatorio, Placa, Bomba, Retorno, Firme;
            public string NotaSistema, NotaFamilia, NotaMaterial, NotaColuna;
            public double DxLido, DyLido, DzLido;
            /// <summary>Peca, plug ou equipamento dentro de um reservatorio (conta como a entrada dele).</summary>
            public bool DentroDeReservatorio;
        }

        public sealed class Regra
        {
            public bool Borda = true, Desempate = true, Conservacao, FonteNota, BordaAnda, ConferenciaV2, ClasseFirme, ClasseNota, Votos, Medida;
            public bool Anel, Projeto, CortaRetorno, PorSistema, MisturadorRamal, PontaConexaoFinal, MisturaClasse, AnelContrai;
            public int Teto = 5000, AndaBorda = 200, AndaGlobal = 4000, MalhaMax = 1500;
            public double PrumadaMinM = 1.0, OlharMm, VaoMm, VirtualMm, DentroMm, VerticalZ = 0.9;

            public Regra Copia() { return (Regra)MemberwiseClone(); }
        }

        public sealed class Modelo
        {
            public Dictionary<long, Elem> Elems = new Dictionary<long, Elem>();
            /// <summary>Bordas ligadas por baixo da vista (PassagemForaDaVista.Ligar); null quando nenhum andar rodou.</summary>
            public Dictionary<Con, Con> Passagens;
            /// <summary>Do projeto (FluxoDoProjeto): distancia de cada elemento a fonte e a placa, e as raizes do retorno.</summary>
            public Dictionary<long, int> DistFonte, DistPlaca;
            public HashSet<string> RaizesRetorno = new HashSet<string>();
            /// <summary>Ligacoes "elemento|reservatorio" das saidas que ficam dentro de um reservatorio.</summary>
            public List<string> LigacoesReservatorio = new List<string>();

            public bool Tem(long id) { return Elems.ContainsKey(id); }

            public Elem AddElem(long id, long cat, string partType, bool tubo, double dx, double dy, double dz)
            {
                Elem e;
                if (Elems.TryGetValue(id, out e)) return e;
                e = new Elem { Id = id, Categoria = cat, PartType = partType, Tubo = tubo, DxLido = dx, DyLido = dy, DzLido = dz };
                Elems[id] = e;
                return e;
            }

            public Con AddCon(long elemId, int chave, double x, double y, double z, double dx, double dy, double dz,
                bool temDir, string nome, string tipo, bool dentro, long[] fe, int[] fc)
            {
                Elem e = Elems[elemId];
                var c = new Con { Elem = elemId, Chave = chave, X = x, Y = y, Z = z, DX = dx, DY = dy, DZ = dz, TemDir = temDir, Nome = nome, Tipo = tipo, Dentro = dentro };
                if (fe != null) c.FisElem.AddRange(fe);
                if (fc != null) c.FisChave.AddRange(fc);
                e.Cons.Add(c);
                return c;
            }

            public Con ConDe(long elem, int chave)
            {
                Elem e;
                return Elems.TryGetValue(elem, out e) ? e.Cons.FirstOrDefault(c => c.Chave == chave) : null;
            }

            /// <summary>0 passagem (tubo, conexao, acessorio), 1 aparelho sanitario (o reservatorio e a placa inclusive), 3 equipamento.</summary>
            public int PapelDe(Elem e)
            {
                if (e == null || e.Tubo) return 0;
                if (e.Categoria == (long)BuiltInCategory.OST_PlumbingFixtures) return 1;
                if (Array.IndexOf(CATS_EQUIPAMENTO, e.Categoria) >= 0 || e.Bomba) return 3;
                return 0;
            }

            /// <summary>Completa o que a leitura nao da: classe dos conectores e do elemento, verticalidade, comprimento e bordas.</summary>
            public void Preparar(bool borda)
            {
                foreach (Elem e in Elems.Values)
                {
                    foreach (Con c in e.Cons)
                    {
                        c.Classe = ClasseSistema(c.NomeLido ?? c.Nome, c.TipoLido ?? c.Tipo);
                        c.Borda = borda && !c.Dentro;
                    }
                    var cls = e.Cons.Where(c => c.Classe != 0).Select(c => c.Classe).Distinct().ToList();
                    e.Classe = cls.Count == 1 ? cls[0] : 0;
                    if (e.Classe == 0 && e.Tubo) e.Classe = ClasseSistema(e.NotaSistema, null);
                    double dx = e.DxLido, dy = e.DyLido, dz = e.DzLido;
                    if (e.Tubo && e.Cons.Count == 2) { dx = e.Cons[1].X - e.Cons[0].X; dy = e.Cons[1].Y - e.Cons[0].Y; dz = e.Cons[1].Z - e.Cons[0].Z; }
                    double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    e.Vertical = e.Tubo && len > 1e-9 && Math.Abs(dz) / len >= 0.9;
                    if (e.Tubo) e.CompM = len * 0.3048;
                }
            }
        }

        public sealed class VotoTubo
        {
            public long Id;
            public int Soma, Contra;
            /// <summary>Lado (indice em Cons) que o tubo tinha antes do voto; -1 sem lado.</summary>
            public int LadoAntes = -1;
            /// <summary>Lado (indice em Cons) que o voto deu ao tubo.</summary>
            public int Lado = -1;
            public string Criterios;
        }

        public sealed class Resultado
        {
            public int[] Tipo = new int[0], A = new int[0], B = new int[0], ConA = new int[0], ConB = new int[0], Natureza = new int[0], SentidoFinal = new int[0];
            public long[] ElemDoNo = new long[0];
            public Con[] ConDoNo = new Con[0];
            public HashSet<long> Atravessados = new HashSet<long>();
            public Dictionary<long, Con> Montante = new Dictionary<long, Con>();
            public Dictionary<long, int> Passada = new Dictionary<long, int>();
            public Dictionary<long, string> Motivo = new Dictionary<long, string>();
            public List<Con> BordasEmDuvida = new List<Con>();
            public Dictionary<Con, long[]> ForaDaBorda = new Dictionary<Con, long[]>();
            public int Entradas;
            public bool Teto;
            // Contagens da rede para o relatorio do motor (DetalharTubos, D-247/D-347).
            public int Finais, Bordas, BordasFora, BordasVao, BordasOlha, Vaos, Virtuais20, VirtuaisDentro, RecusaSistema, Misturadores,
                Desempates, SemPreferida, Incompletos, TrechosMistos, PorSistema, CortesRetorno, LigacoesPlaca, VoltasDaPlaca,
                BordasEntradaProjeto, BordasSaidaProjeto, BordasSemProjeto, PontasConexaoLivre, TubosPontaLivre, EquipConsome,
                AneisOrientados, ArestasAnel, LigacoesReservatorio, DesempatesReservatorio, VirtuaisReservatorio, PontasNaCaixa,
                ReservatorioForaDaVista, OrientadasEntreReservatorios, MisturadoresSaidaRamal, MisturadoresSaida;
            public List<string> LogPontaLivre = new List<string>();
            /// <summary>Reservatorios que entraram como fonte da rede.</summary>
            public List<long> ReservatoriosFonte = new List<long>();
            /// <summary>Tubos cuja rede pede a poda inteira (o sentido sai da rede toda, D-173).</summary>
            public HashSet<long> PedeRedeInteira = new HashSet<long>();
        }

        // ------------------------------------------------------------------ nomes

        public static bool EhNomeRetorno(string nome)
        {
            string s = ClasseDaAguaPorNota.SemAcento(nome);
            return s.Contains("retorno") || s.Contains("recircul");
        }

        public static bool EhNomeBomba(string familia, string tipo)
        {
            string s = ClasseDaAguaPorNota.SemAcento(familia + " " + tipo);
            return s.Contains("bomba") || s.Contains("pump") || s.Contains("pressuriz");
        }

        public static bool EhNomePlacaSolar(string familia, string tipo)
        {
            string s = ClasseDaAguaPorNota.SemAcento(familia + " " + tipo);
            return s.Contains("solar") || s.Contains("placa coletora") || s.Contains("coletor");
        }

        public static string NomeClasse(int c) { return ClasseDaAguaPorNota.NomeClasse(c); }

        /// <summary>Classe da agua pelo tipo do sistema do conector e, sem ele, pelo nome do sistema.</summary>
        public static int ClasseSistema(string nome, string tipo)
        {
            if (tipo == "DomesticHotWater") return (int)ClasseAgua.Quente;
            if (tipo == "DomesticColdWater") return (int)ClasseAgua.Fria;
            string s = ClasseDaAguaPorNota.SemAcento(nome);
            if (s.Contains("recircul")) return (int)ClasseAgua.Recirculacao;
            if (s.Contains("quente")) return (int)ClasseAgua.Quente;
            if (s.Contains("fria")) return (int)ClasseAgua.Fria;
            return (int)ClasseAgua.Indefinida;
        }

        /// <summary>O conector do equipamento consome da rede? Lido: so a saida (2) nao consome; sem leitura, bomba, reservatorio e placa produzem.</summary>
        public static bool EquipamentoConsome(Elem e, Con c)
        {
            if (c != null && c.FluxoLido) return c.Fluxo != 2;
            return !(e.Bomba || e.Reservatorio || e.Placa);
        }

        // ------------------------------------------------------------------ resolver

        /// <summary>Monta a rede que passa pelo elemento id e decide o sentido de cada ligacao a partir das fontes.</summary>
        public static Resultado Resolver(Modelo m, long id, Regra rg)
        {
            if (rg == null) rg = new Regra();
            var R = new Resultado();
            Elem e0;
            if (m == null || !m.Elems.TryGetValue(id, out e0)) return R;

            // 1) A rede: todos os elementos ligados fisicamente a partir do inicio, ate o teto.
            var fila = new Queue<long>();
            fila.Enqueue(id); R.Atravessados.Add(id);
            while (fila.Count > 0)
            {
                Elem e;
                if (!m.Elems.TryGetValue(fila.Dequeue(), out e)) continue;
                foreach (Con c in e.Cons)
                    foreach (long f in _Vizinhos(m, c))
                        if (m.Tem(f) && R.Atravessados.Add(f))
                        {
                            if (R.Atravessados.Count > rg.Teto) { R.Teto = true; return R; }
                            fila.Enqueue(f);
                        }
            }

            // 2) O grafo: no por elemento de passagem, no por ponta.
            var tipo = new List<int>(); var nat = new List<int>(); var elemDoNo = new List<long>(); var conDoNo = new List<Con>();
            var noDoElem = new Dictionary<long, int>();
            var A = new List<int>(); var B = new List<int>(); var cA = new List<int>(); var cB = new List<int>();
            Func<int, int, long, Con, int> novoNo = (t, n, el, c) => { tipo.Add(t); nat.Add(n); elemDoNo.Add(el); conDoNo.Add(c); return tipo.Count - 1; };
            foreach (long q in R.Atravessados.OrderBy(x => x))
                if (m.PapelDe(m.Elems[q]) == 0) noDoElem[q] = novoNo(0, 0, q, null);
            var noDaPonta = new Dictionary<Con, int>();
            Func<Con, int> ponta = c =>
            {
                int v;
                if (noDaPonta.TryGetValue(c, out v)) return v;
                Elem e = m.Elems[c.Elem];
                int p = m.PapelDe(e);
                int n = p == 0 ? (c.Borda ? NAT_BORDA : NAT_LIVRE)
                    : p == 3 ? NAT_EQUIPAMENTO
                    : e.Reservatorio || e.Placa || (c.FluxoLido && c.Fluxo == 2) ? NAT_FONTE
                    : e.Cons.Select(k => k.Classe).Where(k => k != 0).Distinct().Count() > 1 ? NAT_MISTURADOR : NAT_PECA;
                return noDaPonta[c] = novoNo((int)NoTipo.Ponta, n, c.Elem, c);
            };
            var feitas = new HashSet<string>();
            foreach (long q in noDoElem.Keys.ToList())
            {
                Elem e = m.Elems[q];
                foreach (Con c in e.Cons)
                {
                    var viz = _Vizinhos(m, c).Where(f => R.Atravessados.Contains(f)).ToList();
                    if (viz.Count == 0)
                    {
                        // Ponta solta ou cortada pela vista.
                        if (c.Borda) R.ForaDaBorda[c] = c.FisElem.Where(f => !m.Tem(f) || !m.Elems[f].Cons.Any(k => k.Dentro)).ToArray();
                        _Aresta(A, B, cA, cB, noDoElem[q], ponta(c), c.Chave, c.Chave);
                        continue;
                    }
                    if (c.Borda && c.FisElem.Count > viz.Count) R.ForaDaBorda[c] = c.FisElem.Where(f => !viz.Contains(f)).ToArray();
                    foreach (long f in viz)
                    {
                        Elem o = m.Elems[f];
                        Con co = _ConLigado(m, o, q, c);
                        int vo;
                        if (noDoElem.TryGetValue(f, out vo))
                        {
                            if (!feitas.Add(Math.Min(q, f) + "|" + Math.Max(q, f) + "|" + Math.Min(c.Chave, co?.Chave ?? 0))) continue;
                            _Aresta(A, B, cA, cB, noDoElem[q], vo, c.Chave, co?.Chave ?? -1);
                        }
                        else if (co != null) _Aresta(A, B, cA, cB, noDoElem[q], ponta(co), c.Chave, co.Chave);
                    }
                }
            }
            R.Tipo = tipo.ToArray(); R.Natureza = nat.ToArray(); R.ElemDoNo = elemDoNo.ToArray(); R.ConDoNo = conDoNo.ToArray();
            R.A = A.ToArray(); R.B = B.ToArray(); R.ConA = cA.ToArray(); R.ConB = cB.ToArray();
            R.SentidoFinal = new int[R.A.Length];

            // 3) As entradas: fontes declaradas; sem nenhuma, a borda (uma so, ou a mais alta no desempate).
            var fontes = new List<int>();
            for (int v = 0; v < R.Tipo.Length; v++)
                if (R.Tipo[v] == (int)NoTipo.Ponta && (R.Natureza[v] == NAT_FONTE
                    || (R.Natureza[v] == NAT_EQUIPAMENTO && !EquipamentoConsome(m.Elems[R.ElemDoNo[v]], R.ConDoNo[v]))))
                    fontes.Add(v);
            int passada = 1;
            if (fontes.Count == 0 && rg.Borda)
            {
                var bordas = Enumerable.Range(0, R.Tipo.Length).Where(v => R.Tipo[v] == (int)NoTipo.Ponta && R.Natureza[v] == NAT_BORDA).ToList();
                if (bordas.Count == 1) fontes.Add(bordas[0]);
                else if (bordas.Count > 1)
                {
                    R.BordasEmDuvida.AddRange(bordas.Select(v => R.ConDoNo[v]));
                    if (rg.Desempate)
                    {
                        fontes.Add(bordas.OrderByDescending(v => R.ConDoNo[v].Z).ThenBy(v => R.ElemDoNo[v]).ThenBy(v => R.ConDoNo[v].Chave).First());
                        passada = 2;
                    }
                }
            }
            R.Entradas = fontes.Count;
            if (passada == 2) R.Desempates++;
            for (int v = 0; v < R.Tipo.Length; v++)
            {
                if (R.Tipo[v] != (int)NoTipo.Ponta) continue;
                int nv = R.Natureza[v];
                if (nv == NAT_BORDA) { R.Bordas++; if (R.ForaDaBorda.ContainsKey(R.ConDoNo[v])) R.BordasFora++; }
                else if (nv == NAT_MISTURADOR) R.Misturadores++;
                else if (nv == NAT_EQUIPAMENTO && !fontes.Contains(v)) R.EquipConsome++;
                else if (nv == NAT_FONTE && m.Elems[R.ElemDoNo[v]].Reservatorio && !R.ReservatoriosFonte.Contains(R.ElemDoNo[v])) R.ReservatoriosFonte.Add(R.ElemDoNo[v]);
                if (!fontes.Contains(v) && (nv == NAT_PECA || nv == NAT_LIVRE || nv == NAT_MISTURADOR || nv == NAT_EQUIPAMENTO)) R.Finais++;
            }
            Orientar(m, R, fontes, passada, null);
            R.Incompletos = R.Atravessados.Count(q => m.Elems[q].Tubo && !R.Montante.ContainsKey(q));
            return R;
        }

        /// <summary>
        /// Orienta as arestas ainda sem sentido pela distancia as fontes (busca em largura a partir
        /// de todas): a agua vai do no mais perto para o mais longe; empate fica sem sentido (anel).
        /// Cada elemento sem montante ganha o conector por onde chega, com a passada dada.
        /// </summary>
        internal static int Orientar(Modelo m, Resultado R, IList<int> fontes, int passada, ICollection<long> so)
        {
            int n = R.Tipo.Length;
            var adj = _Adjacencia(R);
            var dist = Enumerable.Repeat(int.MaxValue, n).ToArray();
            var fila = new Queue<int>();
            foreach (int f in fontes) if (dist[f] != 0) { dist[f] = 0; fila.Enqueue(f); }
            while (fila.Count > 0)
            {
                int v = fila.Dequeue();
                foreach (int r in adj[v])
                {
                    int o = R.A[r] == v ? R.B[r] : R.A[r];
                    // So se atravessa elemento de passagem: pecas e equipamentos terminam o caminho.
                    if (dist[o] != int.MaxValue) continue;
                    dist[o] = dist[v] + 1;
                    if (R.Tipo[o] == (int)NoTipo.Tubo) fila.Enqueue(o);
                }
            }
            int feitos = 0;
            for (int r = 0; r < R.A.Length; r++)
            {
                if (R.SentidoFinal[r] != 0) continue;
                int da = dist[R.A[r]], db = dist[R.B[r]];
                if (da == db) continue;
                R.SentidoFinal[r] = da < db ? 1 : -1;
            }
            for (int v = 0; v < n; v++)
            {
                if (R.Tipo[v] != (int)NoTipo.Tubo) continue;
                long id = R.ElemDoNo[v];
                if (R.Montante.ContainsKey(id) || (so != null && !so.Contains(id))) continue;
                foreach (int r in adj[v].OrderBy(x => x))
                {
                    int s = R.SentidoFinal[r];
                    bool chega = (s > 0 && R.B[r] == v) || (s < 0 && R.A[r] == v);
                    if (!chega) continue;
                    Con c = m.ConDe(id, R.A[r] == v ? R.ConA[r] : R.ConB[r]);
                    if (c == null) continue;
                    R.Montante[id] = c; R.Passada[id] = passada; feitos++;
                    break;
                }
            }
            return feitos;
        }

        private static IEnumerable<long> _Vizinhos(Modelo m, Con c)
        {
            foreach (long f in c.FisElem) yield return f;
            Con p;
            if (m.Passagens != null && m.Passagens.TryGetValue(c, out p) && p != null) yield return p.Elem;
        }

        /// <summary>O conector de o que liga de volta ao elemento q (pela passagem, pelo id do conector ou pelo mais perto).</summary>
        private static Con _ConLigado(Modelo m, Elem o, long q, Con c)
        {
            Con p;
            if (m.Passagens != null && m.Passagens.TryGetValue(c, out p) && p != null && p.Elem == o.Id) return p;
            int i = c.FisElem.IndexOf(o.Id);
            if (i >= 0 && i < c.FisChave.Count) { Con k = o.Cons.FirstOrDefault(x => x.Chave == c.FisChave[i]); if (k != null) return k; }
            return o.Cons.Where(k => k.FisElem.Contains(q)).OrderBy(k => (k.X - c.X) * (k.X - c.X) + (k.Y - c.Y) * (k.Y - c.Y) + (k.Z - c.Z) * (k.Z - c.Z)).FirstOrDefault();
        }

        private static void _Aresta(List<int> A, List<int> B, List<int> cA, List<int> cB, int a, int b, int ka, int kb)
        {
            A.Add(a); B.Add(b); cA.Add(ka); cB.Add(kb);
        }

        internal static List<int>[] _Adjacencia(Resultado R)
        {
            var adj = new List<int>[R.Tipo.Length];
            for (int v = 0; v < adj.Length; v++) adj[v] = new List<int>();
            for (int r = 0; r < R.A.Length; r++) { adj[R.A[r]].Add(r); if (R.B[r] != R.A[r]) adj[R.B[r]].Add(r); }
            return adj;
        }

        // ------------------------------------------------------------------ leituras da rede

        /// <summary>Componente (pelas arestas sem sentido) de cada no; -1 para o no que nao toca aresta sem sentido.</summary>
        public static int[] ComponentesNaoResolvidos(int n, int[] A, int[] B, int[] sentido)
        {
            var pai = Enumerable.Range(0, n).ToArray();
            var toca = new bool[n];
            Func<int, int> raiz = null;
            raiz = x => { while (pai[x] != x) { pai[x] = pai[pai[x]]; x = pai[x]; } return x; };
            for (int r = 0; r < A.Length; r++)
            {
                if (sentido[r] != 0) continue;
                toca[A[r]] = toca[B[r]] = true;
                int a = raiz(A[r]), b = raiz(B[r]);
                if (a != b) pai[Math.Max(a, b)] = Math.Min(a, b);
            }
            var comp = new int[n];
            for (int v = 0; v < n; v++) comp[v] = toca[v] ? raiz(v) : -1;
            return comp;
        }

        /// <summary>Grau de cada elemento com sentido: F pelas fontes, P por desempate ou regra, M pelo motor; e a regra que decidiu.</summary>
        public static IEnumerable<KeyValuePair<long, string[]>> GrausDaRede(Modelo m, Resultado R)
        {
            foreach (var kv in R.Montante.OrderBy(x => x.Key))
            {
                int p; R.Passada.TryGetValue(kv.Key, out p);
                string grau = p <= 1 ? "F" : p >= 8 ? "M" : "P";
                string motivo; R.Motivo.TryGetValue(kv.Key, out motivo);
                yield return new KeyValuePair<long, string[]>(kv.Key, new[] { grau, motivo ?? ("passada " + p.ToString(CultureInfo.InvariantCulture)) });
            }
        }

        /// <summary>Linhas que descrevem as entradas (fontes) da rede, ate max; o resto conta em omitidas.</summary>
        public static List<string> LinhasDeEntrada(Modelo m, Resultado R, long rede, int max, ref int omitidas)
        {
            var l = new List<string>();
            for (int v = 0; v < R.Tipo.Length; v++)
            {
                if (R.Tipo[v] != (int)NoTipo.Ponta || R.ConDoNo[v] == null) continue;
                bool entra = false;
                for (int r = 0; r < R.A.Length && !entra; r++)
                    entra = (R.A[r] == v && R.SentidoFinal[r] > 0) || (R.B[r] == v && R.SentidoFinal[r] < 0);
                if (!entra) continue;
                if (l.Count >= max) { omitidas++; continue; }
                l.Add(string.Format(CultureInfo.InvariantCulture, "rede {0}: entrada {1}:{2} natureza {3} z={4:0.00}",
                    rede, R.ConDoNo[v].Elem, R.ConDoNo[v].Chave, R.Natureza[v], R.ConDoNo[v].Z));
            }
            return l;
        }

        /// <summary>
        /// Votos para os tubos que ficaram sem sentido: cada vizinho tubo com montante diz de que lado a
        /// agua chega (se o montante dele nao e o lado voltado para este tubo, a agua vem de la). Um lado
        /// com soma positiva vira o montante; empate vai para votosAbaixo.
        /// </summary>
        public static IEnumerable<VotoTubo> VotarSentido(Modelo m, Regra rg, Dictionary<long, Con> montante,
            HashSet<long> comMontante, List<long> semEntrada, List<string> votosAbaixo)
        {
            var votos = new List<VotoTubo>();
            foreach (long id in m.Elems.Keys.OrderBy(x => x))
            {
                Elem e = m.Elems[id];
                if (!e.Tubo || e.Cons.Count != 2 || montante.ContainsKey(id)) continue;
                int[] lado = new int[2]; int contra = 0;
                var crit = new List<string>();
                for (int i = 0; i < 2; i++)
                    foreach (long f in e.Cons[i].FisElem)
                    {
                        Con mv;
                        if (!montante.TryGetValue(f, out mv)) continue;
                        bool vemDeLa = !mv.FisElem.Contains(id);
                        if (vemDeLa) lado[i]++; else lado[1 - i]++;
                        crit.Add(f + (vemDeLa ? ">" : "<"));
                    }
                int soma = lado[0] - lado[1];
                if (lado[0] + lado[1] == 0) continue;
                if (soma == 0) { if (votosAbaixo != null) votosAbaixo.Add(id + ": empate " + string.Join(",", crit)); continue; }
                int ganha = soma > 0 ? 0 : 1;
                contra = lado[1 - ganha];
                montante[id] = e.Cons[ganha];
                votos.Add(new VotoTubo { Id = id, Soma = Math.Abs(soma), Contra = contra, LadoAntes = -1, Lado = ganha, Criterios = "vizinhos " + string.Join(",", crit) });
            }
            return votos;
        }
    }
}
