/*
 * Builds the rows and dialogs of the colored-export window and runs the export itself. Each list
 * row is a card with a color swatch, a name and subtitle, and a tube-count chip. Clicking the
 * swatch or the card opens the palette window and writes the chosen color back through a setter
 * closure. The export handler checks the path, the 3D view and the list for the active tab, then
 * locks the UI and opens a loading screen with one step per item. It then runs the mode's Execute
 * method with a log callback that moves the loading screen from step to step by reading the log
 * messages. Afterwards the UI is unlocked and the status, summary, notice and optional folder
 * opening are handled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Artemis.Exportar.IFCColorido;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.TelaCarregamento;
using Microsoft.Win32;
using Color = Autodesk.Revit.DB.Color;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.Exportar
{
    public abstract partial class ExportColoridoWindowBase : Window
    {

        /// <summary>
        /// Builds a row for one pipe segment. The subtitle joins material, table and the system and
        /// type counts with a middle dot, skipping blank values and the "(sem nome)" placeholder.
        /// For example, material "PVC", 1 system and 3 types give "PVC  ·  1 sistema  ·  3 tipos".
        /// The getter and setter close over seg, so a color picked later is written straight into
        /// that segment object.
        /// </summary>
        private Border _CriarLinhaSegmento(SegmentoTuboInfo seg)
        {
            var subtitCards = new List<string>();
            if (!string.IsNullOrWhiteSpace(seg.Material) && seg.Material != "(sem nome)")
                subtitCards.Add(seg.Material!);
            if (!string.IsNullOrWhiteSpace(seg.Tabela) && seg.Tabela != "(sem nome)")
                subtitCards.Add(seg.Tabela!);

            // A null dictionary counts as zero, so its part is left out of the subtitle rather
            // than shown as "0 sistemas".
            int sistCount = seg.SistemasUsando?.Count ?? 0;
            int tipoCount = seg.TiposUsando?.Count ?? 0;
            if (sistCount > 0)
                subtitCards.Add(sistCount + (sistCount == 1 ? " sistema" : " sistemas"));
            if (tipoCount > 0)
                subtitCards.Add(tipoCount + (tipoCount == 1 ? " tipo" : " tipos"));

            // With no parts the subtitle is null, and _CriarLinhaGenerica then skips the second
            // text line entirely.
            string subtit = subtitCards.Count > 0 ? string.Join("  ·  ", subtitCards) : null!;
            return _CriarLinhaGenerica(
                nome: seg.Nome ?? "(sem nome)",
                corAtual: () => seg.CorEscolhida,
                setCor: cor => seg.CorEscolhida = cor,
                qtde: seg.QtdeTubos,
                subtitulo: subtit,
                tooltip: _TooltipSegmento(seg));
        }

        /// <summary>
        /// Builds the multi-line tooltip text for a segment, with a blank line before each optional
        /// section. Any exception yields null, which the row builder treats as having no tooltip.
        /// </summary>
        private string _TooltipSegmento(SegmentoTuboInfo seg)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine($"Segmento: {seg.Nome ?? "(sem nome)"}");
                sb.AppendLine($"Material: {seg.Material ?? "-"}");
                sb.AppendLine($"Tabela/Tipo: {seg.Tabela ?? "-"}");
                sb.AppendLine($"Tubos: {seg.QtdeTubos}");

                if (seg.SistemasUsando != null && seg.SistemasUsando.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Sistemas MEP que usam este segmento:");
                    // Sorting by count puts the most-used entries first, so {A:2, B:5} prints B
                    // (5) before A (2).
                    foreach (var kv in seg.SistemasUsando.OrderByDescending(k => k.Value))
                        sb.AppendLine($"  • {kv.Key} ({kv.Value})");
                }
                if (seg.TiposUsando != null && seg.TiposUsando.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Tipos de tubo que usam este segmento:");
                    foreach (var kv in seg.TiposUsando.OrderByDescending(k => k.Value))
                        sb.AppendLine($"  • {kv.Key} ({kv.Value})");
                }
                if (seg.IdsAmostraTubos != null && seg.IdsAmostraTubos.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("IDs de amostra (Manage > Select by ID):");
                    // Append rather than AppendLine, so the tooltip does not end with an empty
                    // line.
                    sb.Append(string.Join(", ", seg.IdsAmostraTubos));
                }
                return sb.ToString();
            }
            catch { return null!; }
        }

        /// <summary>
        /// Generic row builder on a three-column grid. The swatch and the chip are auto-sized, and
        /// the star-sized text column takes the remaining width and trims with an ellipsis. The
        /// color is read through corAtual on each use and stored through setCor, so the row keeps
        /// no copy of its own.
        /// </summary>
        private Border _CriarLinhaGenerica(string nome, Func<Autodesk.Revit.DB.Color?> corAtual,
            Action<Autodesk.Revit.DB.Color?> setCor, int qtde, string subtitulo = null!, string tooltip = null!)
        {
            var card = _CriarCardModerno();

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Swatch clicável
            var swatch = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(6),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(_RevitToWpf(corAtual()!)),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Marking the event handled stops it from triggering the card's handler as it bubbles
            // up, so one click on the swatch opens only one dialog.
            swatch.MouseLeftButtonUp += (s, e) =>
            {
                // A null result means the dialog was cancelled, so the stored color and the swatch
                // stay as they were.
                var c = _AbrirColorDialog(corAtual()!);
                if (c != null)
                {
                    setCor(c);
                    swatch.Background = new SolidColorBrush(_RevitToWpf(c));
                }
                e.Handled = true;
            };
            Grid.SetColumn(swatch, 0);
            grid.Children.Add(swatch);

            // Texto: nome + subtitulo
            var stackTxt = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            stackTxt.Children.Add(new TextBlock
            {
                Text = nome,
                Foreground = ArtemisTheme.TextoTituloBrush,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // The hint line is added only for a non-blank subtitle, which keeps single-line rows
            // vertically centered.
            if (!string.IsNullOrWhiteSpace(subtitulo))
            {
                stackTxt.Children.Add(new TextBlock
                {
                    Text = subtitulo,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    FontSize = 10.5,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            }
            Grid.SetColumn(stackTxt, 1);
            grid.Children.Add(stackTxt);

            // Chip de contagem de tubos
            var chipCount = _CriarChipContagem(qtde);
            Grid.SetColumn(chipCount, 2);
            grid.Children.Add(chipCount);

            card.Child = grid;
            // A null tooltip, as returned when building the segment tooltip throws, leaves the
            // card without one.
            if (!string.IsNullOrWhiteSpace(tooltip))
                card.ToolTip = tooltip;

            card.Cursor = System.Windows.Input.Cursors.Hand;
            // Clicking anywhere else on the card behaves like the swatch. It also repaints the
            // swatch brush, because the swatch is the row's only color display.
            card.MouseLeftButtonUp += (s, e) =>
            {
                // Guards against a click the swatch already consumed, so the dialog is never
                // opened twice for one click.
                if (e.Handled) return;
                var c = _AbrirColorDialog(corAtual()!);
                if (c != null)
                {
                    setCor(c);
                    swatch.Background = new SolidColorBrush(_RevitToWpf(c));
                }
                e.Handled = true;
            };
            return card;
        }

        /// <summary>
        /// Base card style shared by all rows. On hover the border switches to the secondary
        /// accent, and in the dark theme only, a zero-depth glow is added. Leaving restores the
        /// border and clears the effect.
        /// </summary>
        private Border _CriarCardModerno()
        {
            var card = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8),
            };
            card.MouseEnter += (s, e) =>
            {
                card.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
                if (ArtemisTheme.IsEscuro)
                {
                    card.Effect = new DropShadowEffect
                    {
                        Color = ArtemisTheme.AccentGlowColor,
                        BlurRadius = 10,
                        ShadowDepth = 0,
                        Opacity = 0.25,
                    };
                }
            };
            card.MouseLeave += (s, e) =>
            {
                card.BorderBrush = ArtemisTheme.BordaBrush;
                card.Effect = null;
            };
            return card;
        }

        /// <summary>
        /// Pill showing the tube count, singular only for exactly 1: 1 gives "1 tubo", while 0 and
        /// 5 give "0 tubos" and "5 tubos".
        /// </summary>
        private Border _CriarChipContagem(int qtde)
        {
            var chip = new Border
            {
                Background = ArtemisTheme.IsEscuro
                    ? new SolidColorBrush(_Hex("#2A3050"))
                    : new SolidColorBrush(_Hex("#E8ECF8")),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center,
            };
            string txt = qtde == 1 ? "tubo" : "tubos";
            chip.Child = new TextBlock
            {
                Text = qtde + " " + txt,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
            };
            return chip;
        }

        /// <summary>
        /// Opens the palette seeded with the current color, or mid-gray 128,128,128 when there is
        /// none. Returns a new Revit Color on OK and null on cancel. The cascade variant below
        /// passes true in the same position and also reads AplicarParaTodos.
        /// </summary>
        private Color _AbrirColorDialog(Color corAtual)
        {
            byte r = corAtual?.Red ?? 128;
            byte gg = corAtual?.Green ?? 128;
            byte b = corAtual?.Blue ?? 128;
            var pw = new PaletaCoresWindow(r, gg, b, false) { Owner = this };
            try
            {
                // Owner is already set to this window. If both the WPF owner and the native owner
                // are still empty, the process main window handle is used as owner instead. Any
                // failure here is ignored and the dialog still opens.
                var iopW = new WindowInteropHelper(pw);
                if (pw.Owner == null && iopW.Owner == IntPtr.Zero)
                    iopW.Owner = Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }
            if (pw.ShowDialog() == true)
            {
                var (rr, gg2, bb) = pw.CorEscolhida;
                return new Color(rr, gg2, bb);
            }
            return null!;
        }

        /// <summary>
        /// Same flow as _AbrirColorDialog, but it also returns the palette's AplicarParaTodos flag.
        /// A cancel returns (null, false), so callers must check the color before using the flag.
        /// </summary>
        private (Color cor, bool cascade) _AbrirColorDialogComCascade(Color corAtual)
        {
            byte r = corAtual?.Red ?? 128;
            byte gg = corAtual?.Green ?? 128;
            byte b = corAtual?.Blue ?? 128;
            var pw = new PaletaCoresWindow(r, gg, b, true) { Owner = this };
            try
            {
                var iopW = new WindowInteropHelper(pw);
                if (pw.Owner == null && iopW.Owner == IntPtr.Zero)
                    iopW.Owner = Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }
            if (pw.ShowDialog() == true)
            {
                var (rr, gg2, bb) = pw.CorEscolhida;
                return (new Color(rr, gg2, bb), pw.AplicarParaTodos);
            }
            return (null!, false);
        }

        /// <summary>
        /// Save dialog whose filter adds a catch-all entry to the subclass filter and whose default
        /// name comes from _SugerirNomeArquivo. Only an OK result writes the chosen path back into
        /// the path box.
        /// </summary>
        private void _AbrirSaveDialog()
        {
            var dlg = new SaveFileDialog
            {
                Filter = FiltroSaveDialog + "|Todos (*.*)|*.*",
                DefaultExt = ExtensaoArquivo,
                AddExtension = true,
                FileName = _SugerirNomeArquivo(),
            };
            // When the box already holds a path, the dialog starts in its folder if that folder
            // exists. Path parsing errors are swallowed so the dialog still opens with the
            // defaults.
            try
            {
                string atual = _txtCaminho.Text;
                if (!string.IsNullOrWhiteSpace(atual))
                {
                    string pasta = Path.GetDirectoryName(atual) ?? "";
                    if (!string.IsNullOrEmpty(pasta) && Directory.Exists(pasta))
                        dlg.InitialDirectory = pasta;
                    // atual is known to be non-blank at this point, so a typed path always
                    // replaces the suggested file name.
                    if (!string.IsNullOrEmpty(atual))
                        dlg.FileName = Path.GetFileName(atual);
                }
            }
            catch { }

            if (dlg.ShowDialog(this) == true)
                _txtCaminho.Text = dlg.FileName;
        }

        /// <summary>
        /// Uses the document title without its extension plus "_Colorido" and the extension. For
        /// example, title "Predio.rvt" gives "Predio_Colorido" + ExtensaoArquivo. A blank title or
        /// a failing lookup falls back to "Export_Colorido".
        /// </summary>
        private string _SugerirNomeArquivo()
        {
            string baseName = "Export";
            try
            {
                string title = _doc.Title;
                if (!string.IsNullOrWhiteSpace(title))
                    baseName = Path.GetFileNameWithoutExtension(title);
            }
            catch { }
            return baseName + "_Colorido" + ExtensaoArquivo;
        }

        /// <summary>
        /// Puts the suggested name on the desktop. If resolving or combining the folder throws, it
        /// returns the bare file name.
        /// </summary>
        private string _CaminhoSugeridoInicial()
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                return Path.Combine(desktop, _SugerirNomeArquivo());
            }
            catch
            {
                return _SugerirNomeArquivo();
            }
        }

        /// <summary>
        /// Export entry point. The _exportando flag, set by _SetUiBloqueada, rejects clicks while
        /// an export runs. Validation stops at the first problem and shows it in the status line.
        /// </summary>
        private void _OnExportarClick()
        {
            if (_exportando) return;

            string caminho = _txtCaminho.Text?.Trim();
            if (string.IsNullOrWhiteSpace(caminho))
            {
                _StatusErro("Erro: informe um caminho de destino.");
                return;
            }

            try
            {
                // A bare file name has an empty directory part and passes. Only a named folder
                // that does not exist is rejected, and paths that make Path throw are reported as
                // invalid.
                string folder = Path.GetDirectoryName(caminho);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                {
                    _StatusErro("Erro: a pasta de destino nao existe: " + folder);
                    return;
                }
            }
            catch (Exception ex)
            {
                _StatusErro("Caminho invalido: " + ex.Message);
                return;
            }

            if (_view3D == null)
            {
                _StatusErro("Erro: a vista 3D de exportacao nao foi fornecida.");
                return;
            }

            // Tab 0 means per system, tab 2 means per segment, and any other index falls back to
            // per family. Only the active mode's list is checked for being empty.
            bool isPorSistema = _abaAtiva == 0;
            bool isPorSegmento = _abaAtiva == 2;

            if (isPorSistema && _sistemas.Count == 0)
            {
                _StatusErro("Nada a exportar: lista de sistemas vazia.");
                return;
            }
            if (isPorSegmento && _segmentos.Count == 0)
            {
                _StatusErro("Nada a exportar: nenhum segmento de tubulação encontrado.");
                return;
            }
            if (!isPorSistema && !isPorSegmento && _tipos.Count == 0)
            {
                _StatusErro("Nada a exportar: lista de tipos de tubo vazia.");
                return;
            }

            string modDesc = isPorSistema
                ? "Por Sistema MEP"
                : isPorSegmento ? "Por Segmento de Tubulação" : "Por Família";
            _SetUiBloqueada(true);
            _lblStatus.Text = $"Exportando... ({modDesc})";
            if (_txtEmDesenvolvimento != null)
                _txtEmDesenvolvimento.Visibility = Visibility.Visible;

            // Invoking an empty action at Render priority lets the dispatcher process pending
            // rendering first, so the locked controls and status text appear before the long
            // synchronous export begins.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            // ─── TELA DE CARREGAMENTO ────────────────────────────────
            int totalTubos = isPorSistema
                ? _sistemas.Sum(s => s.QtdeTubos)
                : isPorSegmento ? _segmentos.Sum(g => g.QtdeTubos) : _tipos.Sum(t => t.QtdeTubos);
            // One second is estimated per 60 tubes, with a minimum of 15 s. So 600 tubes give 15
            // s, 3000 give 50 s, and 7200 give 120 s, shown as "2 min".
            int estimativaSeg = Math.Max(15, totalTubos / 60);
            string titulo = $"Exportando {modDesc} ({totalTubos} tubos)";
            string tempoEst = $"Tempo estimado: {_FormatarTempoSeg(estimativaSeg)}";

            // Lista de todas as etapas; a primeira é "Criando materiais".
            var etapas = new List<string> { "Criando materiais" };
            // Item steps use "Aplicando: " + name. The log callback builds the same form from the
            // quoted text of colorizer messages, so they line up when that text equals the item
            // name.
            if (isPorSistema)
                foreach (var s in _sistemas) etapas.Add("Aplicando: " + (s.Nome ?? "(sem nome)"));
            else if (isPorSegmento)
                foreach (var g in _segmentos) etapas.Add("Aplicando: " + (g.Nome ?? "(sem nome)"));
            else
                foreach (var t in _tipos) etapas.Add("Aplicando: " + (t.Nome ?? "(sem nome)"));
            // The three closing steps always come last and in this order, matching the success
            // path below.
            etapas.Add("Exportando arquivo");
            etapas.Add("Revertendo projeto");
            etapas.Add("Finalizar");

            TelaCarregamentoPage? tela = null;
            Window? janela = null;
            // If the loading screen cannot be built or opened, both references become null and the
            // export continues without it. Every later screen call uses ?. for this reason.
            try
            {
                tela = new TelaCarregamentoPage(titulo, tempoEst);
                janela = tela.AbrirComoJanela();
                tela.DefinirTotal(etapas.Count);
                // Registra todas as etapas como pendentes de uma vez.
                tela.RegistrarVistas(etapas);
                tela.IniciarCronometroVivo();
            }
            catch { tela = null; janela = null; }

            // Ponto de cancelamento: consulta se o usuário cancelou na tela.
            CancelamentoExport.Ligar(() => tela != null && tela.Cancelado);

            // Stays false unless the mode's Execute method returns true without throwing.
            bool ok = false;
            try
            {
                // Cronômetro por item — mede enquanto cada etapa está em execução.
                var swItem = System.Diagnostics.Stopwatch.StartNew();
                // Case-insensitive set of finished steps, so a step closed once is never closed or
                // started again, even under different letter case.
                var concluidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Etapa em execução no momento.
                string? emProcessoAgora = null;

                // Conclui a etapa atual com o tempo medido e inicia a próxima.
                void _TransicaoMarcada(string? proxima)
                {
                    try
                    {
                        // Closes the running step with the time since the last restart, flags it
                        // as not failed, advances the progress, and restarts the stopwatch for the
                        // next step.
                        if (emProcessoAgora != null && !concluidas.Contains(emProcessoAgora))
                        {
                            tela?.ConcluirVista(emProcessoAgora, swItem.Elapsed.TotalSeconds, false);
                            tela?.Avancar(emProcessoAgora);
                            concluidas.Add(emProcessoAgora);
                            swItem.Restart();
                        }
                        // A step that is already finished is not restarted. In that case
                        // emProcessoAgora keeps naming the finished step, and the next call skips
                        // it.
                        if (proxima != null && !concluidas.Contains(proxima))
                        {
                            tela?.IniciarVista(proxima);
                            emProcessoAgora = proxima;
                        }
                    }
                    catch { }
                }

                // The stopwatch started just before this, so the first step's time includes that
                // short setup.
                _TransicaoMarcada("Criando materiais");

                // Runs for every log line from the export. It updates the status label and the
                // screen's current-step text, and detects step changes.
                Action<string> onLog = msg =>
                {
                    _lblStatus.Text = msg;
                    try
                    {
                        tela?.AtualizarEtapaAtual(msg);
                        // "[Colorizador] 'X'..." -> etapa "Aplicando: X";
                        // mensagens de gravação/exportação -> "Exportando arquivo".
                        if (msg != null && msg.StartsWith("[Colorizador] '"))
                        {
                            // For "[Colorizador] 'Agua Fria' ok" the first two quotes enclose
                            // "Agua Fria", which gives step "Aplicando: Agua Fria". A message with
                            // no closing quote is ignored.
                            int i1 = msg.IndexOf('\'');
                            int i2 = msg.IndexOf('\'', i1 + 1);
                            if (i1 >= 0 && i2 > i1)
                            {
                                string mat = msg.Substring(i1 + 1, i2 - i1 - 1);
                                string destino = "Aplicando: " + mat;
                                // Repeated messages for the running item are skipped. Otherwise
                                // the transition would close the step while it is still working.
                                if (emProcessoAgora != destino) _TransicaoMarcada(destino);
                            }
                        }
                        else if (msg != null
                                 && (msg.IndexOf("Gravando", StringComparison.OrdinalIgnoreCase) >= 0
                                     || msg.StartsWith("[IFC] Exportado")
                                     || msg.IndexOf("doc.Export", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            // Messages about saving or exporting move the screen to the
                            // file-export step, whichever item was running.
                            _TransicaoMarcada("Exportando arquivo");
                        }
                    }
                    catch { }
                    // Pumping rendering after each message keeps the label and screen current
                    // while the export blocks the UI thread.
                    Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                };

                // Each mode method gets the document, the 3D view, its own list, the target path
                // and the log callback, and reports success as a bool.
                if (isPorSistema)
                    ok = ExecutarPorSistema(_doc, _view3D, _sistemas, caminho, onLog);
                else if (isPorSegmento)
                    ok = ExecutarPorSegmento(_doc, _view3D, _segmentos, caminho, onLog);
                else
                    ok = ExecutarPorFamilia(_doc, _view3D, _tipos, caminho, onLog);

                // On failure only the running step is closed, flagged as an error. Later steps
                // remain pending when the screen closes.
                if (!ok)
                {
                    // Falha: conclui o item atual marcando erro.
                    try
                    {
                        if (emProcessoAgora != null && !concluidas.Contains(emProcessoAgora))
                        {
                            tela?.ConcluirVista(emProcessoAgora, swItem.Elapsed.TotalSeconds, true);
                            tela?.Avancar(emProcessoAgora);
                            concluidas.Add(emProcessoAgora);
                        }
                    }
                    catch { }
                }
                else
                {
                    // Sucesso: conclui as etapas finais, na ordem.
                    try
                    {
                        // Each call closes the running step and starts the next, so the remaining
                        // closing steps are walked in order. A step the log callback already
                        // closed is not reopened.
                        _TransicaoMarcada("Exportando arquivo");
                        _TransicaoMarcada("Revertendo projeto");
                        _TransicaoMarcada("Finalizar");
                        // Conclui o item que ficou em execução até "Finalizar".
                        if (emProcessoAgora != null && !concluidas.Contains(emProcessoAgora))
                        {
                            // Closes the step still running, normally "Finalizar". It is not added
                            // to the set because nothing reads the set after this.
                            tela?.ConcluirVista(emProcessoAgora, swItem.Elapsed.TotalSeconds, false);
                            tela?.Avancar(emProcessoAgora);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // An exception from the mode method is shown in the status line and treated as a
                // failed export.
                _lblStatus.Text = "Excecao: " + ex.Message;
                ok = false;
            }
            finally
            {
                // Solta o ponto de cancelamento
                CancelamentoExport.Desligar();
                // The in-development notice shown at the start is hidden on every path, including
                // exceptions.
                if (_txtEmDesenvolvimento != null)
                    _txtEmDesenvolvimento.Visibility = Visibility.Collapsed;
                // Fecha a tela de carregamento, com sucesso ou falha.
                try { tela?.Encerrar(); } catch { }
                try { janela?.Close(); } catch { }
            }

            // Runs after the finally block, so the loading window is already closed before any
            // notice dialog opens.
            _OnExportacaoConcluida(ok, caminho);
        }

        /// <summary>
        /// Unlocks the UI first. On success it shows the path, adds the summary from
        /// ResumoPosExport when it is non-empty, and shows the AvisoPosExport notice when it has a
        /// message. The notice's Alerta flag picks a warning or a success icon. Errors in this part
        /// are swallowed, so opening the folder still runs.
        /// </summary>
        private void _OnExportacaoConcluida(bool ok, string caminho)
        {
            _SetUiBloqueada(false);
            if (ok)
            {
                _lblStatus.Text = $"Exportação concluida — {caminho}";
                // Resumo do arquivo gerado e aviso pós-exportação, se houver.
                try
                {
                    string resumo = ResumoPosExport();
                    if (!string.IsNullOrEmpty(resumo))
                        _lblStatus.Text = $"Exportação concluida ({resumo}) — {caminho}";

                    var aviso = AvisoPosExport();
                    if (aviso != null && !string.IsNullOrEmpty(aviso.Mensagem))
                    {
                        var opcoes = new OpcoesAviso
                        {
                            Itens = aviso.Itens,
                            Detalhes = aviso.Detalhes,
                            Nota = aviso.Nota
                        };
                        // The details label is overridden only when the notice provides a
                        // non-blank one.
                        if (!string.IsNullOrWhiteSpace(aviso.RotuloDetalhes))
                            opcoes.RotuloDetalhes = aviso.RotuloDetalhes;
                        DialogoAviso.Mostrar(
                            this,
                            aviso.Mensagem,
                            string.IsNullOrWhiteSpace(aviso.Titulo) ? "Exportação concluída" : aviso.Titulo,
                            MessageBoxButton.OK,
                            aviso.Alerta ? TipoAviso.Aviso : TipoAviso.Sucesso,
                            opcoes);
                    }
                }
                catch { }

                // Explorer opens the output folder only when the option is checked and the folder
                // exists.
                if (_chkAbrirPasta.IsChecked == true)
                {
                    try
                    {
                        string pasta = Path.GetDirectoryName(caminho);
                        if (!string.IsNullOrEmpty(pasta) && Directory.Exists(pasta))
                            Process.Start("explorer.exe", pasta);
                    }
                    catch { }
                }
            }
            else
            {
                // Cancelamento pelo usuário tem status próprio.
                _lblStatus.Text = CancelamentoExport.UltimaFoiCancelada
                    ? "Exportação cancelada."
                    : "Exportação falhou. Tente novamente.";
            }
        }

        /// <summary>
        /// Does nothing when the status label is null.
        /// </summary>
        private void _StatusErro(string msg)
        {
            if (_lblStatus != null)
                _lblStatus.Text = msg;
        }

        /// <summary>
        /// Formats whole seconds: 45 gives "45s", 120 gives "2 min", and 135 gives "2 min 15s".
        /// </summary>
        private static string _FormatarTempoSeg(int seg)
        {
            if (seg < 60) return seg + "s";
            int m = seg / 60;
            int s = seg % 60;
            if (s == 0) return m + " min";
            return m + " min " + s + "s";
        }

        /// <summary>
        /// Also sets _exportando, so the re-entry guard and the disabled controls always agree.
        /// Each control is null-checked before it is toggled.
        /// </summary>
        private void _SetUiBloqueada(bool bloqueada)
        {
            _exportando = bloqueada;
            if (_btnExportar != null) _btnExportar.IsEnabled = !bloqueada;
            if (_btnBrowse != null) _btnBrowse.IsEnabled = !bloqueada;
            if (_txtCaminho != null) _txtCaminho.IsEnabled = !bloqueada;
            if (_tabSistema != null) _tabSistema.IsEnabled = !bloqueada;
            if (_tabFamilia != null) _tabFamilia.IsEnabled = !bloqueada;
            if (_tabSegmento != null) _tabSegmento.IsEnabled = !bloqueada;
            if (_listaHost != null) _listaHost.IsEnabled = !bloqueada;
            if (_cboFonteCores != null) _cboFonteCores.IsEnabled = !bloqueada;
            if (_btnImportarPerfil != null) _btnImportarPerfil.IsEnabled = !bloqueada;
            if (_btnSalvarPreset != null) _btnSalvarPreset.IsEnabled = !bloqueada;
            if (_btnExportarPreset != null) _btnExportarPreset.IsEnabled = !bloqueada;
            if (_linhaGerirPreset != null) _linhaGerirPreset.IsEnabled = !bloqueada;

            // Swaps the export button's caption only when its content is a StackPanel whose second
            // child is a TextBlock. Any other layout leaves the caption unchanged.
            var content = _btnExportar?.Content as StackPanel;
            if (content != null && content.Children.Count >= 2 && content.Children[1] is TextBlock tb)
                tb.Text = bloqueada ? "Exportando..." : "Exportar";

        }
    }
}
