using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
using File = System.IO.File;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CriarVistas;

namespace Artemis.FrontEnd.CriarVistas.DetalhamentoConfig
{
    public partial class DetalhamentoConfigPage
    {
        /// <summary>Descompacta o pacote em pasta temporaria local; retorna a pasta (chamador apaga) e os caminhos internos.</summary>
        private static string _DesempacotarImportLocal(string pacotePath, out string cfgPath, out string rvtSidecar)
        {
            cfgPath = null; rvtSidecar = null;
            string tmp = Path.Combine(Path.GetTempPath(), "Artemis_cvimport_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            // The folder name carries a new Guid, so it starts empty and two imports never share a
            // folder.
            ZipFile.ExtractToDirectory(pacotePath, tmp);
            foreach (string f in Directory.GetFiles(tmp, "*.*", SearchOption.AllDirectories))
            {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                // Only the first .cfg and the first .rvt found are kept. With several of either,
                // the winner depends on the order GetFiles returns.
                if (ext == ".cfg" && cfgPath == null) cfgPath = f;
                else if (ext == ".rvt" && rvtSidecar == null) rvtSidecar = f;
            }
            // Only the .cfg is required. rvtSidecar stays null when the package has no .rvt, and
            // callers must allow for that.
            if (cfgPath == null)
            {
                // Sem retorno o chamador nao conhece a pasta: apaga aqui antes de falhar.
                try { Directory.Delete(tmp, true); } catch { }
                throw new FileNotFoundException("Pacote nao contem preferencias.cfg.");
            }
            return tmp;
        }

        /// <summary>Preview do RaltaTix: exporta a vista como PNG e carrega como BitmapImage (com cache).</summary>
        private BitmapImage _ExportarThumbnail(Autodesk.Revit.DB.View view, bool hd = false)
        {
            long id = view.Id.ValorId();
            var cache = hd ? _thumbnailCacheHD : _thumbnailCache;
            // A cache hit skips ExportImage entirely. Whatever image was stored under this id is
            // returned as it is.
            if (cache.TryGetValue(id, out BitmapImage cached))
                return cached;

            try
            {
                // Pasta própria do Artemis — evita poluir Temp e facilita limpeza.
                string exportDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ArtemisPreview");
                System.IO.Directory.CreateDirectory(exportDir);

                // The sequence number gives every export a new base name, so the prefix search
                // below finds this export's file rather than one left by an earlier export of the
                // same view.
                _exportSeq++;
                string fileBase = "preview_" + id + "_" + _exportSeq + (hd ? "_hd" : "");
                string filePath = System.IO.Path.Combine(exportDir, fileBase);

                ImageExportOptions opts = new ImageExportOptions
                {
                    FilePath = filePath,
                    ExportRange = ExportRange.SetOfViews,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_72,
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = hd ? PX_AMPLIADO : PX_CARD
                };
                opts.SetViewsAndSheets(new List<ElementId> { view.Id });

                long t0 = global::CriarVistas.EtapaCV.Agora();   // ExportImage e lento: tempo medido no log
                _doc.ExportImage(opts);
                global::CriarVistas.EtapaCV.Linha("revisar.thumb", global::CriarVistas.EtapaCV.Ms(t0), 1, view,
                    "tipo=" + view.ViewType + " px=" + (hd ? PX_AMPLIADO : PX_CARD) + " (ExportImage, sem cache)");

                // ExportImage pode sufixar o nome (ex: "_1.png") — buscar arquivo gerado.
                string[] arquivos = System.IO.Directory.GetFiles(exportDir, fileBase + "*", System.IO.SearchOption.TopDirectoryOnly);
                string png = null;
                foreach (string a in arquivos)
                    if (a.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) { png = a; break; }

                if (png != null && System.IO.File.Exists(png))
                {
                    BitmapImage bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad decodes every pixel during EndInit, which is what lets the PNG be
                    // deleted right after. IgnoreImageCache keeps WPF from handing back an earlier
                    // decode cached for the same URI.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bmp.UriSource = new Uri(png, UriKind.Absolute);
                    bmp.EndInit();
                    // Freezing makes the bitmap immutable and usable from any thread, so one
                    // cached instance can be shared by every card that shows this view.
                    bmp.Freeze();

                    // The card cache and the HD cache are separate, so the same element id can
                    // hold one image of each size.
                    cache[id] = bmp;

                    // Apagar o PNG temporário — o BitmapImage já tem os pixels em memória.
                    try { System.IO.File.Delete(png); } catch { }

                    return bmp;
                }
            }
            catch { /* quiet fail — Card cai no placeholder "sem imagem" */ }

            return null;
        }

        // ================== AJUSTE AO VIVO ==================

        /// <summary>Entra no modo de ajuste ao vivo: a vista do Revit (a mesma que esta no card ampliado) vira a vista ativa.</summary>
        private void _EntrarAjusteAoVivo()
        {
            // Live mode is refused while it is already on or while a request is still pending. The
            // same AjustePendente check blocks the boundary editor, so the two modes never
            // overlap.
            if (_vistaPreview == null || _uidoc == null || _painelAjuste == null || _aoVivo || AjustePendente != null) return;
            // Reading ActiveView can throw. A null here just means no view is restored on exit.
            try { _vistaAtivaAntesDoVivo = _uidoc.ActiveView; } catch { _vistaAtivaAntesDoVivo = null; }
            if (OnHideWindow != null)
            {
                // Com orquestrador presente: publica o PEDIDO e esconde a janela; o ajuste
                // e reaberto fora deste contexto. Sem orquestrador, cai no ajuste hospedado (fallback).
                var pedido = new PedidoAjusteAoVivo
                {
                    VistaId = _vistaPreview.Id.ValorId(),
                    VistaAtivaAntesId = (_vistaAtivaAntesDoVivo != null && _vistaAtivaAntesDoVivo.Id != _vistaPreview.Id)
                        ? _vistaAtivaAntesDoVivo.Id.ValorId() : -1L,
                    Ampliado = _ampliado
                };
                try
                {
                    // Selection is optional. If it fails, SelecionadasIds keeps its default and
                    // the request still goes out.
                    pedido.SelecionadasIds = ObterVistasSelecionadas().Select(id => id.ValorId()).ToList();
                }
                catch { /* selecao so melhora a transferencia de volta; sem ela o ajuste ainda funciona */ }

                // The request is stored before the window is hidden, so any call that arrives
                // while hidden sees it and returns at the guard above.
                AjustePendente = pedido;
                DiagVistas.Log("ajuste ao vivo: pedido de suspensao para \"" + _vistaPreview.Name + "\"");
                OnHideWindow();
                return;
            }
            _EntrarAjusteAoVivoModal();
        }

        private void _EntrarAjusteAoVivoModal()   // FALLBACK: sem orquestrador, ajuste hospedado direto no Revit
        {
            // If the view cannot be activated, the method returns before _aoVivo is set. Exit
            // stays a no-op and no transaction group is opened.
            try { _uidoc.ActiveView = _vistaPreview; }
            catch (Exception ex)
            {
                DiagVistas.Erro("_EntrarAjusteAoVivo.ActiveView", ex);
                var janelaErro = Window.GetWindow(_areaAmpliada);
                DialogoAviso.Erro(janelaErro,
                    "O Revit não abriu a vista \"" + _vistaPreview.Name + "\" para o ajuste ao vivo. "
                    + "Tente de novo; se continuar, feche o ajuste e abra a vista pelo Navegador de Projeto.",
                    "Não foi possível abrir a vista",
                    new OpcoesAviso { Detalhes = ex.Message });
                return;
            }
            // The flag is set only after the view is really active, because _SairAjusteAoVivo uses
            // it as its idempotence key.
            _aoVivo = true;
            DiagVistas.Log("ajuste ao vivo: vista ativa = \"" + _vistaPreview.Name + "\"");

            // Grupo transacional do ajuste: concluir assimila, cancelar reverte.
            try
            {
                _grupoAoVivo = new TransactionGroup(_doc, "RaltaTix — Ajuste ao vivo de \"" + _vistaPreview.Name + "\"");
                _grupoAoVivo.Start();
            }
            catch (Exception ex)
            {
                DiagVistas.Erro("_grupoAoVivo.Start", ex);
                // When the group fails to start, live mode goes on without it. Exit then finds no
                // group, so there is nothing to assimilate or roll back.
                _grupoAoVivo = null;
            }

            _SincronizarBlocoNome();

            // Regua na area ampliada, em modo ao vivo.
            _painelAjuste.Definir(_doc, _vistaPreview, () => _RedesenharAoVivo(),
                aoConcluir: () => _SairAjusteAoVivo(false),   // concluir = confirma as mudancas
                aoVivo: true,
                aoCancelar: () => _SairAjusteAoVivo(true));   // ✕ = cancela e reverte o ajuste inteiro
            // Tenta a tela cheia do orquestrador; sem ela, a regua entra na grade da area ampliada.
            bool telaCheia = false;
            // The callback returns true only when the orchestrator took over the panel. An
            // exception counts as false and falls back to the grid.
            try { telaCheia = OnEntrarPalete != null && OnEntrarPalete(_painelAjuste.Raiz); }
            catch (Exception ex) { DiagVistas.Erro("OnEntrarPalete", ex); }
            // The Contains check keeps the panel from being added twice, since adding an element
            // that already has a parent throws.
            if (!telaCheia && _ampGrid != null && !_ampGrid.Children.Contains(_painelAjuste.Raiz))
            {
                // Column 1 with a row span of 4 places the ruler beside the image, covering the
                // full height of the enlarged grid.
                System.Windows.Controls.Grid.SetColumn(_painelAjuste.Raiz, 1);
                System.Windows.Controls.Grid.SetRowSpan(_painelAjuste.Raiz, 4);
                _ampGrid.Children.Add(_painelAjuste.Raiz);
            }
        }

        private void _RedesenharAoVivo()
        {
            // Regenera e descarrega o desenho da vista ativa para o ajuste aparecer na hora.
            try { _uidoc.RefreshActiveView(); } catch (Exception ex) { DiagVistas.Erro("RefreshActiveView", ex); }
            try { _uidoc.UpdateAllOpenViews(); } catch (Exception ex) { DiagVistas.Erro("UpdateAllOpenViews", ex); }
            // DoEvents pumps pending Windows Forms messages so Revit can repaint before control
            // comes back.
            try { System.Windows.Forms.Application.DoEvents(); } catch (Exception ex) { DiagVistas.Erro("DoEvents", ex); }
            // Invoking an empty delegate at Background priority returns only after every
            // higher-priority WPF item, rendering included, has run.
            try { Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { })); } catch { }
            DiagVistas.Log("ao vivo: redesenho pedido (RefreshActiveView + UpdateAllOpenViews + DoEvents)");
        }

        /// <summary>Sai do ajuste confirmando as mudancas: comita o grupo, restaura a vista ativa, devolve o card ampliado a galeria. Idempotente (chave _aoVivo).</summary>
        private void _SairAjusteAoVivo() { _SairAjusteAoVivo(false); }

        private void _SairAjusteAoVivo(bool cancelar)
        {
            // The flag is cleared before any callback runs, so a second exit triggered from inside
            // the callbacks below returns at once.
            if (!_aoVivo) return;
            _aoVivo = false;

            // Fecha o grupo transacional: Assimilate (confirmar) ou RollBack (cancelar).
            try
            {
                // HasStarted also covers a group that exists but never started.
                if (_grupoAoVivo != null && _grupoAoVivo.HasStarted())
                {
                    if (cancelar) _grupoAoVivo.RollBack();
                    else _grupoAoVivo.Assimilate();
                    DiagVistas.Log("ajuste ao vivo: grupo " + (cancelar ? "REVERTIDO (cancelar)" : "assimilado (concluir)"));
                }
            }
            catch (Exception ex) { DiagVistas.Erro("_grupoAoVivo." + (cancelar ? "RollBack" : "Assimilate"), ex); }
            finally { _grupoAoVivo = null; _SincronizarBlocoNome(); }

            // Volta para a vista ativa de antes do ajuste, se ainda valida e diferente da vista ajustada.
            try
            {
                var antes = _vistaAtivaAntesDoVivo;
                _vistaAtivaAntesDoVivo = null;
                // IsValidObject is checked because the previous view may have been deleted while
                // live, or removed by the rollback.
                if (antes != null && antes.IsValidObject
                    && (_vistaPreview == null || antes.Id != _vistaPreview.Id))
                {
                    _uidoc.ActiveView = antes;
                    DiagVistas.Log("ajuste ao vivo: vista ativa restaurada = \"" + antes.Name + "\"");
                }
            }
            catch (Exception ex) { DiagVistas.Erro("_SairAjusteAoVivo.restaurarVista", ex); }

            // Fecha a tela cheia do orquestrador; depois tira a regua da grade da area ampliada.
            try { OnSairPalete?.Invoke(); }
            catch (Exception ex) { DiagVistas.Erro("OnSairPalete", ex); }
            // Remove does nothing when the panel was hosted in full screen and never added to the
            // grid.
            try { if (_ampGrid != null) _ampGrid.Children.Remove(_painelAjuste.Raiz); } catch { }
            // The view is refreshed only after the group is closed and the previous view restored,
            // so it reflects the final document state.
            try { _AposAjusteNaVista(_vistaPreview); }
            catch (Exception ex) { DiagVistas.Erro("_SairAjusteAoVivo.apos", ex); }
            try { _AtualizarAmpliado(); }
            catch (Exception ex) { DiagVistas.Erro("_SairAjusteAoVivo.amp", ex); }
        }

        /// <summary>Botão flutuante translúcido sobre a imagem (canto superior direito), com hover em tom suave.</summary>
        private static System.Windows.Controls.Border _BotaoFlutuante(string texto, string icone, string dica, System.Action acao, bool primario = false)
        {
            var azul = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x14, 0x64, 0xBE));
            var branco = System.Windows.Media.Brushes.White;
            var corTexto = primario ? branco : azul;
            var fundo = primario ? azul : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xF2, 0xFF, 0xFF, 0xFF));
            var fundoHover = primario ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x12, 0x56, 0xA6)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEC, 0xF3, 0xFC));

            // Icone vetorial (linha fina); herda a cor do texto.
            var sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The icon is drawn at its own coordinates with no stretching, so the geometry has to
            // fit within 16×16.
            var p = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(icone), Stroke = corTexto, StrokeThickness = 1.4,
                Fill = primario ? (System.Windows.Media.Brush)azul : System.Windows.Media.Brushes.White,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                Stretch = System.Windows.Media.Stretch.None, Width = 16, Height = 16,
                Margin = new System.Windows.Thickness(0, 0, 7, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            sp.Children.Add(p);
            sp.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = texto, FontSize = primario ? 12.5 : 11.5, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = primario ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0D, 0x2B, 0x57)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });

            var border = new System.Windows.Controls.Border
            {
                Background = fundo,
                BorderBrush = primario ? azul : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCB, 0xDE, 0xF6)),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(8),
                Padding = primario ? new System.Windows.Thickness(14, 8, 16, 9) : new System.Windows.Thickness(12, 6, 14, 7),
                Margin = new System.Windows.Thickness(0, 18, 18, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = dica,
                Child = sp,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 8, ShadowDepth = 1, Opacity = 0.18 }
            };
            // The event is marked handled so the click does not reach the image or card underneath
            // and trigger its action too.
            border.MouseLeftButtonDown += (s, e) => { e.Handled = true; acao?.Invoke(); };
            // The hover handlers capture this button's own brushes, so each button restores its
            // own resting background.
            border.MouseEnter += (s, e) => border.Background = fundoHover;
            border.MouseLeave += (s, e) => border.Background = fundo;

            return border;
        }

        /// <summary>Rotulo flutuante do canto inferior direito — fica AO LADO do botao de canto
        /// (36px, margem 10 a direita/baixo; o rotulo sai 54px mais a esquerda).
        /// Mesmo visual do botao flutuante (azulado translucido), tamanho menor.</summary>
        private static System.Windows.Controls.Border _RotuloAoLadoDoCanto(string texto, System.Action acao)
        {
            var azul = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x14, 0x64, 0xBE));
            var border = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xF2, 0xFF, 0xFF, 0xFF)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCB, 0xDE, 0xF6)),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(6),
                Padding = new System.Windows.Thickness(11, 3, 11, 4),
                Margin = new System.Windows.Thickness(0, 0, 54, 16),      // ao lado do botao de canto
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Ampliar e editar a vista",
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = texto, FontSize = 11.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = azul
                }
            };
            border.MouseLeftButtonDown += (s, e) => { e.Handled = true; acao?.Invoke(); };
            border.MouseEnter += (s, e) => border.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEC, 0xF3, 0xFC));
            border.MouseLeave += (s, e) => border.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xF2, 0xFF, 0xFF, 0xFF));
            return border;
        }

        /// <summary>Botão redondo flutuante (canto inferior direito do card), translúcido.</summary>
        private static System.Windows.Controls.Button _BotaoCanto(string icone, string dica)
        {
            var base_ = System.Windows.Media.Color.FromRgb(0x14, 0x64, 0xBE);

            // TEMPLATE proprio: fundo e borda vem do Border "bg", com hover e pressionado por trigger.
            var tpl = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
            var bd = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border), "bg");
            // A radius of 18 is half the 36 px size, which makes the button a circle.
            bd.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(18));
            bd.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(1));
            bd.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x66, base_.R, base_.G, base_.B)));
            // The template background is bound to the button's Background, so the resting tint set
            // below shows through. The triggers then override it on "bg".
            bd.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var cp = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            cp.SetValue(System.Windows.Controls.ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            cp.SetValue(System.Windows.Controls.ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            bd.AppendChild(cp);
            tpl.VisualTree = bd;
            var tHover = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            // The tint grows more opaque from rest to hover to pressed, using alphas 0x33, 0x59
            // and 0x8C of the same base color.
            tHover.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x59, base_.R, base_.G, base_.B)), "bg"));
            tHover.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Media.SolidColorBrush(base_), "bg"));
            tpl.Triggers.Add(tHover);
            var tPress = new System.Windows.Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            tPress.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x8C, base_.R, base_.G, base_.B)), "bg"));
            tpl.Triggers.Add(tPress);

            var btn = new System.Windows.Controls.Button
            {
                Width = 36, Height = 36,
                Margin = new System.Windows.Thickness(0, 0, 10, 10),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = dica,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x33, base_.R, base_.G, base_.B)),
                Template = tpl,
                Content = new System.Windows.Shapes.Path
                {
                    Data = System.Windows.Media.Geometry.Parse(icone),
                    Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0D, 0x3F, 0x7A)),
                    StrokeThickness = 1.7,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                    Stretch = System.Windows.Media.Stretch.None, Width = 16, Height = 16,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                },
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 6, ShadowDepth = 1, Opacity = 0.22 }
            };
            return btn;
        }

        /// <summary>Alterna visibilidade da área ampliada do card central (ou conclui a edição).</summary>
        private void _AlternarAmpliado()
        {
            if (_ampliado && _editando)
            {
                // Sair do modo edição = confirmar os limites. Se nada valeu,
                // volta a mostrar a área e fica editando (nunca fecha perdendo o trabalho).
                _ampliado = false;
                // The area is hidden before concluding, so the enlarged view does not flash while
                // the editor closes.
                _areaAmpliada.Visibility = Visibility.Collapsed;   // esconde ANTES pra vista nao piscar ampliada
                // A false result means editing did not end. The area comes back and editing goes
                // on, so work is never lost.
                if (!_ConcluirEditorLimites())
                {
                    _ampliado = true;
                    _areaAmpliada.Visibility = Visibility.Visible;
                }
                return;
            }
            _ampliado = !_ampliado;
            _areaAmpliada.Visibility = _ampliado ? Visibility.Visible : Visibility.Collapsed;
            // Content is refreshed only on opening. Closing only hides it.
            if (_ampliado) _AtualizarAmpliado();
        }

        /// <summary>Atualiza conteúdo da área ampliada (chamado na seleção e no alternar).</summary>
        private void _AtualizarAmpliado()
        {
            if (_areaAmpliada == null || !_ampliado) return;

            // Ampliado usa a imagem HD (PX_AMPLIADO); sem ela, cai no último thumbnail.
            BitmapImage bmpFrescoAmp = null;
            if (_vistaPreview != null)
            {
                // ExportImage bloqueia: cursor de espera durante a exportação.
                var cursorAmp = System.Windows.Input.Mouse.OverrideCursor;
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                // The first open exports at PX_AMPLIADO. Later opens hit the HD cache and return
                // at once.
                try { bmpFrescoAmp = _ExportarThumbnail(_vistaPreview, hd: true); }
                catch (Exception ex) { DiagVistas.Erro("_AtualizarAmpliado.hd", ex); }
                finally { System.Windows.Input.Mouse.OverrideCursor = cursorAmp; }
            }
            // If the HD export returns null or throws, the last card thumbnail is shown instead.
            _imgAmpliada.Source = bmpFrescoAmp ?? _ultimoThumb;

            _lblAmpTitulo.Text = _vistaPreview != null ? _vistaPreview.Name : "";

            // Rodapé informativo: "Planta · Escala 1:50".
            string info = "";
            if (_vistaPreview != null)
            {
                string tipo = _RotuloTipoVista(_vistaPreview.ViewType);
                string escala = "N/A";
                // Reading Scale can throw for some views. The label then keeps "N/A".
                try { escala = "1:" + _vistaPreview.Scale.ToString(); } catch { }
                info = tipo + "     ·     Escala " + escala;
            }
            _lblAmpInfo.Text = info;
            // Botão de limites: com vista, só se a vista suporta limites; sem documento, só se houver motor externo. Nunca durante a edição.
            if (_btnLimites != null)
                _btnLimites.Visibility = ((_vistaPreview != null
                                              ? global::CriarVistas.AplicadorLimites.Suporta(_vistaPreview)
                                              : (_doc == null && EditorLimitesVista.MotorParaRig != null))
                                          && !_editando)
                                         ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>True quando a vista oferece os controles de alcance de recorte no card.</summary>
        private static bool _AlcasNoCard(Autodesk.Revit.DB.View v)
        {
            return global::CriarVistas.AplicadorLimites.AlcasNoCard(v);
        }

        // *** EDITOR DE LIMITES ***

        /// <summary>Entra no editor: esconde a imagem ampliada e abre o editor de limites com o motor da vista.</summary>
        private void _EntrarEditorLimites()
        {
            try
            {
                // The editor opens only from the enlarged card, and never during live mode or
                // while a live request is pending.
                if (_editor == null || _editando || _aoVivo || AjustePendente != null || !_ampliado) return;
                global::CriarVistas.IMotorEditor motor = null;
                if (_doc != null)
                {
                    if (_vistaPreview == null || !global::CriarVistas.AplicadorLimites.Suporta(_vistaPreview))
                        return;
                    // O editor pinta o cache HD da vista, se houver; senão, o último thumbnail.
                    var vistaCap = _vistaPreview;
                    // The id is captured once, and the delegate reads the HD cache each time it
                    // paints, so an HD export that finishes later is still picked up.
                    long vidCap = vistaCap.Id.ValorId();
                    motor = new global::CriarVistas.MotorEditorRevit(_doc, vistaCap, delegate
                    {
                        BitmapImage hdCap;
                        return _thumbnailCacheHD.TryGetValue(vidCap, out hdCap) ? hdCap : _ultimoThumb;
                    }, _Cache3D);
                }
                else if (EditorLimitesVista.MotorParaRig != null)
                {
                    motor = EditorLimitesVista.MotorParaRig();
                }
                // Without an engine, the method leaves before touching any state, so the page
                // stays as it was.
                if (motor == null) return;
                // _editando is set before Entrar, so if Entrar throws, the catch sees it and calls
                // _SairEditorLimites to undo this setup.
                _editando = true;
                // From here on, the live view is the editor's view, not only the preview.
                _vistaEditor = _vistaPreview;     // a vista viva passa a ser a do editor
                _SincronizarBlocoNome();
                // The gallery is disabled so that changing the selection cannot swap the view
                // under the open editor.
                if (_colPreview != null) _colPreview.IsEnabled = false;   // galeria desabilitada durante a edição
                _imgAmpliada.Visibility = Visibility.Collapsed;
                if (_btnLimites != null) _btnLimites.Visibility = Visibility.Collapsed;
                _editor.Raiz.Visibility = Visibility.Visible;
                _editor.Entrar(motor);
            }
            catch (Exception ex) { _LogEditorErro("_EntrarEditorLimites", ex); if (_editando) _SairEditorLimites(false, null); }
        }

        /// <summary>Concluir das DUAS pontas. Idempotente (ponta já fechada = true).</summary>
        private bool _ConcluirEditorLimites()
        {
            // A call when editing has already ended counts as success. That is why
            // _AlternarAmpliado can call this without checking first.
            if (!_editando) return true;
            try { if (_editor != null) _editor.Concluir(); }
            catch (Exception ex) { _LogEditorErro("_ConcluirEditorLimites", ex); }
            // Concluir is expected to end editing through its own callbacks. The result reports
            // whether _editando actually went false, not whether Concluir threw.
            return !_editando;
        }
    }
}
