using Artemis.FrontEnd.Familias.TagPeca;

namespace Artemis.FrontEnd.Familias.TagEquipEle
{
    public partial class TagEquipElePage : ITagPage
    {
        // O diálogo de condição da Tag de Peça, com as tags de equipamento elétrico.
        private CondicaoPeca _AbrirDialogCondicao(CondicaoPeca existente)
            => TagPecaPage.AbrirDialogCondicao(_doc, _window, _familias, CATEGORIA_FILTRO, _ObterValoresParametro, d => _ImportarFamiliaDaCondicao(d), existente);
    }
}
