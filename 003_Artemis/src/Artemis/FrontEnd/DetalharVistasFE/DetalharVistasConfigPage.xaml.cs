/*
 * Builds the preview card for a Revit sheet, or for views that sit on no sheet, and supplies the
 * helpers behind the view-detailing list's filters, checkmarks and labels.
 * _MontarConteudoPreviewPrancha stacks an image or placeholder glyph, a title, a count, an
 * optional filter note and a toggle button in one grid; the button only runs the action the caller
 * passes in. FiltroVistasDV works on a dictionary of view id to checked flag. Visible rows are
 * merged into that dictionary, while ids in recolhidas keep their stored marks, and selection and
 * counting combine both sources. FonteLayoutsPasta lists layout files from a folder, reading an
 * optional JSON sidecar per file, and orders them newest first; FonteLayoutsVazia always yields an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    public partial class DetalharVistasConfigPage
    {
        /// <summary>
        /// Returns a five-row grid with the image or glyph in row 0, title in 1, count in 2, filter
        /// note in 3 and button in 4; a null folha swaps the sheet picture for a text glyph, and
        /// everything else is laid out the same either way.
        /// </summary>
        internal static UIElement _MontarConteudoPreviewPrancha(BitmapSource folha, bool foraDePrancha, int nVistas, int nMarcadas, int escondidas, Action alternar)
        {
            var grade = new System.Windows.Controls.Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(6)
            };
            // Row 0 is star-sized so the picture takes whatever height is left and shrinks under
            // Stretch.Uniform, while the four Auto rows below keep their natural height.
            grade.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            if (folha != null)
            {
                var imagem = new System.Windows.Controls.Image
                {
                    Source = folha,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The bitmap is resampled whenever Uniform fits it to the card, and HighQuality
                // scaling smooths that resampling.
                RenderOptions.SetBitmapScalingMode(imagem, BitmapScalingMode.HighQuality);
                var moldura = new Border
                {
                    BorderBrush = ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Background = ArtemisTheme.FundoCardBrush,
                    Padding = new Thickness(2),
                    Margin = new Thickness(0, 4, 0, 8),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = imagem
                };
                System.Windows.Controls.Grid.SetRow(moldura, 0);
                grade.Children.Add(moldura);
            }
            else
            {
                // Placeholder shown when no sheet bitmap is given, which includes the off-sheet
                // case when the caller passes null.
                var icone = new TextBlock
                {
                    Text = "▦",
                    FontSize = 34,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 10, 0, 8)
                };
                System.Windows.Controls.Grid.SetRow(icone, 0);
                grade.Children.Add(icone);
            }

            var titulo = new TextBlock
            {
                Text = foraDePrancha ? "Vistas fora de prancha" : "Prancha",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.BotaoPrimarioBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2)
            };
            System.Windows.Controls.Grid.SetRow(titulo, 1);
            grade.Children.Add(titulo);

            var contagem = new TextBlock
            {
                Text = _TextoContagemPrancha(nVistas, nMarcadas),
                FontSize = 11,
                Foreground = ArtemisTheme.TextoDicaBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            System.Windows.Controls.Grid.SetRow(contagem, 2);
            grade.Children.Add(contagem);

            // The text depends on the hidden count and on whether this is the off-sheet card; an
            // empty result means there is nothing to report.
            string textoFiltro = _TextoFiltroPrancha(escondidas, foraDePrancha);
            // With no filter text, row 3 gets no child and its Auto height collapses to zero, so
            // the button follows the count directly.
            if (textoFiltro.Length > 0)
            {
                var filtro = new TextBlock
                {
                    Text = textoFiltro,
                    FontSize = 10,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 1, 0, 0)
                };
                System.Windows.Controls.Grid.SetRow(filtro, 3);
                grade.Children.Add(filtro);
            }

            // True only with at least one view and every one marked: 3 of 3 gives the secondary
            // style, 2 of 3 the primary style; with 0 views it is false.
            bool todasMarcadas = nVistas > 0 && nMarcadas >= nVistas;
            var botao = _MakeBotao(todasMarcadas ? _Btn.Secundario : _Btn.Primario, _RotuloBotaoPrancha(nVistas, nMarcadas));
            botao.HorizontalAlignment = HorizontalAlignment.Center;
            botao.Margin = new Thickness(0, 10, 0, 2);
            // With zero views or no callback the button stays visible but cannot be clicked.
            botao.IsEnabled = nVistas > 0 && alternar != null;
            botao.ToolTip = foraDePrancha
                ? "Marca (ou desmarca) para detalhar as vistas que não estão em prancha."
                : "Marca (ou desmarca) para detalhar todas as vistas desta prancha que estão na lista.";
            // The click only runs alternar; rebuilding this card with new counts happens outside
            // this method.
            botao.Click += (s, e) => { if (alternar != null) alternar(); };
            System.Windows.Controls.Grid.SetRow(botao, 4);
            grade.Children.Add(botao);
            return grade;
        }

        private static readonly FontFamily FONTE_UI = new FontFamily("Segoe UI");
        private static readonly FontFamily FONTE_TITULO = new FontFamily("Segoe UI");

        /// <summary>
        /// A bare object whose only meaning is its identity, so it can match a tag only by
        /// reference, never by value.
        /// </summary>
        internal static readonly object TAG_MARCA_ALTERADA = new object();

        /// <summary>
        /// Per-sheet record pairing the sheet with the ids of its views in VistaIds.
        /// </summary>
        private class _PranchaInfo
        {
            public long Id;
            public ViewSheet Folha;
            public string Numero = "";
            public string Nome = "";
            /// <summary>
            /// Joins number and name with an em dash and falls back to whichever is non-empty:
            /// Numero "A01" with Nome "" gives "A01"; both empty gives "".
            /// </summary>
            public string Rotulo
            {
                get
                {
                    if (string.IsNullOrEmpty(Numero)) return Nome;
                    if (string.IsNullOrEmpty(Nome)) return Numero;
                    return Numero + " — " + Nome;
                }
            }
            public HashSet<long> VistaIds = new HashSet<long>();
        }

        /// <summary>
        /// Plain data holder with no logic; every field starts null until something fills it.
        /// </summary>
        public class ImportResolved
        {
            public Dictionary<string, string> Valores;
            public string RvtSidecar;
            public List<string> NomesTemplates;
            public string TmpDirCleanup;
            public List<string> LinhasMultiValor;
        }

        /// <summary>
        /// Keeps a header's list item, its checkbox, the views grouped under it and its label
        /// together in one record.
        /// </summary>
        private class _CabecalhoPrancha
        {
            public System.Windows.Controls.ListBoxItem Item;
            public System.Windows.Controls.CheckBox Check;
            public List<View> Grupo;
            public string Rotulo;
        }
    }

    internal sealed class AmbienteNaMiniatura
    {
        public long Id;

        /// <summary>
        /// Traced example: "X - 12 - Cozinha Hidráulica (2)" matches the pattern, captures "Cozinha
        /// Hidráulica (2)", is cut at " (" to "Cozinha Hidráulica", then loses the suffix to become
        /// "Cozinha". The greedy ".*" makes the last " - number - " segment the split point, and
        /// the number may be negative.
        /// </summary>
        public static string NomeCurtoDe(string nome)
        {
            var n = (nome ?? "").Trim();
            var m = System.Text.RegularExpressions.Regex.Match(n, @"^.* - -?\d+ - (.+)$");
            var c = m.Success ? m.Groups[1].Value : n;
            // p > 0 rather than >= 0, so text that starts with " (" is not cut down to nothing.
            var p = c.IndexOf(" (", StringComparison.Ordinal);
            if (p > 0) c = c.Substring(0, p);
            // Suffixes are tried once each in this order, so "Cozinha Pluvial Hidráulico" loses "
            // Hidráulico" and then " Pluvial", ending as "Cozinha".
            foreach (var s in new[] { " Hidráulico", " Sanitário", " Pluvial", " Hidráulica" })
                if (c.EndsWith(s, StringComparison.OrdinalIgnoreCase)) c = c.Substring(0, c.Length - s.Length);
            c = c.Trim();
            // If stripping leaves nothing, the trimmed full name is returned instead.
            return c.Length > 0 ? c : n;
        }
        public string Nome = "";
        public string NomeCurto = "";
        public List<System.Windows.Point> Contorno = new List<System.Windows.Point>();
    }

    public static class FiltroVistasDV
    {
        public const string ROTULO_ITEM = "Só vistas criadas pelo RaltaTix";
        public const string ROTULO_ALTERADAS = "Alteradas";

        /// <summary>
        /// With the filter off every id passes; with it on, a null set lets no id pass.
        /// </summary>
        public static bool PassaRaltaTix(bool soRaltaTix, System.Collections.Generic.ICollection<long> idsRaltaTix, long id)
        {
            return !soRaltaTix || (idsRaltaTix != null && idsRaltaTix.Contains(id));
        }

        public static bool PassaAlteradas(bool soAlteradas, System.Collections.Generic.ICollection<long> idsAlterados, long id)
        {
            return !soAlteradas || (idsAlterados != null && idsAlterados.Contains(id));
        }

        /// <summary>
        /// Intersection of the marked ids with the ids in universo; a null on either side gives an
        /// empty set, and duplicates collapse.
        /// </summary>
        public static System.Collections.Generic.HashSet<long> RaltaTixNaLista(
            System.Collections.Generic.IEnumerable<long> marcadas,
            System.Collections.Generic.IEnumerable<long> universo)
        {
            var r = new System.Collections.Generic.HashSet<long>();
            if (marcadas == null || universo == null) return r;
            var visiveis = new System.Collections.Generic.HashSet<long>(universo);
            foreach (var id in marcadas) if (visiveis.Contains(id)) r.Add(id);
            return r;
        }

        /// <summary>
        /// Overwrites the stored flag for each visible row only, so ids absent from visiveis keep
        /// their earlier value; this is how filtered-out views keep their marks, and a later
        /// duplicate key wins.
        /// </summary>
        public static void Mesclar(System.Collections.Generic.IDictionary<long, bool> estado,
                            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<long, bool>> visiveis)
        {
            if (estado == null || visiveis == null) return;
            foreach (var kv in visiveis)
                estado[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Rows come first in their own order, then ids in recolhidas judged by estado; jaVistos
        /// lets the first occurrence decide. Example: linhas {5:true, 7:false}, recolhidas {7, 9},
        /// estado {7:true, 9:true} gives [5, 9], because the row value false for 7 wins over its
        /// stored true.
        /// </summary>
        public static System.Collections.Generic.List<long> Selecionadas(System.Collections.Generic.IDictionary<long, bool> estado,
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<long, bool>> linhas,
            System.Collections.Generic.IEnumerable<long> recolhidas)
        {
            var r = new System.Collections.Generic.List<long>();
            var jaVistos = new System.Collections.Generic.HashSet<long>();
            if (linhas != null)
                foreach (var kv in linhas)
                    if (jaVistos.Add(kv.Key) && kv.Value) r.Add(kv.Key);
            if (recolhidas != null)
                foreach (var id in recolhidas)
                    if (jaVistos.Add(id) && estado != null && estado.TryGetValue(id, out var m) && m) r.Add(id);
            return r;
        }

        public static int ContarMarcadas(System.Collections.Generic.IDictionary<long, bool> estado,
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<long, bool>> linhas,
            System.Collections.Generic.IEnumerable<long> recolhidas)
        {
            // Uses the same first-occurrence rule, so an id in both sources is counted at most
            // once.
            return Selecionadas(estado, linhas, recolhidas).Count;
        }

        /// <summary>
        /// Counts ids marked true in estado that appear neither as a row nor in recolhidas; only
        /// estado values are read, not the row flags.
        /// </summary>
        public static int ContarMarcadasForaDaLista(System.Collections.Generic.IDictionary<long, bool> estado,
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<long, bool>> linhas,
            System.Collections.Generic.IEnumerable<long> recolhidas)
        {
            if (estado == null) return 0;
            var lista = new System.Collections.Generic.HashSet<long>();
            if (linhas != null) foreach (var kv in linhas) lista.Add(kv.Key);
            if (recolhidas != null) foreach (var id in recolhidas) lista.Add(id);
            int c = 0;
            foreach (var kv in estado)
                if (kv.Value && !lista.Contains(kv.Key)) c++;
            return c;
        }

        // Desmarca só as vistas recolhidas no estado e retorna quantas estavam marcadas.
        public static int DesmarcarRecolhidas(System.Collections.Generic.IDictionary<long, bool> estado,
            System.Collections.Generic.IEnumerable<long> recolhidas)
        {
            // Ids missing from estado stay missing; they are not added as false.
            if (estado == null || recolhidas == null) return 0;
            int n = 0;
            foreach (var id in recolhidas)
                if (estado.TryGetValue(id, out var m) && m) { estado[id] = false; n++; }
            return n;
        }

        /// <summary>
        /// The limit is inclusive: 50 selected with a limit of 50 fits.
        /// </summary>
        public static bool CabeNoTeto(int selecionadas, int teto)
        {
            return selecionadas <= teto;
        }

        /// <summary>
        /// Example: 53 selected with a limit of 50 asks to uncheck 3 "vistas"; exactly one over
        /// uses the singular.
        /// </summary>
        public static string TextoTetoNoDetalhar(int selecionadas, int teto)
        {
            int naoCabem = selecionadas - teto;
            return "O detalhamento está limitado a " + teto + " vistas por vez neste computador, e há " + selecionadas + " marcadas.\n\n"
                + "Desmarque " + naoCabem + (naoCabem == 1 ? " vista" : " vistas") + " e clique em Detalhar de novo.";
        }

        public static string RotuloItem(int n)
        {
            return "Só vistas criadas pelo RaltaTix  (" + n + ")";
        }

        /// <summary>
        /// Zero or negative counts get the "none found" hint.
        /// </summary>
        public static string DicaItem(int n)
        {
            return n <= 0
                ? "Nenhuma vista criada pelo RaltaTix neste projeto (vistas de versões antigas não têm a marca)."
                : "Mostra só as vistas que o RaltaTix criou neste projeto. As outras saem da lista sem perder a marcação: ao desligar, voltam como estavam.";
        }

        public static string RotuloItemAlteradas(int n)
        {
            return "Alteradas  (" + n + ")";
        }

        public static string DicaItemAlteradas(int n)
        {
            return n <= 0
                ? "Nenhuma vista com layout, velocidade x qualidade, tipos de tag ou ambientes próprios. Mude a configuração de uma vista no painel do preview para ela aparecer aqui."
                : "Mostra só as vistas com layout, velocidade x qualidade, tipos de tag ou ambientes próprios. As outras saem da lista sem perder a marcação - e marcada escondida pelo filtro não é detalhada.";
        }

        /// <summary>
        /// Any hidden view type or the created-views-only flag counts as an active filter.
        /// </summary>
        public static bool FiltroAtivo(int tiposOcultos, bool soRaltaTix)
        {
            return tiposOcultos > 0 || soRaltaTix;
        }

        /// <summary>
        /// Adds the altered-only flag to FiltroAtivo's test.
        /// </summary>
        public static bool FiltroAtivoComAlteradas(int tiposOcultos, bool soRaltaTix, bool soAlteradas)
        {
            return FiltroAtivo(tiposOcultos, soRaltaTix) || soAlteradas;
        }

        /// <summary>
        /// Builds the detail text and wraps it with two spaces before the parenthesis: 2 hidden
        /// types and the flag off give "Filtros  (2 ocultos)", 1 gives "1 oculto", and nothing
        /// active gives just "Filtros".
        /// </summary>
        public static string RotuloBotao(int tiposOcultos, bool soRaltaTix)
        {
            string d = tiposOcultos > 0 ? tiposOcultos + " oculto" + (tiposOcultos > 1 ? "s" : "") : "";
            if (soRaltaTix) d = d.Length > 0 ? d + " + RaltaTix" : "só RaltaTix";
            return d.Length > 0 ? "Filtros  (" + d + ")" : "Filtros";
        }

        /// <summary>
        /// Rebuilds the same detail text as RotuloBotao instead of calling it, because the
        /// altered-only part has to go inside the parentheses.
        /// </summary>
        public static string RotuloBotaoComAlteradas(int tiposOcultos, bool soRaltaTix, bool soAlteradas)
        {
            if (!soAlteradas) return RotuloBotao(tiposOcultos, soRaltaTix);
            string d = tiposOcultos > 0 ? tiposOcultos + " oculto" + (tiposOcultos > 1 ? "s" : "") : "";
            if (soRaltaTix) d = d.Length > 0 ? d + " + RaltaTix" : "só RaltaTix";
            // "alteradas" always comes last, e.g. 2 hidden + RaltaTix + alteradas gives "Filtros
            // (2 ocultos + RaltaTix + alteradas)".
            d = d.Length > 0 ? d + " + alteradas" : "só alteradas";
            return "Filtros  (" + d + ")";
        }

        /// <summary>
        /// With both filters active the two sentences are joined by one space; with neither active
        /// the generic hint is returned.
        /// </summary>
        public static string DicaBotao(int tiposOcultos, bool soRaltaTix)
        {
            if (!FiltroAtivo(tiposOcultos, soRaltaTix)) return "Filtrar quais tipos de vista aparecem na lista.";
            string d = tiposOcultos > 0 ? tiposOcultos + " tipo(s) de vista ocultos na lista." : "";
            if (soRaltaTix) d = (d.Length > 0 ? d + " " : "") + "Mostrando só as vistas criadas pelo RaltaTix.";
            return d;
        }

        /// <summary>
        /// Other filter sentences are prefixed only when they are active, so the altered-only
        /// sentence always comes last.
        /// </summary>
        public static string DicaBotaoComAlteradas(int tiposOcultos, bool soRaltaTix, bool soAlteradas)
        {
            if (!soAlteradas) return DicaBotao(tiposOcultos, soRaltaTix);
            string prefixo = FiltroAtivo(tiposOcultos, soRaltaTix) ? DicaBotao(tiposOcultos, soRaltaTix) + " " : "";
            return prefixo + "Mostrando só as vistas alteradas (layout, velocidade x qualidade, tipos de tag ou ambientes próprios).";
        }

        /// <summary>
        /// The altered-only flag takes precedence, and the other flag then has no effect on the
        /// text.
        /// </summary>
        public static string TextoListaVaziaComAlteradas(bool soRaltaTix, bool soAlteradas)
        {
            return soAlteradas ? "Nenhuma vista alterada para os filtros atuais." : TextoListaVazia(soRaltaTix);
        }

        public static string TextoListaVazia(bool soRaltaTix)
        {
            return soRaltaTix
                ? "Nenhuma vista criada pelo RaltaTix para os filtros atuais."
                : "Nenhuma vista para os filtros atuais.";
        }

        /// <summary>
        /// Returns "" for zero or negative counts; otherwise the text starts with a separator so it
        /// can be appended straight onto the counter.
        /// </summary>
        public static string SufixoContador(int marcadasForaDaLista)
        {
            if (marcadasForaDaLista <= 0) return "";
            return "  ·  " + marcadasForaDaLista + (marcadasForaDaLista == 1 ? " marcada fora da lista" : " marcadas fora da lista");
        }

        /// <summary>
        /// A negative id means there is no current view, so it is never outside; a null list puts
        /// any valid id outside. Ids are checked by a linear scan.
        /// </summary>
        public static bool AtualForaDaLista(System.Collections.Generic.IEnumerable<long> idsDaLista, long idAtual)
        {
            if (idAtual < 0) return false;
            if (idsDaLista == null) return true;
            foreach (long id in idsDaLista)
                if (id == idAtual) return false;
            return true;
        }
    }

    public sealed class FonteLayoutsVazia : IFonteLayouts
    {
        /// <summary>
        /// Builds a new list on each call, so callers never share one instance.
        /// </summary>
        public IList<LayoutDaVista> Listar()
        {
            return new List<LayoutDaVista>();
        }
    }

    public sealed class FonteLayoutsPasta : IFonteLayouts
    {
        /// <summary>
        /// Matched against the lowercased extension, so ".ZIP" is accepted too.
        /// </summary>
        static readonly string[] EXTENSOES = { ".artemis", ".zip", ".cfg" };
        string _pastaTeste;

        /// <summary>
        /// Uses _pastaTeste when it is non-null; otherwise it resolves to Artemis\Layouts under the
        /// user's roaming application-data folder.
        /// </summary>
        public string Pasta
        {
            get
            {
                return _pastaTeste ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "Layouts");
            }
        }

        public IList<LayoutDaVista> Listar()
        {
            var itens = new List<Item>();
            // Any exception ends the scan silently, and the items gathered so far are still sorted
            // and returned.
            try
            {
                var pasta = Pasta;
                if (!Directory.Exists(pasta)) return new List<LayoutDaVista>();
                foreach (var arquivo in Directory.GetFiles(pasta))
                {
                    var ext = (Path.GetExtension(arquivo) ?? "").ToLowerInvariant();
                    if (Array.IndexOf(EXTENSOES, ext) < 0) continue;
                    // Sem o <arquivo>.json cai no nome e na data do próprio arquivo.
                    var meta = _LerMeta(arquivo + ".json");
                    string nome = meta != null && !string.IsNullOrWhiteSpace(meta.Nome) ? meta.Nome : Path.GetFileNameWithoutExtension(arquivo);
                    // The file-time fallback is a fixed-width timestamp, so comparing it as text
                    // sorts chronologically; a sidecar ImportadoEm is compared as text against
                    // those keys, so its position relative to them depends on it sharing this
                    // format.
                    string ordem = meta != null && meta.ImportadoEm != null ? meta.ImportadoEm : _Iso(File.GetLastWriteTime(arquivo));
                    var selecao = meta != null ? meta.Selecao : null;
                    // The key keeps the extension, so "a.zip" and "a.cfg" get different keys.
                    var chave = "biblioteca:" + Path.GetFileName(arquivo);
                    itens.Add(new Item {
                        Layout = new LayoutDaVista(chave, nome, arquivo, selecao, null),
                        Ordem = ordem
                    });
                }
            }
            catch { }
            // Mais recente no topo; empate pelo nome.
            itens.Sort(delegate(Item a, Item b) {
                // b is compared against a, which gives descending order so the newest comes first;
                // a null order counts as "".
                int c = string.CompareOrdinal(b.Ordem ?? "", a.Ordem ?? "");
                if (c != 0) return c;
                // Ties fall back to the display name, ignoring case, under the current culture.
                return string.Compare(a.Layout.Nome, b.Layout.Nome, StringComparison.CurrentCultureIgnoreCase);
            });
            var lista = new List<LayoutDaVista>();
            foreach (var item in itens) lista.Add(item.Layout);
            return lista;
        }

        /// <summary>
        /// Returns null when the sidecar is missing, unreadable or not of the expected shape, and
        /// Listar then falls back to the file's own name and date.
        /// </summary>
        static MetadadosLayout _LerMeta(string caminhoJson)
        {
            try
            {
                if (!File.Exists(caminhoJson)) return null;
                using (var fs = new MemoryStream(File.ReadAllBytes(caminhoJson)))
                {
                    var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(MetadadosLayout));
                    return ser.ReadObject(fs) as MetadadosLayout;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Local write time with milliseconds in invariant culture, so the text does not vary with
        /// the machine's regional settings.
        /// </summary>
        static string _Iso(DateTime d)
        {
            return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// JSON keys are lowercase with underscores, matched through the DataMember names rather
        /// than the field names.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public sealed class MetadadosLayout
        {
            [System.Runtime.Serialization.DataMember(Name = "nome")] public string Nome;
            [System.Runtime.Serialization.DataMember(Name = "arquivo")] public string Arquivo;
            [System.Runtime.Serialization.DataMember(Name = "importado_em")] public string ImportadoEm;
            [System.Runtime.Serialization.DataMember(Name = "selecao")] public List<string> Selecao;
        }

        /// <summary>
        /// Pairs a layout with its text sort key only while Listar sorts.
        /// </summary>
        sealed class Item
        {
            public LayoutDaVista Layout;
            public string Ordem;
        }
    }
}
