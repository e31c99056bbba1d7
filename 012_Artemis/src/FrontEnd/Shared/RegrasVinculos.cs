using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Regras que governam como os vinculos aparecem: visivel/oculto, meio-tom e transparencia.
    /// Cada condicao traz tipo + texto.
    /// </summary>
    public sealed class CondicaoVinculo
    {
        public const string TODOS = "todos";
        public const string RVT = "rvt";
        public const string CAD = "cad";
        /// <summary>
        /// The kind of link the condition applies to: all links, Revit models only, or CAD drawings
        /// only.
        /// </summary>
        public string Tipo = TODOS;
        public string Texto = "";
        public bool Visivel = true;
        public bool MeioTom;
        /// <summary>
        /// Null means the condition leaves transparency unchanged.
        /// </summary>
        public int? Transparencia;

        /// <summary>
        /// Every field is a value type or string, so this clone shares no mutable state with the
        /// source.
        /// </summary>
        public CondicaoVinculo Clonar() => new CondicaoVinculo
        {
            Tipo = Tipo, Texto = Texto, Visivel = Visivel, MeioTom = MeioTom, Transparencia = Transparencia,
        };
    }

    public sealed class RegrasVinculos
    {
        public List<CondicaoVinculo> Condicoes = new List<CondicaoVinculo>();
        /// <summary>Aplicado aos vinculos que nenhuma condicao pegou.</summary>
        public CondicaoVinculo Resto = new CondicaoVinculo();

        public RegrasVinculos Clonar() => new RegrasVinculos
        {
            Condicoes = Condicoes.Select(c => c.Clonar()).ToList(),
            Resto = (Resto ?? new CondicaoVinculo()).Clonar()
        };
    }

    /// <summary>Item de vinculo lido do documento, para pré-visualização e aplicação.</summary>
    public sealed class ItemVinculo
    {
        public long Id;
        public bool Rvt;
        public string Nome = "";
    }

    /// <summary>Plano calculado a partir das regras — fonte única para o live e para o aplicar.</summary>
    public sealed class PlanoVinculos
    {
        public readonly List<long> OcultarRvt = new List<long>();
        public readonly List<long> OcultarCad = new List<long>();
        /// <summary>
        /// Key is the element id; the value pairs the half-tone flag with an optional transparency.
        /// </summary>
        public readonly List<KeyValuePair<long, KeyValuePair<bool, int?>>> SobreporRvt =
            new List<KeyValuePair<long, KeyValuePair<bool, int?>>>();
        public readonly List<KeyValuePair<long, KeyValuePair<bool, int?>>> SobreporCad =
            new List<KeyValuePair<long, KeyValuePair<bool, int?>>>();

        /// <summary>Quantos vinculos RVT a transparencia pulou.</summary>
        public int PuladoTransparenciaRvt;
        /// <summary>
        /// Only skipped transparency on Revit links counts; CAD has no matching counter.
        /// </summary>
        public bool AlgoPulado => PuladoTransparenciaRvt > 0;

        /// <summary>Vinculos RVT no documento enxergados pela regra.</summary>
        public int NRvt;
        /// <summary>Vinculos CAD no documento enxergados pela regra.</summary>
        public int NCad;
    }
}
