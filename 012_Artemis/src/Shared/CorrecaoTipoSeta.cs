using System;

namespace Artemis.Shared
{

    /// <summary>
    /// Flags: values are distinct bits and can be combined, e.g. Estilo | Tamanho = 5.
    /// </summary>
    [Flags]
    public enum CorrecaoTipoSeta
    {
        /// <summary>
        /// Zero means no correction and is the value of an unset field.
        /// </summary>
        Nenhuma = 0,
        Estilo = 1 << 0,
        Preenchimento = 1 << 1,
        Tamanho = 1 << 2,
        Nenhum = Nenhuma,
        Todos = Estilo | Preenchimento | Tamanho
    }
}
