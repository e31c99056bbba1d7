/*
 * Turns the last sizing result into three outputs of the hydraulic sizing window: a list of
 * assigned flows for the PDF report, a colour-graded 3D analysis view in Revit with a matching WPF
 * legend, and a warnings panel. For the 3D path, the quantity is read from the radio buttons and
 * one value per segment is pulled from _lastResult, then the work is handed to _ExecutarNoRevit as
 * a callback. Inside it, ColorizadorDeAnalise prepares the view, computes the colour bands and
 * applies them. Every WPF change made from a callback is posted through the window's Dispatcher,
 * so it runs on the UI thread. _analise3DAtiva becomes true after a successful apply and false
 * after a clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DimensionamentoHidraulico;
using Color = System.Windows.Media.Color;

namespace Artemis.FrontEnd.DimensionamentoFE
{
    public partial class MainWindowDH
    {
        // ----------------------------------------------------------------
        // RELATORIO PDF - vazoes atribuidas as cargas detectadas
        // ----------------------------------------------------------------
        private List<VazaoAtribuida> _ColetarCargasParaRelatorio()
        {
            // A missing load list yields null rather than an empty list, so report code must
            // accept null. Null loads and loads without an assigned Vazao are dropped from the
            // result.
            if (_cargasLista == null)
                return null;
            return _cargasLista
                .Where(c => c != null && c.Vazao != null)
                .Select(c => c.Vazao)
                .ToList();
        }

        // ----------------------------------------------------------------
        // ANALISE 3D - gradiente de cor nos trechos do 3D
        // ----------------------------------------------------------------
        private GrandezaAnalise _GrandezaSelecionada()
        {
            // The first checked radio whose Tag holds a GrandezaAnalise decides. A null array, no
            // checked radio, or a Tag of another type all fall back to flow rate.
            if (_radiosGrandeza3D != null)
                foreach (var rb in _radiosGrandeza3D)
                    if (rb != null && rb.IsChecked == true && rb.Tag is GrandezaAnalise)
                        return (GrandezaAnalise)rb.Tag;
            return GrandezaAnalise.Vazao;
        }

        private List<double> _ValoresDaGrandeza(GrandezaAnalise g)
        {
            var valores = new List<double>();
            // No result gives an empty list, never null, so band calculation always receives a
            // list.
            if (_lastResult == null || _lastResult.Segments == null)
                return valores;
            foreach (var s in _lastResult.Segments)
            {
                if (s == null) continue;
                // Null segments and any enum value not handled below add nothing. The list can
                // therefore be shorter than Segments and should not be matched to segments by
                // index.
                switch (g)
                {
                    case GrandezaAnalise.Vazao: valores.Add(s.FlowRate); break;
                    case GrandezaAnalise.PerdaDistribuida: valores.Add(s.HeadLoss); break;
                    case GrandezaAnalise.PerdaTotal: valores.Add(s.TotalLoss); break;
                    case GrandezaAnalise.Pressao: valores.Add(s.Pressure); break;
                    case GrandezaAnalise.Velocidade: valores.Add(s.Velocity); break;
                }
            }
            return valores;
        }

        // Aplica/atualiza a analise colorida na vista 3D. ativarVista=true
        // forca o switch de vista ativa (clique explicito do usuario); false
        // atualiza preservando a vista atual (troca de grandeza em analise ja
        // ativa - evita roubar foco do usuario).
        private void _AplicarAnalise3D(bool ativarVista)
        {
            // Without a sizing result there is nothing to colour, so the user is told to run the
            // sizing first and no Revit work is queued.
            if (_lastResult == null || _lastResult.Segments == null || _lastResult.Segments.Count == 0)
            {
                MessageBox.Show(_window,
                    "Execute o dimensionamento antes de abrir a analise 3D.",
                    "RaltaTix - Dimensionamento",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The quantity and its values are read here, before the callback, so the callback
            // works on what was selected at the moment of the call.
            GrandezaAnalise g = _GrandezaSelecionada();
            List<double> valores = _ValoresDaGrandeza(g);

            _ExecutarNoRevit(app =>
            {
                try
                {
                    View3D vista = ColorizadorDeAnalise.PrepararVista(_doc);
                    // The status label is a WPF control, so the message is posted to the
                    // dispatcher instead of being set from inside the callback.
                    if (vista == null)
                    {
                        _window.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _lblStatusDimensionamento.Text = "Nao foi possivel criar a vista de analise 3D.";
                        }));
                        return;
                    }

                    if (ativarVista)
                    {
                        // A failure to switch the active view is ignored, and the colouring is
                        // still applied to the view. Passing false leaves the user's current view
                        // untouched.
                        try { _uidoc.ActiveView = vista; } catch { }
                    }

                    // Six colour bands are requested from the values of the chosen quantity.
                    var faixas = ColorizadorDeAnalise.CalcularFaixas(valores, g, 6);
                    ColorizadorDeAnalise.Aplicar(_doc, vista, g, faixas);
                    _analise3DAtiva = true;

                    _window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _AtualizarLegenda3D(g, faixas);
                    }));
                }
                catch (Exception ex)
                {
                    // Any exception while preparing, calculating or applying is reported in the
                    // status label. The legend and _analise3DAtiva stay as they were.
                    _window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _lblStatusDimensionamento.Text = "Falha na analise 3D: " + ex.Message;
                    }));
                }
            });
        }

        private void _LimparAnalise3D()
        {
            _ExecutarNoRevit(app =>
            {
                try
                {
                    // The analysis view is found by its exact name, taking the first non-template
                    // 3D view. If none exists, nothing is cleared.
                    var vista = new FilteredElementCollector(_doc)
                        .OfClass(typeof(View3D))
                        .Cast<View3D>()
                        .FirstOrDefault(v => !v.IsTemplate && v.Name == "RaltaTix_Analise_Hidraulica");
                    if (vista != null)
                        ColorizadorDeAnalise.Limpar(_doc, vista);
                }
                catch { }

                // The flag is reset even when the lookup or clearing threw, because the empty
                // catch lets control reach this line.
                _analise3DAtiva = false;

                _window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The legend panel is replaced by a single note, so bands from an earlier
                    // analysis no longer show.
                    if (_painelLegenda3D == null) return;
                    _painelLegenda3D.Children.Clear();
                    _painelLegenda3D.Children.Add(new TextBlock
                    {
                        Text = "Analise limpa.",
                        FontSize = 10,
                        FontStyle = FontStyles.Italic,
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7888"))
                    });
                }));
            });
        }

        private void _AtualizarLegenda3D(GrandezaAnalise g, List<FaixaCor> faixas)
        {
            if (_painelLegenda3D == null) return;
            _painelLegenda3D.Children.Clear();

            // The parameter prefix is stripped for display; a name such as "RaltaTix_Pressao"
            // would show as "Legenda — Pressao (unit)".
            var titulo = new TextBlock
            {
                Text = "Legenda — " + ColorizadorDeAnalise.NomeParametro(g).Replace("RaltaTix_", "") + " (" + ColorizadorDeAnalise.UnidadeRotulo(g) + ")",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A")),
                Margin = new Thickness(0, 0, 0, 6)
            };
            _painelLegenda3D.Children.Add(titulo);

            // The title is kept even when there are no bands, so the user still sees which
            // quantity was analysed.
            if (faixas == null || faixas.Count == 0)
            {
                _painelLegenda3D.Children.Add(new TextBlock
                {
                    Text = "Sem valores para exibir.",
                    FontSize = 10,
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7888"))
                });
                return;
            }

            foreach (var f in faixas)
            {
                if (f == null) continue;
                var linha = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
                // A band without a colour is drawn in neutral grey instead of throwing.
                Color cor = f.Cor != null
                    ? Color.FromRgb(f.Cor.Red, f.Cor.Green, f.Cor.Blue)
                    : (Color)ColorConverter.ConvertFromString("#888888");
                linha.Children.Add(new System.Windows.Controls.Border
                {
                    Width = 22,
                    Height = 14,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(cor),
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                // Each row shows the band label followed by its Quantidade; a band labelled "1 -
                // 2" with a Quantidade of 4 reads "1 - 2   (4)".
                linha.Children.Add(new TextBlock
                {
                    Text = f.Rotulo + "   (" + f.Quantidade.ToString() + ")",
                    FontSize = 10,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A")),
                    VerticalAlignment = VerticalAlignment.Center
                });
                _painelLegenda3D.Children.Add(linha);
            }
        }

        // ----------------------------------------------------------------
        // AVISOS AUTOMATICOS - warnings dos trechos + sinalizacao de cargas
        // cuja fonte de vazao requer alerta.
        // ----------------------------------------------------------------
        private void _AtualizarAvisos()
        {
            // Without a panel there is nowhere to draw. Otherwise the panel is emptied first, so
            // each call rebuilds the full list.
            if (_painelAvisos == null) return;
            _painelAvisos.Children.Clear();

            // Warnings are collected in a fixed order: general result warnings, then segment
            // warnings in segment order, then load warnings.
            var avisos = new List<string>();
            if (_lastResult != null)
            {
                if (_lastResult.AvisosGerais != null)
                    foreach (var a in _lastResult.AvisosGerais)
                        if (!string.IsNullOrWhiteSpace(a)) avisos.Add(a);

                // Each segment warning is prefixed with its node's element name, or "trecho" when
                // the node or name is missing. Blank messages are skipped.
                if (_lastResult.Segments != null)
                    foreach (var s in _lastResult.Segments.Where(x => x != null))
                        if (s.Avisos != null)
                            foreach (var a in s.Avisos)
                                if (!string.IsNullOrWhiteSpace(a))
                                    avisos.Add((s.Node != null && s.Node.ElementName != null ? s.Node.ElementName : "trecho") + ": " + a);
            }

            // Only loads with a node and an assigned flow are checked. A load is listed when
            // _FonteEhAlerta flags its flow source, with "?" standing in for a missing element
            // name.
            if (_cargasLista != null)
                foreach (var c in _cargasLista.Where(x => x != null && x.No != null && x.Vazao != null))
                    if (_FonteEhAlerta(c.Vazao.Fonte))
                        avisos.Add((c.No.ElementName ?? "?") + ": vazao por " + _FonteRotulo(c.Vazao.Fonte));

            // An empty collection shows a single "Nenhum aviso." line instead of leaving the panel
            // blank.
            if (avisos.Count == 0)
            {
                _painelAvisos.Children.Add(new TextBlock
                {
                    Text = "Nenhum aviso.",
                    FontSize = 10,
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7888"))
                });
                return;
            }

            foreach (var a in avisos)
            {
                var linha = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
                linha.Children.Add(new TextBlock
                {
                    Text = "⚠",
                    FontSize = 11,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C87820")),
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Top
                });
                // The text wraps at 560 pixels, so a long warning stays within the panel, and the
                // icon is top-aligned to its first line.
                linha.Children.Add(new TextBlock
                {
                    Text = a,
                    FontSize = 10,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 560,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7A5A20"))
                });
                _painelAvisos.Children.Add(linha);
            }
        }
    }
}
