using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ListaMateriaisCore.CondicoesAvancadas
{
    /// <summary>
    /// Desmonta uma chave do dicionário ("[FALTA X] Família || Tipo || Ângulo || Diâmetro").
    /// Com o ângulo vazio a chave vem com três partes, e a terceira é o diâmetro.
    /// </summary>
    public static class ChaveDicionarioParser
    {
        public static ChaveDicionarioParseada Parsear(string chave)
        {
            var r = new ChaveDicionarioParseada { ChaveOriginal = chave };
            string s = (chave ?? "").Trim();
            var alerta = Regex.Match(s, @"^\[FALTA[^\]]*\]\s*");
            if (alerta.Success) { r.TemPrefixoAlerta = true; s = s.Substring(alerta.Length); }
            string[] p = s.Split(new[] { "||" }, StringSplitOptions.None);
            for (int i = 0; i < p.Length; i++) p[i] = p[i].Trim();
            r.NomeFamilia = p.Length > 0 ? p[0] : "";
            r.NomeTipo = p.Length > 1 ? p[1] : "";
            if (p.Length > 3) { r.Angulo = p[2]; r.Diametro = p[3]; }
            else if (p.Length == 3)
            {
                // Ângulo e diâmetro só se distinguem pela unidade: "45"/"90" sem unidade é ângulo.
                if (Regex.IsMatch(p[2], @"(?i)mm|""|pol|ø") || !Regex.IsMatch(p[2], @"^\[?\D*\d+([.,]\d+)?\]?$")) r.Diametro = p[2];
                else r.Angulo = p[2];
            }
            r.Angulo = r.Angulo ?? "";
            r.Diametro = r.Diametro ?? "";
            r.AnguloNum = _Num(r.Angulo);
            r.DiametroNum = _Num(r.Diametro);
            return r;
        }

        private static double _Num(string s)
        {
            var m = Regex.Match(s ?? "", @"\d+([.,]\d+)?");
            return m.Success ? double.Parse(m.Value.Replace(',', '.'), CultureInfo.InvariantCulture) : 0;
        }
    }
}
