using Autodesk.Revit.DB;
using Artemis.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>Mudança nas famílias do projeto (importar, copiar, excluir): o preparo do padrão vale de novo.</summary>
    public static class AtualizarFamiliasDoPadraoAction
    {
        public static void AvisarFamiliasDoProjetoMudaram(Document doc, string motivo)
        {
            if (doc == null) return;
            PreparoFamilias.Invalidar(doc);
            FamiliasPage.EscreverDiario("familias do projeto mudaram (" + motivo + "): o preparo do padrao vai conferir de novo");
        }
    }
}
