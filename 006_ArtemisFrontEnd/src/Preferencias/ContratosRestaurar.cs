using System.Windows;

namespace Artemis.FrontEnd.Preferencias
{
    /// <summary>
    /// Escolha do usuário ao restaurar os parâmetros: cancelar, restaurar
    /// somente a seção atual ou restaurar tudo.
    /// </summary>
    public enum EscolhaRestaurar
    {
        /// <summary>
        /// Cancelar is the first member, so it is the default value of an unset EscolhaRestaurar
        /// and an uninitialized choice means nothing is restored.
        /// </summary>
        Cancelar,
        SoEstaSecao,
        Tudo,
    }

    /// <summary>
    /// Seção de preferências que pode restaurar sua parte isoladamente.
    /// </summary>
    public interface IParteRestauravel
    {
        /// <summary>
        /// Nome curto da parte para o diálogo de confirmação.
        /// </summary>
        string NomeParteRestaurar { get; }

        /// <summary>
        /// Indica se esta seção pode ser restaurada isoladamente.
        /// </summary>
        bool PodeRestaurarParte { get; }

        /// <summary>
        /// Texto a ser exibido no botão de restauração desta seção.
        /// </summary>
        string TextoRestaurarParte { get; }

        /// <summary>
        /// Executa a restauração somente desta seção.
        /// </summary>
        void RestaurarParte();
    }

    /// <summary>
    /// Complemento opcional de IParteRestauravel: expõe o motivo quando
    /// PodeRestaurarParte é false.
    /// </summary>
    public interface IParteRestauravelMotivo
    {
        /// <summary>
        /// Only meaningful when PodeRestaurarParte is false; implement alongside IParteRestauravel
        /// on the same section.
        /// </summary>
        string MotivoSemRestaurarParte { get; }
    }
}
