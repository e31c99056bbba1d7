using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace RaltaTix.Instalador
{
    /// <summary>
    /// Desinstalador: tira o que o instalador gravou (o plugin de cada versão do Revit, o
    /// RaltaTix.addin, a entrada em Aplicativos instalados e o próprio desinstalador), os
    /// temporários do plugin e, se pedido, os dados guardados no computador.
    /// </summary>
    internal class JanelaDesinstalador : Window
    {
        private const string CHAVE_DESINSTALAR = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
        private readonly string _appData;
        private readonly string _local;
        private readonly string _temp;
        private readonly string _chave;
        private TextBox _log;
        private Border _cardLog;
        private CheckBox _chkDados;
        private Button _btnDesinstalar;

        /// <summary>
        /// Each root left null is the user's own folder; the installer passes all of them, and
        /// the key name, when it ran with --root.
        /// </summary>
        public JanelaDesinstalador(string raiz, string local, string temp, string chave)
        {
            _appData = (string.IsNullOrEmpty(raiz) ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) : raiz);
            _local = (string.IsNullOrEmpty(local) ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) : local);
            _temp = (string.IsNullOrEmpty(temp) ? Path.GetTempPath() : temp);
            _chave = (string.IsNullOrEmpty(chave) ? "RaltaTix" : chave);
            _Montar();
        }

        private void _Montar()
        {
            Title = "RaltaTix — Desinstalador";
            base.Width = 560.0;
            base.SizeToContent = SizeToContent.Height;
            base.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            base.WindowStyle = WindowStyle.None;
            base.AllowsTransparency = true;
            base.Background = Brushes.Transparent;
            base.ResizeMode = ResizeMode.CanMinimize;
            base.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial");
            Border content = new Border
            {
                Background = JanelaInstalador.BrFundo,
                CornerRadius = new CornerRadius(14.0),
                BorderBrush = JanelaInstalador.BrBorda,
                BorderThickness = new Thickness(1.0),
                Margin = new Thickness(12.0),
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 24.0,
                    ShadowDepth = 0.0,
                    Opacity = 0.3
                }
            };
            base.Content = content;
            StackPanel root = new StackPanel();
            content.Child = root;
            root.Children.Add(JanelaInstalador.MontarCabecalho(this, "Desinstalador do plugin MEP para Revit"));
            StackPanel stack = new StackPanel
            {
                Margin = new Thickness(24.0, 16.0, 24.0, 8.0)
            };
            root.Children.Add(stack);
            Border cardRemover = JanelaInstalador._Card("O que será removido", "Feche o Revit antes de desinstalar");
            ((StackPanel)cardRemover.Child).Children.Add(new TextBlock
            {
                Text = "O RaltaTix de todas as versões do Revit, a entrada em Aplicativos instalados e os arquivos temporários do plugin.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Foreground = JanelaInstalador.BrTexto,
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
            });
            _chkDados = new CheckBox
            {
                Content = "Apagar também os meus dados neste computador (preferências, famílias, modelos das IAs e sessão)",
                FontSize = 12.5,
                Foreground = JanelaInstalador.BrTexto,
                Margin = new Thickness(0.0, 12.0, 0.0, 2.0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            JanelaInstalador._EstilizarCheck(_chkDados);
            ((StackPanel)cardRemover.Child).Children.Add(_chkDados);
            stack.Children.Add(cardRemover);
            _log = new TextBox
            {
                Height = 130.0,
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
                IsReadOnly = true,
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 11.0,
                Background = new SolidColorBrush(JanelaInstalador.Navy),
                Foreground = JanelaInstalador.Br(Color.FromRgb(159, 232, 255)),
                BorderThickness = new Thickness(0.0),
                Padding = new Thickness(10.0, 8.0, 10.0, 8.0)
            };
            _cardLog = JanelaInstalador._Card("Relatório da desinstalação", "Cada passo fica registrado aqui");
            ((StackPanel)_cardLog.Child).Children.Add(_log);
            _cardLog.Visibility = Visibility.Collapsed;
            stack.Children.Add(_cardLog);
            StackPanel rodape = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(24.0, 8.0, 24.0, 20.0)
            };
            Button btnCancelar = JanelaInstalador._BotaoRodape("Cancelar", primario: false);
            btnCancelar.Click += delegate
            {
                Close();
            };
            rodape.Children.Add(btnCancelar);
            _btnDesinstalar = JanelaInstalador._BotaoRodape("Desinstalar", primario: true, "M 5,7 L 19,7 M 10,7 L 10,4 L 14,4 L 14,7 M 7,7 L 8,20 L 16,20 L 17,7");
            _btnDesinstalar.Margin = new Thickness(10.0, 0.0, 0.0, 0.0);
            _btnDesinstalar.Click += delegate
            {
                _btnDesinstalar.IsEnabled = false;
                btnCancelar.IsEnabled = false;
                int falhas = _Desinstalar(_chkDados.IsChecked.GetValueOrDefault());
                if (falhas == 0)
                {
                    DialogoArtemis.Mostrar(this, "DESINSTALADO", DialogoArtemis.SeloOk, "RaltaTix removido", null, "O RaltaTix foi removido deste computador.", "Fechar", null);
                    Close();
                    return;
                }
                DialogoArtemis.Mostrar(this, "INCOMPLETA", DialogoArtemis.SeloAtencao, "A desinstalação terminou com " + falhas + " falha(s)", null, "Alguns arquivos não foram apagados — em geral porque o Revit estava aberto.\n\nFeche o Revit e desinstale de novo. O relatório mostra o que ficou.", "Entendi", null);
                _btnDesinstalar.IsEnabled = true;
                btnCancelar.IsEnabled = true;
            };
            rodape.Children.Add(_btnDesinstalar);
            root.Children.Add(rodape);
        }

        /// <summary>
        /// Remove tudo sem mostrar janela (modo --silencioso).
        /// </summary>
        public void DesinstalarSemUi(bool apagarDados)
        {
            _Desinstalar(apagarDados);
        }

        private int _Desinstalar(bool apagarDados)
        {
            int falhas = 0;
            _Log("── Plugin nas versões do Revit ──");
            string addins = Path.Combine(_appData, "Autodesk", "Revit", "Addins");
            string[] anos = (Directory.Exists(addins) ? Directory.GetDirectories(addins) : new string[0]);
            foreach (string d in anos)
            {
                // Only what the installer wrote goes: RaltaTix.addin and the RaltaTix folder.
                // Other add-ins in the same year folder stay.
                string dotAddin = Path.Combine(d, "RaltaTix.addin");
                string dir = Path.Combine(d, "RaltaTix");
                if (!File.Exists(dotAddin) && !Directory.Exists(dir))
                {
                    continue;
                }
                try
                {
                    if (File.Exists(dotAddin))
                    {
                        File.Delete(dotAddin);
                    }
                    if (Directory.Exists(dir))
                    {
                        Directory.Delete(dir, recursive: true);
                    }
                    _Log("  Revit " + Path.GetFileName(d) + ": removido.");
                }
                catch (Exception ex)
                {
                    falhas++;
                    _Log("  FALHA Revit " + Path.GetFileName(d) + ": " + ex.Message);
                }
            }
            _Log("── Temporários ──");
            int temporarios = 0;
            try
            {
                foreach (string t in Directory.GetFileSystemEntries(_temp))
                {
                    string n = Path.GetFileName(t);
                    if (!n.StartsWith("artemis", StringComparison.OrdinalIgnoreCase) && !n.StartsWith("raltatix", StringComparison.OrdinalIgnoreCase) && !n.StartsWith("artx_", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // A temporary file still in use is left for Windows to clean; it is not a
                    // failure of the uninstall.
                    try
                    {
                        if (Directory.Exists(t))
                        {
                            Directory.Delete(t, recursive: true);
                        }
                        else
                        {
                            File.Delete(t);
                        }
                        temporarios++;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            _Log("  " + temporarios + " item(ns) apagado(s) em " + _temp);
            if (apagarDados)
            {
                _Log("── Seus dados ──");
                foreach (string dados in new string[2]
                {
                    Path.Combine(_appData, "Artemis"),
                    Path.Combine(_local, "Artemis")
                })
                {
                    try
                    {
                        if (Directory.Exists(dados))
                        {
                            Directory.Delete(dados, recursive: true);
                            _Log("  apagado: " + dados);
                        }
                    }
                    catch (Exception ex2)
                    {
                        falhas++;
                        _Log("  FALHA " + dados + ": " + ex2.Message);
                    }
                }
            }
            _Log("── Desinstalação pelo Windows ──");
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(CHAVE_DESINSTALAR + _chave, throwOnMissingSubKey: false);
                _Log("  entrada \"" + _chave + "\" removida de Aplicativos instalados.");
            }
            catch (Exception ex3)
            {
                _Log("  aviso: não removi a entrada de desinstalação: " + ex3.Message);
            }
            _TirarDesinstalador(Path.Combine(_local, "Programs", "RaltaTix"));
            return falhas;
        }

        private void _TirarDesinstalador(string dir)
        {
            if (!Directory.Exists(dir))
            {
                return;
            }
            string eu = Environment.ProcessPath ?? "";
            // A running exe cannot delete itself: when this uninstaller runs from that folder, a
            // detached cmd waits for it to exit and then removes the folder.
            if (eu.StartsWith(Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 localhost >nul & rd /s /q \"" + dir + "\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    });
                    _Log("  o desinstalador se apaga ao fechar: " + dir);
                }
                catch (Exception ex)
                {
                    _Log("  aviso: não agendei a remoção de " + dir + ": " + ex.Message);
                }
                return;
            }
            try
            {
                Directory.Delete(dir, recursive: true);
                _Log("  apagado: " + dir);
            }
            catch (Exception ex2)
            {
                _Log("  aviso: não apaguei " + dir + ": " + ex2.Message);
            }
        }

        private void _Log(string s)
        {
            if (_log == null)
            {
                Console.WriteLine(s);
                return;
            }
            _cardLog.Visibility = Visibility.Visible;
            _log.AppendText(s + Environment.NewLine);
            _log.ScrollToEnd();
        }
    }
}
