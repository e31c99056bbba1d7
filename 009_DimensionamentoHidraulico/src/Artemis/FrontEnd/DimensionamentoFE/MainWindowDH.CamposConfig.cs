using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DimensionamentoHidraulico;

namespace Artemis.FrontEnd.DimensionamentoFE
{
    public partial class MainWindowDH
    {
        /// <summary>
        /// Campo numérico da configuração: mostra get() no formato dado; ao sair do campo (ou Enter),
        /// um valor aceito por valid vai para set e a configuração é salva; um valor recusado volta
        /// ao anterior.
        /// </summary>
        private TextBox _CampoNumConfig(Func<double> get, Func<double, bool> valid, Action<double> set, string fmt)
        {
            var tb = new TextBox
            {
                Text = get().ToString(fmt, CultureInfo.InvariantCulture),
                Width = 90,
                FontSize = 12,
                Padding = new Thickness(4, 2, 4, 2),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            tb.LostFocus += (s, e) =>
            {
                // Leaving the field with its text unchanged does nothing. This also keeps rounding
                // out: with fmt "F2" and a stored 0.1234 the field shows "0.12", so without this
                // check just passing through would store 0.12 and save it.
                if (tb.Text == get().ToString(fmt, CultureInfo.InvariantCulture)) return;
                // NaN is the fallback for text that does not parse, so unreadable input fails
                // below before valid is ever called.
                double v = _ParseDouble(tb.Text, double.NaN);
                if (!double.IsNaN(v) && valid(v))
                {
                    set(v);
                    // A failed save is ignored, so the new value stays set in memory even when it
                    // was not written.
                    try { ConfigDHManager.Salvar(_cfg); } catch { }
                }
                // The field is always redrawn from get(), so it shows what set actually stored, in
                // fmt, and a rejected entry reverts.
                tb.Text = get().ToString(fmt, CultureInfo.InvariantCulture);
            };
            // Enter does not commit here; it clears keyboard focus and leaves the commit to the
            // focus-loss handler.
            tb.KeyDown += (s, e) => { if (e.Key == Key.Enter) Keyboard.ClearFocus(); };
            return tb;
        }

        /// <summary>Rótulo, campo e nota (opcional) numa linha.</summary>
        private UIElement _LinhaCampoConfig(string rotulo, UIElement campo, string nota)
        {
            var linha = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            linha.Children.Add(new TextBlock
            {
                Text = rotulo, Width = 170, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333333"))
            });
            linha.Children.Add(campo);
            if (!string.IsNullOrEmpty(nota))
                linha.Children.Add(new TextBlock
                {
                    Text = nota, FontSize = 10.5, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7888"))
                });
            return linha;
        }

        private TextBlock _NotaConfig(string texto)
        {
            return new TextBlock
            {
                Text = texto, FontSize = 10.5, FontStyle = FontStyles.Italic, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 4),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7888"))
            };
        }

        /// <summary>Esconde na prévia 3D as categorias de arquitetura e estrutura, deixando a rede à vista.</summary>
        private void _OcultarCategoriasPreview(Autodesk.Revit.DB.View3D vista)
        {
            foreach (var bic in new[] { Autodesk.Revit.DB.BuiltInCategory.OST_Walls, Autodesk.Revit.DB.BuiltInCategory.OST_Floors,
                Autodesk.Revit.DB.BuiltInCategory.OST_Doors, Autodesk.Revit.DB.BuiltInCategory.OST_Windows, Autodesk.Revit.DB.BuiltInCategory.OST_Furniture,
                Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming })
            {
                // Each category is hidden in its own try, so one category the view refuses does
                // not stop the rest.
                try { vista.SetCategoryHidden(new Autodesk.Revit.DB.ElementId(bic), true); } catch { }
            }
        }
    }
}
