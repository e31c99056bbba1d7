/*
 * Builds the detailing ribbon panel inside a given tab. It finds or creates the panel, then adds
 * three large push buttons and a stack of three small ones, and each button points to a command
 * class in the assembly that holds this type. Every created item goes to AcessoManager.Registrar
 * with a fixed key. Only the second button is wrapped in try/catch: a failure there shows a dialog
 * while the later buttons are still added, and a failure in any other step reaches the caller.
 * Icons come from the img callback, which takes the theme flag and an icon name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.UI;

namespace SeltaDex
{
    /// <summary>
    /// Registra o painel "Detalhamento" na aba informada.
    /// </summary>
    public class DetalhamentoModule
    {
        /// <summary>Adiciona botões do detalhamento na aba.</summary>
        public void RegistrarRibbon(
            UIControlledApplication app,
            string tab,
            string dll,
            bool isDark,
            Func<bool, string, System.Windows.Media.ImageSource> img)
        {
            // The panel is looked up before it is created, so a second call for the same tab
            // reuses the panel instead of creating another with the same name.
            var panel = _GetOrCreate(app, tab, "Detalhamento");
            // Path of the assembly that holds this class; each button below names its command
            // class inside this file.
            var ns = typeof(DetalhamentoModule).Assembly.Location;

            // Botão: Criar Vistas
            var btnCriarVistas = new PushButtonData(
                "cmdCriarVistas", "Criar\nVistas", ns,
                "CriarVistas_FrontEnd.CriarVistas_FrontEnd");
            btnCriarVistas.ToolTip = "Elabore as vistas de detalhe do projeto corrente!";
            btnCriarVistas.Image = img(isDark, "CriarVistasIcon16");
            btnCriarVistas.LargeImage = img(isDark, "CriarVistasIcon32");
            // AddItem returns the created RibbonItem, and that item is what Registrar receives
            // with its key.
            Artemis.Acesso.AcessoManager.Registrar(panel.AddItem(btnCriarVistas), "botao_criar_vistas");

            // Botão: Criar Pranchas  (NAO-FATAL — se qualquer coisa falhar no registro,
            // o resto do detalhamento continua)
            try
            {
                // The whole button is built inside the try, so an exception from creating it,
                // loading its icons, adding it or registering it is caught, and the Detalhar
                // Vistas button and the stack are still added.
                var btnPranchas = new PushButtonData(
                    "cmdCriarPranchas", "Criar\nPranchas", ns,
                    "CriarPranchas_FrontEnd.CriarPranchas");
                btnPranchas.ToolTip = "Crie pranchas automaticamente para o projeto!";
                btnPranchas.Image = img(isDark, "CriarPranchasIcon16");
                btnPranchas.LargeImage = img(isDark, "CriarPranchasIcon32");
                Artemis.Acesso.AcessoManager.Registrar(panel.AddItem(btnPranchas), "botao_criar_pranchas");
            }
            catch (Exception exPr)
            {
                // mostra o erro mas NAO propaga — assim o painel todo sobe
                TaskDialog.Show("RaltaTix", "Erro ao registrar Criar Pranchas:\n" + exPr.ToString());
            }

            // Botão: Detalhar Vistas
            var btnDetalharVistas = new PushButtonData(
                "cmdDetailAll", "Detalhar\nVistas", ns,
                "DetalharVistas_FrontEnd.DetalharVistas_FrontEnd");
            btnDetalharVistas.ToolTip = "Detalhe automaticamente as vistas do projeto!";
            btnDetalharVistas.Image = img(isDark, "DetalharVistasIcon16");
            btnDetalharVistas.LargeImage = img(isDark, "DetalharVistasIcon32");
            Artemis.Acesso.AcessoManager.Registrar(panel.AddItem(btnDetalharVistas), "botao_detalhar_vistas");

            // Três ferramentas empilhadas: duas de renumeração (Artemis.Produtividade)
            // e as preferências (Artemis.Preferencias).
            // Both live in this same assembly (RaltaTix.dll); Revit resolves the command class
            // from these paths only when the button is clicked, not here.
            var caminhoPref = ns;
            // Both paths equal the assembly location, so the stacked commands load from the same
            // file as the large buttons.
            var caminhoProd = ns;

            // Stacked buttons get only the 16-pixel Image and no LargeImage.
            var btnRenumColunas = new PushButtonData(
                "cmdRenumerarColunas", "Renum. Colunas", caminhoProd,
                "ProdutividadeArtemis.RenumerarColunasCommand");
            btnRenumColunas.ToolTip = "Renumera as tags de coluna lancadas no projeto.";
            btnRenumColunas.Image = img(isDark, "RenumerarColunasIcon16");

            var btnRenumConexoes = new PushButtonData(
                "cmdRenumerarConexoes", "Renum. Conexões", caminhoProd,
                "ProdutividadeArtemis.RenumerarConexoesCommand");
            btnRenumConexoes.ToolTip = "Renumera as tags de conexao do projeto.";
            btnRenumConexoes.Image = img(isDark, "RenumerarConexoesIcon16");

            var btnPre = new PushButtonData(
                "cmdPreferenciasDetalhamento", "Preferências", caminhoPref,
                "Preferencias_Detalhamento.Preferencias_Detalhamento");
            btnPre.ToolTip = "Configure as preferências de detalhamento!";
            btnPre.Image = img(isDark, "Preferencias_Detalhamento16");

            // AddStackedItems returns the items in argument order, and the indexes 0 to 2 below
            // depend on that order: reordering the arguments would register each item under
            // another key.
            IList<RibbonItem> itens = panel.AddStackedItems(btnRenumColunas, btnRenumConexoes, btnPre);
            Artemis.Acesso.AcessoManager.Registrar(itens[0], "botao_renum_colunas");
            Artemis.Acesso.AcessoManager.Registrar(itens[1], "botao_renum_conexoes");
            Artemis.Acesso.AcessoManager.Registrar(itens[2], "botao_preferencias");
        }

        /// <summary>
        /// Compares panel names exactly and case-sensitively and returns the first match; a new
        /// panel is created only when none matches.
        /// </summary>
        private static Autodesk.Revit.UI.RibbonPanel _GetOrCreate(
            UIControlledApplication app, string tab, string name)
        {
            foreach (var p in app.GetRibbonPanels(tab))
                if (p.Name == name) return p;
            return app.CreateRibbonPanel(tab, name);
        }
    }
}
