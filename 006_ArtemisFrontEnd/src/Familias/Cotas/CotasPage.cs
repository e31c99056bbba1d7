/*
 * Loads, edits and writes back the dimension settings for the two modes, "pb" and "corte", kept as
 * key=value lines in the Artemis cfg file. CarregarMetodos parses the lines into one CotasModo per
 * mode through LerDeLinhas. The cards built by GetContent bind check boxes, combo boxes, a slider
 * and dialog buttons straight to those objects. SalvarMetodos drops every existing key under the
 * cota prefixes of both modes and appends the current values. The content is built once and reused
 * until CarregarMetodos clears it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Cotas
{
    /// <summary>
    /// Aba "Cotas": por modo (planta "pb"; corte e elevação "corte"), que categorias recebem cota,
    /// a forma (agrupada ou isolada), a densidade, as cotas repetidas e as exceções e condições de
    /// cada categoria (DialogoListaCota). Grava as chaves cota_&lt;modo&gt;_* que o DetalharCotas lê.
    /// </summary>
    public class CotasPage : ITagPage
    {
        /// <summary>
        /// CATEGORIAS, ROTULOS_CATEGORIA and CATEGORIAS_REVIT are parallel arrays read by the same
        /// index in _CartaoModo, so they must keep the same length and order.
        /// </summary>
        public static readonly string[] CATEGORIAS = { "pecas", "tubos", "colunas", "acessorios", "conexoes", "niveis", "calhas" };
        public static readonly string[] ROTULOS_CATEGORIA = { "Peças", "Tubos", "Colunas", "Acessórios", "Conexões", "Níveis", "Calhas" };
        /// <summary>
        /// MODOS and ROTULOS_MODO are parallel too and are read by index in GetContent.
        /// </summary>
        private static readonly string[] MODOS = { "pb", "corte" };
        private static readonly string[] ROTULOS_MODO = { "Planta", "Corte e elevação" };
        /// <summary>
        /// This is the Revit category passed to DialogoListaCota for each entry of CATEGORIAS.
        /// Tubos, colunas and calhas all map to OST_PipeCurves.
        /// </summary>
        private static readonly BuiltInCategory[] CATEGORIAS_REVIT =
        {
            BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_Levels, BuiltInCategory.OST_PipeCurves
        };

        /// <summary>
        /// For modo "pb" and cat "tubos", ChaveAtivo gives cota_pb_tubos_ativo. The one-argument
        /// ChaveDensidade gives cota_pb_densidade, the mode-wide default.
        /// </summary>
        public static string ChaveAtivo(string modo, string cat) { return "cota_" + modo + "_" + cat + "_ativo"; }
        public static string ChaveDensidade(string modo, string cat) { return "cota_" + modo + "_" + cat + "_densidade"; }
        public static string ChaveDensidade(string modo) { return "cota_" + modo + "_densidade"; }
        private static string _ChaveForma(string modo, string cat) { return "cota_" + modo + "_" + cat + "_forma"; }
        private static string _ChaveRepetidas(string modo) { return "cota_" + modo + "_repetidas"; }
        private static string _ChaveTipo(string modo) { return "cota_" + modo + "_tipo"; }
        /// <summary>
        /// Exceptions live under filtro_ignorar_cota_ and conditions under cota_cond_. Neither
        /// prefix starts with cota_pb_, which is why SalvarMetodos checks all three prefixes when
        /// clearing.
        /// </summary>
        private static string _PrefixoExcecoes(string modo, string cat) { return "filtro_ignorar_cota_" + modo + "_" + cat + "_"; }
        private static string _PrefixoCondicoes(string modo, string cat) { return "cota_cond_" + modo + "_" + cat + "_"; }

        // chave=valor das linhas; a última vence.
        private static Dictionary<string, string> _Valores(IEnumerable<string> linhas)
        {
            // Keys compare ignoring case, so COTA_PB_DENSIDADE and cota_pb_densidade are the same
            // entry and the later line wins.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string l in linhas ?? Enumerable.Empty<string>())
            {
                // Blank lines and lines whose first non-space character is # are skipped. A line
                // with no '=' or starting with '=' (eq <= 0) is ignored too, and key and value are
                // trimmed.
                if (string.IsNullOrWhiteSpace(l) || l.TrimStart().StartsWith("#")) continue;
                int eq = l.IndexOf('=');
                if (eq > 0) d[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
            }
            return d;
        }

        private static int _Int(Dictionary<string, string> d, string chave, int padrao)
        {
            string v;
            int n;
            // Parses invariant integers; a missing key or a value like "abc" or "12.5" returns
            // padrao.
            return d.TryGetValue(chave, out v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : padrao;
        }

        /// <summary>A chave geral det_&lt;aba&gt;_cotas nas linhas (ausente = ligada), com a palavra final da trava do detalhamento.</summary>
        public static bool DetalhamentoLigado(IEnumerable<string> linhas, string chaveGeral)
        {
            string v;
            // Only an explicit 0 or false (any case) turns it off; a missing key, an empty value
            // or any other text counts as on. TravaDetalhamento.Executa then has the last word on
            // the result.
            bool ligado = !_Valores(linhas).TryGetValue(chaveGeral, out v)
                || !(v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase));
            return Artemis.Shared.TravaDetalhamento.Executa(chaveGeral, ligado);
        }

        /// <summary>O modo como está nas linhas: sem a chave, a categoria fica ligada com a densidade do modo.</summary>
        internal static CotasModo LerDeLinhas(string modo, IList<string> linhas)
        {
            Dictionary<string, string> d = _Valores(linhas);
            // The mode density defaults to 100 and is clamped to 0..100, so 150 becomes 100 and -5
            // becomes 0.
            var m = new CotasModo { Densidade = Math.Max(0, Math.Min(100, _Int(d, ChaveDensidade(modo), 100))) };
            string v;
            // Repetidas is on only for the exact value 1, and Tipo is empty when the key is
            // absent.
            m.Repetidas = d.TryGetValue(_ChaveRepetidas(modo), out v) && v == "1";
            m.Tipo = d.TryGetValue(_ChaveTipo(modo), out v) ? v : "";
            foreach (string cat in CATEGORIAS)
            {
                // A missing ativo key means on, as do 1 or true in any case. Forma is agrupada
                // only for exactly "agrupada"; anything else is isolada. The category density
                // falls back to the clamped mode density but is not clamped itself, so
                // cota_pb_tubos_densidade=300 stays 300.
                m.Cats[cat] = new CotaCategoria
                {
                    Ativo = !d.TryGetValue(ChaveAtivo(modo, cat), out v) || v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase),
                    Densidade = _Int(d, ChaveDensidade(modo, cat), m.Densidade),
                    Agrupada = d.TryGetValue(_ChaveForma(modo, cat), out v) && v == "agrupada",
                };
                // Exceptions and conditions are read from the raw lines by prefix, not from the
                // dictionary d.
                m.Excecoes[cat] = FiltrosIgnorar.CarregarDeLinhas(_PrefixoExcecoes(modo, cat), linhas);
                m.Condicoes[cat] = FiltrosIgnorar.CarregarDeLinhas(_PrefixoCondicoes(modo, cat), linhas);
            }
            return m;
        }

        private readonly Document _doc;
        private readonly Window _window;
        /// <summary>
        /// One CotasModo per mode is shared with the cards' event handlers, which write straight
        /// into it; nothing reaches the file until SalvarMetodos runs.
        /// </summary>
        private readonly Dictionary<string, CotasModo> _modos = new Dictionary<string, CotasModo>();
        /// <summary>
        /// Holds the content cached by GetContent; null forces a rebuild.
        /// </summary>
        private ScrollViewer _root;

        public CotasPage(Document doc, Window window)
        {
            _doc = doc;
            _window = window;
            // The constructor reads the cfg right away, so _modos holds both modes before any card
            // is built.
            CarregarMetodos();
        }

        /// <summary>
        /// These ITagPage members have no role on this page: there is no selected family, no
        /// discipline types, and the discipline load and save do nothing.
        /// </summary>
        public string FamiliaSelecionada { get { return null; } }
        public Dictionary<string, string> TiposPorDisciplina { get { return null; } }
        public void SalvarDisciplinas() { }
        public void CarregarDisciplinas() { }

        private static string _Cfg { get { return ArtemisConfig.CaminhoArquivo; } }

        public void CarregarMetodos()
        {
            // A missing file means an empty list, so every category reads as on with density 100.
            IList<string> linhas = File.Exists(_Cfg) ? CfgTexto.LerLinhas(_Cfg) : new string[0];
            foreach (string modo in MODOS) _modos[modo] = LerDeLinhas(modo, linhas);
            // Dropping the cached content makes the next GetContent build cards over the freshly
            // read modes; cards already on screen still point at the old objects.
            _root = null;
        }

        /// <summary>Reescreve as chaves de cota dos dois modos; as demais linhas do cfg ficam.</summary>
        public void SalvarMetodos()
        {
            var manter = new List<string>();
            if (File.Exists(_Cfg))
            {
                foreach (string l in CfgTexto.LerLinhas(_Cfg))
                {
                    // The key is the text before the first '=', trimmed. Lines without one, such
                    // as comments and blanks, get an empty key and are kept.
                    int eq = l.IndexOf('=');
                    string k = eq > 0 ? l.Substring(0, eq).Trim() : "";
                    // Any line under cota_<modo>_, cota_cond_<modo>_ or
                    // filtro_ignorar_cota_<modo>_ is dropped, ignoring case, including keys under
                    // those prefixes that this page never writes. Kept lines stay in their order.
                    if (MODOS.Any(m => k.StartsWith("cota_" + m + "_", StringComparison.OrdinalIgnoreCase)
                        || k.StartsWith("cota_cond_" + m + "_", StringComparison.OrdinalIgnoreCase)
                        || k.StartsWith("filtro_ignorar_cota_" + m + "_", StringComparison.OrdinalIgnoreCase))) continue;
                    manter.Add(l);
                }
            }
            foreach (string modo in MODOS)
            {
                CotasModo m = _modos[modo];
                // Rewritten keys go at the end in a fixed order: mode density, repetidas, optional
                // tipo, then for each category ativo, densidade, forma, exceptions and conditions.
                manter.Add(ChaveDensidade(modo) + "=" + m.Densidade.ToString(CultureInfo.InvariantCulture));
                manter.Add(_ChaveRepetidas(modo) + "=" + (m.Repetidas ? "1" : "0"));
                // A blank Tipo writes no line, and it reads back as empty.
                if (!string.IsNullOrWhiteSpace(m.Tipo)) manter.Add(_ChaveTipo(modo) + "=" + m.Tipo.Trim());
                foreach (string cat in CATEGORIAS)
                {
                    CotaCategoria c = m.Cats[cat];
                    manter.Add(ChaveAtivo(modo, cat) + "=" + (c.Ativo ? "1" : "0"));
                    manter.Add(ChaveDensidade(modo, cat) + "=" + c.Densidade.ToString(CultureInfo.InvariantCulture));
                    manter.Add(_ChaveForma(modo, cat) + "=" + (c.Agrupada ? "agrupada" : "isolada"));
                    // Empty lists write nothing. Because the old lines were dropped above,
                    // clearing a list in the dialog removes it from the file.
                    if (m.ExcecoesDe(cat).Count > 0) manter.AddRange(FiltrosIgnorar.LinhasParaSalvar(_PrefixoExcecoes(modo, cat), m.ExcecoesDe(cat)));
                    if (m.CondicoesDe(cat).Count > 0) manter.AddRange(FiltrosIgnorar.LinhasParaSalvar(_PrefixoCondicoes(modo, cat), m.CondicoesDe(cat)));
                }
            }
            // Creates the cfg folder when needed, so saving works before the file exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_Cfg));
            CfgTexto.GravarLinhas(_Cfg, manter);
        }

        public UIElement GetContent()
        {
            // Later calls return the same ScrollViewer until CarregarMetodos resets it.
            if (_root != null) return _root;
            var pilha = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
            for (int i = 0; i < MODOS.Length; i++) pilha.Children.Add(_CartaoModo(MODOS[i], ROTULOS_MODO[i]));
            _root = new ScrollViewer { Content = pilha, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            return _root;
        }

        private UIElement _CartaoModo(string modo, string rotulo)
        {
            CotasModo m = _modos[modo];
            var pilha = new StackPanel();
            pilha.Children.Add(new TextBlock { Text = "Cotas — " + rotulo, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) });
            var grade = new Grid();
            // There are four columns: a fixed 160 for the check box, and auto width for forma,
            // Exceções and Condições.
            for (int c = 0; c < 4; c++) grade.ColumnDefinitions.Add(new ColumnDefinition { Width = c == 0 ? new GridLength(160) : GridLength.Auto });
            for (int i = 0; i < CATEGORIAS.Length; i++)
            {
                // These locals are copied per iteration, so each lambda captures this row's
                // category and not the loop index.
                string cat = CATEGORIAS[i];
                string rotCat = ROTULOS_CATEGORIA[i];
                BuiltInCategory catRevit = CATEGORIAS_REVIT[i];
                CotaCategoria c = m.Cats[cat];
                grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var ativo = new CheckBox { Content = rotCat, IsChecked = c.Ativo, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 0, 3) };
                // The handlers write into the CotaCategoria held in m.Cats; the cfg changes only
                // on SalvarMetodos.
                ativo.Click += (s, e) => c.Ativo = ativo.IsChecked == true;
                var forma = new ComboBox { Width = 110, Margin = new Thickness(8, 3, 0, 3) };
                forma.Items.Add("Isolada");
                forma.Items.Add("Agrupada");
                // Index 1 is Agrupada and 0 is Isolada, matching the order of the two Items.Add
                // calls.
                forma.SelectedIndex = c.Agrupada ? 1 : 0;
                forma.SelectionChanged += (s, e) => c.Agrupada = forma.SelectedIndex == 1;
                var exc = new Button { Content = "Exceções...", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(8, 3, 0, 3) };
                exc.Click += (s, e) => _EditarLista(m, modo, rotulo, cat, rotCat, catRevit, false);
                var cond = new Button { Content = "Condições...", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(8, 3, 0, 3) };
                cond.Click += (s, e) => _EditarLista(m, modo, rotulo, cat, rotCat, catRevit, true);
                FrameworkElement[] cels = { ativo, forma, exc, cond };
                // Cell k goes to column k of row i.
                for (int k = 0; k < cels.Length; k++) { Grid.SetRow(cels[k], i); Grid.SetColumn(cels[k], k); grade.Children.Add(cels[k]); }
            }
            pilha.Children.Add(grade);
            var rep = new CheckBox { Content = "Incluir cotas repetidas", IsChecked = m.Repetidas, Margin = new Thickness(0, 8, 0, 0) };
            rep.Click += (s, e) => m.Repetidas = rep.IsChecked == true;
            pilha.Children.Add(rep);
            var dens = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            var lbl = new TextBlock { Text = "Densidade: " + m.Densidade + "%", Width = 120, VerticalAlignment = VerticalAlignment.Center };
            var slider = new Slider { Minimum = 0, Maximum = 100, Value = m.Densidade, Width = 240, TickFrequency = 5, IsSnapToTickEnabled = true };
            // Rounds the slider's double to an int and shows that same value in the label.
            slider.ValueChanged += (s, e) => { m.Densidade = (int)Math.Round(e.NewValue); lbl.Text = "Densidade: " + m.Densidade + "%"; };
            dens.Children.Add(lbl);
            dens.Children.Add(slider);
            pilha.Children.Add(dens);
            return pilha;
        }

        private void _EditarLista(CotasModo m, string modo, string rotuloModo, string cat, string rotCat, BuiltInCategory catRevit, bool condicoes)
        {
            // One dialog serves both lists; condicoes picks the key prefix and the starting list.
            var dlg = new DialogoListaCota(_window, _doc, condicoes, condicoes ? _PrefixoCondicoes(modo, cat) : _PrefixoExcecoes(modo, cat),
                catRevit, "O elemento", rotCat, rotuloModo, condicoes ? m.CondicoesDe(cat) : m.ExcecoesDe(cat));
            // A cancelled dialog or a null Resultado leaves the list untouched; otherwise the list
            // is replaced whole.
            if (!dlg.Mostrar() || dlg.Resultado == null) return;
            if (condicoes) m.Condicoes[cat] = dlg.Resultado; else m.Excecoes[cat] = dlg.Resultado;
        }
    }
}
