using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.CriarPranchasFE;

namespace Artemis.FrontEnd.CriarVistas.Pranchas
{
    /// <summary>
    /// Seção "Pranchas" dentro do Criar Vistas e do Detalhar Vistas: o Criar Pranchas no modo
    /// embutido, com as subseções Vistas, Agrupar e Gerar.
    /// </summary>
    public class PranchasPage
    {
        private readonly MainWindowCP _pranchas;

        public PranchasPage(Document doc, UIDocument uidoc)
        {
            _pranchas = new MainWindowCP(doc, uidoc, true);
        }

        public UIElement GetContent() => _pranchas.GetEmbeddedContent();

        public string GetSecaoAtiva() => _pranchas.GetSecaoAtiva();

        public void IrParaSecao(string secao) => _pranchas.IrParaSecaoEmbedded(secao);
    }
}
