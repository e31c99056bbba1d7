using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Estilos compartilhados das janelas montadas por XAML em texto. ResourcesXaml é uma lista de
    /// recursos sem raiz (entra num ResourceDictionary ou em .Resources); as cores vêm no tema Claro e
    /// AplicarTema as troca pelas do Escuro quando ele está ativo.
    /// </summary>
    public static class ArtemisStyles
    {
        public static string ResourcesXaml { get { return _recursos ?? (_recursos = _Montar()); } }
        private static string _recursos;

        static string _Botao(string chave, string fundo, string texto, string borda, string hover, double raio)
        {
            return "<Style x:Key='" + chave + "' TargetType='Button'>"
                + "<Setter Property='Foreground' Value='" + texto + "'/><Setter Property='Background' Value='" + fundo + "'/>"
                + "<Setter Property='BorderBrush' Value='" + borda + "'/><Setter Property='BorderThickness' Value='1'/>"
                + "<Setter Property='Padding' Value='14,6'/><Setter Property='FontSize' Value='12'/><Setter Property='Cursor' Value='Hand'/>"
                + "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>"
                + "<Border x:Name='bd' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='" + raio + "' Padding='{TemplateBinding Padding}'>"
                + "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>"
                + "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='" + hover + "'/></Trigger>"
                + "<Trigger Property='IsEnabled' Value='False'><Setter TargetName='bd' Property='Opacity' Value='0.45'/></Trigger></ControlTemplate.Triggers>"
                + "</ControlTemplate></Setter.Value></Setter></Style>";
        }

        static string _Montar()
        {
            var sb = new StringBuilder();
            sb.Append(_Botao("BtnPillPrimary", "#1E50A0", "#FFFFFF", "#1E50A0", "#2A63BE", 16));
            sb.Append(_Botao("BtnPillOutline", "#FFFFFF", "#1E50A0", "#C0C8DC", "#F5F3FA", 16));
            sb.Append(_Botao("BtnAzul", "#1E50A0", "#FFFFFF", "#1E50A0", "#2A63BE", 6));
            sb.Append(_Botao("BtnVerde", "#16A34A", "#FFFFFF", "#16A34A", "#15803D", 6));
            sb.Append(_Botao("BtnCinza", "#E8EAF0", "#333333", "#C8D0E0", "#EAEDF4", 6));
            sb.Append(_Botao("BtnJanela", "Transparent", "#333333", "Transparent", "#EAEDF4", 4));
            sb.Append(_Botao("BtnJanelaEscura", "Transparent", "#C8BADC", "Transparent", "#33FFFFFF", 4));
            sb.Append(_Botao("BtnFechar", "Transparent", "#333333", "Transparent", "#D64545", 4));
            // Alça da barra de rolagem fina.
            sb.Append("<Style x:Key='RsbThumb' TargetType='Thumb'><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Thumb'>"
                + "<Border CornerRadius='3' Background='#C0C8DC' Margin='1'/></ControlTemplate></Setter.Value></Setter></Style>");
            // Botão da caixa de combinação (o molde do ComboBox de cada página usa como Template).
            sb.Append("<ControlTemplate x:Key='RcbToggle' TargetType='ToggleButton'>"
                + "<Border x:Name='bd' Background='#FFFFFF' BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='6'>"
                + "<Path HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,9,0' Data='M 0,0 L 4,4 L 8,0' Stroke='#6B7280' StrokeThickness='1.4'/></Border>"
                + "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='BorderBrush' Value='#1E50A0'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
            sb.Append("<Style x:Key='RcbItem' TargetType='ComboBoxItem'><Setter Property='Padding' Value='8,4'/><Setter Property='Foreground' Value='#333333'/>"
                + "<Style.Triggers><Trigger Property='IsHighlighted' Value='True'><Setter Property='Background' Value='#EDF1FE'/></Trigger></Style.Triggers></Style>");
            sb.Append("<Style x:Key='ModernCheckBox' TargetType='CheckBox'><Setter Property='Foreground' Value='#333333'/><Setter Property='Margin' Value='0,3'/><Setter Property='Cursor' Value='Hand'/></Style>");
            sb.Append("<Style x:Key='ModernRadio' TargetType='RadioButton'><Setter Property='Foreground' Value='#333333'/><Setter Property='Margin' Value='0,3'/><Setter Property='Cursor' Value='Hand'/></Style>");
            sb.Append("<Style x:Key='PoisonComboBoxStyle' TargetType='ComboBox'><Setter Property='Height' Value='26'/><Setter Property='Foreground' Value='#222222'/>"
                + "<Setter Property='Background' Value='#FFFFFF'/><Setter Property='BorderBrush' Value='#C0C8DC'/></Style>");
            sb.Append("<Style x:Key='PoisonTextBoxStyle' TargetType='TextBox'><Setter Property='Height' Value='26'/><Setter Property='Padding' Value='4,2'/>"
                + "<Setter Property='Foreground' Value='#222222'/><Setter Property='Background' Value='#FFFFFF'/><Setter Property='BorderBrush' Value='#C0C8DC'/></Style>");
            return sb.ToString();
        }

        // Claro → Escuro, por papel da cor (fundo, texto, borda), a partir da paleta do ArtemisTheme.
        static readonly Dictionary<string, string> _FUNDOS = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "#F0F2F8", "#0F0F12" }, { "#FCFDFF", "#16161A" }, { "#FFFFFF", "#1A1A1F" }, { "#FFF", "#1A1A1F" }, { "White", "#1A1A1F" },
            { "#E8EAF0", "#121215" }, { "#F8F9FB", "#16161A" }, { "#F5F3FA", "#241B33" }, { "#EDF1FE", "#1B2144" }, { "#0F1B3D", "#16161A" },
            { "#ECFDF5", "#0E2A20" }, { "#FEF2F2", "#3A1A1F" }, { "#FEF3C7", "#3A2E0F" }, { "#F1E8FB", "#3A2A5C" },
            { "#1E50A0", "#7355C8" }, { "#2A63BE", "#8468D6" }, { "#00D9FF", "#50A0E6" }, { "#6B4FA0", "#7355C8" },
            { "#EAEDF4", "#2A2A30" }, { "#C0C8DC", "#2E3556" },
        };
        static readonly Dictionary<string, string> _TEXTOS = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "#1E3A6A", "#F0F2F8" }, { "#0F1B3D", "#FFFFFF" }, { "#333333", "#D4D7E0" }, { "#333", "#D4D7E0" }, { "#222222", "#E8EAF2" },
            { "#888888", "#8A90A5" }, { "#888", "#8A90A5" }, { "#666666", "#A0A0A8" }, { "#666", "#A0A0A8" }, { "#6B7280", "#A0A0A8" },
            { "#6B7888", "#9AA0B5" }, { "#1E50A0", "#9B82E6" }, { "#047857", "#34D399" }, { "#B91C1C", "#F87171" }, { "#B45309", "#FBBF24" },
        };
        static readonly Dictionary<string, string> _BORDAS = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "#EAEDF4", "#2A2A30" }, { "#C8D0E0", "#202024" }, { "#E5E7EB", "#26262C" }, { "#C0C8DC", "#2E3556" }, { "#E5E8F0", "#2A2A30" },
            { "#1E50A0", "#7355C8" },
        };

        static readonly Regex _TAG = new Regex(@"<[^<>]+>", RegexOptions.Compiled);
        static readonly Regex _ATRIBUTO = new Regex(@"([\w.:]+)(\s*=\s*)(['""])(#[0-9A-Fa-f]{3,8}|White)\3", RegexOptions.Compiled);
        static readonly Regex _PROPRIEDADE = new Regex(@"Property\s*=\s*['""]([\w.]+)['""]", RegexOptions.Compiled);

        /// <summary>No tema Escuro, troca as cores claras do XAML pelas escuras conforme o papel do atributo
        /// (Foreground → texto, BorderBrush/Stroke → borda, o resto → fundo); no Claro devolve o texto igual.</summary>
        public static string AplicarTema(string xaml)
        {
            if (string.IsNullOrEmpty(xaml) || !ArtemisTheme.IsEscuro) return xaml;
            return _TAG.Replace(xaml, tag =>
            {
                var prop = _PROPRIEDADE.Match(tag.Value);
                return _ATRIBUTO.Replace(tag.Value, a =>
                {
                    string nome = a.Groups[1].Value;
                    if (nome == "Value" && prop.Success) nome = prop.Groups[1].Value;
                    var mapa = nome.EndsWith("Foreground") ? _TEXTOS : nome.EndsWith("BorderBrush") || nome.EndsWith("Stroke") ? _BORDAS : _FUNDOS;
                    string escuro;
                    return mapa.TryGetValue(a.Groups[4].Value, out escuro) ? a.Groups[1].Value + a.Groups[2].Value + a.Groups[3].Value + escuro + a.Groups[3].Value : a.Value;
                });
            });
        }
    }
}
