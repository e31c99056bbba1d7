using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Preferencias;

namespace Artemis.FrontEnd.Familias.TagAcessorio
{
    public partial class TagAcessorioPage : ITagPage, IPaginaReaproveitavel, IParteRestauravel
    {
        // O diálogo de condição da Tag de Peça, com as tags de acessório.
        private CondicaoPeca _AbrirDialogCondicao(CondicaoPeca existente)
            => TagPecaPage.AbrirDialogCondicao(_doc, _window, _familias, CATEGORIA_FILTRO, _ObterValoresParametro, d => _ImportarFamiliaDaCondicao(d), existente);
    }
}
