using System.Windows;
using System.Windows.Controls;

namespace Artemis.Shared
{
    /// <summary>
    /// Resultado de ler COMO o Navegador de um projeto está organizado.
    /// </summary>
    public sealed class EstadoNavegadorProjeto
    {
        /// <summary>
        /// This is filled by NavegadorRegra.Classificar from the counts and ids that were read.
        /// </summary>
        public EstadoOrganizacaoNavegador Estado;

        /// <summary>Quantos dos 2 parâmetros do RaltaTix o projeto tem (0, 1 ou 2).</summary>
        public int ParametrosNoProjeto;

        /// <summary>Vistas com pelo menos um dos 2 parâmetros preenchido.</summary>
        public int VistasMarcadas;

        /// <summary>Nome da organização ativa do Navegador do projeto.</summary>
        public string NomeOrganizacao = "";

        /// <summary>Texto pronto para a janela.</summary>
        public string Texto = "";
    }
}
