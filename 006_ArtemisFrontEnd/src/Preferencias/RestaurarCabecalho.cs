using System;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Preferencias
{
    /// <summary>
    /// O botão único "Restaurar padrões" do cabeçalho: restaura a parte em foco (a seção da página
    /// aberta) ou, quando a janela permite, tudo.
    /// </summary>
    public static class RestaurarCabecalho
    {
        /// <summary>XAML do botão (Name btnRestaurarPadroes), com o ícone no traço do texto, como Importar/Exportar.</summary>
        public static string XamlBotao()
        {
            return @"<Button Name='btnRestaurarPadroes'
                                    Style='{StaticResource BtnPillOutline}'
                                    FontSize='12' Padding='14,8' Margin='0,0,8,0'>
                                <StackPanel Orientation='Horizontal'>
                                    <Path Data='M 3.5,8 A 4.5,4.5 0 1 0 5,4.6 M 5,1.8 L 5,4.6 L 2.2,4.6'
                                          Width='16' Height='16' Stretch='None'
                                          StrokeThickness='1.5' StrokeLineJoin='Round'
                                          StrokeStartLineCap='Round' StrokeEndLineCap='Round'
                                          Stroke='{Binding Foreground, RelativeSource={RelativeSource AncestorType=Button}}'
                                          Margin='0,0,6,0' VerticalAlignment='Center'/>
                                    <TextBlock Text='Restaurar padrões' VerticalAlignment='Center'/>
                                </StackPanel>
                            </Button>";
        }

        /// <summary>Cores do tema atual (as do Importar Layout).</summary>
        public static void Repintar(Button btn)
        {
            if (btn == null) return;
            btn.Background = ArtemisTheme.FundoCardBrush;
            btn.Foreground = ArtemisTheme.IsEscuro ? ArtemisTheme.AccentBrush : ArtemisTheme.BotaoPrimarioBrush;
            btn.BorderBrush = ArtemisTheme.IsEscuro ? ArtemisTheme.AccentBrush : ArtemisTheme.BordaBrush;
        }

        /// <summary>Sem parte em foco o botão some; sem nada a restaurar fica desabilitado, com o motivo na dica.</summary>
        public static void Atualizar(Button btn, IParteRestauravel parte, bool permitirTudo)
        {
            if (btn == null) return;
            btn.Visibility = parte == null ? Visibility.Collapsed : Visibility.Visible;
            if (parte == null) return;
            btn.IsEnabled = AbrePopup(parte, permitirTudo);
            btn.ToolTip = parte.PodeRestaurarParte ? parte.TextoRestaurarParte
                : (parte as IParteRestauravelMotivo)?.MotivoSemRestaurarParte;
        }

        /// <summary>Há o que perguntar: a parte pode restaurar, ou a janela oferece "tudo".</summary>
        public static bool AbrePopup(IParteRestauravel parte, bool permitirTudo)
        {
            return parte != null && (parte.PodeRestaurarParte || permitirTudo);
        }

        /// <summary>Pergunta (parte ou tudo) e aplica a escolha; sem "tudo" (null) só a parte é oferecida.</summary>
        public static EscolhaRestaurar PerguntarEAplicar(IParteRestauravel parte, Action tudo, string aviso, Window dono)
        {
            EscolhaRestaurar esc = RestaurarPadroesDialog.Perguntar(parte.NomeParteRestaurar, parte.TextoRestaurarParte,
                RestaurarPadroesCfg.TextoTudo(aviso), parte.PodeRestaurarParte, tudo != null, dono);
            if (esc == EscolhaRestaurar.Tudo && tudo != null) { tudo(); return esc; }
            if (esc == EscolhaRestaurar.SoEstaSecao && parte.PodeRestaurarParte) { parte.RestaurarParte(); return esc; }
            return EscolhaRestaurar.Cancelar;
        }

        /// <summary>Nome da parte para o log, com o motivo quando ela não pode restaurar.</summary>
        public static string Descrever(IParteRestauravel parte)
        {
            if (parte == null) return "nenhuma";
            return parte.NomeParteRestaurar + (parte.PodeRestaurarParte ? ""
                : " (sem restaurar: " + ((parte as IParteRestauravelMotivo)?.MotivoSemRestaurarParte ?? "?") + ")");
        }
    }
}
