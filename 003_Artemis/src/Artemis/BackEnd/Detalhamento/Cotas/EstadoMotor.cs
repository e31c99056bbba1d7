using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;

namespace Artemis.BackEnd.Detalhamento.Cotas;

/// <summary>
/// Estado do motor por execução.
/// O Dictionary/HashSet não são thread-safe; o acesso deve passar por <see cref="Trava"/>.
/// </summary>
public class EstadoMotor
{
    public readonly Dictionary<string, bool> Livre = new(StringComparer.Ordinal);
    public readonly HashSet<string> Resgates = new(StringComparer.Ordinal);
    public readonly Dictionary<string, int> Avaliadas = new(StringComparer.Ordinal);
    /// <summary>
    /// Lock on this object before touching Livre, Resgates or Avaliadas, since none of them is
    /// thread-safe.
    /// </summary>
    public readonly object Trava = new();
}
