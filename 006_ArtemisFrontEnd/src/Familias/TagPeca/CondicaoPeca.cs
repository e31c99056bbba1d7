using System;
using System.Linq;

namespace Artemis.FrontEnd.Familias.TagPeca;

public class CondicaoPeca
{
    public string Nome { get; set; } = "";
    public string TagFamiliaNome { get; set; } = "";
    public string TagTipoNome { get; set; } = "";
    public System.Collections.Generic.List<RegraPeca> Regras { get; set; } = new System.Collections.Generic.List<RegraPeca>();
    public string OperadorLogico { get; set; } = "E";

    public string Serializar()
    {
        string r = string.Join(",", Regras.Select(x => Uri.EscapeDataString(x.Parametro) + ":" + Uri.EscapeDataString(x.Operador) + ":" + Uri.EscapeDataString(x.Valor) + ":" + Uri.EscapeDataString(x.Unidade ?? "") + ":" + Uri.EscapeDataString(x.Conector ?? "E")));
        // OperadorLogico is written unescaped, so a value holding "|" or "," would shift every
        // later field on load; the other text fields are escaped so their separators stay
        // unambiguous.
        return Uri.EscapeDataString(Nome) + "|" + Uri.EscapeDataString(TagFamiliaNome) + "|" + OperadorLogico + "|" + r + "|" + Uri.EscapeDataString(TagTipoNome ?? "");
    }

    public static CondicaoPeca Desserializar(string s)
    {
        try
        {
            // Field layout is Nome|TagFamiliaNome|OperadorLogico|rules|TagTipoNome. Fewer than
            // three fields yields null; a missing rules or type field leaves the defaults, so
            // shorter strings still load.
            string[] p = s.Split('|');
            if (p.Length < 3) return null;
            CondicaoPeca c = new CondicaoPeca { Nome = Uri.UnescapeDataString(p[0]), TagFamiliaNome = Uri.UnescapeDataString(p[1]), OperadorLogico = p[2] };
            if (p.Length > 3 && !string.IsNullOrEmpty(p[3]))
            {
                foreach (string rd in p[3].Split(','))
                {
                    string[] f = rd.Split(':');
                    // A rule needs at least Parametro:Operador:Valor; shorter entries are skipped
                    // silently. A missing Unidade becomes "" and a missing Conector becomes "E",
                    // matching what Serializar writes for nulls.
                    if (f.Length >= 3) c.Regras.Add(new RegraPeca { Parametro = Uri.UnescapeDataString(f[0]), Operador = Uri.UnescapeDataString(f[1]), Valor = Uri.UnescapeDataString(f[2]), Unidade = f.Length > 3 ? Uri.UnescapeDataString(f[3]) : "", Conector = f.Length > 4 ? Uri.UnescapeDataString(f[4]) : "E" });
                }
            }
            if (p.Length > 4) c.TagTipoNome = Uri.UnescapeDataString(p[4]);
            return c;
        }
        catch { return null; }
    }
}

public class RegraPeca
{
    public string Parametro { get; set; } = "";
    public string Operador { get; set; } = "";
    public string Valor { get; set; } = "";
    public string Unidade { get; set; } = "";
    public string Conector { get; set; } = "E";
}
