using System;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Artemis.Acesso;

namespace Artemis
{
    /// <summary>
    /// Entrada do plugin (FullClassName do RaltaTix.addin): monta a aba, registra os painéis dos
    /// módulos e liga a camada de acesso (sessão, telemetria, minutagem, relógio de uso).
    /// </summary>
    public class App : IExternalApplication
    {
        public const string ABA = "RaltaTix";

        public Result OnStartup(UIControlledApplication application)
        {
            // A thread da interface do Revit é esta; o que vier de timers volta para ela.
            SynchronizationContext ui = SynchronizationContext.Current;
            Action<Action> naUI = a => { if (ui != null) ui.Post(_ => a(), null); else a(); };
            Sessao.MarshalParaUI = naUI;
            Minutagem.ExecutarNaUI = naUI;

            // Lê a sessão salva (o estado inicial dos botões) e valida no servidor em segundo plano.
            _ = Sessao.Dados;
            _ = Sessao.ValidarAsync();
            Telemetria.Iniciar();
            Telemetria.RegistrarSessao();
            Minutagem.Iniciar();
            RelogioUso.Iniciar();

            application.CreateRibbonTab(ABA);
            _MontarFita(application);
            AcessoManager.Atualizar();
            return Result.Succeeded;
        }

        /// <summary>Os painéis dos módulos e os botões que nenhum módulo registra.</summary>
        private static void _MontarFita(UIControlledApplication application)
        {
            string dll = typeof(App).Assembly.Location;
            bool escuro = FrontEnd.Shared.ArtemisTheme.IsEscuro;
            Func<bool, string, ImageSource> img = (isDark, nome) => _IconeVazio(nome.EndsWith("32") ? 32 : 16);

            new SeltaDex.DetalhamentoModule().RegistrarRibbon(application, ABA, dll, escuro, img);
            new Artemis.Exportar.ExportarModule().RegistrarRibbon(application, ABA, dll, escuro, img);
            new Artemis.Produtividade.ProdutividadeModule().RegistrarRibbon(application, ABA, dll, escuro, img);

            // Comandos que nenhum módulo registra.
            RibbonPanel detalhamento = _Painel(application, "Detalhamento");
            AcessoManager.Registrar(detalhamento.AddItem(_Botao("cmdColorizar", "Colorizar", dll,
                "DetalhamentoArtemis.ColorizarCommand", "Colorize as vistas por sistema!", "ColorizarIcon", img, escuro)));
            AcessoManager.Registrar(detalhamento.AddItem(_Botao("cmdDimensionamento", "Dimensionamento", dll,
                "Artemis.FrontEnd.DimensionamentoFE.DimensionamentoCommand", "Dimensione a rede de agua fria (NBR 5626)!", "DimensionamentoIcon", img, escuro)), "botao_dimensionamento");

            AcessoManager.Registrar(detalhamento.AddItem(_Botao("cmdFuro", "Furos", dll,
                "FuracaoPlugin.FuracaoCommand", "Lance e audite os furos em vigas e lajes!", "FuroIcon", img, escuro)), "botao_furo");

            RibbonPanel exportar = _Painel(application, "Exportar");
            AcessoManager.Registrar(exportar.AddItem(_Botao("cmdComprasDoMeuJeito", "Compras do\nMeu Jeito", dll,
                "ComprasDoMeuJeito.OrcarPorPavimento", "Monte a lista de compras do projeto!", "ComprasIcon", img, escuro)), "botao_compras");
            var pavimento = exportar.AddStackedItems(
                _Botao("cmdMateriaisPavimentoExcel", "Pavimento Excel", dll,
                    "ExportarListaMateriaisPavimentoExcel.Exportar", "Lista de materiais por pavimento em Excel.", "ListaMateriaisIcon", img, escuro),
                _Botao("cmdMateriaisPavimentoPDF", "Pavimento PDF", dll,
                    "ExportarListaMateriaisPavimentoPDF.Exportar", "Lista de materiais por pavimento em PDF.", "ListaMateriaisIcon", img, escuro));
            AcessoManager.Registrar(pavimento[0], "botao_materiais");
            AcessoManager.Registrar(pavimento[1], "botao_materiais");

            // Suporte e login ficam fora do controle de acesso: é por eles que se entra.
            RibbonPanel suporte = _Painel(application, "Suporte");
            suporte.AddItem(_Botao("cmdSuporte", "Suporte", dll, "Suporte.Comando", "Tutoriais e contato com o suporte.", "SuporteIcon", img, escuro));
            suporte.AddItem(_Botao("cmdLogin", "Login", dll, "Login.Usuario", "Entre com a sua conta RaltaTix.", "LoginIcon", img, escuro));
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            RelogioUso.Encerrar();
            Minutagem.Encerrar();
            Telemetria.FlushSincrono();
            return Result.Succeeded;
        }

        private static RibbonPanel _Painel(UIControlledApplication app, string nome)
        {
            foreach (var p in app.GetRibbonPanels(ABA))
                if (p.Name == nome) return p;
            return app.CreateRibbonPanel(ABA, nome);
        }

        private static PushButtonData _Botao(string nome, string texto, string dll, string classe, string dica,
            string icone, Func<bool, string, ImageSource> img, bool escuro)
        {
            return new PushButtonData(nome, texto, dll, classe)
            { ToolTip = dica, Image = img(escuro, icone + "16"), LargeImage = img(escuro, icone + "32") };
        }

        /// <summary>Ícone em branco (transparente) no lugar da arte que o pacote não traz.</summary>
        private static ImageSource _IconeVazio(int lado)
        {
            var bmp = BitmapSource.Create(lado, lado, 96, 96, PixelFormats.Bgra32, null, new byte[lado * lado * 4], lado * 4);
            bmp.Freeze();
            return bmp;
        }
    }
}
