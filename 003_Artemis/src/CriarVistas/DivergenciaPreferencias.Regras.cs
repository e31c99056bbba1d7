/*
 * Compares each view's read state with the Preferences and turns each difference into a
 * DivergenciaVista item. The view template is matched by trimmed, case-insensitive name, the scale
 * as an integer, and the top, cut and base planes of the plan range in metres within 1 mm.
 * Comparar fills a ResultadoDivergencia. FiltrarSessao then drops items dismissed with the X,
 * groups edited by hand in the session and, optionally, views outside the session. Alerta draws
 * the warning card from that result. The item label's prefix links these steps: GrupoDoItem turns
 * it into a group for MotivoNaoCorrigivel and SessaoDivergencia.Editada.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;

namespace CriarVistas
{
    // Regras da divergencia vista x Preferencias (docs/PRD_v1.5_Preferencias_Diagnostico.md,
    // sec. 3): o que diverge, o que da para corrigir e o cartao que mostra o resultado.
    public static class DivergenciaPreferencias
    {
        // folga de 1 mm na comparacao das faixas (em metro)
        private const double FOLGA_M = 0.001;

        /// <summary>
        /// Null input counts as empty. Each non-null state adds to either SemDado, with its reason
        /// in Pulos, or Comparadas. A view counts once in VistasDivergentes however many items it
        /// adds; this is found by comparing the item count before and after.
        /// </summary>
        public static ResultadoDivergencia Comparar(IEnumerable<EstadoVistaComparavel> estados)
        {
            var r = new ResultadoDivergencia();
            foreach (EstadoVistaComparavel e in estados ?? new EstadoVistaComparavel[0])
            {
                if (e == null) continue;
                if (e.SemDado != null)
                {
                    r.SemDado++;
                    r.Pulos.Add("\"" + e.NomeVista + "\": " + e.SemDado);
                    continue;
                }
                r.Comparadas++;
                int antes = r.Itens.Count;
                // The template is checked only when the Preferences name one. A view without a
                // template shows as "(nenhum)".
                if (!string.IsNullOrWhiteSpace(e.ModeloNasPref)
                    && !string.Equals((e.ModeloNaVista ?? "").Trim(), e.ModeloNasPref.Trim(), StringComparison.OrdinalIgnoreCase))
                    _Item(r, e, "Modelo de vista", string.IsNullOrEmpty(e.ModeloNaVista) ? "(nenhum)" : e.ModeloNaVista, e.ModeloNasPref);
                // A reason for the missing scale takes the place of the comparison. A Preferences
                // scale of 0 or less means no scale check. Example: view 100 and Preferences 50
                // give the item "1:100" → "1:50".
                if (e.MotivoSemEscala != null)
                    r.Pulos.Add("\"" + e.NomeVista + "\": escala - " + e.MotivoSemEscala);
                else if (e.EscalaNasPref > 0 && e.EscalaNaVista != e.EscalaNasPref)
                    _Item(r, e, "Escala", "1:" + e.EscalaNaVista, "1:" + e.EscalaNasPref);
                // The range is compared only when CompararFaixa is set. Otherwise, if a reason is
                // given, it is recorded as a skip.
                if (e.CompararFaixa) _CompararFaixa(r, e);
                else if (e.MotivoSemFaixa != null)
                    r.Pulos.Add("\"" + e.NomeVista + "\": faixa - " + e.MotivoSemFaixa);
                if (r.Itens.Count > antes) r.VistasDivergentes++;
            }
            return r;
        }

        // Topo, corte e base da planta, em metro a partir do proprio nivel.
        private static void _CompararFaixa(ResultadoDivergencia r, EstadoVistaComparavel e)
        {
            // For the top, "vista" means the view's own level (0). Otherwise the chosen level
            // above is used, then the first level above, and then null, which skips the top as
            // having no level above.
            double? refTopo = e.PrefTopoRef == "vista" ? 0.0
                : e.NivelTopoEscolhido ?? (e.NiveisAcima.Length > 0 ? e.NiveisAcima[0] : (double?)null);
            // The base is measured from the level below only when the reference is "abaixo".
            // Otherwise it is measured from the view's own level.
            double? refBase = e.PrefBaseRef == "abaixo" ? e.NivelAbaixo : 0.0;
            _Plano(r, e, "Faixa: topo", e.TopoNaVista, refTopo, e.PrefTopo, "sem nivel acima");
            // The cut plane is always measured from the view's own level, so it is never skipped
            // for lack of a reference.
            _Plano(r, e, "Faixa: corte", e.CorteNaVista, 0.0, e.PrefCorte, null);
            _Plano(r, e, "Faixa: base", e.BaseNaVista, refBase, e.PrefBase, "sem nivel abaixo");
        }

        private static void _Plano(ResultadoDivergencia r, EstadoVistaComparavel e, string item,
            double naVista, double? referencia, double offset, string semReferencia)
        {
            // Sem valor lido ou sem o nivel de referencia nao se inventa divergencia.
            if (double.IsNaN(naVista)) { r.Pulos.Add("\"" + e.NomeVista + "\": " + item + " nao lido"); return; }
            if (!referencia.HasValue) { r.Pulos.Add("\"" + e.NomeVista + "\": " + item + " - " + semReferencia); return; }
            // The target is the reference plus the Preferences offset. Example: level above 3.00
            // with offset -0.10 gives 2.90. A top of 2.95 differs by 0.05, more than 0.001, so it
            // yields "2.95 m" → "2.90 m".
            double alvo = referencia.Value + offset;
            if (Math.Abs(naVista - alvo) > FOLGA_M)
                _Item(r, e, item, _Metros(naVista), _Metros(alvo));
        }

        private static void _Item(ResultadoDivergencia r, EstadoVistaComparavel e, string item, string naVista, string nasPref)
        {
            r.Itens.Add(new DivergenciaVista { Id = e.Id, Vista = e.NomeVista, Item = item, NaVista = naVista, NasPreferencias = nasPref });
        }

        /// <summary>
        /// The invariant culture keeps the dot as decimal separator whatever the machine's locale,
        /// so the texts, and the keys built from them, come out the same everywhere.
        /// </summary>
        private static string _Metros(double m) => m.ToString("0.00", CultureInfo.InvariantCulture) + " m";

        /// <summary>"escala", "modelo" ou "faixa"; null para um item desconhecido.</summary>
        public static string GrupoDoItem(string item)
        {
            // Matching is by prefix, so the three range items "Faixa: topo", "Faixa: corte" and
            // "Faixa: base" all map to "faixa".
            string i = (item ?? "").Trim();
            if (i.StartsWith("Escala", StringComparison.OrdinalIgnoreCase)) return "escala";
            if (i.StartsWith("Modelo", StringComparison.OrdinalIgnoreCase)) return "modelo";
            if (i.StartsWith("Faixa", StringComparison.OrdinalIgnoreCase)) return "faixa";
            return null;
        }

        /// <summary>"1:50" → 50; 0 quando o texto nao traz escala.</summary>
        public static int EscalaDoTexto(string texto)
        {
            string t = (texto ?? "").Trim();
            int i = t.IndexOf(':');
            // Parses the text after the first colon, or the whole text when there is no colon.
            // Example: "1:50" → 50, "50" → 50, and "1:0" or "abc" → 0.
            if (i >= 0) t = t.Substring(i + 1).Trim();
            return int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int e) && e > 0 ? e : 0;
        }

        public static bool Corrigivel(DivergenciaVista d) => MotivoNaoCorrigivel(d) == null;

        /// <summary>null quando o item pode ser corrigido; senao, o motivo.</summary>
        public static string MotivoNaoCorrigivel(DivergenciaVista d)
        {
            // Checks run in order, so the first failing one gives the reason.
            if (d == null) return "sem item";
            string grupo = GrupoDoItem(d.Item);
            if (grupo == null) return "item sem correcao";
            if (string.IsNullOrWhiteSpace(d.NasPreferencias)) return "as Preferencias nao tem valor";
            // Template and range values are not parsed here; only the scale needs a readable
            // positive number.
            if (grupo == "escala" && EscalaDoTexto(d.NasPreferencias) <= 0) return "escala das Preferencias ilegivel";
            return null;
        }

        /// <summary>Chave de um item para "fechar no X": vista, item e os dois valores.</summary>
        public static string Chave(DivergenciaVista d)
            => d == null ? "" : d.Id + "|" + d.Item + "|" + d.NaVista + "|" + d.NasPreferencias;

        /// <summary>Indice, entre os niveis acima, do nivel de onde a vista mede o topo; -1 sem leitura.</summary>
        public static int IndiceNivelTopoDaVista(EstadoVistaComparavel e)
        {
            // Estimates which level above the view measures its top from. It takes the offset off
            // the top and picks the nearest level. Example: top 2.90 with offset -0.10 gives 3.00,
            // and levels {3.00, 6.00} give index 0. On a tie the earlier index stays, because the
            // comparison is strict.
            if (e == null || double.IsNaN(e.TopoNaVista) || e.NiveisAcima == null || e.NiveisAcima.Length == 0) return -1;
            double nivel = e.TopoNaVista - e.PrefTopo;
            int melhor = 0;
            for (int i = 1; i < e.NiveisAcima.Length; i++)
                if (Math.Abs(e.NiveisAcima[i] - nivel) < Math.Abs(e.NiveisAcima[melhor] - nivel)) melhor = i;
            return melhor;
        }

        /// <summary>O resultado sem os itens ja fechados no X, sem os grupos editados a mao na
        /// sessao e, com <paramref name="idsSessao"/>, so com as vistas desta sessao.</summary>
        public static ResultadoDivergencia FiltrarSessao(ResultadoDivergencia r, SessaoDivergencia sessao, ICollection<long> idsSessao)
        {
            // A null result gives an empty result rather than null.
            if (r == null) return new ResultadoDivergencia();
            // The counters and skips are copied over; the items are filtered again, and
            // Dispensadas is counted anew.
            var f = new ResultadoDivergencia { Comparadas = r.Comparadas, SemDado = r.SemDado, Pulos = new List<string>(r.Pulos) };
            foreach (DivergenciaVista d in r.Itens)
            {
                // An empty idsSessao behaves like null: no filtering by view.
                if (idsSessao != null && idsSessao.Count > 0 && !idsSessao.Contains(d.Id)) continue;
                // Items in hand-edited groups are dropped without being counted; dismissed items
                // are counted in Dispensadas.
                if (sessao != null && sessao.Editada(d.Id, GrupoDoItem(d.Item))) continue;
                if (sessao != null && sessao.Dispensadas.Contains(Chave(d))) { f.Dispensadas++; continue; }
                f.Itens.Add(d);
            }
            // Recounted from the remaining items, since filtering can remove whole views.
            f.VistasDivergentes = f.Itens.Select(d => d.Id).Distinct().Count();
            return f;
        }

        /// <summary>Cartao de aviso: resumo, itens, "Corrigir" (os corrigiveis) e o X que dispensa.</summary>
        public static UIElement Alerta(ResultadoDivergencia r, Action aoDispensar, bool noCard,
            Action<IList<DivergenciaVista>> aoCorrigir)
        {
            // With no divergence nothing is built, so callers get null and show no card.
            if (r == null || !r.TemDivergencia) return null;
            var cor = new SolidColorBrush(Color.FromRgb(230, 160, 40));
            var painel = new StackPanel();
            var topo = new DockPanel { LastChildFill = true };
            var fechar = new Button { Content = "✕", Width = 24, Height = 24, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = ArtemisTheme.TextoCorpoBrush, ToolTip = "Fechar (não mostra de novo estes itens)" };
            // The X only invokes the callback; recording the dismissal is left to the caller.
            fechar.Click += (s, e) => aoDispensar?.Invoke();
            DockPanel.SetDock(fechar, Dock.Right);
            topo.Children.Add(fechar);
            topo.Children.Add(new TextBlock
            {
                Text = "⚠  " + r.VistasDivergentes + " vista(s) diferem das Preferências",
                FontWeight = FontWeights.SemiBold, Foreground = cor, VerticalAlignment = VerticalAlignment.Center
            });
            painel.Children.Add(topo);
            // Shows 3 items inside a card, otherwise 8, plus a count of the rest. Example: 10
            // items in a card show 3 and then "… e mais 7 item(ns)".
            foreach (DivergenciaVista d in r.Itens.Take(noCard ? 3 : 8))
                painel.Children.Add(new TextBlock
                {
                    Text = "“" + d.Vista + "” — " + d.Item + ": " + d.NaVista + " → " + d.NasPreferencias,
                    FontSize = 11, Foreground = ArtemisTheme.TextoCorpoBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
                });
            if (r.Itens.Count > (noCard ? 3 : 8))
                painel.Children.Add(new TextBlock { Text = "… e mais " + (r.Itens.Count - (noCard ? 3 : 8)) + " item(ns)", FontSize = 11, Foreground = ArtemisTheme.TextoCorpoBrush });
            // Only correctable items go to aoCorrigir. The list is taken once, when the card is
            // built, and each click passes that same list.
            var corrigiveis = r.Itens.Where(Corrigivel).ToList();
            if (aoCorrigir != null && corrigiveis.Count > 0)
            {
                var corrigir = new Button { Content = "Corrigir " + corrigiveis.Count + " item(ns)", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 3, 10, 3) };
                corrigir.Click += (s, e) => aoCorrigir(corrigiveis);
                painel.Children.Add(corrigir);
            }
            return new Border
            {
                Child = painel, BorderBrush = cor, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 6, 8), Margin = new Thickness(0, 0, 0, 8)
            };
        }
    }
}
