using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Regras de vinculos por disciplina e tipo de vista: a chave no preferencias.cfg, a fabrica, a
    /// leitura/gravacao da linha e a decisao para cada vinculo. Linha gravada: condicoes separadas por
    /// ';', a ultima e o resto; cada uma "tipo|texto|visivel|meiotom|transparencia" (texto escapado).
    /// </summary>
    public static class RegrasVinculosVista
    {
        public static readonly string[] TIPOS = { "planta", "depend", "corte", "elevacao", "3d" };

        public static string Chave(string sigla, string tipo) { return "vinc_" + (sigla ?? "").ToLowerInvariant() + "_" + tipo; }

        /// <summary>A sigla (minuscula) de uma chave feita por <see cref="Chave"/>.</summary>
        public static string SiglaDaChave(string chave, string tipo)
        {
            string s = chave ?? "";
            if (s.StartsWith("vinc_", StringComparison.Ordinal)) s = s.Substring(5);
            string fim = "_" + tipo;
            if (s.EndsWith(fim, StringComparison.Ordinal)) s = s.Substring(0, s.Length - fim.Length);
            return s;
        }

        public static bool Eh3D(string tipo) { return string.Equals(tipo, "3d", StringComparison.OrdinalIgnoreCase); }

        public static string NormalizarTipo(string tipo)
        {
            string t = (tipo ?? "").Trim().ToLowerInvariant();
            return t == CondicaoVinculo.RVT || t == CondicaoVinculo.CAD ? t : CondicaoVinculo.TODOS;
        }

        /// <summary>"35", "35 %" ou "35,0" → 35 (entre 0 e 100); vazio ou invalido → null.</summary>
        public static int? LerPercentual(string texto)
        {
            string t = (texto ?? "").Replace("%", "").Trim().Replace(',', '.');
            double v;
            if (t.Length == 0 || !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return null;
            return (int)Math.Round(Math.Max(0, Math.Min(100, v)), MidpointRounding.AwayFromZero);
        }

        /// <summary>Fabrica sem os ajustes do usuario.</summary>
        public static RegrasVinculos FabricaPura(string sigla, string tipo) { return FabricaDe(sigla, tipo, null, null); }
        public static RegrasVinculos FabricaPura(string tipo) { return FabricaDe(null, tipo, null, null); }

        /// <summary>Fabrica: tudo visivel; na 3D, a transparencia dos vinculos (cv_3d_vinculo_transparencia)
        /// e as importacoes CAD ocultas quando cv_3d_ocultar_importacoes = 1.</summary>
        public static RegrasVinculos FabricaDe(string sigla, string tipo, string fabricaTransparencia, string fabricaOcultarCad)
        {
            var r = new RegrasVinculos();
            if (!Eh3D(tipo)) return r;
            r.Resto.Transparencia = LerPercentual(fabricaTransparencia);
            if ((fabricaOcultarCad ?? "").Trim() == "1")
                r.Condicoes.Add(new CondicaoVinculo { Tipo = CondicaoVinculo.CAD, Texto = "", Visivel = false });
            return r;
        }

        /// <summary>As regras da linha gravada; vazia ou ilegivel vale a fabrica.</summary>
        public static RegrasVinculos Resolver(string salvo, string sigla, string tipo, string fabricaTransparencia, string fabricaOcultarCad, out bool daFabrica)
        {
            RegrasVinculos r = Ler(salvo);
            daFabrica = r == null;
            return Compactar(r ?? FabricaDe(sigla, tipo, fabricaTransparencia, fabricaOcultarCad), tipo);
        }

        /// <summary>A linha gravada como regras; null quando vazia ou ilegivel.</summary>
        public static RegrasVinculos Ler(string linha)
        {
            if (string.IsNullOrWhiteSpace(linha)) return null;
            var partes = linha.Split(';');
            var conds = new List<CondicaoVinculo>();
            foreach (string p in partes)
            {
                string[] c = p.Split('|');
                if (c.Length != 5) return null;
                conds.Add(new CondicaoVinculo
                {
                    Tipo = NormalizarTipo(c[0]), Texto = Uri.UnescapeDataString(c[1]), Visivel = c[2] == "1", MeioTom = c[3] == "1",
                    Transparencia = LerPercentual(c[4])
                });
            }
            var r = new RegrasVinculos { Resto = conds[conds.Count - 1] };
            r.Resto.Tipo = CondicaoVinculo.TODOS;
            r.Resto.Texto = "";
            r.Condicoes.AddRange(conds.Take(conds.Count - 1));
            return r;
        }

        public static string Serializar(RegrasVinculos r)
        {
            var sb = new StringBuilder();
            foreach (var c in r.Condicoes.Concat(new[] { r.Resto }))
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(NormalizarTipo(c.Tipo)).Append('|').Append(Uri.EscapeDataString((c.Texto ?? "").Trim())).Append('|')
                  .Append(c.Visivel ? "1" : "0").Append('|').Append(c.MeioTom ? "1" : "0").Append('|')
                  .Append(c.Transparencia.HasValue ? c.Transparencia.Value.ToString(CultureInfo.InvariantCulture) : "");
            }
            return sb.ToString();
        }

        /// <summary>Copia limpa: tipos normalizados, textos aparados e transparencia so na 3D.</summary>
        public static RegrasVinculos Compactar(RegrasVinculos r, string tipo)
        {
            var c = (r ?? new RegrasVinculos()).Clonar();
            foreach (var k in c.Condicoes.Concat(new[] { c.Resto }))
            {
                k.Tipo = NormalizarTipo(k.Tipo);
                k.Texto = (k.Texto ?? "").Trim();
                if (!Eh3D(tipo)) k.Transparencia = null;
            }
            return c;
        }

        public static bool Iguais(RegrasVinculos a, RegrasVinculos b, string tipo)
        {
            return Serializar(Compactar(a, tipo)) == Serializar(Compactar(b, tipo));
        }

        /// <summary>O que gravar na chave: vazio quando as regras sao as da base (fabrica ou tipo pai).</summary>
        public static string ValorParaGravar(RegrasVinculos r, RegrasVinculos fabrica, string tipo)
        {
            return Iguais(r, fabrica, tipo) ? "" : Serializar(Compactar(r, tipo));
        }

        /// <summary>Move a condicao de 'de' para a posicao 'para' (indice de insercao, ate Count).</summary>
        public static bool Mover(List<CondicaoVinculo> lista, int de, int para)
        {
            if (lista == null || de < 0 || de >= lista.Count || para < 0 || para > lista.Count || para == de || para == de + 1) return false;
            var c = lista[de];
            lista.RemoveAt(de);
            lista.Insert(para > de ? para - 1 : para, c);
            return true;
        }

        /// <summary>Condicao nova: o contrario do resto, para fazer diferenca.</summary>
        public static CondicaoVinculo NovaCondicao(RegrasVinculos r)
        {
            bool restoVisivel = r == null || r.Resto == null || r.Resto.Visivel;
            return new CondicaoVinculo { Tipo = CondicaoVinculo.TODOS, Texto = "", Visivel = !restoVisivel };
        }

        /// <summary>A primeira condicao que pega o vinculo (tipo e texto contido no nome, sem caixa) decide;
        /// sem nenhuma, o resto (Condicao 0).</summary>
        public static DecisaoVinculo Decidir(RegrasVinculos r, string nome, bool rvt, string tipoVista)
        {
            r = r ?? new RegrasVinculos();
            string n = nome ?? "";
            for (int i = 0; i < r.Condicoes.Count; i++)
            {
                var c = r.Condicoes[i];
                string t = NormalizarTipo(c.Tipo);
                if (t == CondicaoVinculo.RVT && !rvt || t == CondicaoVinculo.CAD && rvt) continue;
                string texto = (c.Texto ?? "").Trim();
                if (texto.Length > 0 && n.IndexOf(texto, StringComparison.OrdinalIgnoreCase) < 0) continue;
                return _Decisao(c, i + 1, tipoVista);
            }
            return _Decisao(r.Resto ?? new CondicaoVinculo(), 0, tipoVista);
        }

        static DecisaoVinculo _Decisao(CondicaoVinculo c, int n, string tipoVista)
        {
            return new DecisaoVinculo
            {
                Visivel = c.Visivel, MeioTom = c.Visivel && c.MeioTom,
                Transparencia = c.Visivel && Eh3D(tipoVista) ? c.Transparencia : null, Condicao = n
            };
        }
    }
}
