/*
 * Installs a Revit add-in from a zip embedded in this executable, through a borderless WPF window
 * or a headless run. The constructor reads which Revit years the payload covers. _Montar then
 * builds the UI: year check boxes, a terms box whose acceptance enables Install, a log card that
 * stays hidden until the first message, and a splash overlay. Install records the terms acceptance
 * and calls _Executar on the UI thread. _Executar extracts the files for each year, writes the
 * .addin manifest, installs families and AI models, checks view templates and registers a per-user
 * uninstall entry. Static helpers for the header, cards, buttons, styles and palette are internal
 * so other windows can share the look.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using Artemis.Shared;
using Microsoft.Win32;

namespace RaltaTix.Instalador
{
    /// <summary>
    /// All installer state lives in instance fields and every step runs on the UI thread. No
    /// background worker is used, so the window cannot respond while _Executar copies files.
    /// </summary>
    internal class JanelaInstalador : Window
    {
        /// <summary>
        /// VersaoAnterior compares this value with the version stored in termos_aceite.cfg. The
        /// "2.0" written into the cfg files and into the terms file name is a separate literal, so
        /// changing this constant does not change what gets recorded.
        /// </summary>
        internal const string TERMOS_VERSAO = "2.0";
        /// <summary>
        /// This text is shown in the terms card. It is also written to disk as
        /// termos_de_uso_v2.0.txt, both when the terms are accepted and when they are only marked
        /// pending.
        /// </summary>
        internal const string TERMOS = "TERMOS DE USO v2.0 — 24/11/2026\r\nRaltaTix Tecnologia LTDA · CNPJ 00.000.000/0001-00\r\nAv. Exemplo, 1000, Sala 1, Centro, Cidade/UF, CEP 00.000-000\r\nAtendimento: contato@plugin.example\r\n\r\nEstes Termos valem para o plugin RaltaTix para Autodesk Revit (\"plugin\") e para a sua conta em app.plugin.example. Ao marcar \"Li e aceito\" e instalar, você concorda com eles. Se não concordar, não instale.\r\n\r\n1. LICENÇA DE USO\r\n1.1 Você recebe uma licença pessoal, não exclusiva e intransferível para usar o plugin enquanto tiver conta e plano ativos. A licença não é venda do software.\r\n1.2 Você PODE: instalar o plugin nos seus computadores, usá-lo nos seus projetos, inclusive em trabalhos profissionais e comerciais, e usar livremente o que produzir com ele.\r\n1.3 Você NÃO PODE: copiar, revender, alugar, emprestar ou ceder o plugin ou a sua conta; descompilar, fazer engenharia reversa ou contornar o controle de acesso; remover avisos de direitos autorais ou marcas; usá-lo para fins ilegais.\r\n1.4 O plugin, o código, a interface, os modelos de IA, as famílias e a documentação pertencem à RaltaTix (Leis nº 9.609/1998 e nº 9.610/1998). Os seus projetos e o que você gera com o plugin continuam sendo seus.\r\n\r\n2. FERRAMENTA DE APOIO — A RESPONSABILIDADE TÉCNICA É DO PROJETISTA\r\nO RaltaTix automatiza tarefas de detalhamento e produtividade no Revit (vistas, tags, cotas, pranchas, listas e exportações). Ele não substitui a análise nem a revisão do engenheiro ou do projetista. Todo resultado gerado no Revit deve ser conferido por você antes de ser usado, entregue ou assinado; o projeto, o dimensionamento e os documentos continuam sob a responsabilidade técnica do profissional habilitado que os assina.\r\n\r\n3. PLANOS, PREÇO, PAGAMENTO, RENOVAÇÃO E CANCELAMENTO\r\n3.1 Os planos, os preços, o que cada plano inclui e as regras de uso gratuito são os mostrados no site e no painel (app.plugin.example) no momento da contratação. Preço, prazo e forma de renovação aparecem na tela de pagamento antes de você confirmar.\r\n3.2 O pagamento é feito pelo Mercado Pago, dentro do painel. A RaltaTix não recebe nem guarda os dados do seu cartão.\r\n3.3 Você pode cancelar a qualquer momento pelo painel ou pelo e-mail contato@plugin.example. O cancelamento encerra as cobranças seguintes.\r\n3.4 Mudanças de preço não afetam o período que você já pagou e serão avisadas antes de valerem para a próxima cobrança.\r\n\r\n4. DIREITO DE ARREPENDIMENTO (CDC, ART. 49)\r\nComo a contratação é feita pela internet, você pode desistir em até 7 (sete) dias a contar da contratação ou do primeiro pagamento, sem precisar justificar. O valor pago é devolvido integralmente, pelo mesmo meio de pagamento. Para pedir, use o painel ou escreva para contato@plugin.example.\r\n\r\n5. GARANTIA E RESPONSABILIDADE\r\n5.1 A RaltaTix responde pelos defeitos do serviço na forma do Código de Defesa do Consumidor (Lei nº 8.078/1990) e se compromete a corrigir falhas relatadas. Nada nestes Termos exclui ou reduz direitos que a lei garante ao consumidor.\r\n5.2 A RaltaTix não responde por danos causados por: uso de resultado do plugin sem a conferência prevista na cláusula 2; uso em desacordo com estes Termos; alterações feitas pela Autodesk no Revit ou por programas de terceiros; falta de cópia de segurança dos seus modelos.\r\n5.3 Recomendamos salvar uma cópia do modelo antes de rodar comandos que alteram muitos elementos de uma vez.\r\n\r\n6. ATUALIZAÇÕES E SUPORTE\r\n6.1 O plugin verifica se há versão nova e pode instalar atualizações quando o Revit é fechado. Se uma atualização trouxer mudança nestes Termos, você será avisado e poderá ler a nova versão.\r\n6.2 Suporte: contato@plugin.example e suporte@plugin.example, e os canais indicados no menu Suporte do plugin.\r\n\r\n7. SEUS DADOS (RESUMO — LGPD, LEI Nº 13.709/2018)\r\nA Política de Privacidade completa está em plugin.example e no painel. Em resumo:\r\n7.1 O que coletamos e para quê:\r\n • Cadastro (nome, CPF ou documento, e-mail, telefone, senha): criar e manter a conta, cobrar e falar com você sobre o serviço. Base legal: execução do contrato.\r\n • Cadastro complementar (profissão, data de nascimento, estado e gênero, com opção \"Não informar\"): conhecer o perfil da base de usuários e escolher o público das nossas ações de divulgação. Base legal: legítimo interesse.\r\n • Login: e-mail e senha (a senha é enviada só no login e não fica gravada no seu computador), o identificador do computador, a versão do plugin e a data e hora do acesso. O identificador é o código de instalação do Windows (MachineGuid) ou, se ele não estiver disponível, um código aleatório criado pelo plugin; não é o nome do computador nem do usuário. Base legal: contrato e segurança.\r\n • Uso e minutos: a cada comando usado, qual comando, início, fim, duração e o tempo ativo (o plugin verifica se o Revit está em primeiro plano e se houve uso recente de teclado ou mouse, sem registrar o que você digita ou onde clica), além dos minutos cobrados e do saldo. Serve para cobrar planos por tempo, para estatísticas de uso e para melhorar o produto. Base legal: contrato e legítimo interesse.\r\n • Pagamentos: plano, datas e transações; os dados do cartão ficam com o Mercado Pago. Base legal: contrato e obrigação legal fiscal.\r\n7.2 O que NÃO sai do seu computador: o conteúdo, os nomes e os caminhos dos seus projetos, modelos e arquivos do Revit. Os modelos de IA do plugin rodam no seu computador e não enviam o projeto. Os registros de diagnóstico ficam no seu computador e só chegam até nós se você mesmo os enviar ao suporte. Exceção: o gerador de QR Code do Sketchfab envia o link que você digitar ao serviço externo api.qrserver.com para criar a imagem.\r\n7.3 Compartilhamento: não vendemos dados pessoais. Compartilhamos apenas com fornecedores necessários ao serviço (como o Mercado Pago e a hospedagem do portal) ou por exigência legal.\r\n7.4 Por quanto tempo: os dados da conta, os registros de login e os de uso ficam guardados por prazo indeterminado, enquanto a RaltaTix mantiver o cadastro. Você pode pedir a exclusão a qualquer momento; guardamos só o que a lei obriga (por exemplo, dados fiscais).\r\n7.5 Seus direitos (LGPD, Art. 18): confirmar se tratamos seus dados; acessá-los; corrigir dados incompletos ou errados; pedir anonimização, bloqueio ou eliminação do que for desnecessário; portabilidade; eliminação dos dados tratados com seu consentimento; saber com quem compartilhamos; ser informado sobre a possibilidade de não consentir; revogar o consentimento; e se opor a tratamento feito em desacordo com a lei.\r\n7.6 Como pedir: escreva para contato@plugin.example. Você também pode reclamar à ANPD (Autoridade Nacional de Proteção de Dados).\r\n\r\n8. SUSPENSÃO E ENCERRAMENTO\r\nA RaltaTix pode suspender a conta em caso de violação destes Termos (por exemplo, compartilhar a conta ou contornar o controle de acesso), avisando o motivo. Você pode encerrar o uso quando quiser: cancele o plano, desinstale o plugin (o desinstalador oferece apagar também os dados guardados no seu computador) e, se quiser, peça a exclusão da conta.\r\n\r\n9. MUDANÇAS NESTES TERMOS\r\nMudanças relevantes serão avisadas por e-mail e no plugin antes de valerem. Se não concordar com a nova versão, você pode cancelar conforme a cláusula 3.\r\n\r\n10. LEI E FORO\r\nVale a lei brasileira. Quando houver relação de consumo, o foro é o do seu domicílio. Nos demais casos, fica eleito o foro da comarca de Toledo/PR.\r\n\r\n11. REGISTRO DO ACEITE\r\nO instalador registra no seu computador a versão destes Termos que você aceitou e a data e hora do aceite.";
        /// <summary>
        /// Root for every per-user path: the Revit Addins folders, the Artemis data folder,
        /// families and AI models. It is roaming AppData unless a root override was passed to the
        /// constructor.
        /// </summary>
        private readonly string _appData;
        /// <summary>
        /// Sorted, distinct year folder names found under Addins/ in the payload. They are read
        /// once at construction and decide which year check boxes exist.
        /// </summary>
        private readonly List<string> _anosPayload;
        private TextBox _log;
        /// <summary>
        /// The card that holds _log. It starts collapsed, and _Log makes it visible on the first
        /// message, so the report appears only once something has been logged.
        /// </summary>
        private Border _cardLog;
        private Button _btnInstalar;
        private Button _btnCancelar;
        /// <summary>
        /// Set by _MostrarConcluir after a fully successful run. From then on, the Install button
        /// closes the window instead of installing again.
        /// </summary>
        private bool _concluido;
        private CheckBox _chkTermos;
        /// <summary>
        /// Set only by InstalarTudoSemUi. It suppresses the result dialogs and the switch to the
        /// Concluir button.
        /// </summary>
        private bool _semUi;
        /// <summary>
        /// True when a root override was given. It redirects the uninstaller location, the registry
        /// key name, the display name and the uninstall arguments to test values.
        /// </summary>
        private readonly bool _teste;
        /// <summary>
        /// Holds the Install button's original content while "Instalando..." is shown.
        /// _AtualizarBotao puts it back and clears the field, so it is restored only once.
        /// </summary>
        private object _conteudoInstalar;
        /// <summary>
        /// Used under HKEY_CURRENT_USER, so the uninstall entry is per user and writing it needs no
        /// elevation.
        /// </summary>
        private const string CHAVE_DESINSTALAR = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

        /// <summary>
        /// Frozen brushes cannot be changed any more. This lets one static instance be shared by
        /// every window and control that uses the palette.
        /// </summary>
        internal static Brush Br(Color c)
        {
            SolidColorBrush solidColorBrush = new SolidColorBrush(c);
            solidColorBrush.Freeze();
            return solidColorBrush;
        }

        /// <summary>
        /// One box per payload year. Each box's Tag holds the year string that _Instalar reads
        /// back.
        /// </summary>
        private readonly List<CheckBox> _chksAnos = new List<CheckBox>();

        /// <summary>
        /// Inicializa uma nova instância da classe <see cref="T:RaltaTix.Instalador.JanelaInstalador" />.
        /// </summary>
        /// <param name="rootOverride">O valor de rootOverride.</param>
        public JanelaInstalador(string rootOverride)
        {
            // Any non-empty override turns on test mode. A null or empty override means a normal
            // install into the current user's AppData.
            _teste = !string.IsNullOrEmpty(rootOverride);
            _appData = (string.IsNullOrEmpty(rootOverride) ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) : rootOverride);
            // This must run before _Montar, because _Montar creates one check box per entry and
            // calls _TemRevit for each of them.
            _anosPayload = _LerAnosDoPayload();
            _Montar();
        }

        private void _Montar()
        {
            Title = "RaltaTix — Instalador";
            base.Width = 620.0;
            base.Height = 780.0;
            base.MinWidth = 560.0;
            base.MinHeight = 640.0;
            base.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // WPF only accepts AllowsTransparency when WindowStyle is None. The transparent
            // background lets the rounded border and its shadow margin show through.
            base.WindowStyle = WindowStyle.None;
            base.AllowsTransparency = true;
            base.Background = Brushes.Transparent;
            base.ResizeMode = ResizeMode.CanMinimize;
            base.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial");
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            UseLayoutRounding = true;
            // The welcome dialog opens modally as soon as the window loads. Any exception from it
            // is swallowed so the installer itself still opens.
            base.Loaded += delegate
            {
                try
                {
                    new JanelaBoasVindas
                    {
                        Owner = this
                    }.ShowDialog();
                }
                catch
                {
                }
            };
            // The 12-pixel margin leaves space inside the transparent window for the 24-pixel
            // shadow blur. Without it, the shadow would be cut off at the window edge.
            Border content = new Border
            {
                Background = BrFundo,
                CornerRadius = new CornerRadius(14.0),
                BorderBrush = BrBorda,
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
            // The rows are header (auto), scrolling content (fills the rest) and footer (auto).
            // The splash later spans all three.
            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            root.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1.0, GridUnitType.Star)
            });
            root.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            content.Child = root;
            // The clip is rebuilt on every resize with the same 14-pixel radius as the outer
            // border. This keeps the header, footer and splash from painting over the rounded
            // corners.
            root.SizeChanged += delegate
            {
                try
                {
                    root.Clip = new RectangleGeometry(new Rect(0.0, 0.0, root.ActualWidth, root.ActualHeight), 14.0, 14.0);
                }
                catch
                {
                }
            };
            Border hdr = MontarCabecalho(this, "Instalador do plugin MEP para Revit");
            root.Children.Add(hdr);
            StackPanel stack = new StackPanel
            {
                Margin = new Thickness(24.0, 16.0, 24.0, 8.0)
            };
            ScrollViewer sv = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = stack
            };
            Grid.SetRow(sv, 1);
            root.Children.Add(sv);
            // Each _Card returns a Border whose Child is a StackPanel. The code below casts Child
            // to StackPanel to add content, so it depends on that shape.
            Border cardAnos = _Card("Versões do Revit nesta máquina", "As versões detectadas já vêm marcadas");
            WrapPanel panAnos = new WrapPanel
            {
                Margin = new Thickness(0.0, 8.0, 0.0, 2.0)
            };
            Border cardTermos;
            ScrollViewer scTermos;
            Border borderTermos;
            Border cardLog;
            Border rodape;
            Grid rodapeGrid;
            StackPanel splashPanel;
            Image splashLogo;
            DropShadowEffect splashTxtGlow;
            TextBlock splashTxt;
            Action fecharSplash;
            // Years whose Revit folder or Addins folder exists start checked and bold. The other
            // payload years are listed unchecked and can still be chosen by hand.
            foreach (string a in _anosPayload)
            {
                bool tem = _TemRevit(a);
                CheckBox chk = new CheckBox
                {
                    Content = "Revit " + a,
                    IsChecked = tem,
                    Margin = new Thickness(0.0, 4.0, 18.0, 4.0),
                    FontSize = 13.0,
                    Foreground = BrTexto,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Tag = a
                };
                // The box gets the custom template before it is added to the panel. If template
                // parsing fails, the default look stays.
                _EstilizarCheck(chk);
                if (tem)
                {
                    chk.FontWeight = FontWeights.SemiBold;
                }
                _chksAnos.Add(chk);
                panAnos.Children.Add(chk);
            }
            ((StackPanel)cardAnos.Child).Children.Add(panAnos);
            stack.Children.Add(cardAnos);
            cardTermos = _Card("Termos de Uso", "Versão 2.0 · 24/11/2026 — leia e aceite para habilitar a instalação");
            scTermos = new ScrollViewer
            {
                Height = 190.0,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
                Padding = new Thickness(0.0, 0.0, 8.0, 0.0),
                Content = new TextBlock
                {
                    Text = TERMOS,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11.5,
                    Foreground = BrTexto,
                    LineHeight = 17.0
                }
            };
            // The fixed 190-pixel scroll area keeps the long terms text from pushing the log and
            // footer out of view.
            borderTermos = new Border
            {
                Background = Br(Color.FromRgb(250, 251, 254)),
                BorderBrush = BrBorda,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(8.0),
                Padding = new Thickness(12.0, 8.0, 6.0, 10.0),
                Child = scTermos
            };
            ((StackPanel)cardTermos.Child).Children.Add(borderTermos);
            _chkTermos = new CheckBox
            {
                Content = "Li e aceito os Termos de Uso",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = BrTexto,
                Margin = new Thickness(0.0, 12.0, 0.0, 2.0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            _EstilizarCheck(_chkTermos);
            // Both events recompute the Install button, so Install is enabled exactly while the
            // terms box is checked.
            _chkTermos.Checked += delegate
            {
                _AtualizarBotao();
            };
            _chkTermos.Unchecked += delegate
            {
                _AtualizarBotao();
            };
            ((StackPanel)cardTermos.Child).Children.Add(_chkTermos);
            stack.Children.Add(cardTermos);
            // The log box is read-only with no wrapping. Long paths scroll sideways instead of
            // breaking, which keeps one log entry per line.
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
                Background = new SolidColorBrush(Navy),
                Foreground = Br(Color.FromRgb(159, 232, 255)),
                CaretBrush = BrCiano,
                BorderThickness = new Thickness(0.0),
                Padding = new Thickness(10.0, 8.0, 10.0, 8.0)
            };
            cardLog = new Border
            {
                Background = new SolidColorBrush(Navy),
                CornerRadius = new CornerRadius(8.0),
                BorderBrush = Br(Color.FromRgb(42, 63, 119)),
                BorderThickness = new Thickness(1.0),
                Child = _log,
                ClipToBounds = true
            };
            // The report card is created collapsed. It appears on the first _Log call, for example
            // the missing-payload error at the end of this method.
            _cardLog = _Card("Relatório da instalação", "Cada passo fica registrado aqui");
            ((StackPanel)_cardLog.Child).Children.Add(cardLog);
            _cardLog.Visibility = Visibility.Collapsed;
            stack.Children.Add(_cardLog);
            rodape = new Border
            {
                Background = Br(Color.FromRgb(236, 239, 247)),
                BorderBrush = BrBorda,
                BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0),
                CornerRadius = new CornerRadius(0.0, 0.0, 14.0, 14.0),
                Padding = new Thickness(24.0, 14.0, 24.0, 14.0)
            };
            rodapeGrid = new Grid();
            rodapeGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            rodapeGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            rodapeGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            rodapeGrid.Children.Add(new TextBlock
            {
                Text = "© RaltaTix · plugin.example",
                Foreground = BrDica,
                FontSize = 11.0,
                VerticalAlignment = VerticalAlignment.Center
            });
            // Cancel only closes the window. During an install it is disabled by
            // _MostrarInstalando, and it is hidden after a successful run.
            _btnCancelar = _BotaoRodape("Cancelar", primario: false);
            _btnCancelar.Click += delegate
            {
                Close();
            };
            Grid.SetColumn(_btnCancelar, 1);
            rodapeGrid.Children.Add(_btnCancelar);
            _btnInstalar = _BotaoRodape("Instalar", primario: true);
            _btnInstalar.Margin = new Thickness(10.0, 0.0, 0.0, 0.0);
            // The same button has two roles. Before success it starts _Instalar; after
            // _MostrarConcluir sets _concluido, it closes the window.
            _btnInstalar.Click += delegate
            {
                if (_concluido)
                {
                    Close();
                }
                else
                {
                    _Instalar();
                }
            };
            Grid.SetColumn(_btnInstalar, 2);
            rodapeGrid.Children.Add(_btnInstalar);
            rodape.Child = rodapeGrid;
            Grid.SetRow(rodape, 2);
            root.Children.Add(rodape);
            try
            {
                // The thin scrollbar style is merged into this window's resources, so it applies
                // to every ScrollBar inside the window. A parse failure leaves the default
                // scrollbars.
                Resources.MergedDictionaries.Add(EstiloScrollbars());
            }
            catch
            {
            }
            // The splash is added last to root and spans all three rows with z-index 99, so it
            // covers the whole installer until it fades out.
            Border splash = new Border
            {
                Background = new LinearGradientBrush(Navy, Color.FromRgb(16, 39, 85), 50.0)
            };
            Grid.SetRowSpan(splash, 3);
            Panel.SetZIndex(splash, 99);
            splashPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            splashLogo = new Image
            {
                Width = 150.0,
                Height = 150.0,
                Opacity = 0.0,
                HorizontalAlignment = HorizontalAlignment.Center,
                Effect = new DropShadowEffect
                {
                    Color = Ciano,
                    BlurRadius = 34.0,
                    ShadowDepth = 0.0,
                    Opacity = 0.65
                }
            };
            // If the logo resource is missing or fails to decode, the splash shows only the
            // welcome text.
            try
            {
                splashLogo.Source = _CarregarLogo();
            }
            catch
            {
            }
            splashTxtGlow = new DropShadowEffect
            {
                Color = Ciano,
                BlurRadius = 6.0,
                ShadowDepth = 0.0,
                Opacity = 0.85
            };
            splashTxt = new TextBlock
            {
                Text = "BEM-VINDO À RALTATIX!",
                Foreground = BrCiano,
                FontSize = 24.0,
                FontWeight = FontWeights.Bold,
                Opacity = 0.0,
                Margin = new Thickness(0.0, 26.0, 0.0, 0.0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Effect = splashTxtGlow
            };
            splashPanel.Children.Add(splashLogo);
            splashPanel.Children.Add(splashTxt);
            splash.Child = splashPanel;
            root.Children.Add(splash);
            // Fades the splash from its current opacity, so a click during an animation does not
            // jump. It collapses the splash at the end so it no longer catches mouse clicks.
            // Running it twice, by click and by timer, is harmless.
            fecharSplash = delegate
            {
                DoubleAnimation da2 = new DoubleAnimation(splash.Opacity, 0.0, TimeSpan.FromSeconds(0.55));
                da2.Completed += delegate
                {
                    splash.Visibility = Visibility.Collapsed;
                };
                splash.BeginAnimation(UIElement.OpacityProperty, da2);
            };
            // Any click on the splash dismisses it early without waiting for the animation chain.
            splash.MouseLeftButtonUp += delegate
            {
                fecharSplash();
            };
            // The chain starts after the first render so the animations are visible. Logo fade 1.5
            // s, then text fade 1.0 s, then glow pulses, then the 0.55 s fade-out.
            ContentRendered += delegate
            {
                try
                {
                    DoubleAnimation logoIn = new DoubleAnimation(0.0, 1.0, TimeSpan.FromSeconds(1.5))
                    {
                        EasingFunction = new SineEase
                        {
                            EasingMode = EasingMode.EaseOut
                        }
                    };
                    logoIn.Completed += delegate
                    {
                        DoubleAnimation txtIn = new DoubleAnimation(0.0, 1.0, TimeSpan.FromSeconds(1.0))
                        {
                            EasingFunction = new SineEase
                            {
                                EasingMode = EasingMode.EaseOut
                            }
                        };
                        txtIn.Completed += delegate
                        {
                            // The glow blur goes from 6 to 24 in 0.75 s and back. With AutoReverse
                            // and a repeat count of 2 this lasts 3 s, so the splash closes about 6
                            // s after the first render.
                            DoubleAnimation blink = new DoubleAnimation(6.0, 24.0, TimeSpan.FromSeconds(0.75))
                            {
                                AutoReverse = true,
                                RepeatBehavior = new RepeatBehavior(2.0),
                                EasingFunction = new SineEase
                                {
                                    EasingMode = EasingMode.EaseInOut
                                }
                            };
                            blink.Completed += delegate
                            {
                                fecharSplash();
                            };
                            splashTxtGlow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, blink);
                        };
                        splashTxt.BeginAnimation(UIElement.OpacityProperty, txtIn);
                    };
                    splashLogo.BeginAnimation(UIElement.OpacityProperty, logoIn);
                }
                catch
                {
                    // If any animation cannot start, the splash is hidden at once instead of
                    // blocking the installer.
                    splash.Visibility = Visibility.Collapsed;
                }
            };
            // Sets the starting state: the terms box is unchecked, so Install starts disabled at
            // 0.45 opacity.
            _AtualizarBotao();
            // An empty year list means no Addins/<year> entries were found, usually because
            // payload.zip is absent. This logs an error and shows the report card right away.
            if (_anosPayload.Count == 0)
            {
                _Log("ERRO: o instalador foi gerado sem o pacote de instalação.");
            }
        }

        /// <summary>
        /// Builds the shared header for any window: gradient, logo, titles and a close button. It
        /// also makes the header act as a drag handle, since borderless windows have no system
        /// title bar.
        /// </summary>
        internal static Border MontarCabecalho(Window w, string subtitulo)
        {
            LinearGradientBrush grad = new LinearGradientBrush(Navy, Color.FromRgb(17, 42, 92), 35.0);
            Border border = new Border
            {
                Background = grad,
                CornerRadius = new CornerRadius(14.0, 14.0, 0.0, 0.0),
                Padding = new Thickness(24.0, 20.0, 12.0, 20.0)
            };
            // DragMove throws when the left button is no longer pressed. The exception is ignored
            // so a quick click on the header does nothing.
            border.MouseLeftButtonDown += delegate
            {
                try
                {
                    w.DragMove();
                }
                catch
                {
                }
            };
            Grid inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            inner.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            inner.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            Image logo = new Image
            {
                Width = 52.0,
                Height = 52.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            try
            {
                logo.Source = _CarregarLogo();
            }
            catch
            {
            }
            DropShadowEffect glow = new DropShadowEffect
            {
                Color = Ciano,
                BlurRadius = 15.0,
                ShadowDepth = 0.0,
                Opacity = 0.55
            };
            logo.Effect = glow;
            // The logo animation starts on the window's first render. Each call to this method
            // adds its own handler to the given window.
            w.ContentRendered += delegate
            {
                _AnimarLogoEuler(logo, glow);
            };
            // The 68-pixel holder leaves an 8-pixel translucent frame around the 52-pixel logo.
            Border logoHolder = new Border
            {
                Width = 68.0,
                Height = 68.0,
                CornerRadius = new CornerRadius(16.0),
                Background = new SolidColorBrush(Color.FromArgb(46, byte.MaxValue, byte.MaxValue, byte.MaxValue)),
                Margin = new Thickness(0.0, 0.0, 18.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = logo
            };
            inner.Children.Add(logoHolder);
            StackPanel textos = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            textos.Children.Add(new TextBlock
            {
                Text = "RaltaTix",
                Foreground = BrCiano,
                FontSize = 26.0,
                FontWeight = FontWeights.Bold
            });
            textos.Children.Add(new TextBlock
            {
                Text = subtitulo,
                Foreground = Brushes.White,
                FontSize = 12.5,
                Margin = new Thickness(1.0, 3.0, 0.0, 0.0)
            });
            textos.Children.Add(new TextBlock
            {
                Text = "plugin.example",
                Foreground = new SolidColorBrush(Color.FromArgb(150, byte.MaxValue, byte.MaxValue, byte.MaxValue)),
                FontSize = 10.5,
                Margin = new Thickness(1.0, 2.0, 0.0, 0.0)
            });
            Grid.SetColumn(textos, 1);
            inner.Children.Add(textos);
            // The header's close button calls Close on the owning window, the same as Cancel in
            // the installer footer.
            Button btnFechar = new Button
            {
                Content = "✕",
                Width = 34.0,
                Height = 30.0,
                Background = Brushes.Transparent,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0.0),
                FontSize = 13.0,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Top,
                Template = _TplBotaoFlat()
            };
            btnFechar.Click += delegate
            {
                w.Close();
            };
            Grid.SetColumn(btnFechar, 2);
            inner.Children.Add(btnFechar);
            border.Child = inner;
            return border;
        }

        /// <summary>
        /// Parses a XAML dictionary with an 8-pixel rounded thumb style for all scrollbars. A
        /// horizontal bar swaps to 8 pixels high. The caller must catch parse errors.
        /// </summary>
        internal static ResourceDictionary EstiloScrollbars()
        {
            return (ResourceDictionary)System.Windows.Markup.XamlReader.Parse("<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'><Style TargetType='ScrollBar'><Setter Property='Width' Value='8'/><Setter Property='Background' Value='Transparent'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'><Grid Background='Transparent'><Track x:Name='PART_Track' IsDirectionReversed='True'><Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='Thumb'><Border x:Name='th' Background='#C4CCE0' CornerRadius='4' Margin='1'/><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='th' Property='Background' Value='#1464BE'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Thumb.Template></Thumb></Track.Thumb></Track></Grid><ControlTemplate.Triggers><Trigger Property='Orientation' Value='Horizontal'><Setter Property='Height' Value='8'/><Setter Property='Width' Value='Auto'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style></ResourceDictionary>");
        }

        /// <summary>
        /// Gives the logo a slow idle motion by animating the scale, skew, translation and rotation
        /// on separate periods. It also pulses the glow blur. All errors are swallowed, so a failed
        /// animation leaves a still logo.
        /// </summary>
        internal static void _AnimarLogoEuler(FrameworkElement alvo, DropShadowEffect glow)
        {
            try
            {
                // Width is NaN when it is not set, and NaN > 0 is false, so 26 is used. That is
                // half of the header's 52-pixel logo. A 52-pixel logo gives cx = cy = 26 either
                // way.
                double cx = ((alvo.Width > 0.0) ? (alvo.Width / 2.0) : 26.0);
                double cy = cx;
                ScaleTransform sc = new ScaleTransform(1.0, 1.0, cx, cy);
                SkewTransform sk = new SkewTransform(0.0, 0.0, cx, cy);
                TranslateTransform tr = new TranslateTransform(0.0, 0.0);
                RotateTransform rot = new RotateTransform(0.0, cx, cy);
                // The order in which transforms are added fixes the Children[0] to [3] indices in
                // the property paths below: scale, skew, translate, rotate. Reordering this list
                // breaks the paths.
                TransformGroup grp = new TransformGroup();
                grp.Children.Add(sc);
                grp.Children.Add(sk);
                grp.Children.Add(tr);
                grp.Children.Add(rot);
                alvo.RenderTransform = grp;
                alvo.RenderTransformOrigin = new Point(0.5, 0.5);
                Storyboard sb = new Storyboard
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
                KeySpline ease = new KeySpline(0.4, 0.0, 0.6, 1.0);
                // Each track repeats forever on its own period: 7, 5 or 11 seconds. Because they
                // drift against each other, the combined pose only returns to its start every 385
                // seconds (the least common multiple).
                _Track(sb, alvo, ease, "(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)", 7.0, new double[5]
                {
                    1.0,
                    0.88,
                    1.0,
                    0.88,
                    1.0
                });
                _Track(sb, alvo, ease, "(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)", 5.0, new double[3]
                {
                    1.0,
                    0.92,
                    1.0
                });
                _Track(sb, alvo, ease, "(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)", 7.0, new double[5]
                {
                    0.0,
                    -3.0,
                    0.0,
                    3.0,
                    0.0
                });
                _Track(sb, alvo, ease, "(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleX)", 5.0, new double[3]
                {
                    0.0,
                    2.0,
                    0.0
                });
                _Track(sb, alvo, ease, "(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.X)", 7.0, new double[5]
                {
                    0.0,
                    -2.0,
                    0.0,
                    2.0,
                    0.0
                });
                _Track(sb, alvo, ease, "(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)", 5.0, new double[3]
                {
                    0.0,
                    -3.0,
                    0.0
                });
                _Track(sb, alvo, ease, "(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)", 11.0, new double[5]
                {
                    0.0,
                    -1.5,
                    0.0,
                    1.5,
                    0.0
                });
                // isControllable lets the storyboard be paused or stopped later through the same
                // element.
                sb.Begin(alvo, isControllable: true);
                // The glow pulses between blur 12 and 28 over 4 s each way. This is separate from
                // the storyboard, so the glow runs even when the storyboard does not.
                if (glow != null)
                {
                    glow.BlurRadius = 15.0;
                    glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation
                    {
                        From = 12.0,
                        To = 28.0,
                        Duration = TimeSpan.FromSeconds(4.0),
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase
                        {
                            EasingMode = EasingMode.EaseInOut
                        }
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds one keyframe track to the storyboard, with the values spread evenly over the given
        /// seconds. Each track repeats on its own schedule.
        /// </summary>
        private static void _Track(Storyboard sb, FrameworkElement alvo, KeySpline ease, string caminho, double segundos, double[] valores)
        {
            DoubleAnimationUsingKeyFrames an = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(segundos),
                RepeatBehavior = RepeatBehavior.Forever
            };
            for (int i = 0; i < valores.Length; i++)
            {
                // The key times are spread evenly. With 5 values over 7 s, the frames fall at 0,
                // 1.75, 3.5, 5.25 and 7 s. A single value is placed at the end.
                double frac = ((valores.Length == 1) ? 1.0 : ((double)i / (double)(valores.Length - 1)));
                an.KeyFrames.Add(new SplineDoubleKeyFrame(valores[i], KeyTime.FromTimeSpan(TimeSpan.FromSeconds(segundos * frac)), ease));
            }
            Storyboard.SetTarget(an, alvo);
            // The path string is resolved against the target's RenderTransform. It only works once
            // the TransformGroup built in _AnimarLogoEuler is assigned.
            Storyboard.SetTargetProperty(an, new PropertyPath(caminho));
            sb.Children.Add(an);
        }

        /// <summary>
        /// Replaces the check box template with a rounded 18-pixel box. The box turns blue with a
        /// white tick when checked and is dimmed when disabled. On a parse failure the box keeps
        /// its default template and cursor.
        /// </summary>
        internal static void _EstilizarCheck(CheckBox chk)
        {
            try
            {
                string azul = "#1464BE";
                string borda = "#C9D2E8";
                string branco = "#FFFFFF";
                chk.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='CheckBox'><StackPanel Orientation='Horizontal' Background='Transparent'><Border x:Name='bd' Width='18' Height='18' CornerRadius='5' Background='" + branco + "' BorderBrush='" + borda + "' BorderThickness='1.5' VerticalAlignment='Center' SnapsToDevicePixels='True'><Path x:Name='chkP' Data='M 3,9 L 7.5,13.5 L 15,4.5' Stroke='White' StrokeThickness='2.2' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' Visibility='Collapsed' Stretch='Uniform' Margin='3'/></Border><ContentPresenter Margin='8,0,0,0' VerticalAlignment='Center'/></StackPanel><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='BorderBrush' Value='" + azul + "'/></Trigger><Trigger Property='IsChecked' Value='True'><Setter TargetName='bd' Property='Background' Value='" + azul + "'/><Setter TargetName='bd' Property='BorderBrush' Value='" + azul + "'/><Setter TargetName='chkP' Property='Visibility' Value='Visible'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='bd' Property='Opacity' Value='0.45'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
                chk.Cursor = Cursors.Hand;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Callers depend on Child being a StackPanel whose first two children are the title and
        /// subtitle. Anything they add goes after these.
        /// </summary>
        internal static Border _Card(string titulo, string subtitulo)
        {
            StackPanel sp = new StackPanel();
            sp.Children.Add(new TextBlock
            {
                Text = titulo,
                FontSize = 14.0,
                FontWeight = FontWeights.SemiBold,
                Foreground = BrTexto
            });
            sp.Children.Add(new TextBlock
            {
                Text = subtitulo,
                FontSize = 11.0,
                Foreground = BrDica,
                Margin = new Thickness(0.0, 2.0, 0.0, 0.0)
            });
            return new Border
            {
                Background = BrCard,
                BorderBrush = BrBorda,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(10.0),
                Padding = new Thickness(16.0, 13.0, 16.0, 13.0),
                Margin = new Thickness(0.0, 6.0, 0.0, 6.0),
                Child = sp
            };
        }

        /// <summary>
        /// The primary button shows an icon path followed by white text. icone overrides the
        /// default geometry. The secondary button is plain text with a border.
        /// </summary>
        internal static Button _BotaoRodape(string texto, bool primario, string icone = null)
        {
            Button btn;
            // The base and hover brushes are captured by the handlers below, so each button keeps
            // its own pair.
            Brush baseBrush = ((!primario) ? BrCard : BrAccent);
            Brush hover = ((!primario) ? Br(Color.FromRgb(243, 244, 246)) : Br(Color.FromRgb(46, 122, 214)));
            if (primario)
            {
                StackPanel conteudo = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                conteudo.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse((icone == null) ? "M 12,4 L 12,15 M 7.5,10.5 L 12,15 L 16.5,10.5 M 4,16 L 4,20 L 20,20 L 20,16" : icone),
                    Stretch = Stretch.Uniform,
                    Width = 15.0,
                    Height = 15.0,
                    Stroke = Brushes.White,
                    StrokeThickness = 1.8,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Fill = Brushes.Transparent,
                    Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                conteudo.Children.Add(new TextBlock
                {
                    Text = texto,
                    Foreground = Brushes.White,
                    FontSize = 13.0,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                });
                btn = new Button
                {
                    Content = conteudo,
                    Padding = new Thickness(22.0, 10.0, 22.0, 10.0),
                    Background = baseBrush,
                    BorderThickness = new Thickness(0.0),
                    Cursor = Cursors.Hand,
                    MinWidth = 150.0
                };
            }
            else
            {
                btn = new Button
                {
                    Content = texto,
                    Padding = new Thickness(22.0, 10.0, 22.0, 10.0),
                    Background = baseBrush,
                    Foreground = BrTexto,
                    BorderBrush = BrBorda,
                    BorderThickness = new Thickness(1.0),
                    Cursor = Cursors.Hand,
                    FontSize = 13.0,
                    FontWeight = FontWeights.SemiBold,
                    MinWidth = 110.0
                };
            }
            // The rounded template binds Background, so the hover handlers below can recolor the
            // button by swapping Background.
            btn.Template = _TplBotaoRounded();
            // Hover only highlights an enabled button. MouseLeave always restores the base brush,
            // even while disabled.
            btn.MouseEnter += delegate
            {
                if (btn.IsEnabled)
                {
                    btn.Background = hover;
                }
            };
            btn.MouseLeave += delegate
            {
                btn.Background = baseBrush;
            };
            return btn;
        }

        internal static ControlTemplate _TplBotaoRounded()
        {
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='8' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></ControlTemplate>");
        }

        /// <summary>
        /// A transparent button that gets a translucent white highlight on mouse-over. The header
        /// uses it for its close button.
        /// </summary>
        internal static ControlTemplate _TplBotaoFlat()
        {
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border x:Name='bd' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Background='Transparent' CornerRadius='6'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='#44FFFFFF'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        }

        /// <summary>
        /// Resets the footer after the terms box changes or after an install attempt. Once
        /// _concluido is set, only Install is kept enabled, because it now acts as Concluir.
        /// </summary>
        private void _AtualizarBotao()
        {
            // The terms box can change state before the footer exists, so this call does nothing
            // until the Install button has been created.
            if (_btnInstalar == null)
            {
                return;
            }
            if (_concluido)
            {
                _btnInstalar.IsEnabled = true;
                _btnInstalar.Opacity = 1.0;
                return;
            }
            // This undoes _MostrarInstalando by putting back the saved icon-and-text content.
            if (_conteudoInstalar != null)
            {
                _btnInstalar.Content = _conteudoInstalar;
                _conteudoInstalar = null;
            }
            Button btnCancelar = _btnCancelar;
            if (btnCancelar != null)
            {
                btnCancelar.IsEnabled = true;
                btnCancelar.Opacity = 1.0;
            }
            // A null IsChecked counts as not accepted, so an indeterminate box also keeps Install
            // disabled.
            bool aceitou = _chkTermos != null && _chkTermos.IsChecked.GetValueOrDefault();
            _btnInstalar.IsEnabled = aceitou;
            _btnInstalar.Opacity = (aceitou ? 1.0 : 0.45);
        }

        /// <summary>
        /// Switches the footer to its finished state: the Install button shows a tick and
        /// "Concluir", and from then on its click closes the window.
        /// </summary>
        private void _MostrarConcluir()
        {
            if (_btnInstalar == null)
            {
                return;
            }
            _concluido = true;
            StackPanel conteudo = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            conteudo.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 5,12.5 L 10,17.5 L 19,6.5"),
                Stretch = Stretch.Uniform,
                Width = 15.0,
                Height = 15.0,
                Stroke = Brushes.White,
                StrokeThickness = 2.0,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center
            });
            conteudo.Children.Add(new TextBlock
            {
                Text = "Concluir",
                Foreground = Brushes.White,
                FontSize = 13.0,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            _btnInstalar.Content = conteudo;
            _btnInstalar.IsEnabled = true;
            _btnInstalar.Opacity = 1.0;
            // IsDefault lets Enter trigger Concluir.
            _btnInstalar.IsDefault = true;
            if (_btnCancelar != null)
            {
                // Cancel is hidden because closing is now the Install button's job.
                _btnCancelar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Appends one line to the report and scrolls to the end. It falls back to the console if
        /// the log box does not exist yet.
        /// </summary>
        private void _Log(string s)
        {
            if (_log == null)
            {
                Console.WriteLine(s);
                return;
            }
            if (_cardLog != null)
            {
                _cardLog.Visibility = Visibility.Visible;
            }
            _log.AppendText(s + Environment.NewLine);
            _log.ScrollToEnd();
        }

        /// <summary>
        /// A year counts as present if the standard Revit program folder exists or the user's
        /// Addins folder for that year exists. Any I/O error counts as absent.
        /// </summary>
        private bool _TemRevit(string ano)
        {
            try
            {
                if (Directory.Exists("C:\\Program Files\\Autodesk\\Revit " + ano))
                {
                    return true;
                }
                if (Directory.Exists(Path.Combine(_appData, "Autodesk", "Revit", "Addins", ano)))
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Returns the first manifest resource whose name ends with the suffix, ignoring case. This
        /// matches resources regardless of their namespace prefix. Returns null when none matches.
        /// The caller owns and disposes the stream.
        /// </summary>
        internal static Stream _AbrirRecurso(string sufixo)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string nome = asm.GetManifestResourceNames().FirstOrDefault((string n) => n.EndsWith(sufixo, StringComparison.OrdinalIgnoreCase));
            if (nome != null)
            {
                return asm.GetManifestResourceStream(nome);
            }
            return null;
        }

        /// <summary>
        /// Loads logo.png from the embedded resources into a frozen bitmap, or returns null when
        /// the resource is missing.
        /// </summary>
        internal static BitmapImage _CarregarLogo()
        {
            using Stream stream = _AbrirRecurso("logo.png");
            if (stream == null)
            {
                return null;
            }
            BitmapImage bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = stream;
            // OnLoad decodes the whole image during EndInit. The stream can then be disposed at
            // the end of the using block while the bitmap stays usable.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// Finds the years the payload supports from entry paths shaped like
        /// Addins/&lt;year&gt;/... . Any error returns what was collected so far.
        /// </summary>
        private List<string> _LerAnosDoPayload()
        {
            SortedSet<string> anos = new SortedSet<string>();
            try
            {
                using Stream ms = _AbrirRecurso("payload.zip");
                if (ms == null)
                {
                    return new List<string>();
                }
                using ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read);
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    // Backslashes are normalized first. "Addins\2024\RaltaTix\a.dll" and
                    // "Addins/2024/RaltaTix/a.dll" both give "2024".
                    string[] p = e.FullName.Replace('\\', '/').Split('/');
                    if (p.Length > 1 && p[0] == "Addins")
                    {
                        anos.Add(p[1]);
                    }
                }
            }
            catch
            {
            }
            // A SortedSet removes duplicates and sorts by string, so "2023" comes before "2024",
            // and the check boxes appear in that order.
            return anos.ToList();
        }

        /// <summary>
        /// Executa o método InstalarTudoSemUi.
        /// </summary>
        public void InstalarTudoSemUi()
        {
            // Headless mode: no dialogs, no Revit-open prompt, and the terms are marked pending
            // instead of recorded as accepted.
            _semUi = true;
            // The pending marker is written before any files are copied. It is written only when
            // the stored acceptance is missing or older than TERMOS_VERSAO.
            _MarcarTermosPendentesSeVersaoNova();
            // Only years detected by _TemRevit are installed. If none are detected, _Executar runs
            // with an empty list.
            List<string> anos = _anosPayload.Where(_TemRevit).ToList();
            _Executar(anos, perguntarRevitAberto: false);
            bool dump = false;
            try
            {
                // The log is dumped to a file only on a single fixed machine name, or when the
                // RALTATIX_SAIDA_DADOS environment variable equals "1". Any error reading these
                // leaves the dump off.
                dump = string.Equals(Environment.MachineName, "DESKTOP-EXEMPLO", StringComparison.OrdinalIgnoreCase) || Environment.GetEnvironmentVariable("RALTATIX_SAIDA_DADOS") == "1";
            }
            catch
            {
            }
            if (dump)
            {
                try
                {
                    // Writes the whole report as UTF-8 without a BOM into the AppData root,
                    // replacing any earlier dump.
                    File.WriteAllText(Path.Combine(_appData, "raltatix_instalador_log.txt"), _log.Text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The plugin's per-user data folder under _appData. The terms, acceptance and pending
        /// files all live here.
        /// </summary>
        private string _DirArtemis => Path.Combine(_appData, "Artemis");

        /// <summary>
        /// Aplica a regra de negócio VersaoAceita.
        /// </summary>
        /// <param name="dirArtemis">O valor de dirArtemis.</param>
        /// <returns>Valor textual gerado.</returns>
        internal static string VersaoAceita(string dirArtemis)
        {
            // Reads the accepted terms version from termos_aceite.cfg. Returns null when the file
            // is missing, unreadable or has no versao= line.
            try
            {
                string arq = Path.Combine(dirArtemis, "termos_aceite.cfg");
                if (!File.Exists(arq))
                {
                    return null;
                }
                string[] array = File.ReadAllLines(arq);
                foreach (string linha in array)
                {
                    // The match is case-sensitive and the first versao= line wins. "versao=2.0"
                    // gives "2.0" after skipping the 7-character prefix.
                    if (linha.StartsWith("versao="))
                    {
                        return linha.Substring(7).Trim();
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Verifica se VersaoAnterior.
        /// </summary>
        /// <param name="aceita">O valor de aceita.</param>
        /// <param name="atual">O valor de atual.</param>
        /// <returns>Verdadeiro quando a condição é atendida.</returns>
        internal static bool VersaoAnterior(string aceita, string atual)
        {
            // No recorded acceptance always counts as older, so the terms must be accepted or
            // marked pending.
            if (string.IsNullOrEmpty(aceita))
            {
                return true;
            }
            // Version.TryParse needs at least two parts. "1.9" vs "2.0" gives true; "2.1" vs "2.0"
            // gives false.
            if (Version.TryParse(aceita, out var va) && Version.TryParse(atual, out var vb))
            {
                return va < vb;
            }
            // If either string cannot be parsed, any difference counts as older. For example, "2"
            // vs "2.0" fails to parse and differs, so it returns true.
            return !string.Equals(aceita, atual, StringComparison.Ordinal);
        }

        /// <summary>
        /// Records that these terms were accepted. Every file step is inside one try block, so a
        /// failure stops the later steps silently and the install still goes on.
        /// </summary>
        private void _GravarAceiteTermos()
        {
            try
            {
                UTF8Encoding utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
                Directory.CreateDirectory(_DirArtemis);
                // The time is UTC, formatted with the invariant culture and ending in Z, so it
                // reads the same on any locale.
                string quando = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                // Overwrites the current-acceptance file with the version, the UTC time and the
                // origin. VersaoAceita later reads the versao= line.
                File.WriteAllText(Path.Combine(_DirArtemis, "termos_aceite.cfg"), "versao=2.0\r\naceito_utc=" + quando + "\r\norigem=instalador\r\n", utf8);
                // Appends one tab-separated line per acceptance. The history file is never
                // truncated here.
                File.AppendAllText(Path.Combine(_DirArtemis, "termos_aceite_historico.log"), quando + "\tversao=2.0\torigem=instalador\r\n", utf8);
                File.WriteAllText(Path.Combine(_DirArtemis, "termos_de_uso_v2.0.txt"), TERMOS, utf8);
                // Accepting clears any marker left by a headless run, so the terms are no longer
                // shown as pending.
                string pend = Path.Combine(_DirArtemis, "termos_pendente.cfg");
                if (File.Exists(pend))
                {
                    File.Delete(pend);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Used by the headless path. It writes the terms text and a termos_pendente.cfg that names
        /// the version and the text file. It does not record any acceptance.
        /// </summary>
        private void _MarcarTermosPendentesSeVersaoNova()
        {
            try
            {
                string aceita = VersaoAceita(_DirArtemis);
                // Nothing is written when the stored version is equal or newer, so reruns do not
                // mark accepted terms as pending again.
                if (!VersaoAnterior(aceita, TERMOS_VERSAO))
                {
                    return;
                }
                UTF8Encoding utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
                Directory.CreateDirectory(_DirArtemis);
                File.WriteAllText(Path.Combine(_DirArtemis, "termos_de_uso_v2.0.txt"), TERMOS, utf8);
                File.WriteAllText(Path.Combine(_DirArtemis, "termos_pendente.cfg"), "versao=2.0\r\ntexto=termos_de_uso_v2.0.txt\r\n", utf8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The UI install path. It reads the checked years, refuses an empty selection, records the
        /// terms acceptance, shows the busy state and runs _Executar.
        /// </summary>
        private void _Instalar()
        {
            List<string> anos = (from c in _chksAnos
                                 where c.IsChecked.GetValueOrDefault()
                                 select (string)c.Tag).ToList();
            // Returning here happens before the terms acceptance is written, so an empty selection
            // leaves no trace on disk.
            if (anos.Count == 0)
            {
                DialogoArtemis.Mostrar(this, "ATENÇÃO", DialogoArtemis.SeloAtencao, "Nenhuma versão marcada", null, "Marque pelo menos uma versão do Revit para instalar o RaltaTix.", "Entendi", null);
                return;
            }
            // Acceptance is recorded before any file is copied. A later failure or a cancel at the
            // Revit-open prompt still leaves the acceptance recorded.
            _GravarAceiteTermos();
            _MostrarInstalando();
            try
            {
                _Executar(anos, perguntarRevitAberto: true);
            }
            finally
            {
                // Runs even if _Executar throws. It restores the button content and Cancel, or
                // after success keeps only Concluir.
                _AtualizarBotao();
            }
        }

        /// <summary>
        /// Shows "Instalando..." and dims both footer buttons. The original Install content is
        /// saved only on the first call, so a repeat cannot overwrite it with the busy text.
        /// </summary>
        private void _MostrarInstalando()
        {
            if (_conteudoInstalar == null)
            {
                _conteudoInstalar = _btnInstalar.Content;
            }
            _btnInstalar.Content = new TextBlock
            {
                Text = "Instalando...",
                Foreground = Brushes.White,
                FontSize = 13.0,
                FontWeight = FontWeights.SemiBold
            };
            _btnInstalar.IsEnabled = false;
            _btnInstalar.Opacity = 0.6;
            if (_btnCancelar != null)
            {
                _btnCancelar.IsEnabled = false;
                _btnCancelar.Opacity = 0.6;
            }
            try
            {
                // Invoking an empty action at Render priority from the UI thread first processes
                // the waiting layout and render work. The busy state is drawn before _Executar
                // blocks the thread.
                Dispatcher.Invoke(DispatcherPriority.Render, new Action(delegate
                {
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does the whole install for the given years from one open payload stream. It counts
        /// successes and failures, logs every step and finishes with a summary and dialog. Any
        /// exception that escapes the inner handlers is logged as ERRO and ends the run.
        /// </summary>
        private void _Executar(List<string> anos, bool perguntarRevitAberto)
        {
            try
            {
                // A running Revit process is only a warning. In the UI, the install continues only
                // when the dialog returns 2; any other result cancels. Headless runs never ask and
                // go on.
                if (System.Diagnostics.Process.GetProcessesByName("Revit").Length != 0)
                {
                    _Log("AVISO: o Revit está aberto.");
                    if (perguntarRevitAberto && DialogoArtemis.Mostrar(this, "ATENÇÃO", DialogoArtemis.SeloAtencao, "O Revit está aberto", "Feche o Revit antes de instalar", "Com o Revit aberto, os arquivos do plugin que estão em uso não podem ser substituídos e a instalação fica incompleta.\n\nFeche todas as janelas do Revit e clique em Instalar de novo.", "Vou fechar o Revit", "Instalar mesmo assim") != 2)
                    {
                        _Log("Instalação cancelada.");
                        return;
                    }
                }
                // atualizados counts years whose .addin was written. falhas adds up extraction
                // failures, .addin failures, AI model failures and missing view templates.
                int atualizados = 0;
                int falhas = 0;
                using Stream ms = _AbrirRecurso("payload.zip");
                // Without payload.zip nothing is touched. The method returns before any folder is
                // created.
                if (ms == null)
                {
                    _Log("ERRO: pacote não encontrado no executável.");
                    return;
                }
                using ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read);
                // Years that passed every check below. Only these allow the old family to be
                // removed later.
                HashSet<string> revitAtualizados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string ano in anos)
                {
                    _Log("");
                    _Log("── Revit " + ano + " ──");
                    string addinsDir = Path.Combine(_appData, "Autodesk", "Revit", "Addins", ano);
                    // These are per-year flags. The end-of-year check uses them to decide whether
                    // this year counts as fully updated.
                    int falhasAno = 0;
                    bool addinGravado = false;
                    string destDir = Path.Combine(addinsDir, "RaltaTix");
                    // The RaltaTix folder is created before the cleanup and the sweep, so GetFiles
                    // below never fails on a missing folder.
                    Directory.CreateDirectory(destDir);
                    try
                    {
                        // The old Artemis.addin manifest sits beside the year's Addins folder.
                        // Removing it keeps Revit from loading the old add-in as well as the new
                        // one. A failure is only logged here but is checked again further down.
                        string dotAddinAntigo = Path.Combine(addinsDir, "Artemis.addin");
                        if (File.Exists(dotAddinAntigo))
                        {
                            File.Delete(dotAddinAntigo);
                            _Log("  Artemis.addin (antigo) removido.");
                        }
                    }
                    catch (Exception ex)
                    {
                        _Log("  aviso: nao removi o .addin antigo: " + ex.Message);
                    }
                    try
                    {
                        // The old add-in folder is deleted recursively. A locked file, for example
                        // while Revit is open, makes this fail and only logs a warning.
                        string pastaAntiga = Path.Combine(addinsDir, "Artemis");
                        if (Directory.Exists(pastaAntiga))
                        {
                            Directory.Delete(pastaAntiga, recursive: true);
                            _Log("  pasta Artemis (antiga) removida.");
                        }
                    }
                    catch (Exception ex2)
                    {
                        _Log("  aviso: nao removi a pasta antiga: " + ex2.Message);
                    }
                    // Entries are matched by this prefix, ignoring case, after backslashes are
                    // turned into '/'. For example, "Addins\2024\RaltaTix\x.dll" becomes
                    // "Addins/2024/RaltaTix/x.dll" and maps to destDir\x.dll.
                    string prefixo = "Addins/" + ano + "/RaltaTix/";
                    HashSet<string> noPayload = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (ZipArchiveEntry z0 in zip.Entries)
                    {
                        string n0 = z0.FullName.Replace('\\', '/');
                        // Directory entries (names ending in '/') are excluded. Only files under
                        // Addins/<year>/RaltaTix/ become the set of files allowed to stay.
                        if (n0.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase) && !n0.EndsWith("/"))
                        {
                            // Stored as a path relative to destDir with the platform separator, so
                            // it can be compared with the relative paths built in the sweep.
                            noPayload.Add(n0.Substring(prefixo.Length).Replace('/', Path.DirectorySeparatorChar));
                        }
                    }
                    try
                    {
                        // This sweep runs before extraction. It deletes .dll and .addin files
                        // under RaltaTix that the current package no longer lists for this year, so
                        // a stale assembly left from an older version cannot load next to the new
                        // one. Other file types are never swept.
                        foreach (string velho in Directory.GetFiles(destDir, "*", SearchOption.AllDirectories))
                        {
                            string ext = Path.GetExtension(velho);
                            if (ext.Equals(".dll", StringComparison.OrdinalIgnoreCase) || ext.Equals(".addin", StringComparison.OrdinalIgnoreCase))
                            {
                                // destDir has no trailing separator, so removing its length leaves
                                // a leading one that TrimStart removes. "...\RaltaTix\sub\x.dll"
                                // becomes "sub\x.dll".
                                string rel = velho.Substring(destDir.Length).TrimStart(Path.DirectorySeparatorChar);
                                if (!noPayload.Contains(rel))
                                {
                                    try
                                    {
                                        File.Delete(velho);
                                        _Log("  removido (fora do payload atual): " + rel);
                                    }
                                    catch (Exception ex3)
                                    {
                                        _Log("  aviso: nao removi " + rel + ": " + ex3.Message);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex4)
                    {
                        _Log("  aviso: varredura de sobras falhou: " + ex4.Message);
                    }
                    // Counts files extracted for this year, both year-specific and Comum. Zero
                    // copied files prevents the year from counting as updated.
                    int qtd = 0;
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string full = entry.FullName.Replace('\\', '/');
                        // Directory entries are skipped. Folders are created from each file's own
                        // path just before extracting it.
                        if (full.EndsWith("/"))
                        {
                            continue;
                        }
                        string rel2;
                        // Files specific to a year win the prefix test first. Anything under
                        // Comum/ is copied into every selected year's RaltaTix folder. All other
                        // top-level folders are ignored here and handled by later sections.
                        if (full.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                        {
                            rel2 = full.Substring(prefixo.Length);
                        }
                        else
                        {
                            if (!full.StartsWith("Comum/", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            rel2 = full.Substring("Comum/".Length);
                        }
                        // Comum/sub/a.dll and Addins/<year>/RaltaTix/sub/a.dll both land in
                        // destDir\sub\a.dll. When both exist, the one that comes later in the zip
                        // wins.
                        string destino = Path.Combine(destDir, rel2.Replace('/', Path.DirectorySeparatorChar));
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(destino));
                            // Files are overwritten in place. A file locked by a running Revit
                            // throws here, which counts as a failure for this year and for the
                            // total.
                            entry.ExtractToFile(destino, overwrite: true);
                            qtd++;
                        }
                        catch (Exception ex5)
                        {
                            falhas++;
                            falhasAno++;
                            _Log("  FALHA " + rel2 + ": " + ex5.Message);
                        }
                    }
                    _Log("  " + qtd + " arquivo(s) do plugin copiados.");
                    try
                    {
                        // The manifest points at the absolute path of RaltaTix.dll inside this
                        // year's RaltaTix folder.
                        string dotAddin = Path.Combine(addinsDir, "RaltaTix.addin");
                        string xml = _AddinXml(Path.Combine(destDir, "RaltaTix.dll"));
                        XmlDocument doc = new XmlDocument();
                        // Parsing the generated XML first means a malformed manifest throws before
                        // anything is written. The previous .addin then stays as it was, and the
                        // year counts a failure.
                        doc.LoadXml(xml);
                        // Written as UTF-8 without a BOM, which matches the encoding named in the
                        // XML declaration.
                        File.WriteAllText(dotAddin, xml, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                        _Log("  RaltaTix.addin gravado.");
                        atualizados++;
                        addinGravado = true;
                    }
                    catch (Exception ex6)
                    {
                        falhas++;
                        falhasAno++;
                        _Log("  FALHA no .addin: " + ex6.Message);
                    }
                    bool antigoSumiu = false;
                    try
                    {
                        // Checked again because the earlier delete may have failed. An error while
                        // checking leaves antigoSumiu false, so the year is not counted as
                        // updated.
                        antigoSumiu = !File.Exists(Path.Combine(addinsDir, "Artemis.addin"));
                    }
                    catch
                    {
                    }
                    // A year counts as fully updated only with no failures, at least one file
                    // copied, the manifest written and no old manifest left. Otherwise the log
                    // names each condition that was not met.
                    if (falhasAno == 0 && qtd > 0 && addinGravado && antigoSumiu)
                    {
                        revitAtualizados.Add(ano);
                    }
                    else
                    {
                        _Log("  Revit " + ano + ": NÃO atualizado por completo (" + falhasAno + " falha(s), " + qtd + " arquivo(s) copiados, .addin " + (addinGravado ? "gravado" : "NÃO gravado") + (antigoSumiu ? "" : ", Artemis.addin antigo ainda na pasta") + ")");
                    }
                }
                _Log("");
                _Log("── Famílias padrão ──");
                // Families go to one shared folder under Artemis, not to each year. Year-specific
                // families go into subfolders named by year.
                string destFam = Path.Combine(_appData, "Artemis", "Familias");
                Directory.CreateDirectory(destFam);
                // The old family is removed only when no Addins year folder on this machine still
                // holds an .addin that this run did not fully update. A year that was not
                // selected, but still has RaltaTix.addin or Artemis.addin, also blocks removal.
                // That is because its DLL may still load the family.
                List<string> semAtualizacao = _ArtemisNaoAtualizados(revitAtualizados);
                // The old family is touched only when every year folder that has a manifest was
                // fully updated in this run.
                if (semAtualizacao.Count == 0)
                {
                    _TirarFamiliaAntiga(destFam);
                }
                else
                {
                    _Log("  família antiga (ID.CONEXÃO - ARTEMIS.rfa) MANTIDA: " + semAtualizacao.Count + " RaltaTix desta máquina sem atualização completa (a DLL velha ainda a carrega); ela sai na próxima instalação completa");
                    foreach (string sa in semAtualizacao)
                    {
                        _Log("    " + sa);
                    }
                }
                // Counts families that were copied. A failed family copy is only logged; it does
                // not add to falhas.
                int fam = 0;
                foreach (ZipArchiveEntry entry2 in zip.Entries)
                {
                    string full2 = entry2.FullName.Replace('\\', '/');
                    if (!full2.StartsWith("Familias/", StringComparison.OrdinalIgnoreCase) || full2.EndsWith("/"))
                    {
                        continue;
                    }
                    string rel3 = full2.Substring("Familias/".Length);
                    int barra = rel3.IndexOf('/');
                    // "2024/x.rfa" is copied only when 2024 was selected. A top-level "x.rfa" has
                    // no slash, so it is copied for any selection.
                    if (barra > 0 && !anos.Contains(rel3.Substring(0, barra)))
                    {
                        continue;
                    }
                    // The old connection family is never reinstalled, even when the payload still
                    // carries it.
                    if (string.Equals(rel3, "ID.CONEXÃO - ARTEMIS.rfa", StringComparison.OrdinalIgnoreCase))
                    {
                        _Log("  pulada " + rel3 + " (família antiga retirada, D-018)");
                        continue;
                    }
                    try
                    {
                        string destino2 = Path.Combine(destFam, rel3.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(destino2));
                        entry2.ExtractToFile(destino2, overwrite: true);
                        fam++;
                    }
                    catch (Exception ex7)
                    {
                        _Log("  FALHA " + rel3 + ": " + ex7.Message);
                    }
                }
                _Log("  " + fam + " família(s) em " + destFam);
                _Log("");
                _Log("── Modelos das IAs ──");
                try
                {
                    // The AI models go to Artemis\IA. The shared log callback lets model messages
                    // appear in the same report, and each model failure adds to the total.
                    ModelosIA.Resultado r = ModelosIA.Instalar(zip, Path.Combine(_appData, "Artemis", "IA"), _Log, DateTime.Now);
                    falhas += r.Falhas;
                    // A payload with no models is only reported. It does not count as a failure.
                    if (r.NoPacote == 0)
                    {
                        _Log("  (o pacote nao traz modelo de IA: as IAs seguem sem modelo nesta máquina)");
                    }
                }
                catch (Exception ex8)
                {
                    falhas++;
                    _Log("  FALHA nos modelos das IAs: " + ex8.Message);
                }
                _Log("");
                _Log("── Modelos de vista padrão ──");
                // Checks after extraction that each selected year has at least one .rvt view
                // template in its Modelos folder.
                foreach (string ano2 in anos)
                {
                    string modelosDir = Path.Combine(_appData, "Autodesk", "Revit", "Addins", ano2, "RaltaTix", "Modelos");
                    // Only the top level of Modelos is counted. A missing folder counts as zero.
                    int rvtCount = (Directory.Exists(modelosDir) ? Directory.GetFiles(modelosDir, "*.rvt").Length : 0);
                    if (rvtCount > 0)
                    {
                        _Log("  Revit " + ano2 + ": " + rvtCount + " modelo(s) em " + modelosDir);
                        continue;
                    }
                    // Missing templates count as a failure, so the run ends as incomplete even
                    // though the add-in itself was installed.
                    falhas++;
                    _Log("  Revit " + ano2 + ": FALHA — nenhum modelo de vista em " + modelosDir + "; o Criar Vistas criará vistas SEM modelo de vista.");
                }
                // The uninstall entry is registered as soon as any year got its manifest, even
                // when the run ends with failures.
                if (atualizados > 0)
                {
                    _RegistrarDesinstalacao(anos);
                }
                _Log("");
                // Success needs zero failures and a written manifest for every selected year. For
                // example, 3 years with one .addin failure gives atualizados = 2 and falhas = 1,
                // which takes the incomplete branch.
                if (falhas == 0 && atualizados == anos.Count)
                {
                    _Log("✔ INSTALAÇÃO CONCLUÍDA (" + string.Join(", ", anos.Select((string a) => "Revit " + a)) + ").");
                    _Log("Ao abrir o Revit, na janela de segurança clique em \"Sempre carregar\".");
                    // Headless runs log the result only. The Concluir switch and the dialog are
                    // for the window.
                    if (!_semUi)
                    {
                        _MostrarConcluir();
                        DialogoArtemis.Mostrar(this, "INSTALADO", DialogoArtemis.SeloOk, "RaltaTix instalado!", string.Join(" · ", anos.Select((string a) => "Revit " + a)), "Abra o Revit e, na janela de segurança do complemento, clique em “Sempre carregar”.\n\nPara remover depois: Configurações › Aplicativos › Aplicativos instalados › RaltaTix.", "Entendi", null);
                    }
                }
                else
                {
                    // The incomplete path leaves _concluido false. The finally block in _Instalar
                    // re-enables Install so the user can run it again after closing Revit.
                    _Log("⚠ Instalação terminou com " + falhas + " falha(s). Feche o Revit e rode novamente.");
                    if (!_semUi)
                    {
                        DialogoArtemis.Mostrar(this, "INCOMPLETA", DialogoArtemis.SeloAtencao, "A instalação terminou com " + falhas + " falha(s)", null, "Alguns arquivos não foram copiados — em geral porque o Revit estava aberto.\n\nFeche o Revit e clique em Instalar de novo. O relatório mostra o que faltou.", "Entendi", null);
                    }
                }
            }
            catch (Exception e)
            {
                // Catches anything not handled above, such as a corrupt zip or a folder that
                // cannot be created. It logs one line, and the run stops at that point.
                _Log("ERRO: " + e.Message);
            }
        }

        /// <summary>
        /// Copies the embedded uninstaller and icon to a per-user folder. It then writes an
        /// Uninstall registry entry so the plugin appears in the Windows installed-apps list. Any
        /// failure is logged as a warning and never fails the install.
        /// </summary>
        private void _RegistrarDesinstalacao(List<string> anos)
        {
            _Log("");
            _Log("── Desinstalação pelo Windows ──");
            try
            {
                // In test mode (a root override), everything, including the uninstaller, goes
                // under the override root. The normal path is %LOCALAPPDATA%\Programs\RaltaTix,
                // which does not roam.
                string dir = (_teste ? Path.Combine(_appData, "Programs", "RaltaTix") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RaltaTix"));
                Directory.CreateDirectory(dir);
                // This is the fixed path the registry's UninstallString points to.
                string desinst = Path.Combine(dir, "Desinstalar RaltaTix.exe");
                // File.Create overwrites an existing uninstaller, so a rerun replaces it with the
                // one embedded in this installer.
                using (Stream ms = _AbrirRecurso("Desinstalar RaltaTix.exe"))
                {
                    if (ms == null)
                    {
                        _Log("  aviso: desinstalador não embutido neste instalador; entrada não criada.");
                        return;
                    }
                    using FileStream loc = File.Create(desinst);
                    ms.CopyTo(loc);
                }
                try
                {
                    // File.Delete does nothing when this batch file is absent. Any other error is
                    // ignored.
                    File.Delete(Path.Combine(dir, "Desinstalar_RaltaTix.bat"));
                }
                catch
                {
                }
                // The icon is optional. If its resource is absent, DisplayIcon falls back to the
                // uninstaller executable.
                string ico = Path.Combine(dir, "raltatix.ico");
                using (Stream icon = _AbrirRecurso("raltatix.ico"))
                {
                    if (icon != null)
                    {
                        using FileStream loci = File.Create(ico);
                        icon.CopyTo(loci);
                    }
                }
                string versao = "";
                long bytes = 0L;
                // The version comes from the first selected year that has a RaltaTix.dll. The size
                // adds up every file in all selected years' RaltaTix folders.
                foreach (string ano in anos)
                {
                    // Years whose RaltaTix folder is missing add nothing to the version or the
                    // size.
                    string d = Path.Combine(_appData, "Autodesk", "Revit", "Addins", ano, "RaltaTix");
                    if (!Directory.Exists(d))
                    {
                        continue;
                    }
                    if (versao.Length == 0)
                    {
                        string dll = Path.Combine(d, "RaltaTix.dll");
                        if (File.Exists(dll))
                        {
                            // FileVersion can be null when the DLL has no version resource. An
                            // empty string is kept, and the next year's DLL is tried.
                            versao = FileVersionInfo.GetVersionInfo(dll).FileVersion ?? "";
                        }
                    }
                    // The sum covers every file in the RaltaTix subfolders, view templates
                    // included.
                    foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                    {
                        bytes += new FileInfo(f).Length;
                    }
                }
                // Test runs use a separate key so they never overwrite a real entry.
                string nomeChave = (_teste ? "RaltaTix_TESTE" : "RaltaTix");
                // CreateSubKey opens the key if it already exists. A rerun updates the same entry
                // instead of adding a second one.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CHAVE_DESINSTALAR + nomeChave))
                {
                    k.SetValue("DisplayName", (_teste ? "RaltaTix (teste)" : "RaltaTix"));
                    k.SetValue("DisplayVersion", versao);
                    k.SetValue("Publisher", "RaltaTix");
                    k.SetValue("DisplayIcon", (File.Exists(ico) ? ico : desinst));
                    k.SetValue("InstallLocation", Path.Combine(_appData, "Autodesk", "Revit", "Addins"));
                    // InstallDate uses the local date in the compact yyyyMMdd form.
                    k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                    // The uninstaller path is quoted for spaces. In test mode, the root, local and
                    // temp folders and the key name are passed as arguments so the uninstaller
                    // works on the test tree.
                    k.SetValue("UninstallString", "\"" + desinst + "\"" + (_teste ? " --root \"" + _appData + "\" --local \"" + _appData + "\" --temp \"" + Path.Combine(_appData, "Temp") + "\" --chave " + nomeChave : ""));
                    k.SetValue("URLInfoAbout", "https://app.plugin.example");
                    k.SetValue("HelpLink", "mailto:suporte@plugin.example");
                    // EstimatedSize is in kilobytes, capped at the DWORD int range. 5,242,880
                    // bytes gives 5120.
                    k.SetValue("EstimatedSize", (int)Math.Min(2147483647L, bytes / 1024), RegistryValueKind.DWord);
                    // These two values hide the Modify and Repair actions, so only Uninstall is
                    // offered.
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
                _Log("  \"RaltaTix " + versao + "\" em Aplicativos instalados (desinstalador em " + dir + ").");
            }
            catch (Exception ex)
            {
                _Log("  aviso: não criei a entrada de desinstalação: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles any copy of the old connection family at the top level of the family folder.
        /// TagConexaoPadrao.AcaoParaArquivoDaAntiga decides, from the file name and SHA-256,
        /// whether to delete, back up or keep it.
        /// </summary>
        private void _TirarFamiliaAntiga(string destFam)
        {
            string nome = "ID.CONEXÃO - ARTEMIS.rfa";
            string[] arquivos;
            try
            {
                // Only the top level is scanned. Year subfolders are not searched for the old
                // family.
                arquivos = Directory.GetFiles(destFam, "*.rfa", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                _Log("  aviso: não listei " + destFam + ": " + ex.Message);
                return;
            }
            // casos counts files whose name matches, ignoring case. When it stays at 0, one "none
            // found" line is logged.
            int casos = 0;
            string[] array = arquivos;
            foreach (string f in array)
            {
                string n = Path.GetFileName(f);
                if (!string.Equals(n, nome, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                casos++;
                // A file that cannot be read gets no hash, so it is never deleted or moved.
                string sha = _Sha256(f);
                if (sha == null)
                {
                    _Log("  família antiga: não consegui ler " + n + " — mantida");
                    continue;
                }
                AcaoArquivoFamiliaAntiga acao = TagConexaoPadrao.AcaoParaArquivoDaAntiga(n, sha);
                try
                {
                    if (acao == AcaoArquivoFamiliaAntiga.Remover)
                    {
                        File.Delete(f);
                        _Log("  família antiga removida: " + n + " (sha256 " + sha + ", instalada pelo RaltaTix)");
                    }
                    else if (acao == AcaoArquivoFamiliaAntiga.MoverParaBackup)
                    {
                        // The backup folder is named by local time down to the second and sits
                        // under Artemis\Backup\Familias.
                        string backupDir = Path.Combine(_appData, "Artemis", "Backup", "Familias", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                        Directory.CreateDirectory(backupDir);
                        string novo = Path.Combine(backupDir, n);
                        // File.Move throws if the target exists. The exception is caught below,
                        // and the file stays where it was.
                        File.Move(f, novo);
                        _Log("  família antiga com sha256 desconhecido (" + sha + ", pode ter sido editada): NÃO apagada, movida para " + novo);
                    }
                    else
                    {
                        _Log("  mantida: " + n + " (o nome difere do que o RaltaTix instalou)");
                    }
                }
                catch (Exception ex2)
                {
                    // Any delete or move error leaves the file in place and logs a warning instead
                    // of failing the install.
                    _Log("  AVISO: não tirei " + n + " (" + ex2.Message + ") — ela fica na pasta; o RaltaTix não a carrega mais");
                }
            }
            if (casos == 0)
            {
                _Log("  família antiga (" + nome + "): nenhuma em " + destFam);
            }
        }

        /// <summary>
        /// Returns one line for each year folder that still has RaltaTix.addin or Artemis.addin but
        /// was not fully updated in this run, plus any listing error. An empty list is the only
        /// thing that lets the old family be removed.
        /// </summary>
        private List<string> _ArtemisNaoAtualizados(ICollection<string> atualizados)
        {
            List<string> r = new List<string>();
            string addins = Path.Combine(_appData, "Autodesk", "Revit", "Addins");
            string[] dirs;
            try
            {
                // No Addins folder means no manifests anywhere, so the empty result allows
                // removal.
                if (!Directory.Exists(addins))
                {
                    return r;
                }
                dirs = Directory.GetDirectories(addins);
            }
            catch (Exception ex)
            {
                // A listing error becomes an entry. The list is then non-empty, so the old family
                // is kept.
                r.Add("não listei " + addins + ": " + ex.Message);
                return r;
            }
            // Sorting by name, ignoring case, keeps the logged order stable, for example 2023
            // before 2024.
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            string[] array = dirs;
            foreach (string d in array)
            {
                string ano = Path.GetFileName(d);
                bool tem;
                bool antigo;
                try
                {
                    // Every subfolder is checked, not only payload years. A folder for a year this
                    // payload does not cover still blocks removal if it has a manifest.
                    tem = File.Exists(Path.Combine(d, "RaltaTix.addin"));
                    antigo = File.Exists(Path.Combine(d, "Artemis.addin"));
                }
                catch (Exception ex2)
                {
                    r.Add("Revit " + ano + ": não li a pasta (" + ex2.Message + ")");
                    continue;
                }
                if (!tem && !antigo)
                {
                    continue;
                }
                // A null collection means no year counts as updated.
                if (atualizados != null && atualizados.Contains(ano))
                {
                    continue;
                }
                // When both manifests are present, the old Artemis.addin is the one named in the
                // log line.
                string o = (antigo ? "Artemis.addin (versão de antes de 31/07)" : "RaltaTix.addin");
                r.Add("Revit " + ano + ": " + o + " sem atualização completa nesta instalação");
            }
            return r;
        }

        /// <summary>
        /// Returns the file's SHA-256 as 64 uppercase hex characters, 2 for each of the 32 bytes.
        /// Returns null on any read error.
        /// </summary>
        private static string _Sha256(string caminho)
        {
            try
            {
                using FileStream fs = File.OpenRead(caminho);
                using SHA256 sha = SHA256.Create();
                byte[] h = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h)
                {
                    sb.Append(b.ToString("X2"));
                }
                return sb.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the Revit .addin manifest text for an Application add-in whose assembly is at the
        /// given path.
        /// </summary>
        private static string _AddinXml(string caminhoDll)
        {
            // The path is XML-escaped so characters such as & or < do not break the manifest. A
            // folder "A&B" becomes "A&amp;B". Escape returns null only for a null input, which
            // then falls back to the raw path.
            string a = System.Security.SecurityElement.Escape(caminhoDll) ?? caminhoDll;
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<RevitAddIns>\r\n  <AddIn Type=\"Application\">\r\n    <Name>RaltaTix</Name>\r\n    <Assembly>" + a + "</Assembly>\r\n    <FullClassName>Artemis.App</FullClassName>\r\n    <AddInId>BC048D7B-B49A-40FA-9077-35A91DE43E7F</AddInId>\r\n    <VendorId>Norvovio</VendorId>\r\n    <VendorDescription>RaltaTix - Plugin MEP Hidrossanitario</VendorDescription>\r\n  </AddIn>\r\n</RevitAddIns>\r\n";
        }

        /// <summary>
        /// Static fields are initialized in the order they appear, so these colors exist before the
        /// brushes below are built from them.
        /// </summary>
        internal static readonly Color Navy = Color.FromRgb(13, 27, 62);
        internal static readonly Color Ciano = Color.FromRgb(0, 217, 255);
        internal static readonly Color Accent = Color.FromRgb(20, 100, 190);

        /// <summary>
        /// Shared frozen brushes used by every window built with these helpers. BrCard reuses the
        /// built-in white brush.
        /// </summary>
        internal static readonly Brush BrNavy = Br(Navy);
        internal static readonly Brush BrCiano = Br(Ciano);
        internal static readonly Brush BrAccent = Br(Accent);
        internal static readonly Brush BrFundo = Br(Color.FromRgb(244, 246, 250));
        internal static readonly Brush BrCard = Brushes.White;
        internal static readonly Brush BrBorda = Br(Color.FromRgb(222, 227, 239));
        internal static readonly Brush BrTexto = Br(Color.FromRgb(36, 43, 58));
        internal static readonly Brush BrDica = Br(Color.FromRgb(107, 116, 140));
    }
}
