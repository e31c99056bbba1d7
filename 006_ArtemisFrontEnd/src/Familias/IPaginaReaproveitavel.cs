using System.Windows;

namespace Artemis.FrontEnd.Familias
{
    /// <summary>
    /// Interface para páginas que podem ser reaproveitadas entre aberturas
    /// da mesma janela.
    /// </summary>
    public interface IPaginaReaproveitavel
    {
        /// <summary>
        /// Chamado quando a página está prestes a ser reaproveitada numa
        /// nova abertura da janela pai.
        /// </summary>
        bool Reaproveitar(Window janela);
    }
}
