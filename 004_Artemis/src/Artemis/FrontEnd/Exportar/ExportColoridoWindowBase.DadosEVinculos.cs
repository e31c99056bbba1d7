using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.Exportar.IFCColorido;
using Artemis.FrontEnd.Shared;
using Microsoft.Win32;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.Exportar
{
    /// <summary>
    /// Carga dos dados, lista de categorias, painel de vinculos, QR code e os botoes/icones da
    /// janela base de export colorido.
    /// </summary>
    public abstract partial class ExportColoridoWindowBase : Window
    {
        // ====================================================================
        // Dados e lista
        // ====================================================================

        // Uma unica leitura dos tubos alimenta as tres coletas, para os totais baterem entre abas.
        private void _CarregarDados()
        {
            try
            {
                var leitura = LeituraTubos.Ler(_doc, _view3D);
                _sistemas = ColetarSistemasAtivosAction.Execute(_doc, _view3D, leitura);
                _tipos = ColetarTiposTuboAtivosAction.Execute(_doc, _view3D, leitura);
                _segmentos = ColetarSegmentosAtivosAction.Execute(_doc, _view3D, leitura, out _tubosSemSegmento);
            }
            catch (Exception ex)
            {
                _erroDeColeta = true;
                _lblStatus.Text = "Erro ao ler os tubos do modelo: " + ex.Message;
            }
            _PopularListaVinculos();
        }

        private void _RenderizarLista()
        {
            if (_listaHost == null) return;
            _listaHost.Children.Clear();
            if (_abaAtiva == 0)
            {
                foreach (var s in _sistemas) _listaHost.Children.Add(_CriarLinhaSistema(s));
                if (_sistemas.Count == 0) _listaHost.Children.Add(_CriarMensagemVazia("Nenhum tubo com sistema MEP neste modelo."));
            }
            else if (_abaAtiva == 1)
            {
                foreach (var t in _tipos) _listaHost.Children.Add(_CriarLinhaTipo(t));
                if (_tipos.Count == 0) _listaHost.Children.Add(_CriarMensagemVazia("Nenhum tipo de tubo neste modelo."));
            }
            else
            {
                foreach (var seg in _segmentos) _listaHost.Children.Add(_CriarLinhaSegmento(seg));
                if (_segmentos.Count == 0) _listaHost.Children.Add(_CriarMensagemVazia("Nenhum tubo com segmento definido neste modelo."));
            }
        }

        private static bool _ContemAlgum(string texto, string[] chaves)
        {
            return chaves.Any(k => texto.Contains(k));
        }

        // ====================================================================
        // Vinculos
        // ====================================================================

        private UIElement _BuildPainelVinculos()
        {
            var painel = new StackPanel();
            painel.Children.Add(_SectionHeader("Vínculos", "Marque para levar os modelos vinculados junto no arquivo exportado."));
            _stkVinculos = new StackPanel();
            painel.Children.Add(_stkVinculos);
            var btnIncluir = _BuildBotaoOutlineRoxoComIcone("Incluir vínculo", _BuildUploadIconGeometry());
            btnIncluir.Margin = new Thickness(0, 10, 0, 0);
            btnIncluir.HorizontalAlignment = HorizontalAlignment.Stretch;
            btnIncluir.Click += (s, e) => { if (!_exportando) _AbrirGerenciadorVinculos(); };
            painel.Children.Add(btnIncluir);
            return new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(9, 18, 9, 18),
                Content = painel
            };
        }

        // Um card por vinculo: [marcar] [icone] [nome + grupo] [status] [menu].
        private void _PopularListaVinculos()
        {
            if (_stkVinculos == null) return;
            _stkVinculos.Children.Clear();
            _chkPorLink.Clear();
            var links = new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
            if (links.Count == 0) { _stkVinculos.Children.Add(_CriarMensagemVazia("Nenhum vínculo neste modelo.")); return; }

            foreach (var li in links)
            {
                long id = li.Id.ValorId();
                bool disponivel = li.GetLinkDocument() != null;
                bool visivel = _view3D == null || !li.IsHidden(_view3D);
                var estilo = _ResolverEstiloVinculo(li.Name);

                var card = _CriarCardModerno();
                var g = new Grid();
                for (int i = 0; i < 5; i++)
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

                var chk = new CheckBox { Style = _GetModernCheckboxStyle(), IsEnabled = disponivel, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
                _chkPorLink[id] = chk;
                g.Children.Add(chk);

                var icone = _BuildIconeBoxComGeometria(estilo.geom, estilo.cor);
                Grid.SetColumn(icone, 1); g.Children.Add(icone);

                var nome = new StackPanel { Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
                nome.Children.Add(new TextBlock { Text = _NomeAmigavelLink(li.Name), Foreground = ArtemisTheme.TextoTituloBrush, FontSize = 12, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
                nome.Children.Add(new TextBlock { Text = estilo.grupo, Foreground = ArtemisTheme.TextoDicaBrush, FontSize = 10.5 });
                Grid.SetColumn(nome, 2); g.Children.Add(nome);

                var status = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
                var ponto = new StackPanel { Orientation = Orientation.Horizontal };
                ponto.Children.Add(new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center });
                ponto.Children.Add(new TextBlock { FontSize = 10.5 });
                status.Children.Add(ponto);
                Grid.SetColumn(status, 3); g.Children.Add(status);

                var kebab = _BuildKebabButton();
                var menu = new ContextMenu();
                menu.Items.Add(_BuildMenuItem(_GeomIconePalette(), "Cor do vínculo", () => _AplicarCorGeralVinculo(li)));
                menu.Items.Add(_BuildMenuItem(_GeomIconeUndo(), "Mostrar / ocultar na vista 3D", () =>
                {
                    visivel = !visivel;
                    _SetVisibilidadeLinkNaVista(id, visivel);
                    _AtualizarStatusLinha(card, visivel, disponivel);
                }));
                kebab.ContextMenu = menu;
                kebab.Click += (s, e) => { menu.PlacementTarget = kebab; menu.IsOpen = true; };
                Grid.SetColumn(kebab, 4); g.Children.Add(kebab);

                card.Child = g;
                _AtualizarStatusLinha(card, visivel, disponivel);
                _stkVinculos.Children.Add(card);
            }
        }

        // ====================================================================
        // QR code do link do Sketchfab
        // ====================================================================

        // A imagem vem do servico externo api.qrserver.com, com o link que o usuario digitar.
        private void _AbrirGerarQrCode()
        {
            string link = DialogHelper.PedirTexto("Gerar QR Code", "Link do modelo no Sketchfab:", "https://sketchfab.com/", this);
            if (string.IsNullOrWhiteSpace(link)) return;
            var dlg = new SaveFileDialog { Filter = "Imagem PNG (*.png)|*.png", FileName = "QRCode_Sketchfab.png" };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                {
                    byte[] png = http.GetByteArrayAsync("https://api.qrserver.com/v1/create-qr-code/?size=600x600&data="
                        + Uri.EscapeDataString(link.Trim())).GetAwaiter().GetResult();
                    File.WriteAllBytes(dlg.FileName, png);
                }
                DialogoAviso.Info(this, dlg.FileName, "QR Code gerado");
            }
            catch (Exception ex)
            {
                DialogoAviso.Erro(this, "Confira a conexão com a internet e tente de novo.", "Não foi possível gerar o QR Code",
                    new OpcoesAviso { Detalhes = ex.Message });
            }
        }

        private Button _BuildBotaoQrCode()
        {
            var btn = _BuildPillButton("QR Code", Geometry.Parse("M0,0 H6 V6 H0 Z M10,0 H16 V6 H10 Z M0,10 H6 V16 H0 Z M10,10 H12 V12 H10 Z M14,14 H16 V16 H14 Z M12,12 H14 V14 H12 Z"), false);
            btn.ToolTip = "Gerar um QR Code com o link do modelo no Sketchfab";
            return btn;
        }

        // ====================================================================
        // Recursos, botoes e icones
        // ====================================================================

        private void _AplicarResources()
        {
            try
            {
                Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Parse(
                    "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'" +
                    " xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
                    ArtemisStyles.AplicarTema(ArtemisStyles.ResourcesXaml) + "</ResourceDictionary>"));
            }
            catch { }
        }

        private UIElement _SectionHeader(string titulo, string info)
        {
            var el = info == null ? _LabelSimples(titulo) : _LabelComInfo(titulo, info);
            ((FrameworkElement)el).Margin = new Thickness(0, 0, 0, 10);
            return el;
        }

        private Button _BuildFooterButton(string texto, bool primario)
        {
            var cor = new SolidColorBrush(_Hex(HexCorBotaoExportar));
            return new Button
            {
                Content = texto, MinWidth = 110, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(18, 9, 18, 9), Cursor = System.Windows.Input.Cursors.Hand,
                Background = primario ? cor : ArtemisTheme.FundoCardBrush,
                Foreground = primario ? Brushes.White : ArtemisTheme.TextoCorpoBrush,
                BorderBrush = primario ? cor : ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1), Template = _BotaoRoundedTemplate(8)
            };
        }

        private Button _BuildPillButton(string texto, Geometry icone, bool primario)
        {
            var btn = _BuildBotaoOutlineRoxoComIcone(texto, icone);
            btn.Template = _BotaoRoundedTemplate(16);
            if (primario) btn.Background = new SolidColorBrush(_LightenColor(_Hex("#7355C8"), 0.85));
            return btn;
        }

        private Button _BuildIconButton(Geometry icone, string tooltip)
        {
            return new Button
            {
                Content = _PathIcone(icone, ArtemisTheme.TextoCorpoBrush, 16), ToolTip = tooltip,
                Width = 38, Height = 36, Cursor = System.Windows.Input.Cursors.Hand,
                Background = ArtemisTheme.InputFundoBrush, BorderBrush = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1), Template = _BotaoRoundedTemplate(8)
            };
        }

        private Button _BuildBotaoIconePreset(Geometry icone, string tooltip)
        {
            var btn = _BuildIconButton(icone, tooltip);
            btn.Width = 32; btn.Height = 30;
            btn.Content = _PathIcone(icone, new SolidColorBrush(_Hex("#7355C8")), 14);
            return btn;
        }

        private System.Windows.Shapes.Path _PathIcone(Geometry icone, Brush tinta, double tamanho)
        {
            return new System.Windows.Shapes.Path
            {
                Data = icone, Stroke = tinta, StrokeThickness = 1.5, Fill = Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.Uniform, Width = tamanho, Height = tamanho,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
        }

        // Tres caixas empilhadas (o icone do cabecalho).
        private UIElement _BuildCuboStackIcon(Brush tinta, double tamanho)
        {
            return _PathIcone(Geometry.Parse("M8,1 L14,4 L8,7 L2,4 Z M2,8 L8,11 L14,8 M2,12 L8,15 L14,12"), tinta, tamanho);
        }

        private Geometry _GeomMinimizar() => Geometry.Parse("M 0,5 L 10,5");
        private Geometry _GeomMaximizar() => Geometry.Parse("M 0.5,0.5 L 9.5,0.5 L 9.5,9.5 L 0.5,9.5 Z");
        private Geometry _GeomFechar() => Geometry.Parse("M 0,0 L 10,10 M 10,0 L 0,10");

        private Geometry _BuildUploadIconGeometry() => Geometry.Parse("M8,11 L8,2 M4,6 L8,2 L12,6 M2,11 L2,14 L14,14 L14,11");
        private Geometry _BuildDownloadIconGeometry() => Geometry.Parse("M8,2 L8,11 M4,7 L8,11 L12,7 M2,11 L2,14 L14,14 L14,11");
        private Geometry _BuildDiskIconGeometry() => Geometry.Parse("M2,2 L12,2 L14,4 L14,14 L2,14 Z M5,2 L5,6 L11,6 L11,2 M5,14 L5,10 L11,10 L11,14");
        private Geometry _BuildFolderIconGeometry() => Geometry.Parse("M1,4 L1,14 L15,14 L15,5 L7,5 L5.5,3 L1,3 Z");
        private Geometry _BuildGearIconGeometry() => Geometry.Parse("M8,5.5 A2.5,2.5 0 1 1 7.99,5.5 Z M8,1 L8,3 M8,13 L8,15 M1,8 L3,8 M13,8 L15,8 M3,3 L4.5,4.5 M11.5,11.5 L13,13 M13,3 L11.5,4.5 M4.5,11.5 L3,13");
        private Geometry _BuildLayersIconGeometry() => Geometry.Parse("M8,1 L15,5 L8,9 L1,5 Z M1,8 L8,12 L15,8 M1,11 L8,15 L15,11");
        private Geometry _BuildPencilIconGeometry() => Geometry.Parse("M2,14 L3,10 L11,2 L14,5 L6,13 Z M9.5,3.5 L12.5,6.5");
        private Geometry _BuildRefreshIconGeometry() => Geometry.Parse("M13,8 A5,5 0 1 1 11.5,4.5 M12,1 L12,5 L8,5");
        private Geometry _BuildTrashIconGeometry() => Geometry.Parse("M2,4 L14,4 M6,4 L6,2 L10,2 L10,4 M3.5,4 L4.5,14 L11.5,14 L12.5,4 M6.5,7 L6.5,11 M9.5,7 L9.5,11");
    }
}
