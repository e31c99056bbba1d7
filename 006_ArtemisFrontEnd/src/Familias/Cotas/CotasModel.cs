/*
 * Holds one mode's settings: a type string, a mode-wide density, a repeat flag, per-category
 * settings, and per-category lists of exception and condition filters. All of these maps use
 * case-sensitive ordinal keys. Callers reach the filter lists through the lazy accessors, which
 * create and store a list on first use. Clonar builds a copy whose category objects are new
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Cotas
{
    internal sealed class CotaCategoria
    {
        public bool Ativo;
        public bool Agrupada;
        public double DistMinCm;
        public int Densidade = 100;

        public CotaCategoria Clonar() => new CotaCategoria
        {
            Ativo = Ativo, Agrupada = Agrupada, DistMinCm = DistMinCm, Densidade = Densidade
        };
    }

    internal sealed class CotasModo
    {
        public string Tipo = "";
        public int Densidade = 100;
        public bool Repetidas;
        public readonly Dictionary<string, CotaCategoria> Cats
            = new Dictionary<string, CotaCategoria>(StringComparer.Ordinal);
        public readonly Dictionary<string, List<FiltroIgnorar>> Excecoes
            = new Dictionary<string, List<FiltroIgnorar>>(StringComparer.Ordinal);
        public readonly Dictionary<string, List<FiltroIgnorar>> Condicoes
            = new Dictionary<string, List<FiltroIgnorar>>(StringComparer.Ordinal);

        public List<FiltroIgnorar> ExcecoesDe(string cat)
        {
            // A key stored with a null list counts as missing and is replaced. The list handed
            // back is always the one held in the map, so callers can add to it directly.
            if (!Excecoes.TryGetValue(cat, out var l) || l == null)
            { l = new List<FiltroIgnorar>(); Excecoes[cat] = l; }
            return l;
        }

        public List<FiltroIgnorar> CondicoesDe(string cat)
        {
            if (!Condicoes.TryGetValue(cat, out var l) || l == null)
            { l = new List<FiltroIgnorar>(); Condicoes[cat] = l; }
            return l;
        }

        /// <summary>
        /// Returns null instead of throwing for an unknown category, so callers must check the
        /// result.
        /// </summary>
        public CotaCategoria Cat(string cat) => Cats.TryGetValue(cat, out var c) ? c : null;
        public int Ativas => Cats.Values.Count(c => c.Ativo);

        public CotasModo Clonar()
        {
            var n = new CotasModo { Tipo = Tipo, Repetidas = Repetidas, Densidade = Densidade };
            // Each category gets a new CotaCategoria, so editing a copied category's fields leaves
            // the source mode unchanged.
            foreach (var k in Cats) n.Cats[k.Key] = k.Value.Clonar();
            foreach (var k in Excecoes)
                n.Excecoes[k.Key] = InversaoFluxoTubo.Clonar(k.Value);
            foreach (var k in Condicoes)
                n.Condicoes[k.Key] = InversaoFluxoTubo.Clonar(k.Value);
            return n;
        }
    }
}
