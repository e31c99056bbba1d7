using Artemis.FrontEnd.Familias.TagPeca;

namespace Artemis.FrontEnd.Familias.TagEquipHidr
{
    public partial class TagEquipHidrPage : ITagPage
    {
        // O diálogo de condição da Tag de Peça, com as tags de equipamento.
        private CondicaoPeca _AbrirDialogCondicao(CondicaoPeca existente)
            => TagPecaPage.AbrirDialogCondicao(_doc, _window, _familias, CATEGORIA_FILTRO, _ObterValoresParametro, _ImportarFamiliaDaCondicao, existente);
    }
}
