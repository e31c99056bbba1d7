/*
 * Helpers for a colored-IFC export dialog. They build the status-line count from the active tab,
 * and parse rounded and flat button templates from XAML strings. They convert hex strings and
 * Revit colors to WPF colors, drag and maximize the window from the title bar, and hold small data
 * types for combo items, pre-export warnings and pipe types grouped by family. The count method
 * reads fields of the partial class (_abaAtiva, _segmentos, _sistemas, _tipos, _tubosSemSegmento)
 * that are set elsewhere in the class, so it reflects whatever those hold when it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.Exportar.IFCColorido;
using Artemis.Exportar;

namespace Artemis.FrontEnd.Exportar
{
    /// <summary>
    /// Classe base com a lógica de UI do dialog de export IFC_Colorido.
    /// </summary>
    public abstract partial class ExportColoridoWindowBase : Window
    {
        // ====================================================================
        //  Strings/Comentários
        //  * Estao em portugues pois o aplicativo eh dedicado para apresentar sistemas MEP Brasileiros. *
        // ====================================================================

        private void _AtualizarContagem()
        {
            // Tab index 2 shows segment totals and returns early; any other index falls through to
            // the systems/types text below.
            if (_abaAtiva == 2)                         // aba Segmentos
            {
                int segs = _segmentos.Count;
                int tubos = _segmentos.Sum(g => g.QtdeTubos);
                // The singular word is used only when the count is exactly 1, so 0 segments reads
                // "0 segmentos"; e.g. 1 segment holding 5 pipes gives "1 segmento / 5 tubos a
                // serem processados".
                string txt = segs + (segs == 1 ? " segmento / " : " segmentos / ") + tubos + " tubos a serem processados";
                // Pipes without a segment are not part of the summed total; they appear only as
                // this suffix, and only when there is at least one.
                if (_tubosSemSegmento > 0)
                    txt += "  (+" + _tubosSemSegmento + " sem segmento definido — não serão coloridos)";
                _lblContagem.Text = txt;
                return;
            }
            int nS = _sistemas.Count, nT = _tipos.Count;
            // Tab 0 sums pipe counts over systems; every other non-2 index, including unexpected
            // values, sums over types and gets the types wording.
            int tApp = _abaAtiva == 0 ? _sistemas.Sum(s => s.QtdeTubos) : _tipos.Sum(t => t.QtdeTubos);
            _lblContagem.Text = _abaAtiva == 0
                ? nS + " sistemas / " + tApp + " tubos a serem processados"
                : nT + " tipos de tubo / " + tApp + " tubos a serem processados";
        }

        /// <summary>
        /// Case-insensitive keys, so "af" and "AF" resolve to the same system name.
        /// </summary>
        private static readonly Dictionary<string, string> SIGLA_TO_NOME_SIS = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "AF", "Água Fria" }, { "AQ", "Água Quente" }, { "EG", "Esgoto" }, { "PL", "Pluvial" },
            { "CV", "Ventilação" }, { "RC", "Recirculação" }, { "ES", "Esgoto Sabão" }, { "DR", "Irrigação/Drenagem" }
        };

        /// <summary>Item do combo "Fonte do resultado".</summary>
        private class FonteCoresItem
        {
            public string Label;
            public View Vista;
            public bool UsarPrefs;
            public bool UsarColorizacaoTab = false;
            public string CaminhoPreset = null;
            public string NomePreset = null;
            /// <summary>
            /// ToString returns Label, which is what a combo box displays for a plain object item.
            /// </summary>
            public override string ToString() { return Label; }
        }

        // ============================================================
        //  Aviso antes de exportar.
        // ============================================================
        protected sealed class AvisoExportacao
        {
            public string Titulo;
            public string Mensagem;
            public bool Alerta;
            public IList<string> Itens;
            public string Detalhes;
            public string RotuloDetalhes;
            public string Nota;
        }

        /// <summary>Build a ControlTemplate with rounded corners.</summary>
        private ControlTemplate _BotaoRoundedTemplate(double raio)
        {
            // Invariant culture keeps a dot as decimal separator; under a comma culture 4.5 would
            // become "4,5", which is not a valid CornerRadius in XAML.
            string r = raio.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string xaml =
                "<ControlTemplate TargetType='Button' "
              + "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' "
              + "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>"
              + "  <Border Background='{TemplateBinding Background}' "
              + "          BorderBrush='{TemplateBinding BorderBrush}' "
              + "          BorderThickness='{TemplateBinding BorderThickness}' "
              + "          CornerRadius='" + r + "' "
              + "          SnapsToDevicePixels='True' "
              + "          Padding='{TemplateBinding Padding}'>"
              + "    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>"
              + "  </Border>"
              + "</ControlTemplate>";
            // The xmlns declarations inside the string let the parser resolve Border and
            // ContentPresenter; a new template object is parsed on every call.
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
        }

        /// <summary>
        /// Unlike the rounded template, no border brush or thickness is bound, and content
        /// alignment follows the button's own content-alignment properties instead of being fixed
        /// at center.
        /// </summary>
        private ControlTemplate _TemplateBotaoFlat()
        {
            string xaml =
                "<ControlTemplate TargetType='Button' "
              + "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' "
              + "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>"
              + "  <Border Background='{TemplateBinding Background}' "
              + "          Padding='{TemplateBinding Padding}'>"
              + "    <ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' "
              + "                      VerticalAlignment='{TemplateBinding VerticalContentAlignment}'/>"
              + "  </Border>"
              + "</ControlTemplate>";
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
        }

        private static System.Windows.Media.Color _LightenColor(System.Windows.Media.Color c, double amount)
        {
            // Blends each channel toward white: amount 0 keeps it, 1 gives 255. E.g. R=100, amount
            // 0.5 gives 100+155*0.5=177.5, truncated by the cast to 177; Math.Min caps amounts
            // above 1 at 255.
            byte nr = (byte)Math.Min(255, c.R + (255 - c.R) * amount);
            byte ng = (byte)Math.Min(255, c.G + (255 - c.G) * amount);
            byte nb = (byte)Math.Min(255, c.B + (255 - c.B) * amount);
            return System.Windows.Media.Color.FromRgb(nr, ng, nb);
        }

        // ============================================================
        //  Color helpers
        // ============================================================
        /// <summary>Converte "#RRGGBB" para System.Windows.Media.Color.</summary>
        private static System.Windows.Media.Color _Hex(string hex)
        {
            // ConvertFromString accepts any WPF color string, not just #RRGGBB, and throws on an
            // unrecognized one.
            return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
        }

        // Fallback colors used by _RevitToWpf.
        private static class _WpfColors
        {
            public static readonly System.Windows.Media.Color Gray = System.Windows.Media.Color.FromRgb(128, 128, 128);
        }

        private static System.Windows.Media.Color _RevitToWpf(Autodesk.Revit.DB.Color c)
        {
            // A null Revit color falls back to mid gray (128,128,128) rather than failing.
            if (c == null) return _WpfColors.Gray;
            return System.Windows.Media.Color.FromRgb(c.Red, c.Green, c.Blue);
        }

        // ============================================================
        //  TITLE-BAR HANDLERS — Maximize/Restore + DragMove
        // ============================================================
        private void _BtnMax_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = (this.WindowState == WindowState.Maximized)
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        private void _TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is not down, so the empty catch keeps a
            // title-bar press with another button from raising an exception.
            if (e.ButtonState == MouseButtonState.Pressed && e.ClickCount == 1)
            {
                try { this.DragMove(); } catch {}
            }
            else if (e.ClickCount == 2)
            {
                this.WindowState = (this.WindowState == WindowState.Maximized)
                    ? WindowState.Normal
                    : WindowState.Maximized;
            }
        }

        /// <summary>
        /// Groups pipe types under one family name; the totals below are recomputed from Tipos on
        /// every access, so they track later edits to the list.
        /// </summary>
        private class GrupoFamiliaTipos
        {
            public string Familia;
            public List<TipoTuboInfo> Tipos = new List<TipoTuboInfo>();
            public int QtdeTotalTubos { get { return Tipos.Sum(t => t.QtdeTubos); } }
            // Cor do grupo: a do primeiro tipo que tem cor (escolhida, senão a sugerida).
            public Autodesk.Revit.DB.Color CorEfetiva { get { return Tipos.Select(t => t.CorEscolhida ?? t.CorSugerida).FirstOrDefault(c => c != null); } }
            /// <summary>
            /// Merges the per-type system maps by summing counts per system, case-insensitively.
            /// E.g. {"AF":3} plus {"af":2} gives {"AF":5}, keeping the casing seen first. Types
            /// with a null map are skipped.
            /// </summary>
            public Dictionary<string, int> SistemasUsando()
            {
                var r = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var t in Tipos)
                    if (t.SistemasUsando != null)
                        foreach (var kv in t.SistemasUsando)
                        {
                            // Seeds the key with 0 so the += below also works on a system's first
                            // occurrence.
                            if (!r.ContainsKey(kv.Key)) r[kv.Key] = 0;
                            r[kv.Key] += kv.Value;
                        }
                return r;
            }
        }
    }
}
