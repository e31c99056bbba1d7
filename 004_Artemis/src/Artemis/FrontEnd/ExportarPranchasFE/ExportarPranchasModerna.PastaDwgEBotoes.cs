/*
 * Builds the DWG destination-folder row, the secondary and primary buttons, and the folder picker
 * for the sheet export window, and copies the Advanced Settings controls into `_settings`. It also
 * runs an export action on a worker thread while watching the loading screen for cancellation. A
 * click on the folder row goes through `_EscolherPastaDwg` to `_PickPasta`, and the chosen path is
 * written into `_txtPastaDwg`. Any change to that text box hides its placeholder and calls
 * `_AtualizarPreview`. `_AtualizarVisibilidadeLinhaDwg` shows the row only when both formats are
 * checked and the folder mode is `Separadas`.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Markup;
using WinFormsTextBox       = System.Windows.Forms.TextBox;
using WinFormsFolderBrowser = System.Windows.Forms.FolderBrowserDialog;
using WinFormsDialogResult  = System.Windows.Forms.DialogResult;
using FolderDialog = System.Windows.Forms.FolderBrowserDialog;
using FlowDirection = System.Windows.FlowDirection;

using Autodesk.Revit.UI;
using Artemis.FrontEnd.TelaCarregamento;
using Artemis.FrontEnd.Shared;
using ExportarPranchas;

namespace Artemis.FrontEnd.ExportarPranchasFE
{
    public partial class ExportarPranchasModerna : Window
    {
        /// <summary>
        /// Creates the row and, as a side effect, assigns `_txtPastaDwg`, so it must run before
        /// `_EscolherPastaDwg` or anything else that reads that field.
        /// </summary>
        private System.Windows.Controls.Border _BuildLinhaPastaDwg()
        {
            var card = new System.Windows.Controls.Border { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
            var sp = new System.Windows.Controls.StackPanel();
            sp.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Pasta de Destino do DWG:", Foreground = _Texto(),
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Margin = new System.Windows.Thickness(0,0,0,8)
            });

            var border = new System.Windows.Controls.Border
            {
                Background      = _BgCard(), BorderBrush     = _BordaForte(),
                BorderThickness = new System.Windows.Thickness(1), CornerRadius    = new System.Windows.CornerRadius(8),
                Padding         = new System.Windows.Thickness(10,6,10,6), Cursor = System.Windows.Input.Cursors.Hand
            };
            var grid = new System.Windows.Controls.Grid();
            // The Auto column is sized to the folder icon, and the star column gives all remaining
            // width to the path text.
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            var folder = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 1,3 L 7,3 L 9,5 L 15,5 L 15,12 L 1,12 Z"),
                Stroke = _TextoDica(), StrokeThickness = 1.4, Fill = System.Windows.Media.Brushes.Transparent,
                Width = 16, Height = 13, Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new System.Windows.Thickness(0,0,10,0), VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(folder, 0);
            grid.Children.Add(folder);
            // The text box is read-only, not hit-testable and not focusable, so clicks pass
            // through to the surrounding border and the path can only change through the folder
            // dialog.
            _txtPastaDwg = new System.Windows.Controls.TextBox
            {
                BorderThickness = new System.Windows.Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent, Foreground = _Texto(), FontSize = 11.5,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center, IsReadOnly = true,
                IsHitTestVisible = false, Focusable = false, Cursor = System.Windows.Input.Cursors.Hand
            };
            // The text box and the placeholder share one grid cell so the placeholder sits on top
            // of it, and hit testing is off for the whole cell.
            var cell = new System.Windows.Controls.Grid { IsHitTestVisible = false };
            var ph = new System.Windows.Controls.TextBlock
            {
                Text = "Selecione a pasta para os DWGs...",
                Foreground = _TextoDica(), FontSize = 11.5,
                IsHitTestVisible = false, VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            cell.Children.Add(_txtPastaDwg);
            cell.Children.Add(ph);
            // The placeholder shows only while the text is null or empty, and every change to the
            // path also refreshes the preview.
            _txtPastaDwg.TextChanged += (s,e) => { ph.Visibility = string.IsNullOrEmpty(_txtPastaDwg.Text) ? Visibility.Visible : Visibility.Collapsed; _AtualizarPreview(); };
            System.Windows.Controls.Grid.SetColumn(cell, 1);
            grid.Children.Add(cell);

            border.Child = grid;
            // Clicks anywhere inside the border, including on the icon, bubble up to this handler
            // because the inner text elements ignore hit testing.
            border.MouseLeftButtonUp += (s,e) => _EscolherPastaDwg();
            sp.Children.Add(border);
            card.Child = sp;
            return card;
        }

        private void _AtualizarVisibilidadeLinhaDwg()
        {
            // Returns without doing anything until the row container has been stored, so it is
            // safe to call during window construction.
            if (_bdLinhaDwg == null) return;
            // The null-conditional makes a checkbox that has not been created count as unchecked.
            bool dwgMarcado = _chkDwg?.IsChecked == true;
            bool pdfMarcado = _chkPdf?.IsChecked == true;
            // For example, with DWG and PDF both checked but a mode other than `Separadas`, the
            // row collapses, because both formats then share one folder.
            _bdLinhaDwg.Visibility = (dwgMarcado && pdfMarcado && _dwgModo == DwgPastaModo.Separadas)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void _EscolherPastaDwg()
        {
            // Opens the dialog at the current path and passes the title shown in the dialog.
            var p = _PickPasta(_txtPastaDwg?.Text, "Escolha a pasta dos DWGs");
            // A cancelled or failed dialog returns null, which leaves the existing path and the
            // preview unchanged.
            if (!string.IsNullOrEmpty(p) && _txtPastaDwg != null) _txtPastaDwg.Text = p;
        }

        private string _PickPasta(string pastaInicial, string titulo)
        {
            try
            {
                // The WinForms dialog is disposed when the using block ends, whether the user
                // accepted or cancelled.
                using (var dlg = new FolderDialog())
                {
                    dlg.Description = titulo; dlg.ShowNewFolderButton = true;
                    // The start folder is preselected only if it still exists on disk; otherwise
                    // the dialog opens at its default location.
                    if (!string.IsNullOrEmpty(pastaInicial) && Directory.Exists(pastaInicial))
                        dlg.SelectedPath = pastaInicial;
                    if (dlg.ShowDialog() == WinFormsDialogResult.OK) return dlg.SelectedPath;
                }
            }
            catch { }
            // Any exception from creating or showing the dialog is swallowed and reported to the
            // caller like a cancel, as null.
            return null;
        }

        /// <summary>
        /// Blocks the calling thread while `acao` runs on a separate thread, checking
        /// `tela.Cancelado` about every 100 ms. Exceptions are not rethrown: they come back in
        /// `res.Excecao`, and a cancel comes back as `res.Cancelado`.
        /// </summary>
        private static ResultadoWorker _RodarComCancelamento(Action acao, TelaCarregamentoPage tela)
        {
            var res = new ResultadoWorker();
            Thread thr = null;
            thr = new Thread(() =>
            {
                try { acao(); }
                catch (ThreadAbortException) { try { Thread.ResetAbort(); } catch { } }
                catch (Exception ex) { res.Excecao = ex; }
            });
            // The worker asks for a single-threaded apartment, and a failure to set it is ignored
            // so the thread still starts.
            try { thr.SetApartmentState(ApartmentState.STA); } catch { }
            // A background thread does not keep the process alive if the host shuts down while an
            // export is still running.
            thr.IsBackground = true;
            thr.Name = "ArtemisExport";
            // If the thread cannot start, the action runs synchronously on the calling thread
            // instead, and cancellation cannot be checked in that case.
            try { thr.Start(); }
            catch { try { acao(); } catch (Exception ex) { res.Excecao = ex; } return res; }
            while (thr.IsAlive)
            {
                if (tela?.Cancelado == true)
                {
                    // The worker is aborted and then given up to 500 ms to finish. `Cancelado` is
                    // set even if the thread is still alive after that wait.
                    try { thr.Abort(); } catch { }
                    try { thr.Join(500); } catch { }
                    res.Cancelado = true;
                    return res;
                }
                // `Join(100)` returns early as soon as the worker ends, which ends the loop. If
                // `Join` throws, the loop is left and `res` is returned as it stands.
                try { thr.Join(100); } catch { break; }
            }
            return res;
        }

        /// <summary>
        /// Builds a themed outline button whose look comes entirely from a `ControlTemplate` parsed
        /// from XAML at runtime, with colour values spliced into the markup.
        /// </summary>
        private System.Windows.Controls.Button _BtnSec(string t)
        {
            bool esc   = ArtemisTheme.IsEscuro;
            // Hover and pressed backgrounds follow the dark or light theme, while the hover border
            // colour is the same in both themes.
            string bgH = esc ? "#241B33" : "#F5F3FA", brH = "#7355C8",
                   bgP = esc ? "#1F1729" : "#EDE9F7";

            // The `ContentPresenter` receives foreground, size and weight through `TextBlock`
            // attached properties, so plain string content picks up the button's values.
            var btn = new System.Windows.Controls.Button
            {
                Content         = t, Padding = new System.Windows.Thickness(22,10,22,10),
                Background      = _BgCard(), Foreground = _Texto(),
                BorderBrush     = _BordaForte(), BorderThickness = new System.Windows.Thickness(1),
                FontSize        = 13, FontWeight = FontWeights.SemiBold,
                Cursor          = System.Windows.Input.Cursors.Hand, MinWidth = 110,
                Template = (System.Windows.Controls.ControlTemplate)XamlReader.Parse(
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                    "<Border x:Name='b' Background='{TemplateBinding Background}' " +
                    "        BorderBrush='{TemplateBinding BorderBrush}' " +
                    "        BorderThickness='{TemplateBinding BorderThickness}' " +
                    "        CornerRadius='8' Padding='{TemplateBinding Padding}'>" +
                    "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' " +
                    "                   TextBlock.Foreground='{TemplateBinding Foreground}' " +
                    "                   TextBlock.FontSize='{TemplateBinding FontSize}' " +
                    "                   TextBlock.FontWeight='{TemplateBinding FontWeight}'/>" +
                    "</Border><ControlTemplate.Triggers>" +
                    "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='" + bgH + "'/><Setter TargetName='b' Property='BorderBrush' Value='" + brH + "'/></Trigger>" +
                    "<Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='Background' Value='" + bgP + "'/></Trigger>" +
                    "</ControlTemplate.Triggers></ControlTemplate>")
            };
            return btn;
        }

        /// <summary>
        /// Builds the main action button: an icon path followed by the label, both in white, laid
        /// out in a centred horizontal panel.
        /// </summary>
        private System.Windows.Controls.Button _BtnPrim(string t)
        {
            var sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            sp.Children.Add(new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 8,1 L 8,9 M 4,6 L 8,10 L 12,6 M 2,13 L 14,13"),
                Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 1.6,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                Width = 14, Height = 14, Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new System.Windows.Thickness(0,0,8,0), VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            sp.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = t, Foreground = System.Windows.Media.Brushes.White,
                FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center
            });

            // This template has no border and ignores `Foreground`, so the white brushes set on
            // the children decide the text colour, and the hover colour is fixed regardless of
            // theme.
            var btn = new System.Windows.Controls.Button
            {
                Content = sp, Padding = new System.Windows.Thickness(22,10,22,10),
                Background = _AzulPrim(), BorderThickness = new System.Windows.Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand, MinWidth = 130,
                Template = (System.Windows.Controls.ControlTemplate)XamlReader.Parse(
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                    "<Border x:Name='b' Background='{TemplateBinding Background}' " +
                    "        CornerRadius='8' Padding='{TemplateBinding Padding}'>" +
                    "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                    "</Border><ControlTemplate.Triggers>" +
                    "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#2563EB'/></Trigger>" +
                    "</ControlTemplate.Triggers></ControlTemplate>")
            };
            return btn;
        }

        // Aplica o que o usuario definiu nos combos de Configurações Avançadas
        // sobre o ExportSettings.
        // Mantém o valor default do preset se o switch cair num índice desconhecido.
        private void _AplicarSettingsAvancados()
        {
            // All assignments share one try block, so an exception silently stops the remaining
            // settings from being applied while the ones already written stay in place.
            try
            {
                // PDF
                if (_cmbPdfProcessamento != null)
                    _settings.PdfAlwaysRaster = _cmbPdfProcessamento.SelectedIndex == 1;
                // The combo order maps to increasing quality; for example, index 2 sets `High`. An
                // index of -1, meaning nothing selected, matches no case.
                if (_cmbPdfQualidade != null)
                    switch (_cmbPdfQualidade.SelectedIndex)
                    {
                        case 0: _settings.PdfRasterQuality = Autodesk.Revit.DB.RasterQualityType.Low;          break;
                        case 1: _settings.PdfRasterQuality = Autodesk.Revit.DB.RasterQualityType.Medium;       break;
                        case 2: _settings.PdfRasterQuality = Autodesk.Revit.DB.RasterQualityType.High;         break;
                        case 3: _settings.PdfRasterQuality = Autodesk.Revit.DB.RasterQualityType.Presentation; break;
                    }
                if (_cmbPdfCor != null)
                    switch (_cmbPdfCor.SelectedIndex)
                    {
                        // Index 0 gives black lines only and index 2 gives full colour.
                        case 0: _settings.PdfColorDepth = Autodesk.Revit.DB.ColorDepthType.BlackLine; break;
                        case 1: _settings.PdfColorDepth = Autodesk.Revit.DB.ColorDepthType.GrayScale; break;
                        case 2: _settings.PdfColorDepth = Autodesk.Revit.DB.ColorDepthType.Color;     break;
                    }
                // Unlike the switches, this binary choice always writes a value: index 0 gives
                // `FitToPage`, and any other index, including -1, gives `Zoom`.
                if (_cmbPdfZoom != null)
                    _settings.PdfZoom = _cmbPdfZoom.SelectedIndex == 0
                        ? Autodesk.Revit.DB.ZoomType.FitToPage
                        : Autodesk.Revit.DB.ZoomType.Zoom;

                // DWG
                if (_cmbDwgVersao != null)
                    switch (_cmbDwgVersao.SelectedIndex)
                    {
                        // The newest format is listed first in the combo, so index 0 maps to R2018
                        // and index 2 to R2010.
                        case 0: _settings.DwgVersion = Autodesk.Revit.DB.ACADVersion.R2018; break;
                        case 1: _settings.DwgVersion = Autodesk.Revit.DB.ACADVersion.R2013; break;
                        case 2: _settings.DwgVersion = Autodesk.Revit.DB.ACADVersion.R2010; break;
                    }
                if (_cmbDwgUnidade != null)
                    switch (_cmbDwgUnidade.SelectedIndex)
                    {
                        // Index 0 maps to centimetres rather than the smallest unit, so the combo
                        // order must match these cases exactly.
                        case 0: _settings.DwgUnit = Autodesk.Revit.DB.ExportUnit.Centimeter; break;
                        case 1: _settings.DwgUnit = Autodesk.Revit.DB.ExportUnit.Millimeter; break;
                        case 2: _settings.DwgUnit = Autodesk.Revit.DB.ExportUnit.Meter;      break;
                    }
                // Index 0 exports index colours; any other index, including -1, switches to true
                // colour per view.
                if (_cmbDwgCor != null)
                    _settings.DwgColorMode = _cmbDwgCor.SelectedIndex == 0
                        ? Autodesk.Revit.DB.ExportColorMode.IndexColors
                        : Autodesk.Revit.DB.ExportColorMode.TrueColorPerView;
                // Index 0 exports solids as ACIS; any other index exports them as polymesh.
                if (_cmbDwgSolido != null)
                    _settings.DwgSolids = _cmbDwgSolido.SelectedIndex == 0
                        ? Autodesk.Revit.DB.SolidGeometry.ACIS
                        : Autodesk.Revit.DB.SolidGeometry.Polymesh;

                // Preview
                _settings.HideScopeBoxes    = _chkHideScope     != null && _chkHideScope.IsChecked    == true;
                // Each preview flag is set to false when its checkbox is missing or unchecked, so,
                // unlike the combos, these always replace the preset value.
                _settings.HideRefPlanes     = _chkHideRef       != null && _chkHideRef.IsChecked      == true;
                _settings.HideCropBoundaries = _chkHideCrop     != null && _chkHideCrop.IsChecked     == true;
                _settings.HideUnrefTags     = _chkHideTags      != null && _chkHideTags.IsChecked     == true;
                _settings.ReplaceHalftone   = _chkReplaceHalf   != null && _chkReplaceHalf.IsChecked  == true;
                _settings.MaskCoincidentLines = _chkMaskLines   != null && _chkMaskLines.IsChecked    == true;
            }
            catch { }
        }
    }

}
