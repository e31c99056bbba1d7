using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CriarVistas
{
    /// <summary>
    /// Fotos guardadas das vistas 3D, por id. A mais antiga cai quando passam do limite.
    /// </summary>
    public sealed class CacheFoto3D
    {
        /// <summary>
        /// Um registro de foto 3D guardada.
        /// </summary>
        internal sealed class Entrada
        {
            public System.Windows.Media.Imaging.BitmapSource Imagem;
            public MapaFoto Mapa;
            public bool PosicaoMedida;
            public bool AlcasPelaPremissa;
            public Caixa3D Contexto;
            public Camera3D Camera;
            public Caixa3D Eixos;
            public string Chip;
            public string Motivo, Detalhe;
            public string Carimbo;
            public System.Collections.Generic.Dictionary<string, double> ValorFoto = new System.Collections.Generic.Dictionary<string, double>();
        }

        public const int MAX_FOTOS = 6;
        private readonly System.Collections.Generic.Dictionary<long, Entrada> _fotos = new System.Collections.Generic.Dictionary<long, Entrada>();
        private readonly System.Collections.Generic.List<long> _ordem = new System.Collections.Generic.List<long>();

        /// <summary>
        /// A hit moves the id to the end of the order, making it the most recently used. Eviction
        /// removes from the front.
        /// </summary>
        internal Entrada Ler(long id)
        {
            Entrada e;
            // A miss returns null and leaves the order untouched.
            if (!_fotos.TryGetValue(id, out e))
                return null;
            _ordem.Remove(id);
            _ordem.Add(id);
            return e;
        }

        internal void Guardar(long id, Entrada e)
        {
            // Storing an existing id replaces its entry and refreshes its position. It does not
            // add a duplicate to the order.
            _fotos[id] = e;
            _ordem.Remove(id);
            _ordem.Add(id);
            // Keeps at most MAX_FOTOS entries. _fotos and _ordem must always hold the same ids.
            while (_ordem.Count > MAX_FOTOS)
            {
                _fotos.Remove(_ordem[0]);
                _ordem.RemoveAt(0);
            }
        }

        /// <summary>
        /// Descarta a foto guardada de uma vista.
        /// </summary>
        public void Invalidar(long id)
        {
            _fotos.Remove(id);
            _ordem.Remove(id);
        }

        public void Limpar()
        {
            _fotos.Clear();
            _ordem.Clear();
        }

        public int Quantas => _fotos.Count;
        /// <summary>
        /// Ids from least to most recently used, as a copy of the order.
        /// </summary>
        public long[] IdsParaRig => _ordem.ToArray();
    }

    /// <summary>
    /// Vetor de três coordenadas, em pés de modelo (unidades internas do Revit).
    /// Implementação própria, sem dependência do API do Revit.
    /// </summary>
    public struct V3
    {
        public double X, Y, Z;

        public V3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double Dot(V3 o)
        {
            return X * o.X + Y * o.Y + Z * o.Z;
        }

        public V3 Cross(V3 o)
        {
            return new V3(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        }

        public double Comprimento
        {
            get { return System.Math.Sqrt(X * X + Y * Y + Z * Z); }
        }

        public V3 Unit()
        {
            double c = Comprimento;
            // A near-zero vector becomes the zero vector instead of NaN. Callers must be ready for
            // a zero result.
            return c < 1e-12 ? new V3(0, 0, 0) : new V3(X / c, Y / c, Z / c);
        }

        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V3 operator *(V3 a, double k) { return new V3(a.X * k, a.Y * k, a.Z * k); }

        public override string ToString()
        {
            return "(" + X.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + ";"
                       + Y.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + ";"
                       + Z.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + ")";
        }
    }

    /// <summary>
    /// Direções da câmera da vista 3D, todas em unidade.
    /// </summary>
    public sealed class Camera3D
    {
        public V3 Forward, Up, Right;
        public bool Perspectiva;

        public static Camera3D De(V3 forward, V3 up, bool perspectiva)
        {
            V3 f = forward.Unit();
            V3 u = up.Unit();
            // Right = Forward × Up. It is only unit length if forward and up are perpendicular.
            return new Camera3D { Forward = f, Up = u, Right = f.Cross(u).Unit(), Perspectiva = perspectiva };
        }

        /// <summary>
        /// O enquadro é o mesmo quando as direções coincidem e o tipo de projeção também.</summary>
        public bool Igual(Camera3D o)
        {
            if (o == null || o.Perspectiva != Perspectiva)
                return false;
            // A direction that differs by under 1e-6 counts as equal, so rounding noise does not
            // count as a camera change.
            return (Forward - o.Forward).Comprimento < 1e-6 && (Up - o.Up).Comprimento < 1e-6;
        }
    }

    /// <summary>
    /// Caixa de corte da vista 3D: eixos em coordenadas de modelo (pés internos)
    /// e, para cada eixo <c>i</c>, o intervalo de <c>Min</c> a <c>Max</c>.
    /// </summary>
    public sealed class Caixa3D
    {
        public V3 Ex = new V3(1, 0, 0), Ey = new V3(0, 1, 0), Ez = new V3(0, 0, 1);
        public double[] Min = new double[3], Max = new double[3];

        public V3 Eixo(int i)
        {
            return i == 0 ? Ex : i == 1 ? Ey : Ez;
        }

        /// <summary>
        /// Bit 0 of k picks the X limit, bit 1 the Y limit and bit 2 the Z limit. Example: k = 5 is
        /// (Max X, Min Y, Max Z).
        /// </summary>
        public V3 Canto(int k)
        {
            double t = (k & 1) == 0 ? Min[0] : Max[0];
            double u = (k & 2) == 0 ? Min[1] : Max[1];
            double v = (k & 4) == 0 ? Min[2] : Max[2];
            return Ex * t + Ey * u + Ez * v;
        }

        /// <summary>O ponto de modelo de coordenadas locais <paramref name="a"/>, <paramref name="b"/>,
        /// <paramref name="c"/>.</summary>
        public V3 Ponto(double a, double b, double c)
        {
            return Ex * a + Ey * b + Ez * c;
        }

        public double Extensao(int i)
        {
            return Max[i] - Min[i];
        }

        public bool Valida
        {
            // A box flat or inverted on any axis is not valid.
            get { return Extensao(0) > 1e-9 && Extensao(1) > 1e-9 && Extensao(2) > 1e-9; }
        }

        /// <summary>
        /// The axes are value-type vectors. Min and Max are cloned so the copy's limits can change
        /// without touching the source.
        /// </summary>
        public Caixa3D Copia()
        {
            return new Caixa3D
            {
                Ex = Ex,
                Ey = Ey,
                Ez = Ez,
                Min = (double[])Min.Clone(),
                Max = (double[])Max.Clone()
            };
        }

        /// <summary>Os limites de cada eixo, em metros.</summary>
        public override string ToString()
        {
            System.Globalization.CultureInfo i = System.Globalization.CultureInfo.InvariantCulture;
            return string.Format(i,
                "x[{0:0.###};{1:0.###}] y[{2:0.###};{3:0.###}] z[{4:0.###};{5:0.###}] m",
                Min[0] * 0.3048, Max[0] * 0.3048,
                Min[1] * 0.3048, Max[1] * 0.3048,
                Min[2] * 0.3048, Max[2] * 0.3048);
        }
    }

    /// <summary>
    /// Alça de uma face da caixa, em pixels da tela: o centro da face, a direção
    /// em que ela entra e o quanto está de frente. Sai do <see cref="MapaFoto"/>
    /// da vista base.
    /// </summary>
    public sealed class AlcaFace3D
    {
        public int Face;
        public string Chave;
        /// <summary>O centro da face, em pixels da tela.</summary>
        public double Px, Py;
        public double DirX, DirY;
        /// <summary>+1 de frente, -1 de costas, ~0 rasante.</summary>
        public double Frontalidade;
        public bool Visivel, TemAlca;
    }

    /// <summary>
    /// As seis faces da caixa: eixo, sinal e chave de cada uma, e as doze arestas
    /// pelos índices de canto (bit 0 = X, bit 1 = Y, bit 2 = Z).
    /// </summary>
    public static class GeometriaCaixa3D
    {
        /// <summary>Eixo (0 X, 1 Y, 2 Z) de cada face.</summary>
        public static readonly int[] EIXO = { 2, 2, 1, 1, 0, 0 };

        /// <summary>Sinal de cada face: +1 para o lado máximo, -1 para o mínimo.</summary>
        public static readonly int[] SINAL = { +1, -1, +1, -1, +1, -1 };

        /// <summary>Os pares de cantos de cada aresta.</summary>
        public static readonly int[][] ARESTAS =
        {
            new[]{0,1}, new[]{2,3}, new[]{4,5}, new[]{6,7},
            new[]{0,2}, new[]{1,3}, new[]{4,6}, new[]{5,7},
            new[]{0,4}, new[]{1,5}, new[]{2,6}, new[]{3,7}
        };

        /// <summary>Frontalidade mínima para a face ganhar alça.</summary>
        public const double LADO_MIN = 0.30;
        public const double DIST_MIN_DIP = 30.0;
        public const double ALVO_MIN_DIP = 26.0;

        /// <summary>Desvio do rumo, em graus, acima do qual os nomes cardeais das faces ficam ambíguos.</summary>
        public const double AMBIGUO_GRAUS = 40.0;

        /// <summary>
        /// A chave de uma face (<c>sb:x+</c>, <c>sb:y-</c>, <c>sb:z-</c>).
        /// </summary>
        public static string ChaveFace(int f)
        {
            return PREFIXO + (EIXO[f] == 0 ? "x" : EIXO[f] == 1 ? "y" : "z")
                           + (SINAL[f] > 0 ? "+" : "-");
        }

        /// <summary>O índice da face dona de uma chave; <c>-1</c> se a chave não é de face.</summary>
        public static int FaceDaChave(string chave)
        {
            for (int f = 0; f < 6; f++)
                if (ChaveFace(f) == chave) return f;
            return -1;
        }

        public static V3 Normal(Caixa3D c, int f)
        {
            return c.Eixo(EIXO[f]) * SINAL[f];
        }

        /// <summary>O canto (pelo índice) pertence à face?</summary>
        public static bool CantoNaFace(int k, int f)
        {
            // The corner's bit for the face axis must be 1 for a + face and 0 for a - face.
            int b = (k >> EIXO[f]) & 1;
            return SINAL[f] > 0 ? b == 1 : b == 0;
        }

        /// <summary>Os quatro cantos da face, no ciclo do contorno.</summary>
        public static V3[] CantosFace(Caixa3D c, int f)
        {
            int e = EIXO[f];
            // The other two axes in cyclic order, so the four corners run around the face outline
            // with no diagonal.
            int e1 = (e + 1) % 3;
            int e2 = (e + 2) % 3;
            double a = SINAL[f] > 0 ? c.Max[e] : c.Min[e];
            V3[] r = new V3[4];
            double[][] t = { new[] { c.Min[e1], c.Min[e2] }, new[] { c.Max[e1], c.Min[e2] },
                          new[] { c.Max[e1], c.Max[e2] }, new[] { c.Min[e1], c.Max[e2] } };
            for (int i = 0; i < 4; i++)
            {
                double[] p = new double[3];
                p[e] = a;
                p[e1] = t[i][0];
                p[e2] = t[i][1];
                r[i] = c.Ponto(p[0], p[1], p[2]);
            }
            return r;
        }

        /// <summary>O centro de área da face.</summary>
        public static V3 CentroFace(Caixa3D c, int f)
        {
            double[] p = new double[3];
            for (int i = 0; i < 3; i++)
                p[i] = (c.Min[i] + c.Max[i]) / 2.0;
            int e = EIXO[f];
            p[e] = SINAL[f] > 0 ? c.Max[e] : c.Min[e];
            return c.Ponto(p[0], p[1], p[2]);
        }

        /// <summary>Frontalidade: o cosseno "virado para a câmera" da normal da face.</summary>
        public static double Frontalidade(Caixa3D c, int f, Camera3D cam)
        {
            // Negated because a face turned toward the camera has a normal opposite the view
            // direction. Example: a face looking straight at the camera gives +1.
            return -Normal(c, f).Dot(cam.Forward);
        }

        public static bool FaceVisivel(Caixa3D c, int f, Camera3D cam)
        {
            // A face seen exactly edge-on is not visible.
            return Frontalidade(c, f, cam) > 1e-9;
        }

        /// <summary>
        /// A face tem alça: só na vista ortogonal e quando está de frente o bastante.
        /// </summary>
        public static bool TemAlca(Caixa3D c, int f, Camera3D cam)
        {
            // Perspective views never get handles, however frontal the face is.
            return cam != null && !cam.Perspectiva && Frontalidade(c, f, cam) >= LADO_MIN;
        }

        /// <summary>
        /// Como <see cref="TemAlca"/>, mas vale também para a face de costas.
        /// </summary>
        public static bool AlcaSeEscolhida(Caixa3D c, int f, Camera3D cam)
        {
            return cam != null && !cam.Perspectiva && Math.Abs(Frontalidade(c, f, cam)) >= LADO_MIN;
        }

        /// <summary>Aresta escondida: nenhuma face visível a contém.</summary>
        public static bool ArestaEscondida(Caixa3D c, int aresta, Camera3D cam)
        {
            int a = ARESTAS[aresta][0];
            int b = ARESTAS[aresta][1];
            for (int f = 0; f < 6; f++)
            {
                // An edge counts as visible if at least one visible face contains both of its
                // corners.
                if (CantoNaFace(a, f) && CantoNaFace(b, f) && FaceVisivel(c, f, cam))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// O nome de cada face. Quando os eixos da caixa seguem os cardeais, pelo Norte
        /// do modelo; senão, pela câmera (Frente, Fundo, Direita, Esquerda).
        /// </summary>
        public static string[] NomesFaces(Caixa3D c, Camera3D cam, out bool ambigua)
        {
            string[] n = new string[6];
            n[0] = "Topo";
            n[1] = "Base";
            ambigua = false;
            // Ambiguity is judged from the bearing of face 4 (x+) alone. Since the axes are
            // orthogonal, the other side faces are off by the same angle.
            double r = Rumo(Normal(c, 4));
            // Example: a bearing of 30 is 30 from 0, which is within 40, so cardinal names are
            // used. A bearing of 45 is 45 from 0 and gives camera names.
            if (Math.Abs(r - 90.0 * Math.Round(r / 90.0)) > AMBIGUO_GRAUS) ambigua = true;
            if (!ambigua)
            {
                string[] cardeal = { "Norte", "Leste", "Sul", "Oeste" };
                for (int f = 2; f < 6; f++)
                {
                    // Rumo lies in (-180, 180], so k can be -2..2. The wrap maps -1 (west, -90) to
                    // 3 and ±2 to 2 (south).
                    int k = (int)Math.Round(Rumo(Normal(c, f)) / 90.0);
                    k = ((k % 4) + 4) % 4;
                    n[f] = cardeal[k];
                }
                return n;
            }
            // The horizontal view direction. Looking straight down leaves it near zero, so it
            // falls back to the camera Up and then to +Y.
            V3 t = new V3(cam != null ? cam.Forward.X : 0, cam != null ? cam.Forward.Y : 1, 0);
            if (t.Comprimento < 1e-6 && cam != null) t = new V3(cam.Up.X, cam.Up.Y, 0);
            if (t.Comprimento < 1e-6) t = new V3(0, 1, 0);
            t = t.Unit();
            V3 rgt = cam != null ? new V3(cam.Right.X, cam.Right.Y, 0).Unit() : new V3(1, 0, 0);
            int fr = -1, trs = -1;
            double best = double.MaxValue, bestTras = double.MinValue;
            for (int f = 2; f < 6; f++)
            {
                // The face whose normal points most against the view direction is the one facing
                // the camera (Frente). The one pointing most along it is Fundo.
                double s = Normal(c, f).Dot(t);
                if (s < best) { best = s; fr = f; }
                if (s > bestTras) { bestTras = s; trs = f; }
            }
            for (int f = 2; f < 6; f++)
            {
                // The two faces left over are told apart by the side of the camera Right they
                // face.
                if (f == fr) n[f] = "Frente";
                else if (f == trs) n[f] = "Fundo";
                else n[f] = Normal(c, f).Dot(rgt) > 0 ? "Direita" : "Esquerda";
            }
            return n;
        }

        /// <summary>
        /// O rumo em graus: 0 no Norte (eixo Y), 90 no Leste (eixo X), sentido horário.</summary>
        private static double Rumo(V3 d)
        {
            // Atan2(X, Y), rather than (Y, X), measures from +Y clockwise. Example: (1, 0) gives
            // 90.
            return Math.Atan2(d.X, d.Y) * 180.0 / Math.PI;
        }

        /// <summary>A ordem de exibição de cada nome de face.</summary>
        private static int Ordem(string nome)
        {
            // Unknown names sort last (9). Within one rank, Limites breaks ties by the key.
            switch (nome)
            {
                case "Topo": return 0;
                case "Base": return 1;
                case "Norte": case "Frente": return 2;
                case "Fundo": case "Sul": return 3;
                case "Leste": case "Esquerda": return 4;
                case "Oeste": case "Direita": return 5;
                default: return 9;
            }
        }

        /// <summary>
        /// Os seis limites da caixa, um por face. Rótulo = o nome da face.
        /// </summary>
        public static List<LimiteEditavel> Limites(Caixa3D c, string[] nomes)
        {
            List<LimiteEditavel> r = new List<LimiteEditavel>();
            for (int f = 0; f < 6; f++)
            {
                int e = EIXO[f];
                int s = SINAL[f];
                LimiteEditavel l = new LimiteEditavel
                {
                    Chave = ChaveFace(f),
                    Rotulo = nomes != null && nomes.Length == 6 ? nomes[f] : ChaveFace(f),
                    Lado = LadoLimite.Face3D,
                    Eixo3D = e,
                    Sinal3D = s,
                    Valor = s > 0 ? c.Max[e] : c.Min[e],
                    SinalParaFora = s,
                    Exibe = e == 2 ? Exibicao.Altura : Exibicao.Planta
                };
                if (s > 0)
                {
                    // Faces come in (+, -) pairs per axis, so f + 1 is the opposite face of a +
                    // face and f - 1 is the opposite face of a - face. This relies on the order of
                    // EIXO and SINAL.
                    l.Piso = ChaveFace(f + 1);
                    // A 10 mm gap (10 / 304.8 ft) keeps the two opposite faces from meeting or
                    // crossing.
                    l.FolgaPiso = 10.0 / 304.8;
                }
                else
                {
                    l.Teto = ChaveFace(f - 1);
                    l.FolgaTeto = 10.0 / 304.8;
                }

                // Entry and photo values start equal to the current value, so a fresh list shows
                // no pending change.
                l.ValorEntrada = l.Valor;
                l.ValorFoto = l.Valor;
                r.Add(l);
            }
            // Na ordem canônica dos nomes.
            r.Sort(delegate (LimiteEditavel a, LimiteEditavel b)
            {
                int oa = Ordem(a.Rotulo), ob = Ordem(b.Rotulo);
                return oa == ob ? string.CompareOrdinal(a.Chave, b.Chave) : oa.CompareTo(ob);
            });
            return r;
        }

        /// <summary>A caixa com as faces postas nos valores dos limites.</summary>
        public static Caixa3D CaixaDosLimites(Caixa3D eixos, IList<LimiteEditavel> lim)
        {
            if (eixos == null) return null;
            Caixa3D c = eixos.Copia();
            // A null list gives an unchanged copy, never the same instance, so callers can edit
            // the result freely.
            if (lim == null) return c;
            foreach (LimiteEditavel l in lim)
            {
                // Limits with no 3D axis (Eixo3D -1 by default) are left out, so other kinds of
                // limit can share the list.
                if (l == null || l.Eixo3D < 0 || l.Eixo3D > 2) continue;
                if (l.Sinal3D > 0)
                    c.Max[l.Eixo3D] = l.Valor;
                else
                    c.Min[l.Eixo3D] = l.Valor;
            }
            return c;
        }

        /// <summary>
        /// A caixa com a face <paramref name="chave"/> posta em <paramref name="valor"/>,
        /// sobre as outras faces como os limites estão agora.
        /// </summary>
        public static Caixa3D CaixaCom(Caixa3D eixos, IList<LimiteEditavel> lim, string chave, double valor)
        {
            Caixa3D c = CaixaDosLimites(eixos, lim);
            int f = FaceDaChave(chave);
            // An unknown key returns the box from the limits unchanged.
            if (c == null || f < 0) return c;
            if (SINAL[f] > 0)
                c.Max[EIXO[f]] = valor;
            else
                c.Min[EIXO[f]] = valor;
            return c;
        }

        /// <summary>
        /// A caixa com margem em todos os lados: 15% da maior extensão, no mínimo 400 mm.
        /// </summary>
        public static Caixa3D Contexto(Caixa3D c)
        {
            // Example: a largest extent of 10 ft gives 1.5 ft of margin. That is above 400 mm
            // (about 1.312 ft), so 1.5 ft is used on every side.
            double g = Math.Max(c.Extensao(0), Math.Max(c.Extensao(1), c.Extensao(2)));
            double m = Math.Max(400.0 / 304.8, 0.15 * g);
            Caixa3D r = c.Copia();
            for (int i = 0; i < 3; i++)
            {
                r.Min[i] -= m;
                r.Max[i] += m;
            }
            return r;
        }

        /// <summary>Guarda em cada limite o valor da foto e o intervalo do contexto.</summary>
        public static void MarcarContexto(IList<LimiteEditavel> lim, Caixa3D ctx)
        {
            if (lim == null || ctx == null) return;
            foreach (LimiteEditavel l in lim)
            {
                // Only 3D limits take the context interval. Other limits keep their infinite
                // defaults.
                if (l == null || l.Eixo3D < 0) continue;
                l.ValorFoto = l.Valor;
                l.MinContexto = ctx.Min[l.Eixo3D];
                l.MaxContexto = ctx.Max[l.Eixo3D];
            }
        }

        /// <summary>
        /// Quanto cada limite anda na tela, em u e em v, por pé de modelo.
        /// </summary>
        public static void DirecaoNaTela(IList<LimiteEditavel> lim, Caixa3D eixos, Camera3D cam)
        {
            if (lim == null || eixos == null || cam == null) return;
            foreach (LimiteEditavel l in lim)
            {
                if (l == null || l.Eixo3D < 0) continue;
                V3 e = eixos.Eixo(l.Eixo3D);
                // In feet of screen per foot of model along the face axis. Because the camera
                // vectors are unit vectors, this is the cosine between the axis and the screen
                // direction.
                l.DuPorPe = e.Dot(cam.Right);
                l.DvPorPe = e.Dot(cam.Up);
            }
        }

        /// <summary>As coordenadas de tela (u = direita; v = para cima) de um ponto de modelo.</summary>
        public static double U(V3 p, Camera3D cam)
        {
            return p.Dot(cam.Right);
        }

        public static double V(V3 p, Camera3D cam)
        {
            return p.Dot(cam.Up);
        }

        /// <summary>
        /// O envelope dos oito cantos na tela.
        /// </summary>
        public static RetanguloModelo Projecao(Caixa3D c, Camera3D cam)
        {
            double uEsq = double.MaxValue, uDir = double.MinValue, vBase = double.MaxValue, vTopo = double.MinValue;
            for (int k = 0; k < 8; k++)
            {
                V3 p = c.Canto(k);
                double u = U(p, cam), v = V(p, cam);
                if (u < uEsq) uEsq = u;
                if (u > uDir) uDir = u;
                if (v < vBase) vBase = v;
                if (v > vTopo) vTopo = v;
            }
            return new RetanguloModelo(uEsq, uDir, vBase, vTopo);
        }

        /// <summary>
        /// O contorno convexo dos oito cantos na tela, em ordem cíclica.
        /// </summary>
        public static List<double[]> Casca(Caixa3D c, Camera3D cam)
        {
            List<double[]> pts = new List<double[]>();
            for (int k = 0; k < 8; k++)
            {
                V3 p = c.Canto(k);
                pts.Add(new[] { U(p, cam), V(p, cam) });
            }
            double escMax = 0, uMin = double.MaxValue, uMax = double.MinValue, vMin = double.MaxValue, vMax = double.MinValue;
            foreach (double[] q in pts)
            {
                escMax = Math.Max(escMax, Math.Max(Math.Abs(q[0]), Math.Abs(q[1])));
                uMin = Math.Min(uMin, q[0]); uMax = Math.Max(uMax, q[0]);
                vMin = Math.Min(vMin, q[1]); vMax = Math.Max(vMax, q[1]);
            }
            // Tolerances scale with the largest screen coordinate so the hull behaves the same far
            // from the origin. Example: corners near u = 1000 ft give quebra = 1e-6 ft instead of
            // 1e-9.
            double quebra = 1e-9 * Math.Max(1.0, escMax);
            // A turn no bigger than this counts as collinear, and the middle point is dropped.
            // This stops near-flat edges of an edge-on box from leaving extra vertices.
            double colinear = 4.0 * quebra * Math.Max(1.0, Math.Max(uMax - uMin, vMax - vMin));
            // Pontos de u quase igual caem na mesma chave e se ordenam por v.
            Dictionary<double[], double> chave = new Dictionary<double[], double>();
            foreach (double[] p in pts)
                chave[p] = Math.Round(p[0] / quebra);
            pts.Sort(delegate (double[] a, double[] b)
            {
                return chave[a] == chave[b]
                    ? a[1].CompareTo(b[1])
                    : chave[a].CompareTo(chave[b]);
            });
            List<double[]> hull = new List<double[]>();
            // O giro (positivo = anti-horário): a pilha guarda só vértices à esquerda.
            Func<double[], double[], double[], double> giro =
                (o, a, b) => (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);
            // Lower chain (Andrew's monotone chain). Points go in order of increasing u, and any
            // point that does not make a left turn is popped.
            foreach (double[] p in pts)
            {
                while (hull.Count >= 2
                       && giro(hull[hull.Count - 2], hull[hull.Count - 1], p) <= colinear)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            // meio protects the finished lower chain: the upper pass may pop only points it added
            // itself, and never the last point of the lower chain.
            int meio = hull.Count + 1;
            // The upper chain walks back from the second-to-last point, because the last one
            // already closes the lower chain.
            for (int k = pts.Count - 2; k >= 0; k--)
            {
                double[] p = pts[k];
                while (hull.Count >= meio
                       && giro(hull[hull.Count - 2], hull[hull.Count - 1], p) <= colinear)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            // The upper pass ends on the first point again, so that duplicate is removed to leave
            // a closed cycle with no repeated vertex.
            if (hull.Count > 1)
                hull.RemoveAt(hull.Count - 1);
            return hull;
        }

        /// <summary>
        /// O mapa da foto pela premissa de enquadre da projeção da caixa.
        /// </summary>
        public static MapaFoto MapaPelaPremissa(Caixa3D c, Camera3D cam, int larguraPx, int alturaPx)
        {
            return MapaFoto.PelaPremissa(Projecao(c, cam), larguraPx, alturaPx);
        }

        /// <summary>
        /// A alça de cada face na tela: centro, direção e cosseno frontal, calculados
        /// no mapa da foto.
        /// </summary>
        public static List<AlcaFace3D> AlcasEmPx(Caixa3D atual, Camera3D cam, MapaFoto m)
        {
            List<AlcaFace3D> r = new List<AlcaFace3D>();
            if (atual == null || cam == null || m == null) return r;
            for (int f = 0; f < 6; f++)
            {
                V3 ec = CentroFace(atual, f);
                V3 n = Normal(atual, f);
                // v is negated because pixel y grows downward while v grows upward.
                double du = n.Dot(cam.Right), dv = -n.Dot(cam.Up);
                double comp = Math.Sqrt(du * du + dv * dv);
                AlcaFace3D a = new AlcaFace3D
                {
                    Face = f,
                    Chave = ChaveFace(f),
                    Px = m.Px(U(ec, cam)),
                    Py = m.Py(V(ec, cam)),
                    DirX = comp > 1e-12 ? du / comp : 0,
                    DirY = comp > 1e-12 ? dv / comp : 0,
                    Frontalidade = Frontalidade(atual, f, cam),
                    Visivel = FaceVisivel(atual, f, cam),
                    TemAlca = TemAlca(atual, f, cam)
                };
                r.Add(a);
            }
            return r;
        }

        /// <summary>
        /// Os índices dos pontos perto demais entre si: do par mais próximo abaixo de
        /// <paramref name="minDist"/> sai o de menor terceiro valor, até não restar par assim.
        /// </summary>
        public static HashSet<int> PertoDemais(IList<double[]> xyFront, double minDist)
        {
            HashSet<int> peso = new HashSet<int>();
            if (xyFront == null) return peso;
            bool mudou = true;
            // Each pass drops one point from the closest remaining pair. The loop stops on the
            // pass that finds no pair closer than minDist. Dropped points no longer count for
            // later pairs.
            while (mudou)
            {
                mudou = false;
                int ia = -1, ib = -1;
                double best = double.MaxValue;
                for (int a = 0; a < xyFront.Count; a++)
                {
                    if (peso.Contains(a)) continue;
                    for (int b = a + 1; b < xyFront.Count; b++)
                    {
                        if (peso.Contains(b)) continue;
                        double dx = xyFront[a][0] - xyFront[b][0];
                        double dy = xyFront[a][1] - xyFront[b][1];
                        double d = Math.Sqrt(dx * dx + dy * dy);
                        if (d < minDist && d < best) { best = d; ia = a; ib = b; }
                    }
                }
                if (ia >= 0)
                {
                    // On a tie in the third value, the second index (ib) is the one dropped.
                    peso.Add(xyFront[ia][2] < xyFront[ib][2] ? ia : ib);
                    mudou = true;
                }
            }
            return peso;
        }

        /// <summary>
        /// O texto com as dimensões da caixa em metros.
        /// </summary>
        public static string TextoCaixa(Caixa3D c)
        {
            if (c == null) return "";
            // Rounded to the centimetre and written with the pt-BR decimal comma.
            Func<double, string> f = p => GeometriaEditor.ArredondarCm(p * 0.3048)
                .ToString("0.00", PT);
            return "Caixa  " + f(c.Extensao(0)) + " × " + f(c.Extensao(1)) + " × "
                 + f(c.Extensao(2)) + " m";
        }

        public const string PREFIXO = "sb:";
        private static readonly System.Globalization.CultureInfo PT =
            System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    }

    /// <summary>
    /// Retângulo em coordenadas de tela do modelo (pés): u da esquerda à direita,
    /// v da base ao topo.
    /// </summary>
    public struct RetanguloModelo
    {
        public double UEsq, UDir, VBase, VTopo;

        public RetanguloModelo(double uEsq, double uDir, double vBase, double vTopo)
        {
            UEsq = uEsq;
            UDir = uDir;
            VBase = vBase;
            VTopo = vTopo;
        }

        public double Largura
        {
            get { return UDir - UEsq; }
        }

        public double Altura
        {
            get { return VTopo - VBase; }
        }

        public bool Valido
        {
            get { return Largura > 1e-9 && Altura > 1e-9; }
        }

        /// <summary>Os limites em metros.</summary>
        public override string ToString()
        {
            System.Globalization.CultureInfo i = System.Globalization.CultureInfo.InvariantCulture;
            return string.Format(i,
                "u[{0:0.###};{1:0.###}] v[{2:0.###};{3:0.###}] m",
                UEsq * 0.3048, UDir * 0.3048,
                VBase * 0.3048, VTopo * 0.3048);
        }
    }

    /// <summary>
    /// Os fatos de uma vista que o editor usa.
    /// </summary>
    public sealed class FatosVista
    {
        public bool Modelo;
        public TipoVistaEditor Tipo;
        public string NomeTipo;
        public bool RecorteAtivo;
        public bool ScopeBox;
        public bool RecorteNaoRetangular;
        public bool CaixaAtiva;
        public bool Perspectiva;
        public bool Existe = true;
        public bool RecorteLegivel = true;
        public double EixoVertical = 1.0;
    }

    /// <summary>
    /// Mapa entre as coordenadas de tela do modelo (u, v) e os pixels da foto:
    /// x cresce com u, y cresce para baixo.
    /// </summary>
    public sealed class MapaFoto
    {
        public double Escala;
        public double U0, V0;
        public double OffX, OffY;
        public int LarguraPx, AlturaPx;
        public bool Medido;
        public string Detalhe;

        public double Px(double u)
        {
            return OffX + (u - U0) * Escala;
        }

        public double Py(double v)
        {
            return OffY + (V0 - v) * Escala;
        }

        public double U(double px)
        {
            return U0 + (px - OffX) / Escala;
        }

        public double V(double py)
        {
            return V0 - (py - OffY) / Escala;
        }

        /// <summary>
        /// O mapa que encaixa o retângulo inteiro na foto, centrado, na maior escala que cabe.
        /// </summary>
        public static MapaFoto PelaPremissa(RetanguloModelo ctx, int larguraPx, int alturaPx)
        {
            if (!ctx.Valido || larguraPx <= 0 || alturaPx <= 0)
                return null;
            // The smaller scale makes the whole rectangle fit. Example: 10 × 5 ft in 200 × 200 px
            // gives scale 20, OffX 0 and OffY 50.
            double esc = Math.Min(larguraPx / ctx.Largura, alturaPx / ctx.Altura);
            return new MapaFoto
            {
                Escala = esc,
                U0 = ctx.UEsq,
                V0 = ctx.VTopo,
                OffX = (larguraPx - ctx.Largura * esc) / 2.0,
                OffY = (alturaPx - ctx.Altura * esc) / 2.0,
                LarguraPx = larguraPx,
                AlturaPx = alturaPx,
                Medido = false,
                Detalhe = "premissa"
            };
        }

        /// <summary>
        /// O mapa medido: o retângulo de referência aparece na foto entre os pixels dados.
        /// A escala é a média das duas direções; <paramref name="residuoPx"/> é o maior
        /// desvio de um lado medido em relação ao mapa.
        /// </summary>
        public static MapaFoto PelaReferencia(double xEsq, double xDir, double yTopo, double yBase,
                                              RetanguloModelo refe, int larguraPx, int alturaPx,
                                              out double residuoPx)
        {
            residuoPx = double.NaN;
            // Pixels must grow left to right and top to bottom, or there is no map.
            if (!refe.Valido || xDir <= xEsq || yBase <= yTopo)
                return null;
            double escX = (xDir - xEsq) / refe.Largura;
            double escY = (yBase - yTopo) / refe.Altura;
            // The mean scale splits any aspect mismatch between the two directions. The residual
            // shows how large it was.
            double esc = (escX + escY) / 2.0;
            MapaFoto m = new MapaFoto
            {
                Escala = esc,
                U0 = refe.UEsq,
                V0 = refe.VTopo,
                LarguraPx = larguraPx,
                AlturaPx = alturaPx,
                Medido = true
            };
            // The offset is the average of what the left edge and the right edge each imply, so
            // the error is split evenly between the two sides.
            m.OffX = (xEsq + (xDir - refe.Largura * esc)) / 2.0;
            m.OffY = (yTopo + (yBase - refe.Altura * esc)) / 2.0;
            residuoPx = Math.Max(
                Math.Max(Math.Abs(m.Px(refe.UEsq) - xEsq), Math.Abs(m.Px(refe.UDir) - xDir)),
                Math.Max(Math.Abs(m.Py(refe.VTopo) - yTopo), Math.Abs(m.Py(refe.VBase) - yBase)));
            return m;
        }
    }

    /// <summary>
    /// Um limite que o usuário pode editar: valor, vínculos com outros limites e
    /// intervalos de validação.
    /// </summary>
    public sealed class LimiteEditavel
    {
        public string Chave;
        public string Rotulo;
        public LadoLimite Lado;
        public double Valor;
        public double ValorEntrada;
        public double ValorFoto;
        public double DuPorPe;
        public double DvPorPe;
        public string Piso;
        public string Teto;
        public double FolgaPiso;
        public double FolgaTeto;
        public Exibicao Exibe;
        public bool SoCampo;
        public bool RefotoAoMudar;
        public string Bloqueio;
        public int Sinal3D;
        public double SinalParaFora = 1.0;
        public double MinContexto = double.NegativeInfinity;
        public double MaxContexto = double.PositiveInfinity;
        public double Minimo = double.NegativeInfinity;
        public double Maximo = double.PositiveInfinity;
        public bool Editavel = true;
        public int Eixo3D = -1;

        public LimiteEditavel Copia()
        {
            // A shallow copy. All fields are values or strings, so the copy is independent.
            return (LimiteEditavel)MemberwiseClone();
        }
    }
}
