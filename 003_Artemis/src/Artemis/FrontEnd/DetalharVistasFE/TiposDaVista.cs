using System;
using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>RG001 — Ajustes dos tipos de tag de UMA vista: ligado/não e % de densidade POR
    /// TIPO (chave do <c>Ids.Tag.TiposDeTagDV</c>), com a mesma lógica em cascata do nível/
    /// layout de vista (V-08/V-09): ausente = herda o controle global; presente = próprio.
    /// Isolado do Revit.</summary>
    public sealed class TiposDaVista
    {
        /// <summary>Tipo de tag → ligado? (ausente: herda o global).</summary>
        public Dictionary<string, bool> Ligado = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Tipo de tag → % de densidade (ausente: herda o global).</summary>
        public Dictionary<string, int> Densidade = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>RG006 — Ajuste das sub-áreas de UMA vista.</summary>
        public SubAreasDaVista SubAreas = new SubAreasDaVista();

        /// <summary>RG007 — Ajuste das cotas de UMA vista (chaves <c>cota_{modo}_{cat}_*</c>).</summary>
        public CotasDaVista Cotas = new CotasDaVista();

        /// <summary>Nada ajustado nesta vista.</summary>
        public bool Vazio
        {
            // A null Cotas counts as empty, the same way Copia treats it.
            get { return Ligado.Count == 0 && Densidade.Count == 0 && SubAreas.Vazio && (Cotas == null || Cotas.Vazio); }
        }

        public TiposDaVista Copia()
        {
            TiposDaVista copia = new TiposDaVista();
            foreach (KeyValuePair<string, bool> par in Ligado) { copia.Ligado[par.Key] = par.Value; }
            foreach (KeyValuePair<string, int> par in Densidade) { copia.Densidade[par.Key] = par.Value; }
            // The copy is deep, so changing the sub-areas of the copy does not change the plan's
            // entry.
            copia.SubAreas = SubAreas.Copia();                                          // RG006
            // The copy never has a null Cotas; a null becomes an empty CotasDaVista.
            copia.Cotas = Cotas == null ? new CotasDaVista() : Cotas.Copia();           // RG007
            return copia;
        }

        /// <summary>Rótulo do que está ajustado nesta vista (para as dicas/resumos).</summary>
        public string Descricao()
        {
            List<string> partes = new List<string>();
            foreach (KeyValuePair<string, bool> par in Ligado)
            {
                // An unknown tag type falls back to its raw key in the label.
                TipoDeTagDV tipo = TiposDeTagDV.De(par.Key);
                partes.Add((tipo != null ? tipo.Nome : par.Key) + (par.Value ? " ligado" : " desligado"));
            }
            foreach (KeyValuePair<string, int> par in Densidade)
            {
                TipoDeTagDV tipo = TiposDeTagDV.De(par.Key);
                partes.Add((tipo != null ? tipo.Nome : par.Key) + " " + par.Value + " %");
            }
            // RG006 — as sub-áreas entram na dica, no mesmo espírito dos outros ajustes.
            if (!SubAreas.Vazio) { partes.Add("sub-áreas com ajuste próprio"); }
            // RG007 — as cotas também entram na dica.
            if (Cotas != null && !Cotas.Vazio) { partes.Add(Cotas.Descricao()); }
            // Joined with ", "; this gives an empty string when nothing is adjusted, which Dica
            // avoids by checking Vazio first.
            return string.Join(", ", partes.ToArray());
        }
    }
}
