using System;
using System.Collections.Generic;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>RG001 — Ajustes de COTAS de UMA vista (RG007): o ligado GERAL da categoria e os
    /// por elemento desta vista (chaves <c>cota_{modo}_{cat}_*</c>).
    /// Ausente = vale o da preferência (ou o global). Isolado do Revit.</summary>
    public sealed class CotasDaVista
    {
        /// <summary>Id do ligado geral da categoria (ex.: <c>cota_overlay_multi_Spot_Elevation_ativo</c>).</summary>
        public string ChaveGeral;

        /// <summary>Modo das opções de motor (<c>multi</c>/<c>overlay</c>) desta vista — sem ele não
        /// há chaves por elemento (o GERAL, se houver, segue ajustado).</summary>
        public string Modo;

        /// <summary>Ligado geral da categoria (<c>null</c> = herda o global).</summary>
        public bool? Geral;

        /// <summary>Categoria desta vista → ligado (ausente: herda o global).</summary>
        public Dictionary<string, bool> Ligado = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Categoria desta vista → % de densidade (ausente: herda o global).</summary>
        public Dictionary<string, int> Densidade = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Nada ajustado nesta categoria na vista.</summary>
        public bool Vazio
        {
            // ChaveGeral and Modo do not count, because they only say where values go; they are
            // not adjustments themselves.
            get { return !Geral.HasValue && Ligado.Count == 0 && Densidade.Count == 0; }
        }

        public CotasDaVista Copia()
        {
            CotasDaVista copia = new CotasDaVista() { ChaveGeral = ChaveGeral, Modo = Modo, Geral = Geral };
            foreach (KeyValuePair<string, bool> par in Ligado) { copia.Ligado[par.Key] = par.Value; }
            foreach (KeyValuePair<string, int> par in Densidade) { copia.Densidade[par.Key] = par.Value; }
            return copia;
        }

        /// <summary>As chaves (id da preferência → valor) a escrever para esta vista. Sem
        /// <c>Modo</c> só sai o geral. Isolado do Revit.</summary>
        public Dictionary<string, string> Chaves()
        {
            Dictionary<string, string> chaves = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Without ChaveGeral, a set Geral writes no key.
            if (Geral.HasValue && !string.IsNullOrEmpty(ChaveGeral))
            {
                chaves[ChaveGeral] = Geral.Value ? "1" : "0";
            }
            if (string.IsNullOrEmpty(Modo))
            {
                return chaves;                         // só o geral (sem modo = sem chaves por elemento)
            }
            foreach (KeyValuePair<string, bool> par in Ligado)
            {
                // The key is built as cota_{Modo}_{category}_ativo; for example, with Modo "multi"
                // and category "Spot_Elevation" the key is cota_multi_Spot_Elevation_ativo.
                chaves["cota_" + Modo + "_" + par.Key + "_ativo"] = par.Value ? "1" : "0";
            }
            foreach (KeyValuePair<string, int> par in Densidade)
            {
                // Per-element density is clamped to 0..100 here, unlike regions, which use
                // 10..100. For example, 150 is written as "100".
                chaves["cota_" + Modo + "_" + par.Key + "_densidade"] = Math.Max(0, Math.Min(100, par.Value)).ToString();
            }
            return chaves;
        }

        /// <summary>Rótulo do que está ajustado (para as dicas/resumos).</summary>
        public string Descricao()
        {
            // When the general switch is off, the per-element adjustments are left out of the
            // label, since with everything off they make no difference.
            if (Geral.HasValue && !Geral.Value)
            {
                return "cotas desligadas";
            }
            List<string> partes = new List<string>();
            if (Geral.HasValue)
            {
                partes.Add("ligadas");
            }
            foreach (KeyValuePair<string, bool> par in Ligado)
            {
                partes.Add(_Rotulo(par.Key) + (par.Value ? " ligado" : " desligado"));
            }
            foreach (KeyValuePair<string, int> par in Densidade)
            {
                partes.Add(_Rotulo(par.Key) + " " + par.Value + " %");
            }
            return "cotas: " + string.Join(", ", partes.ToArray());
        }

        /// <summary>Categoria canônica → rótulo humano da lista do D2.</summary>
        private static string _Rotulo(string cat)
        {
            try
            {
                // Any exception while reading the label tables is swallowed, and the raw category
                // is used as the label.
                string[] cats = Artemis.FrontEnd.Familias.Cotas.CotasPorVista.Categorias;
                string[] rots = Artemis.FrontEnd.Familias.Cotas.CotasPorVista.Rotulos;
                int idx = Array.IndexOf(cats, cat);
                // The bound check covers a label table shorter than the category table.
                if (idx >= 0 && idx < rots.Length) { return rots[idx]; }
            }
            catch { }
            return cat;
        }
    }
}
