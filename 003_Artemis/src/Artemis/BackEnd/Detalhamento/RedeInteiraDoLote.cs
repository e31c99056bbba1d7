using System;
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// A rede inteira andada a partir de um elemento fica guardada no lote: a vista seguinte que
    /// parte de qualquer elemento dela reaproveita o que ja foi andado (os ids e os dados do andar).
    /// A chave diz o modelo e a regra do andar; Limpar esvazia quando o lote muda.
    /// </summary>
    public static class RedeInteiraDoLote
    {
        public sealed class Guardada
        {
            public HashSet<long> Andados;
            public object Dados;
            public bool Estourou;
        }

        private static readonly object _lk = new object();
        private static readonly Dictionary<string, List<Guardada>> _porChave = new Dictionary<string, List<Guardada>>(StringComparer.Ordinal);

        /// <summary>A rede guardada com esta chave que contem o elemento ancora; null se nenhuma.</summary>
        public static Guardada Achar(string chave, long ancora)
        {
            lock (_lk)
            {
                List<Guardada> l;
                if (chave == null || !_porChave.TryGetValue(chave, out l)) return null;
                foreach (Guardada g in l) if (g.Andados.Contains(ancora)) return g;
                return null;
            }
        }

        public static void Guardar(string chave, IEnumerable<long> andados, object dados, bool estourou)
        {
            if (chave == null || andados == null) return;
            lock (_lk)
            {
                List<Guardada> l;
                if (!_porChave.TryGetValue(chave, out l)) _porChave[chave] = l = new List<Guardada>();
                l.Add(new Guardada { Andados = new HashSet<long>(andados), Dados = dados, Estourou = estourou });
            }
        }

        public static void Limpar() { lock (_lk) _porChave.Clear(); }
    }
}
