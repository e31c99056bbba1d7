using System.Collections.Generic;
using System.Windows;

namespace Artemis.FrontEnd.Familias
{
    /// <summary>
    /// Contrato das páginas concretas de cada método de tagueamento.
    /// </summary>
    public interface ITagPage
    {
        /// <summary>Conteúdo da página, para a janela hospedar.</summary>
        UIElement GetContent();

        /// <summary>Persiste os métodos de aplicação da página.</summary>
        void SalvarMetodos();

        /// <summary>Recarrega os métodos de aplicação para a UI da página.</summary>
        void CarregarMetodos();

        /// <summary>Persiste o mapeamento disciplina→tipo da página.</summary>
        void SalvarDisciplinas();

        /// <summary>Recarrega o mapeamento disciplina→tipo.</summary>
        void CarregarDisciplinas();

        /// <summary>
        /// Nome da família selecionada na UI desta página, ou null se não há seleção.
        /// </summary>
        string FamiliaSelecionada { get; }

        /// <summary>
        /// Mapeamento disciplina→tipo selecionado nesta página.
        /// </summary>
        Dictionary<string, string> TiposPorDisciplina { get; }
    }
}
