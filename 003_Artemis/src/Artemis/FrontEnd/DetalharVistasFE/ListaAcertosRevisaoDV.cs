/*
 * A window lists the review views of one group, with or without errors, sorted by level elevation
 * and then by name. LerInfo reads each view's folder, level and elevation on the Revit thread, and
 * Carregar builds the rows from the results and that information. Clicking a row hands the whole
 * order and the clicked index to SessaoRevisaoDV, and Selecionar highlights a view by its id.
 * Closing by the user only hides the window; FecharPeloCodigo really closes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// Lista das vistas do lote de um grupo (acertos ou erros), por pavimento; o clique numa
    /// vista abre o balão da revisão nela.
    /// </summary>
    internal sealed class ListaAcertosRevisaoDV : Window
    {
        private readonly bool _erros;
        private readonly ListBox _lst = new ListBox();
        private readonly TextBlock _titulo = new TextBlock();
        /// <summary>
        /// View ids in the order shown: index k here matches row k of the list, which _Ir and
        /// Selecionar rely on.
        /// </summary>
        private List<long> _ordem = new List<long>();
        private bool _fechandoPeloCodigo;

        public ListaAcertosRevisaoDV() : this(false) { }

        public ListaAcertosRevisaoDV(bool erros)
        {
            _erros = erros;
            EstiloRevisaoDV.PrepararJanela(this, 380, true);
            Title = erros ? "RaltaTix — Vistas com erro" : "RaltaTix — Vistas sem erro";
            _titulo.FontSize = 14;
            _titulo.FontWeight = FontWeights.SemiBold;
            _titulo.Foreground = ArtemisTheme.TextoTituloBrush;
            _titulo.Margin = new Thickness(0, 0, 0, 8);
            _lst.MaxHeight = 460;
            _lst.BorderThickness = new Thickness(0);
            _lst.Background = Brushes.Transparent;
            // SelectedIndex is -1 when the click hits no row, and _Ir then does nothing.
            _lst.MouseLeftButtonUp += (s, e) => _Ir(_lst.SelectedIndex);

            var raiz = new StackPanel();
            raiz.Children.Add(_titulo);
            raiz.Children.Add(_lst);
            raiz.Children.Add(EstiloRevisaoDV.Fio(8, 8));
            raiz.Children.Add(EstiloRevisaoDV.Botao("Voltar ao relatório", false, () => SessaoRevisaoDV.VoltarAoRelatorio(), 34));
            Content = EstiloRevisaoDV.Cartao(raiz, null, null, null);
            IsVisibleChanged += (s, e) => SessaoRevisaoDV.ListaVisivelMudou();
        }

        /// <summary>Põe na lista as vistas do grupo, ordenadas por elevação do pavimento e nome.</summary>
        public void Carregar(List<ResultadoRevisaoVista> vistas, Dictionary<long, InfoVistaDV> info)
        {
            info = info ?? new Dictionary<long, InfoVistaDV>();
            InfoVistaDV nada = new InfoVistaDV();
            // Views with no entry in info are sorted with a fresh InfoVistaDV's elevation; name
            // ties are broken ignoring case in the current culture.
            var ordenadas = (vistas ?? new List<ResultadoRevisaoVista>())
                .OrderBy(v => (info.TryGetValue(v.ViewId, out var i) ? i : nada).Elevacao)
                .ThenBy(v => v.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
            _ordem = ordenadas.Select(v => v.ViewId).ToList();
            _titulo.Text = (_erros ? "Vistas com erro" : "Vistas sem erro") + " (" + _ordem.Count + ")";
            _lst.Items.Clear();
            foreach (var v in ordenadas)
            {
                InfoVistaDV i = info.TryGetValue(v.ViewId, out var x) ? x : nada;
                var sp = new StackPanel { Margin = new Thickness(2, 4, 2, 4) };
                var linha = new StackPanel { Orientation = Orientation.Horizontal };
                linha.Children.Add(EstiloRevisaoDV.IconeStatus(v.ComErro, 14));
                linha.Children.Add(new TextBlock { Text = v.Nome, Margin = new Thickness(6, 0, 0, 0), Foreground = ArtemisTheme.TextoCorpoBrush });
                sp.Children.Add(linha);
                // Joins level, folder and reason with " · ", skipping empty parts, e.g. level
                // "L1", empty folder and reason "R" give "L1 · R"; if all three are empty no
                // second line is added.
                string sub = string.Join(" · ", new[] { i.Pavimento, i.Pasta, v.Motivo }.Where(t => !string.IsNullOrEmpty(t)));
                if (sub.Length > 0)
                    sp.Children.Add(new TextBlock { Text = sub, FontSize = 10.5, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(20, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
                _lst.Items.Add(new ListBoxItem { Content = sp, Cursor = System.Windows.Input.Cursors.Hand });
            }
            // The session gets the ids in display order.
            SessaoRevisaoDV.AdiantarPrevias(_ordem);
        }

        /// <summary>Marca na lista a vista que o balão mostrava.</summary>
        public void Selecionar(long viewId)
        {
            // Ids not in the list, or an index past the rows, are ignored.
            int k = _ordem.IndexOf(viewId);
            if (k < 0 || k >= _lst.Items.Count) return;
            _lst.SelectedIndex = k;
            _lst.ScrollIntoView(_lst.Items[k]);
        }

        /// <summary>Fecha de fato (fim da sessão); o X do usuário só esconde.</summary>
        public void FecharPeloCodigo()
        {
            _fechandoPeloCodigo = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Canceling and hiding keeps the window, so the session can show it again; only after
            // FecharPeloCodigo does the close go through.
            if (!_fechandoPeloCodigo) { e.Cancel = true; Hide(); }
            base.OnClosing(e);
        }

        private void _Ir(int k)
        {
            if (k < 0 || k >= _ordem.Count) return;
            if (_erros) SessaoRevisaoDV.IrParaErros(_ordem, k);
            else SessaoRevisaoDV.IrParaAcertos(_ordem, k);
        }

        /// <summary>Pasta (tipo da vista), pavimento e elevação de cada vista; lido no fio do Revit.</summary>
        public static Dictionary<long, InfoVistaDV> LerInfo(Document doc, IEnumerable<long> ids)
        {
            var r = new Dictionary<long, InfoVistaDV>();
            if (doc == null || ids == null) return r;
            foreach (long id in ids)
            {
                // Ids that are not views are skipped and left out of the result, so Carregar falls
                // back to the default info for them.
                var v = doc.GetElement(new ElementId(id)) as View;
                if (v == null) continue;
                // The folder is the ViewType enum name; level and elevation are filled only when
                // the view has a GenLevel.
                var i = new InfoVistaDV { Pasta = v.ViewType.ToString() };
                if (v.GenLevel != null) { i.Pavimento = v.GenLevel.Name ?? ""; i.Elevacao = v.GenLevel.Elevation; }
                r[id] = i;
            }
            return r;
        }
    }
}
