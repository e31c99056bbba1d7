using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;

namespace Artemis.Exportar.IFCColorido
{
    /// <summary>
    /// Cores da aba Colorizacao para as janelas de export colorido: o cfg de um perfil
    /// (%AppData%\Artemis\colorizacao_&lt;perfil&gt;.cfg, linhas "sistema:&lt;id&gt;=#RRGGBB" e
    /// "tipo:&lt;id&gt;=#RRGGBB") e o Padrao RaltaTix derivado do nome.
    /// </summary>
    public static class AplicadorColorizacaoVistas
    {
        public static void LerCoresDoCfg(string perfil, out Dictionary<ElementId, Color> porSistema, out Dictionary<ElementId, Color> porTipo)
        {
            porSistema = new Dictionary<ElementId, Color>();
            porTipo = new Dictionary<ElementId, Color>();
            string cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis", "colorizacao_" + perfil + ".cfg");
            // Sem cfg (a aba nunca foi salva) os mapas ficam vazios e o chamador usa o Padrao RaltaTix.
            if (!File.Exists(cfg)) return;
            foreach (string linha in File.ReadAllLines(cfg))
            {
                int dp = linha.IndexOf(':'), ig = linha.IndexOf('=');
                if (dp < 0 || ig < dp) continue;
                Color cor = HexToRevitColor(linha.Substring(ig + 1).Trim());
                if (cor == null || !long.TryParse(linha.Substring(dp + 1, ig - dp - 1).Trim(), out long id)) continue;
                string chave = linha.Substring(0, dp).Trim().ToLowerInvariant();
                if (chave == "sistema") porSistema[ElementIdCompat.DeId(id)] = cor;
                else if (chave == "tipo") porTipo[ElementIdCompat.DeId(id)] = cor;
            }
        }

        /// <summary>Cor padrao pelo nome (siglas e palavras-chave de CoresDefaultProvider), em "#RRGGBB".</summary>
        public static string ResolverPadraoArtemis(string nome)
        {
            Color c = CoresDefaultProvider.ResolverCor(null, null, nome, null, null, null);
            return "#" + c.Red.ToString("X2") + c.Green.ToString("X2") + c.Blue.ToString("X2");
        }

        /// <summary>"#RRGGBB" (ou "RRGGBB") em Color; null quando o texto nao e uma cor.</summary>
        public static Color HexToRevitColor(string hex)
        {
            string h = (hex ?? "").Trim().TrimStart('#');
            if (h.Length != 6 || !int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v)) return null;
            return new Color((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }
    }
}
