using System.Collections.Generic;

namespace Artemis.Shared
{
    /// <summary>Um <b>parâmetro</b> da família de caixa de luz — valor ordinal ou texto.</summary>
    public sealed class ParametroCaixa
    {
        /// <summary>Nome.</summary>
        public string Nome;

        /// <summary><c>true</c> → parâmetro de tipo; <c>false</c> → de instância.</summary>
        public bool DoTipo;

        /// <summary>Classe de dado do Revit.</summary>
        public DadoParametroCaixa Dado;

        /// <summary>Valor ordinal (válido quando <c>Dado == Inteiro</c>).</summary>
        public double Valor;

        /// <summary>Valor textual (válido quando <c>Dado == Texto</c>).</summary>
        public string Texto;
    }

    /// <summary>Uma entrada do <b>catálogo de caixas</b>: identifica uma subfamília e sua capacidade.</summary>
    public sealed class EntradaCaixa
    {
        /// <summary>Sigla da família na legenda da regra de classificação.</summary>
        public string Sigla;

        /// <summary>Rótulo pelo qual o produto é reconhecido como caixa de luz na regra.</summary>
        public string RotuloRegra;

        /// <summary>Nome da família no Revit.</summary>
        public string Familia;

        /// <summary>Nome do tipo no Revit.</summary>
        public string Tipo;

        /// <summary><c>true</c> para subfamílias aninhadas.</summary>
        public bool Aninhado;

        /// <summary>Dimensões da caixa do tipo em cm.</summary>
        public double CaixaDxCm, CaixaDyCm, CaixaDzCm;

        /// <summary>A capacidade: parâmetros com seus valores.</summary>
        public List<ParametroCaixa> Parametros = new List<ParametroCaixa>();

        /// <summary>Quantidade de ligações com tubo; <c>-1</c> = não aferida.</summary>
        public int LigacoesComTubo = -1;

        /// <summary>Diâmetros nominais (mm) das ligações com tubo.</summary>
        public List<double> DiametrosMm = new List<double>();
    }

    /// <summary>Classe de um parâmetro na regra de caixas.</summary>
    public sealed class ClasseParametroCaixa
    {
        /// <summary>Dimensão associada ao parâmetro.</summary>
        public DimensaoCaixa Dimensao;

        /// <summary>Força do parâmetro.</summary>
        public int Forca;

        /// <summary>Margem do tipo letra L.</summary>
        public bool LetraL;

        /// <summary>Face da dimensão.</summary>
        public int Face = 1;

        /// <summary>Motivo da classificação.</summary>
        public string Motivo = "";
    }

    /// <summary>Medida da caixa de um tipo (cm e L).</summary>
    public sealed class MedidaCaixa
    {
        /// <summary>
        /// Lengths are in centimetres and the volume is in litres, as the class summary states.
        /// </summary>
        public double ComprimentoCm;
        public double LarguraCm;
        public double ProfundidadeCm;
        public double VolumeL;

        public bool ProfundidadeDeAlturaSolta;

        public bool Externa;

        // Fonte de cada eixo e do volume.
        public string FonteC = "";
        /// <summary>
        /// Each axis and the volume have their own source text, and these default to "" rather than
        /// null.
        /// </summary>
        public string FonteL = "";
        public string FonteP = "";
        public string FonteV = "";
        public string Unidade = "";

        /// <summary>Diagnóstico dos candidatos descartados.</summary>
        public string Descartes = "";
    }

    /// <summary>O que o Tag decidiu fazer com uma caixa de luz.</summary>
    public sealed class ResultadoCaixaTag
    {
        /// <summary>
        /// This carries the diameter and height texts decided for one light box, along with its
        /// measurement and the rule applied.
        /// </summary>
        public TipoCaixa Tipo;
        public ModoTextoCaixa Modo;
        public bool Aplicou;
        public string Diametro;
        public string Altura;
        public MedidaCaixa Medida;
        public CampoPorRegra Regra;
    }
}

namespace Artemis.Shared
{
    using System;

    /// <summary>Regras da caixa da tag.</summary>
    public static class CaixaTag
    {
        /// <summary>Parametro gravado pelo proprio plugin ("RaltaTix - ..."): nao e medida da peca.</summary>
        public static bool DoPlugin(string nome)
        {
            return !string.IsNullOrWhiteSpace(nome) && nome.Trim().StartsWith("RaltaTix", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Grafias de "antiespuma": caixa sifonada antiespuma nao e caixa de espuma.</summary>
        public static string[] GrafiasAntiespuma()
        {
            return new[] { "antiespuma", "anti-espuma", "anti espuma", "anti_espuma" };
        }

        /// <summary>Tipo da caixa pela sigla, rotulo da regra, familia e tipo (sem acento nem caixa).</summary>
        public static TipoCaixa TipoDe(EntradaCaixa e)
        {
            if (e == null) return TipoCaixa.NaoCaixa;
            string sigla = DiametroAlturaTag.Normalizar(e.Sigla).ToUpperInvariant();
            string t = DiametroAlturaTag.Normalizar(e.RotuloRegra + " " + e.Familia + " " + e.Tipo);
            bool antiespuma = false;
            foreach (string g in GrafiasAntiespuma()) antiespuma |= t.Contains(g);
            if (sigla == "CE" || (t.Contains("espuma") && !antiespuma)) return TipoCaixa.Espuma;
            if (sigla == "CSE" || (t.Contains("sifonada") && t.Contains("especial"))) return TipoCaixa.SifonadaEspecial;
            if (sigla == "CG" || t.Contains("gordura")) return TipoCaixa.Gordura;
            if (sigla == "CI" || t.Contains("inspec")) return TipoCaixa.Inspecao;
            if (sigla == "CP" || t.Contains("passagem")) return TipoCaixa.Passagem;
            if (sigla == "CA" || t.Contains("areia")) return TipoCaixa.Areia;
            if ((t.Contains("caixa") && !t.Contains("acoplada")) || t.Contains("cx.") || RegraDe(e) != CampoPorRegra.Nenhum) return TipoCaixa.Outra;
            return TipoCaixa.NaoCaixa;
        }

        /// <summary>Pecas cujo texto sai da regra do seu campo (ralo linear, calha, fossa...).</summary>
        public static CampoPorRegra RegraDe(EntradaCaixa e)
        {
            if (e == null) return CampoPorRegra.Nenhum;
            string t = DiametroAlturaTag.Normalizar(e.RotuloRegra + " " + e.Familia + " " + e.Tipo);
            if (t.Contains("ralo linear")) return CampoPorRegra.RaloLinear;
            if (t.Contains("calha")) return CampoPorRegra.Calha;
            if (t.Contains("sumidouro")) return CampoPorRegra.Sumidouro;
            if (t.Contains("filtro anaerob")) return CampoPorRegra.FiltroAnaerobio;
            if (t.Contains("fossa")) return CampoPorRegra.FossaSeptica;
            if (t.Contains("caixa d") && t.Contains("agua") || t.Contains("reservatorio")) return CampoPorRegra.CaixaDagua;
            if (t.Contains("infiltra")) return CampoPorRegra.CaixaInfiltracao;
            return CampoPorRegra.Nenhum;
        }

        /// <summary>Conta as ligacoes com tubo e guarda seus nominais (mm), sem repetir.</summary>
        public static void PreencherLigacoes(EntradaCaixa e, IList<LigacaoMedida> ligacoes)
        {
            if (e == null) return;
            e.LigacoesComTubo = 0;
            e.DiametrosMm.Clear();
            if (ligacoes == null) return;
            foreach (LigacaoMedida L in ligacoes)
            {
                if (L == null || !L.TemTubo) continue;
                e.LigacoesComTubo++;
                if (L.NominalMm > 0 && !e.DiametrosMm.Contains(L.NominalMm)) e.DiametrosMm.Add(L.NominalMm);
            }
        }

        /// <summary>O texto normal nao basta: e caixa solta (nao aninhada) e nao e conexao de linha.</summary>
        public static bool PrecisaMedir(EntradaCaixa e, string diametroNormal, string alturaNormal)
        {
            return _Modo(e, diametroNormal) == ModoTextoCaixa.Sempre;
        }

        /// <summary>Textos da tag: medidas da caixa (C x L, profundidade, volume da gordura) ou os normais.</summary>
        public static ResultadoCaixaTag Textos(EntradaCaixa e, string diametroNormal, string alturaNormal)
        {
            ResultadoCaixaTag r = new ResultadoCaixaTag { Tipo = TipoDe(e), Regra = RegraDe(e), Diametro = diametroNormal, Altura = alturaNormal };
            r.Modo = _Modo(e, diametroNormal);
            if (r.Modo != ModoTextoCaixa.Sempre) return r;
            r.Medida = Medir(e);
            MedidaCaixa m = r.Medida;
            string planta = m.ComprimentoCm > 0 && m.LarguraCm > 0 ? _Cm(m.ComprimentoCm) + "x" + _Cm(m.LarguraCm) + "cm"
                          : m.ComprimentoCm > 0 ? DiametroAlturaTag.PHI + _Cm(m.ComprimentoCm) + "cm" : null;
            if (planta == null) { r.Modo = ModoTextoCaixa.SemMedida; return r; }
            if (r.Regra != CampoPorRegra.Nenhum) r.Modo = ModoTextoCaixa.PorRegra;
            r.Diametro = planta;
            r.Altura = m.ProfundidadeCm > 0 ? "P=" + _Cm(m.ProfundidadeCm) + "cm" : "";
            if ((r.Tipo == TipoCaixa.Gordura || r.Regra == CampoPorRegra.CaixaDagua) && m.VolumeL > 0)
            {
                if (r.Tipo == TipoCaixa.Gordura) r.Modo = ModoTextoCaixa.GorduraComVolume;
                r.Altura = (r.Altura.Length > 0 ? r.Altura + " | " : "") + "V=" + _Cm(m.VolumeL) + "L";
            }
            r.Aplicou = true;
            return r;
        }

        /// <summary>Classe de um parametro pelo nome: a dimensao que ele mede e sua forca (interno/util vence).</summary>
        public static ClasseParametroCaixa Classificar(ParametroCaixa p)
        {
            ClasseParametroCaixa c = new ClasseParametroCaixa();
            if (p == null || DoPlugin(p.Nome)) { c.Motivo = "do plugin"; return c; }
            string n = DiametroAlturaTag.Normalizar(p.Nome);
            if (p.Dado == DadoParametroCaixa.Volume) c.Dimensao = DimensaoCaixa.Volume;
            else if (p.Dado != DadoParametroCaixa.Comprimento) { c.Motivo = "nao e medida"; return c; }
            else if (n.Contains("comprimento")) c.Dimensao = DimensaoCaixa.Comprimento;
            else if (n.Contains("largura")) c.Dimensao = DimensaoCaixa.Largura;
            else if (n.Contains("profundidade") || n.Contains("altura")) c.Dimensao = DimensaoCaixa.Profundidade;
            else if (n.Contains("diametro") || n.Contains("lado")) c.Dimensao = DimensaoCaixa.Lado;
            else { c.Motivo = "nome sem dimensao"; return c; }
            c.LetraL = n.EndsWith(" l") || n == "l";
            c.Face = n.Contains("extern") ? 0 : 1;
            c.Forca = (n.Contains("intern") || n.Contains("util") ? 2 : 1) + (p.DoTipo ? 0 : 1);
            c.Motivo = c.Dimensao.ToString();
            return c;
        }

        /// <summary>Medida da caixa pelos parametros (o mais forte de cada eixo); sem eles, pela caixa envolvente.</summary>
        public static MedidaCaixa Medir(EntradaCaixa e)
        {
            MedidaCaixa m = new MedidaCaixa();
            if (e == null) return m;
            Dictionary<DimensaoCaixa, int> forca = new Dictionary<DimensaoCaixa, int>();
            foreach (ParametroCaixa p in e.Parametros)
            {
                ClasseParametroCaixa c = Classificar(p);
                if (c.Dimensao == DimensaoCaixa.Nenhuma || p.Valor <= 0) { if (p != null) m.Descartes += p.Nome + ": " + c.Motivo + "; "; continue; }
                if (forca.TryGetValue(c.Dimensao, out int f) && f >= c.Forca) { m.Descartes += p.Nome + ": mais fraco; "; continue; }
                forca[c.Dimensao] = c.Forca;
                double cm = p.Valor * DiametroAlturaTag.PES_PARA_CM;
                if (c.Dimensao == DimensaoCaixa.Comprimento) { m.ComprimentoCm = cm; m.FonteC = p.Nome; }
                else if (c.Dimensao == DimensaoCaixa.Largura) { m.LarguraCm = cm; m.FonteL = p.Nome; }
                else if (c.Dimensao == DimensaoCaixa.Lado) { if (!forca.ContainsKey(DimensaoCaixa.Comprimento)) { m.ComprimentoCm = cm; m.FonteC = p.Nome; } }
                else if (c.Dimensao == DimensaoCaixa.Volume) { m.VolumeL = p.Valor; m.FonteV = p.Nome; }
                else { m.ProfundidadeCm = cm; m.FonteP = p.Nome; m.ProfundidadeDeAlturaSolta = DiametroAlturaTag.Normalizar(p.Nome).Contains("altura"); }
                if (c.Face == 0) m.Externa = true;
            }
            if (m.ComprimentoCm <= 0 && m.LarguraCm <= 0 && e.CaixaDxCm > 0 && e.CaixaDyCm > 0)
            {
                // Sem parametro de planta: a caixa envolvente (medida externa), maior lado como comprimento.
                m.ComprimentoCm = Math.Max(e.CaixaDxCm, e.CaixaDyCm);
                m.LarguraCm = Math.Min(e.CaixaDxCm, e.CaixaDyCm);
                m.FonteC = m.FonteL = "caixa envolvente";
                m.Externa = true;
                if (m.ProfundidadeCm <= 0 && e.CaixaDzCm > 0) { m.ProfundidadeCm = e.CaixaDzCm; m.FonteP = "caixa envolvente"; }
            }
            else if (m.LarguraCm <= 0 && forca.ContainsKey(DimensaoCaixa.Lado)) { m.LarguraCm = m.ComprimentoCm; m.FonteL = m.FonteC; }
            m.Unidade = "cm";
            return m;
        }

        private static ModoTextoCaixa _Modo(EntradaCaixa e, string diametroNormal)
        {
            if (TipoDe(e) == TipoCaixa.NaoCaixa) return ModoTextoCaixa.NaoCaixa;
            if (e.Aninhado) return ModoTextoCaixa.Aninhado;
            // Caixa no meio de uma linha (duas ou mais ligacoes de um so diametro): o texto normal serve.
            if (RegraDe(e) == CampoPorRegra.Nenhum && e.LigacoesComTubo >= 2 && e.DiametrosMm.Count == 1
                && TipoDe(e) == TipoCaixa.Outra && !string.IsNullOrWhiteSpace(diametroNormal))
                return ModoTextoCaixa.ConexaoDeLinha;
            return ModoTextoCaixa.Sempre;
        }

        private static string _Cm(double v)
        {
            return Math.Round(v, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
