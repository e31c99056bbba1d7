/*
 * Builds one ribbon panel on a Revit tab and fills it with ten command buttons: a large Modo
 * Proteção button, then three stacked columns of three small buttons each, then a large Biblioteca
 * button. Each button names a command class to run from the assembly that declares
 * ProdutividadeModule. Each ribbon item it creates is passed to AcessoManager.Registrar with its
 * own string key. The panel is looked up in the given tab before anything is added to it.
 */
using System;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Artemis.Acesso;

namespace Artemis.Produtividade
{
    public class ProdutividadeModule
    {
        /// <summary>
        /// img is called with isDark and an icon name to produce every image, so the caller decides
        /// the theme. Only the two solo buttons get a LargeImage; the stacked buttons get only the
        /// small Image.
        /// </summary>
        public void RegistrarRibbon(UIControlledApplication app, string tab,
            string dll, bool isDark, Func<bool, string, ImageSource> img)
        {
            RibbonPanel painel = _GetOrCreate(app, tab, "Produtividade e Segurança");
            // Assembly.Location is the full file path of the assembly that declares this class.
            // Revit loads each button's class name from that path when the button is clicked, so
            // all these command classes must be in that same assembly.
            string dll_full = typeof(ProdutividadeModule).Assembly.Location;

            // Linha 1: Protecao solo + Versoes/Conferencia empilhados + Buscar/Subst empilhado
            var btnProtecao = new PushButtonData("cmdModoProtecao", "  Modo  \nProteção", dll_full,
                "ProdutividadeArtemis.ModoProtecaoCommand")
            { ToolTip = "Ativa auto-save inteligente: monitora alteracoes e cria backups com timestamp em pasta separada para nao perder trabalho se o Revit fechar inesperadamente.",
              Image = img(isDark, "ModoProtecaoIcon16"), LargeImage = img(isDark, "ModoProtecaoIcon32") };
            // AddItem returns the RibbonItem it creates, and that item, not the PushButtonData, is
            // what gets registered.
            AcessoManager.Registrar(painel.AddItem(btnProtecao), "botao_modo_protecao");

            // These three buttons become one column of three rows, placed in the order they are
            // passed to AddStackedItems.
            var btnVersoes = new PushButtonData("cmdVersoes", "Versões", dll_full,
                "ProdutividadeArtemis.VersoesCommand")
            { ToolTip = "Timeline de versoes e branches do projeto (estilo Git).",
              Image = img(isDark, "VersoesIcon16") };
            var btnVF = new PushButtonData("cmdVarreduraFinal", "Conferência", dll_full,
                "ProdutividadeArtemis.VarreduraFinalCommand")
            { ToolTip = "Executa em sequencia todas as analises do painel — relatorio consolidado.",
              Image = img(isDark, "VarreduraFinalIcon16") };
            var btnBS = new PushButtonData("cmdBuscarSubstituir", "Buscar/Subst.", dll_full,
                "ProdutividadeArtemis.BuscarSubstituirCommand")
            { ToolTip = "Filtre elementos por categoria/parametros e substitua valores em massa.",
              Image = img(isDark, "BuscarSubstituirIcon16") };
            // The returned list keeps the argument order, so indexes 0, 1 and 2 are Versões,
            // Conferência and Buscar/Subst. If the arguments are reordered without changing the
            // keys below, buttons get paired with the wrong keys.
            var stackL1 = painel.AddStackedItems(btnVersoes, btnVF, btnBS);
            AcessoManager.Registrar(stackL1[0], "botao_versoes");
            AcessoManager.Registrar(stackL1[1], "botao_conferencia");
            AcessoManager.Registrar(stackL1[2], "botao_buscar_substituir");

            // Linha 2: tubulacao
            var btnLuvas = new PushButtonData("cmdLuvas", "Luvas", dll_full,
                "ProdutividadeArtemis.LuvasCommand")
            { ToolTip = "Corta tubos na dimensao maxima, insere luvas no corte e revisa sentido das existentes.",
              Image = img(isDark, "LuvasIcon16") };
            var btnTr = new PushButtonData("cmdTransicoes", "Transições", dll_full,
                "ProdutividadeArtemis.TransicoesCommand")
            { ToolTip = "Detecta e corrige conexoes de transicao entre materiais diferentes.",
              Image = img(isDark, "TransicoesIcon16") };
            var btnIncl = new PushButtonData("cmdCorrigirInclinacao", "Inclinações", dll_full,
                "ProdutividadeArtemis.CorrigirInclinacaoCommand")
            { ToolTip = "Padroniza inclinacoes dos tubos por grupo (Sistema, Tipo, DN).",
              Image = img(isDark, "CorrigirInclinacaoIcon16") };
            // This uses the same indexing as the first stack: 0 is Luvas, 1 is Transições and 2 is
            // Inclinações.
            var stackL2 = painel.AddStackedItems(btnLuvas, btnTr, btnIncl);
            AcessoManager.Registrar(stackL2[0], "botao_luvas");
            AcessoManager.Registrar(stackL2[1], "botao_transicoes");
            AcessoManager.Registrar(stackL2[2], "botao_inclinacoes");

            // Linha 3: utilidades
            var btnBuchaLat = new PushButtonData("cmdBuchaLatao", "Bucha Latão", dll_full,
                "ProdutividadeArtemis.BuchaLatraoCommand")
            { ToolTip = "Insere buchas de latao nos ultimos pontos da tubulacao e ajeita sentido das existentes.",
              Image = img(isDark, "BuchaLataoIcon16") };
            var btnRen = new PushButtonData("cmdRenomear", "Renomear", dll_full,
                "ProdutividadeArtemis.RenomearCommand")
            { ToolTip = "Renomeia vistas, titulos no carimbo, pranchas e numeros via templates com placeholders.",
              Image = img(isDark, "RenomearIcon16") };
            var btnCI = new PushButtonData("cmdCorrigirInexistentes", "Erros", dll_full,
                "ProdutividadeArtemis.CorrigirInexistentesCommand")
            { ToolTip = "Varre o projeto procurando elementos com sistema/tipo/familia inexistentes e oferece correcao.",
              Image = img(isDark, "CorrigirInexistentesIcon16") };
            // Here 0 is Bucha Latão, 1 is Renomear and 2 is Erros.
            var stackL3 = painel.AddStackedItems(btnBuchaLat, btnRen, btnCI);
            AcessoManager.Registrar(stackL3[0], "botao_bucha_latao");
            AcessoManager.Registrar(stackL3[1], "botao_renomear");
            AcessoManager.Registrar(stackL3[2], "botao_erros");

            // Biblioteca (botao grande solo)
            var btnBib = new PushButtonData("cmdBiblioteca", "Biblioteca\n ", dll_full,
                "ProdutividadeArtemis.BibliotecaCommand")
            { ToolTip = "Biblioteca pessoal de familias salvas localmente.",
              Image = img(isDark, "BibliotecaIcon16"), LargeImage = img(isDark, "BibliotecaIcon32") };
            // It is added last, so it sits after the three stacks. The newline and space at the
            // end of its label give it a second text line, like the two-line Modo Proteção label.
            AcessoManager.Registrar(painel.AddItem(btnBib), "botao_biblioteca");
        }

        /// <summary>
        /// Returns the first panel in the tab whose Name equals name exactly (ordinal,
        /// case-sensitive). It creates a new panel only when none matches, because
        /// CreateRibbonPanel rejects a second panel with the same name in one tab.
        /// </summary>
        private static RibbonPanel _GetOrCreate(UIControlledApplication app, string tab, string name)
        {
            foreach (RibbonPanel p in app.GetRibbonPanels(tab))
                if (p.Name == name) return p;
            return app.CreateRibbonPanel(tab, name);
        }
    }
}
