using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Suporte.Tutoriais
{
    // Identidade visual da Central. Tudo via ArtemisTheme (que ja traduz para o claro
    // ou escuro). Clique e hover usam os eventos do Border, nunca um ControlTemplate.
    internal static class CentralVisual
    {
        public const string FONTE = "Segoe UI";

        // Tinta dos containers da Central: azul escuro do botao primario no tema claro,
        // cor de destaque no tema escuro.
        public static Brush TintaTonal => ArtemisTheme.IsEscuro
            ? ArtemisTheme.AccentBrush
            : ArtemisTheme.BotaoPrimarioBrush;

        // Brush do mesmo tom com outra opacidade: extrai a COR do token e aplica a opacidade
        // num brush novo e congelado. Brush que nao e solido volta como veio.
        public static Brush Tom(Brush token, double opacidade)
        {
            var s = token as SolidColorBrush;
            if (s == null) return token;
            var b = new SolidColorBrush(s.Color);
            b.Opacity = opacidade;
            b.Freeze();
            return b;
        }

        // Hover dos containers: fundo translucido derivado do BotaoPrimario (mais forte no
        // escuro) e borda tonal um pouco mais forte.
        public static Brush HoverFundo => Tom(ArtemisTheme.BotaoPrimarioBrush,
            ArtemisTheme.IsEscuro ? 0.10 : 0.035);
        public static Brush HoverBorda => Tom(TintaTonal, 0.35);

        // ---- Icone ----------------------------------------------------------

        // Cache dos icones por chave; guarda tambem a falha (null).
        private static readonly Dictionary<string, ImageSource> _icones = new Dictionary<string, ImageSource>();

        // Icone Fluent monoline: Path de traco numa celula de 24, escalada para o tamanho pedido.
        public static FrameworkElement Icone(Geometry g, Brush tinta, double tamanho = 24)
        {
            var p = new Path { Data = g };
            p.Stroke = tinta;
            p.StrokeThickness = 1.8;
            p.Fill = null;
            p.StrokeStartLineCap = PenLineCap.Round;
            p.StrokeEndLineCap = PenLineCap.Round;
            p.StrokeLineJoin = PenLineJoin.Round;
            p.Stretch = Stretch.None;
            p.Width = 24; p.Height = 24;
            p.IsHitTestVisible = false;
            var cel = new Grid { Width = 24, Height = 24, IsHitTestVisible = false };
            cel.Children.Add(p);
            if (Math.Abs(tamanho - 24) > 0.01)
                cel.LayoutTransform = new ScaleTransform(tamanho / 24, tamanho / 24);
            return cel;
        }

        // Path de traço do ícone (primeiro filho do Grid de 24).
        public static Path TracoDe(FrameworkElement icone)
        {
            var g = icone as Grid;
            if (g == null || g.Children.Count <= 0) return null;
            return g.Children[0] as Path;
        }

        // Ícone para botões sem ControlTemplate: o Path não carrega tinta local; um Style
        // pinta o estado de repouso e um DataTrigger repinta quando o mouse está sobre o
        // Button ancestral.
        public static FrameworkElement IconeDeBotao(Geometry g, double tamanho, Brush repouso, Brush sobre)
        {
            var icone = Icone(g, null, tamanho);
            var p = TracoDe(icone);
            p.ClearValue(Shape.StrokeProperty);

            var st = new Style(typeof(Path));
            st.Setters.Add(new Setter(Shape.StrokeProperty, repouso));
            var trg = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("IsMouseOver")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(
                        System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1)
                },
                Value = true
            };
            trg.Setters.Add(new Setter(Shape.StrokeProperty, sobre));
            st.Triggers.Add(trg);
            p.Style = st;
            return icone;
        }

        // ---- Container clicável --------------------------------------------

        // Clique com o botao esquerdo executa a acao (falhas vao para o log); com `hover`,
        // o container troca fundo e borda enquanto o mouse esta sobre ele.
        public static void Clique(System.Windows.Controls.Border alvo, Action acao, bool hover = true)
        {
            alvo.Cursor = Cursors.Hand;
            if (alvo.Background == null)
                alvo.Background = System.Windows.Media.Brushes.Transparent;
            alvo.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                try { acao?.Invoke(); }
                catch (Exception ex) { CentralTutoriaisWindow.Log("clique falhou: " + ex.GetType().Name + ": " + ex.Message); }
            };
            if (!hover) return;
            Brush fundo0 = null, fio0 = null;
            bool sobre = false;
            alvo.MouseEnter += (s, e) =>
            {
                if (sobre) return;
                sobre = true;
                fundo0 = alvo.Background;
                fio0 = alvo.BorderBrush;
                alvo.Background = HoverFundo;
                alvo.BorderBrush = HoverBorda;
            };
            alvo.MouseLeave += (s, e) =>
            {
                if (!sobre) return;
                sobre = false;
                alvo.Background = fundo0;
                alvo.BorderBrush = fio0;
            };
        }

        // ---- Tipografia / peças recorrentes ---------------------------------

        public static TextBlock Rotulo(string texto, Thickness margem) => new TextBlock
        {
            Text = (texto ?? "").ToUpperInvariant(),
            FontFamily = new FontFamily(FONTE),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = ArtemisTheme.TextoCabecalhoSubBrush,
            Margin = margem
        };

        public static TextBlock Texto(string texto, double tamanho, Brush cor, FontWeight peso,
            bool quebra = false) => new TextBlock
            {
                Text = texto ?? "",
                FontFamily = new FontFamily(FONTE),
                FontSize = tamanho,
                FontWeight = peso,
                Foreground = cor,
                TextWrapping = quebra ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

        // Selo de status reaproveitavel: fundo + letra na cor de destaque.
        public static Border Selo(string texto, Brush fundo, Brush tinta)
        {
            var b = new Border
            {
                Background = fundo,
                CornerRadius = new System.Windows.CornerRadius(3),
                Padding = new Thickness(4, 3, 4, 3),
                Width = 86,
                VerticalAlignment = VerticalAlignment.Center
            };
            b.Child = new TextBlock
            {
                Text = texto,
                FontFamily = new FontFamily(FONTE),
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Foreground = tinta,
                TextAlignment = TextAlignment.Center
            };
            return b;
        }

        // ---- Realce de busca -------------------------------------------------

        // Os trechos que casam com os termos buscados ganham o fundo `realce`.
        // A comparacao ignora acento e caixa.
        public static void Realcar(TextBlock tb, string texto, IList<string> termos, Brush realce)
        {
            texto = texto ?? "";
            tb.Inlines.Clear();
            var mark = new bool[texto.Length];
            string alvo = SemAcento(texto);
            if (termos != null)
            {
                foreach (var termo in termos)
                {
                    if (string.IsNullOrWhiteSpace(termo)) continue;
                    string t = SemAcento(termo.Trim());
                    if (t.Length < 2) continue;
                    int i = 0;
                    while (i < alvo.Length && (i = alvo.IndexOf(t, i, StringComparison.Ordinal)) >= 0)
                    {
                        for (int k = 0; k < t.Length && i + k < mark.Length; k++) mark[i + k] = true;
                        i += t.Length;
                    }
                }
            }
            int a = 0;
            while (a < texto.Length)
            {
                bool m = mark[a];
                int b = a;
                while (b < texto.Length && mark[b] == m) b++;
                var run = new Run(texto.Substring(a, b - a));
                if (m) run.Background = realce;
                tb.Inlines.Add(run);
                a = b;
            }
        }

        // Minusculas + sem acento. Normaliza char a char para nunca partir um par
        // surrogate e manter o mesmo comprimento do texto original.
        public static string SemAcento(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var ch in s)
            {
                if (char.IsSurrogate(ch)) { sb.Append(ch); continue; }
                char c = ch;
                try
                {
                    string n = ch.ToString().Normalize(System.Text.NormalizationForm.FormD);
                    if (n.Length > 0) c = n[0];
                }
                catch (ArgumentException) { }
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        // ---- Ícones por nome -------------------------------------------------

        // Nomes terminados em 16 tentam antes a variante 32; no tema escuro, a variante
        // "Dark" vem antes da normal. O nome original fica como ultima tentativa.
        // O cache guarda tambem a falha (null).
        public static ImageSource IconeTutorial(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return null;
            var tentativas = new List<string>();
            string par = nome.EndsWith("16", StringComparison.Ordinal)
                ? nome.Substring(0, nome.Length - 2) + "32" : null;
            bool escuro = ArtemisTheme.IsEscuro;
            if (par != null)
            {
                if (escuro) tentativas.Add(par + "Dark");
                tentativas.Add(par);
            }
            if (escuro) tentativas.Add(nome + "Dark");
            tentativas.Add(nome);
            foreach (var chave in tentativas)
            {
                if (_icones.TryGetValue(chave, out var cacheado))
                {
                    if (cacheado != null) return cacheado;
                    continue;
                }
                ImageSource img = null;
                try
                {
                    // Nunca propagar: uma falha ao carregar vira apenas icone ausente.
                    _ = PackUriHelper.UriSchemePack;     // garante o esquema pack:// registrado
                    var uri = TutoriaisDados.IconeFaixa(chave);
                    if (uri != null)
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = uri;
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze();
                        img = bmp;
                    }
                }
                catch { img = null; }
                _icones[chave] = img;
                if (img != null) return img;
            }
            return null;
        }
    }
}
