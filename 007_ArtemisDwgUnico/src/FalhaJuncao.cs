/*
 * Exception that carries a CodigoSaida code along with its message and optional inner exception,
 * so a handler can read the code from what it catches.
 */
using System;

namespace Artemis.DwgUnico
{
    /// <summary>Falha operacional com código de saída.</summary>
    public sealed class FalhaJuncao : Exception
    {
        public CodigoSaida Codigo { get; private set; }
        public FalhaJuncao(CodigoSaida codigo, string mensagem, Exception interna = null) : base(mensagem, interna) { Codigo = codigo; }
    }
}
