using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using Media = System.Windows.Media;
using Imaging = System.Windows.Media.Imaging;

namespace Artemis.FrontEnd.Familias.TagAcessorio
{
    /// <summary>
    /// Preview das tags de acessorio. A densidade de tags e aplicada por GRUPO (tipo):
    /// cada grupo recebe a sua cota de tags conforme a densidade escolhida.
    /// Oferece um desenho vetorial de exemplo e, quando houver, a imagem embutida
    /// correspondente a densidade.
    /// </summary>
    internal static class PreviewDensidadeAcessorio
    {
        internal const double LARGURA = 600;
        internal const double ALTURA = 400;

        private const double Y_CIMA = 100;
        private const double Y_BAIXO = 300;
        private const double X_VOLTA = 560;
        private const double X_INICIO = 30;

        private const double RAIO_PROXIMIDADE = 60.0;
        private const double RAIO_DENSIDADE = 100.0;

        internal static readonly string[] SIGLAS = { "RG", "VR", "RP" };
        internal static readonly string[] NOMES = { "Registro de gaveta", "Válvula de retenção", "Registro de pressão" };

        // tipo e x,y (px no desenho base) e se o balao vai ACIMA
        private static readonly int[] TIPO = { 0, 1, 0, 2, 0, 1, 0, 2, 1, 0 };
        private static readonly double[] X = { 80, 170, 215, 260, 390, 490, 470, 300, 150, 110 };
        private static readonly double[] Y = { 100, 100, 100, 100, 100, 100, 300, 300, 300, 300 };
        /// <summary>
        /// X and Y use the pipe coordinates: Y 100 is the upper run and Y 300 is the lower run,
        /// matching Y_CIMA and Y_BAIXO.
        /// </summary>
        private static readonly bool[] ACIMA = { true, true, false, true, true, false, false, false, true, false };

        // Total de acessorios do exemplo.
        internal static int Quantidade { get { return TIPO.Length; } }

        internal static int TotalDoTipo(int tipo)
        {
            int n = 0;
            for (int i = 0; i < TIPO.Length; i++) if (TIPO[i] == tipo) n++;
            return n;
        }

        /// <summary>
        /// 1 + (total - 1) * dens/100, arredondado e travado entre 1 e o total.
        /// 0% -> 1, 100% -> todos.
        /// </summary>
        internal static int CotaPorDensidade(int totalNoGrupo, int densidade)
        {
            // An empty group gets no tags. Any non-empty group keeps at least one tag even at 0%.
            if (totalNoGrupo <= 0) return 0;
            if (densidade >= 100) return totalNoGrupo;
            if (densidade <= 0) return 1;
            // Worked example: for 4 items at 50%, 1 + 3*0.5 = 2.5, which rounds to 2 because
            // Math.Round uses banker's rounding. For 5 items at 50%, 1 + 4*0.5 = 3.
            int cota = (int)Math.Round(1.0 + (totalNoGrupo - 1) * (densidade / 100.0));
            if (cota < 1) cota = 1;
            if (cota > totalNoGrupo) cota = totalNoGrupo;
            return cota;
        }

        // ------- tags ------------------------------------------------------

        /// <summary>
        /// Score simplificado de cada acessorio: vizinhos muito proximos somam pela
        /// distancia e cada vizinho dentro do raio de densidade soma 3 pontos.
        /// </summary>
        internal static double[] Criticidades()
        {
            double[] score = new double[TIPO.Length];
            for (int i = 0; i < TIPO.Length; i++)
            {
                double sozinho = 0;
                int congestao = 0;
                for (int j = 0; j < TIPO.Length; j++)
                {
                    if (i == j) continue;
                    // Distances are measured in base drawing pixels, so the scores depend only on
                    // the fixed layout and not on the density.
                    double dx = X[i] - X[j], dy = Y[i] - Y[j];
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    // A neighbour at distance 0 adds 10, and one at 30 px adds 5. Any neighbour
                    // closer than 100 px also adds 3 to the count term below.
                    if (d < RAIO_PROXIMIDADE)
                        sozinho += (RAIO_PROXIMIDADE - d) / RAIO_PROXIMIDADE * 10.0;
                    if (d < RAIO_DENSIDADE)
                        congestao++;
                }
                score[i] = sozinho + congestao * 3.0;
            }
            return score;
        }

        /// <summary>Bool[] na ORDEM dos TIPO. A densidade e por GRUPO: cada grupo
        /// recebe a cota = CotaPorDensidade(total do grupo, densidade), escolhendo os
        /// acessorios de menor score do proprio grupo.</summary>
        internal static bool[] ComTag(int densidade)
        {
            bool[] tag = new bool[TIPO.Length];
            double[] score = Criticidades();
            for (int grupo = 0; grupo < SIGLAS.Length; grupo++)
            {
                // indices deste grupo, do menor para o maior score
                var idxs = Enumerable.Range(0, TIPO.Length).Where(i => TIPO[i] == grupo).ToList();
                int cota = CotaPorDensidade(idxs.Count, densidade);
                // Lower scores mean less crowded accessories, so those are tagged first. OrderBy
                // is stable, so equal scores keep their index order.
                foreach (int i in idxs.OrderBy(i => score[i]).Take(cota))
                    tag[i] = true;
            }
            return tag;
        }

        // ------- desenho vetorial ------------------------------------------

        private static Media.Brush _Br(string hex)
        {
            var b = new SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString(hex));
            // Freezing lets the brush be shared and reused by the frozen DrawingImage.
            b.Freeze();
            return b;
        }

        private static Media.Pen _Pen(Media.Brush b, double esp)
        {
            var p = new Media.Pen(b, esp) { LineJoin = Media.PenLineJoin.Round, StartLineCap = Media.PenLineCap.Round, EndLineCap = Media.PenLineCap.Round };
            p.Freeze();
            return p;
        }

        private static Media.Geometry _Tri(double x1, double y1, double x2, double y2, double x3, double y3)
        {
            var g = new Media.StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(new System.Windows.Point(x1, y1), true, true);
                c.LineTo(new System.Windows.Point(x2, y2), true, true);
                c.LineTo(new System.Windows.Point(x3, y3), true, true);
            }
            g.Freeze();
            return g;
        }

        private static void _Simbolo(Media.DrawingContext dc, int tipo, double x, double y, Media.Brush traco, Media.Brush fundo)
        {
            // dois triangulos de valvula; triangulo cheio = retencao, haste vertical =
            // registro de gaveta, ponto central = registro de pressao
            var penS = _Pen(traco, 1.8);
            // Type 1 fills the left triangle with the stroke colour. The other types leave it
            // filled with the background.
            dc.DrawGeometry(tipo == 1 ? traco : fundo, penS, _Tri(x - 14, y - 10, x - 14, y + 10, x, y));
            dc.DrawGeometry(fundo, penS, _Tri(x + 14, y - 10, x + 14, y + 10, x, y));
            if (tipo == 0)
            {
                dc.DrawLine(penS, new System.Windows.Point(x, y), new System.Windows.Point(x, y - 18));
                dc.DrawLine(penS, new System.Windows.Point(x - 8, y - 18), new System.Windows.Point(x + 8, y - 18));
            }
            else if (tipo == 2)
            {
                dc.DrawEllipse(traco, null, new System.Windows.Point(x, y), 4, 4);
            }
        }

        private static Media.FormattedText _Texto(string s, double tamanho, Media.Brush cor)
        {
            return new Media.FormattedText(s, CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight,
                new Media.Typeface(new Media.FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
                tamanho, cor, 1.0);
        }

        internal static Media.DrawingImage Desenho(int densidade)
        {
            bool[] tag = ComTag(densidade);
            Media.Brush traco = _Br(ArtemisTheme.TextoDicaHex);
            Media.Brush acento = _Br(ArtemisTheme.TextoTituloHex);
            Media.Brush fundoSim = _Br(ArtemisTheme.InputFundoHex);
            Media.Brush azul = _Br(ArtemisTheme.BotaoPrimarioHex);
            Media.Brush pronto = _Br(ArtemisTheme.TextoTituloHex);

            var grupo = new Media.DrawingGroup();
            using (var dc = grupo.Open())
            {
                // fundo transparente do tamanho da cena
                dc.DrawRectangle(Media.Brushes.Transparent, null, new System.Windows.Rect(0, 0, LARGURA, ALTURA));

                // tubulacao: ida em cima, desce e volta embaixo
                var caminho = new Media.StreamGeometry();
                using (var c = caminho.Open())
                {
                    c.BeginFigure(new System.Windows.Point(X_INICIO, Y_CIMA), false, false);
                    c.LineTo(new System.Windows.Point(X_VOLTA, Y_CIMA), true, true);
                    c.LineTo(new System.Windows.Point(X_VOLTA, Y_BAIXO), true, true);
                    c.LineTo(new System.Windows.Point(X_INICIO, Y_BAIXO), true, true);
                }
                caminho.Freeze();
                dc.DrawGeometry(null, _Pen(traco, 6), caminho);

                for (int i = 0; i < TIPO.Length; i++)
                    _Simbolo(dc, TIPO[i], X[i], Y[i], acento, fundoSim);

                // balao de largura fixa ligado ao simbolo por uma linha fina
                Media.Pen penL = _Pen(azul, 1.6);
                Media.Pen penB = _Pen(azul, 2.0);
                for (int i = 0; i < TIPO.Length; i++)
                {
                    if (!tag[i]) continue;
                    // s is -1 to place the balloon above and +1 to place it below. The balloon
                    // centre is 56 px from the symbol, and the leader runs from 22 px out to the
                    // balloon's near edge, 16 px short of the centre.
                    double s = ACIMA[i] ? -1 : 1;
                    double yBalao = Y[i] + s * 56;
                    dc.DrawLine(penL, new System.Windows.Point(X[i], Y[i] + s * 22), new System.Windows.Point(X[i], yBalao - s * 16));
                    dc.DrawEllipse(azul, null, new System.Windows.Point(X[i], Y[i] + s * 22), 2.8, 2.8);

                    // The rectangle is 60x32, centred on (X, yBalao), so its half-height of 16
                    // matches the end of the leader line.
                    var balao = new System.Windows.Rect(X[i] - 30, yBalao - 16, 60, 32);
                    dc.DrawRoundedRectangle(fundoSim, penB, balao, 6, 6);
                    var txt = _Texto(SIGLAS[TIPO[i]], 20, pronto);
                    dc.DrawText(txt, new System.Windows.Point(X[i] - txt.Width / 2, yBalao - txt.Height / 2));
                }
            }
            grupo.Freeze();
            var img = new Media.DrawingImage(grupo);
            img.Freeze();
            return img;
        }

        internal static Media.DrawingImage Icone(int tipo)
        {
            // mini simbolo para os botoes do seletor
            var grupo = new Media.DrawingGroup();
            using (var dc = grupo.Open())
            {
                // This fixes the icon bounds at 34x32 in the same way, so all three icons line up.
                dc.DrawRectangle(Media.Brushes.Transparent, null, new System.Windows.Rect(0, 0, 34, 32));
                // The centre sits lower (y 21) so the gate valve stem, which rises 18 px, stays
                // inside the bounds.
                _Simbolo(dc, tipo, 17, 21, _Br(ArtemisTheme.TextoTituloHex), _Br(ArtemisTheme.InputFundoHex));
            }
            grupo.Freeze();
            var img = new Media.DrawingImage(grupo);
            img.Freeze();
            return img;
        }

        // ------- imagens embutidas -----------------------------------------

        /// <summary>Prefixo padrao dos recursos embutidos (imagens por densidade).</summary>
        internal const string PREFIXO_RECURSO = "Artemis.PreviewDensidadeAcessorio.densidade_";

        private static string[] _nomesNaDll;

        private static readonly Dictionary<string, Imaging.BitmapImage> _cache = new Dictionary<string, Imaging.BitmapImage>();

        /// <summary>
        /// Recurso usado para a densidade escolhida.
        /// </summary>
        /// <remarks>
        /// Considera so os recursos realmente presentes (prefixo + 3 digitos + .png/.jpg):
        /// pega o primeiro nivel igual ou acima da densidade e, se nao houver,
        /// o maior disponivel. Sem recurso algum, devolve null.</remarks>
        internal static string RecursoPara(int densidade, IEnumerable<string> nomes)
        {
            return RecursoPara(densidade, nomes, PREFIXO_RECURSO);
        }

        internal static string RecursoPara(int densidade, IEnumerable<string> nomes, string prefixo)
        {
            // The sorted keys let the loop below return the smallest level that is greater than or
            // equal to the density. With levels 0, 50 and 100, a density of 30 gives 50 and a
            // density of 100 gives 100.
            var disponiveis = new SortedDictionary<int, string>();
            if (nomes != null && !string.IsNullOrEmpty(prefixo))
            {
                // Only names of the form prefix + exactly three digits + ".png" or ".jpg" count;
                // for example, "...densidade_050.png" becomes level 50. The digits must be plain
                // digits with no sign, and levels above 100 are dropped.
                foreach (string nome in nomes)
                {
                    if (nome == null || !nome.StartsWith(prefixo, StringComparison.Ordinal)) continue;
                    string resto = nome.Substring(prefixo.Length);
                    // The length 7 is three digits plus a four-character extension, so names such
                    // as "_50.png" or "_0500.png" are ignored.
                    if (resto.Length != 7) continue;
                    string ext = resto.Substring(3).ToLowerInvariant();
                    if (ext != ".png" && ext != ".jpg") continue;
                    int valor;
                    if (int.TryParse(resto.Substring(0, 3), NumberStyles.None, CultureInfo.InvariantCulture, out valor)
                        && valor >= 0 && valor <= 100 && !disponiveis.ContainsKey(valor))
                        disponiveis[valor] = nome;
                }
            }
            if (disponiveis.Count == 0) return null;
            foreach (var item in disponiveis)
                if (item.Key >= densidade) return item.Value;   // o primeiro nivel logo acima (ou igual)
            // This is reached only when the density is above every available level, for example 80
            // when the highest level is 50.
            return disponiveis.Last().Value;                     // densidade acima do maior nivel
        }

        /// <summary>Solta o cache de imagens decodificadas (chamar ao fechar a janela).</summary>
        internal static void Liberar()
        {
            // _nomesNaDll is kept, so only the decoded images are freed.
            _cache.Clear();
        }

        /// <summary>Imagem pronta pro Image.Source, ou null se nao houver recurso.</summary>
        internal static Imaging.BitmapImage ImagemReal(int densidade)
        {
            return ImagemReal(densidade, PREFIXO_RECURSO);
        }

        internal static Imaging.BitmapImage ImagemReal(int densidade, string prefixo)
        {
            try
            {
                Assembly asm = typeof(PreviewDensidadeAcessorio).Assembly;
                // Resource names are read from the assembly once and reused on later calls.
                if (_nomesNaDll == null) _nomesNaDll = asm.GetManifestResourceNames();
                string recurso = RecursoPara(densidade, _nomesNaDll, prefixo);
                if (recurso == null) return null;
                Imaging.BitmapImage img;
                // The cache holds null for a resource whose stream was missing, so that lookup is
                // not repeated either.
                if (_cache.TryGetValue(recurso, out img)) return img;
                img = null;
                using (Stream stream = asm.GetManifestResourceStream(recurso))
                {
                    if (stream != null)
                    {
                        // copia para memoria e decodifica tudo na hora (OnLoad)
                        var mem = new MemoryStream();
                        stream.CopyTo(mem);
                        mem.Position = 0;
                        img = new Imaging.BitmapImage();
                        img.BeginInit();
                        img.CacheOption = Imaging.BitmapCacheOption.OnLoad;
                        img.StreamSource = mem;
                        img.EndInit();
                        // Freezing lets the cached image be shared across threads and by several
                        // Image controls.
                        img.Freeze();
                    }
                }
                _cache[recurso] = img;
                return img;
            }
            catch (Exception) { return null; }
        }
    }
}
