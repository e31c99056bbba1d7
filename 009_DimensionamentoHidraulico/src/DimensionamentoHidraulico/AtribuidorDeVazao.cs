/*
 * Finds a design flow in L/s and a weight for one network endpoint from its Revit element. It
 * tries four sources in order and stops at the first that yields a positive flow: numeric flow
 * parameters on the instance or its type, the largest piping connector flow, appliance names
 * matched in the element's text, and an appliance guessed from the point's height above its level.
 * Height is computed first because the fourth step needs it and the result reports it.
 * `ColetarNiveisM` supplies the level elevations in metres. Unit conversions (ft³/s, feet) and
 * text simplification without accents keep every comparison in one form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Atribui vazão (L/s) e peso a cada ponta de um ramal, na ordem de confiança:
    /// <para>
    /// 1) parâmetro do elemento (Vazão / Peso) — o que o projetista definiu no Revit;<br/>
    /// 2) vazão do conector MEP (o equipamento carrega o valor de projeto);<br/>
    /// 3) nome do aparelho do elemento/tipo comparado com a tabela Ferreto; senão,
    ///    reconhecido por subcadeias ("bacia valvula", "chuveiro eletric");<br/>
    /// 4) altura sobre o nível: vazão ESTIMADA pelo aparelho típico mais próximo —
    ///    heurística, com aviso claro, para o projetista conferir.
    /// </para>
    /// </summary>
    public static class AtribuidorDeVazao
    {
        /// <summary>Aparelho escolhido por identificação (nome, vazão e peso da tabela).</summary>
        public class AparelhoResolvido
        {
            public string Nome;
            public double VazaoLs;
            public double Peso;
        }
        // PE³/s → L/s: 28.316846592 L/s por PE³/s.
        private const double PE3S_PARA_LS = 28.316846592;
        // Parâmetros (instância e tipo) onde pode estar a vazão de projeto —
        // checados antes do aparelho por nome/altura.
        private static readonly string[] _paramsVazao = new[]
        {
            "Vazão", "Vazao", "Vazão de Projeto", "Vazao de Projeto", "Flow", "Flow Rate", "Vazão AF", "Vazao AF", "Q", "Q_projeto"
        };
        /// <summary>
        /// Weight parameter names, tried in this order on the instance and then on its type; the
        /// first usable value wins.
        /// </summary>
        private static readonly string[] _paramsPeso = new[]
        {
            "Peso", "Peso Relativo", "Peso NBR", "Peso 5626", "Fixture Units", "UH"
        };

        /// <summary>
        /// Returns a filled result even on failure. A missing document, node or element gives
        /// `NaoIdentificado` plus a warning and no exception. The element name becomes `Aparelho`
        /// only in steps 1 and 2; steps 3 and 4 use the table's appliance name.
        /// </summary>
        public static VazaoAtribuida Atribuir(Document doc, NetworkNode no, IList<double> niveisElevacaoM)
        {
            VazaoAtribuida v = new VazaoAtribuida();
            Element elem = doc == null || no == null ? null : doc.GetElement(no.ElementId);
            if (elem == null)
            {
                v.Fonte = FonteVazao.NaoIdentificado;
                v.Avisos.Add("Elemento nao encontrado no modelo.");
                return v;
            }

            // Computed before any source is tried so the result carries the height whatever source
            // wins; it is NaN when there are no levels.
            v.AlturaSobreNivelM = _AlturaSobreNivel(no.ElevationM, niveisElevacaoM);

            // 1) Parâmetro do elemento (instância → tipo) — prevalece sobre o conector MEP
            //    e sobre o reconhecimento por nome.
            double? qPar = _VazaoDeParametro(elem);
            if (qPar.HasValue && qPar.Value > 0)
            {
                v.VazaoLs = qPar.Value;
                // A weight parameter takes precedence; without one, the weight is back-computed
                // from the flow so later weight sums still count this point (0.15 L/s → 0.25).
                v.Peso = _PesoDeParametro(elem) ?? _PesoEquivalenteDaVazao(qPar.Value);
                v.Aparelho = elem.Name ?? "";
                v.Fonte = FonteVazao.ParametroElemento;
                return v;
            }

            // 2) Vazão do conector (MEP).
            double? qCon = _VazaoDeConector(elem);
            if (qCon.HasValue && qCon.Value > 0)
            {
                v.VazaoLs = qCon.Value;
                v.Peso = _PesoDeParametro(elem) ?? _PesoEquivalenteDaVazao(qCon.Value);
                v.Aparelho = elem.Name ?? "";
                v.Fonte = FonteVazao.VazaoConector;
                return v;
            }

            // 3) Reconhecimento por nome do aparelho.
            AparelhoResolvido porNome = _AparelhoPorTexto(elem);
            if (porNome != null)
            {
                v.VazaoLs = porNome.VazaoLs;
                v.Peso = porNome.Peso;
                v.Aparelho = porNome.Nome;
                v.Fonte = FonteVazao.NomeAparelho;
                return v;
            }

            // 4) Estimativa pela altura (heurística, com aviso).
            AparelhoResolvido estimado = _AparelhoPorAltura(v.AlturaSobreNivelM);
            if (estimado != null)
            {
                v.VazaoLs = estimado.VazaoLs;
                v.Peso = estimado.Peso;
                v.Aparelho = estimado.Nome + " (estimado)";
                v.Fonte = FonteVazao.AlturaEstimada;
                v.Avisos.Add(string.Format(
                    "Elemento \"{0}\" NAO identificado — vazao ESTIMADA pela altura de {1:0.00} m sobre o nivel ({2}: {3:0.00} L/s, peso {4:0.0}). Confira e corrija se necessario.",
                    elem.Name, v.AlturaSobreNivelM, estimado.Nome, estimado.VazaoLs, estimado.Peso));
                return v;
            }

            // Reached only when the height is NaN or outside −0.5…6.0 m, or when the table lacks
            // the chosen appliance; flow and weight stay at whatever `VazaoAtribuida` starts with.
            v.Fonte = FonteVazao.NaoIdentificado;
            v.Avisos.Add(string.Format(
                "Elemento \"{0}\" NAO identificado e sem altura util para estimar — vazao 0. Defina manualmente.",
                elem.Name));
            return v;
        }

        // ---------------------------------------------------------------- 1) parâmetros

        private static double? _VazaoDeParametro(Element elem)
        {
            // The instance is checked before its type, so an instance value overrides the type's.
            // A missing type gives a null element, which is skipped.
            foreach (Element cand in new Element[] { elem, elem.Document.GetElement(elem.GetTypeId()) })
            {
                if (cand == null)
                    continue;
                foreach (string nome in _paramsVazao)
                {
                    Parameter p = cand.LookupParameter(nome);
                    // Only Double storage is read; integer or text parameters with these names are
                    // passed over.
                    if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                    {
                        double v = p.AsDouble();
                        // Zero or negative values let the search go on to the next name instead of
                        // ending it.
                        if (v <= 0)
                            continue;
                        // Parâmetro TIPADO como vazão: o valor está na unidade
                        // interna do Revit, pé³/s — converte direto.
                        if (_EhParametroDeVazaoTipado(p))
                        {
                            // Example: 0.01 ft³/s × 28.316846592 ≈ 0.283 L/s.
                            return v * PE3S_PARA_LS;
                        }
                        // Heurística (parâmetro numérico sem tipo conhecido):
                        // ≤ 10 → provavelmente já em L/s; 10…200 → provavelmente L/min.
                        if (v > 0.01 && v <= 10.0)
                            return v;
                        // Example: 15 is read as L/min, so 15 / 60 = 0.25 L/s. Values at or below
                        // 0.01 or above 200 match neither rule, and the search moves to the next
                        // name.
                        if (v > 10.0 && v <= 200.0)
                            return v / 60.0;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Searches in the same order as the flow lookup (instance then type, names in list order).
        /// It accepts only Double values in (0, 40]; anything else keeps searching and ends in
        /// null.
        /// </summary>
        private static double? _PesoDeParametro(Element elem)
        {
            foreach (Element cand in new Element[] { elem, elem.Document.GetElement(elem.GetTypeId()) })
            {
                if (cand == null)
                    continue;
                foreach (string nome in _paramsPeso)
                {
                    Parameter p = cand.LookupParameter(nome);
                    if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                    {
                        double v = p.AsDouble();
                        if (v > 0 && v <= 40.0)
                            return v;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// <c>true</c> se o parâmetro está tipado como VAZÃO no Revit (SpecTypeId.Flow)
        /// — valor chega em pé³/s. Em caso de erro devolve false e cai na
        /// heurística pelo número.
        /// </summary>
        private static bool _EhParametroDeVazaoTipado(Parameter p)
        {
            try
            {
                // Any exception while reading the data type counts as "not typed", so the value
                // goes through the numeric heuristic.
                return p.Definition.GetDataType() == SpecTypeId.Flow;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Peso NBR 5626 equivalente a uma vazão: inverso de Q = 0,3·√P, ou seja
        /// Peso = (Q/0,3)².
        /// </summary>
        private static double _PesoEquivalenteDaVazao(double vazaoLs)
        {
            // Example: 0.3 L/s → 1.0 → weight 1.0; 0.2 L/s → 0.667 → weight ≈ 0.444.
            double raiz = vazaoLs / 0.3;
            return raiz * raiz;
        }

        // ---------------------------------------------------------------- 2) conector

        private static double? _VazaoDeConector(Element elem)
        {
            // The connector manager comes from MEP curves directly or from a family instance's MEP
            // model; any other element, or any exception, yields null.
            try
            {
                ConnectorManager cm = null;
                MEPCurve curve = elem as MEPCurve;
                if (curve != null)
                {
                    cm = curve.ConnectorManager;
                }
                else
                {
                    FamilyInstance fi = elem as FamilyInstance;
                    if (fi != null)
                        cm = fi.MEPModel == null ? null : fi.MEPModel.ConnectorManager;
                }
                if (cm == null)
                    return null;

                // Keeps the largest piping flow among the connectors: connectors at 0.0035 and
                // 0.007 ft³/s give 0.007 × 28.3168 ≈ 0.198 L/s. Connectors in other domains are
                // ignored.
                double melhor = 0.0;
                foreach (Connector con in cm.Connectors)
                {
                    // A connector that throws is skipped on its own, so the rest are still read.
                    try
                    {
                        if (con.Domain != Domain.DomainPiping)
                            continue;
                        double fl = con.Flow; // unidade interna = pé³/s
                        if (fl > melhor)
                            melhor = fl;
                    }
                    catch
                    {
                    }
                }
                return melhor > 0 ? (double?)(melhor * PE3S_PARA_LS) : null;
            }
            catch
            {
                return null;
            }
        }

        // ---------------------------------------------------------------- 3) por nome

        private static AparelhoResolvido _AparelhoPorTexto(Element elem)
        {
            // The text is already simplified, so table names must be simplified the same way
            // before the substring test.
            string txt = _TextoDoElemento(elem);
            if (string.IsNullOrWhiteSpace(txt))
                return null;

            // Nome da tabela Ferreto contido no texto (ambos já simplificados).
            foreach (AparelhoFerreto aparelho in TabelasFerreto.Aparelhos)
            {
                string nomeSimples = _Simplificar(aparelho.Nome);
                // Table names shorter than 4 characters are skipped so short words do not match by
                // accident. The table's order decides which name wins when several are contained.
                if (nomeSimples.Length >= 4 && txt.Contains(nomeSimples))
                {
                    return new AparelhoResolvido { Nome = aparelho.Nome, VazaoLs = aparelho.VazaoLs, Peso = aparelho.Peso };
                }
            }

            // mais específico primeiro
            (string CadeiaSimples, string Nome)[] mapa = new (string, string)[]
            {
                ("chuveiro eletric", "Chuveiro elétrico"),
                ("chuveiro", "Chuveiro ou ducha"),
                ("ducha hig", "Bidê"),
                ("ducha", "Chuveiro ou ducha"),
                ("bacia caixa", "Bacia sanitária caixa acoplada"),
                ("bacia valvula", "Bacia sanitária válvula de descarga"),
                ("valvula de descarga", "Bacia sanitária válvula de descarga"),
                ("vaso", "Bacia sanitária caixa acoplada"),
                ("bacia", "Bacia sanitária caixa acoplada"),
                ("sanitario", "Bacia sanitária caixa acoplada"),
                ("lavatorio", "Lavatório"),
                ("cuba", "Lavatório"),
                ("pia", "Pia torneira ou misturador"),
                ("cozinha", "Pia torneira ou misturador"),
                ("tanque", "Tanque"),
                ("maquina de lavar", "Lavadora de pratos ou de roupas"),
                ("lava-loucas", "Lavadora de pratos ou de roupas"),
                ("lava loucas", "Lavadora de pratos ou de roupas"),
                ("lava-roupas", "Lavadora de pratos ou de roupas"),
                ("lava roupas", "Lavadora de pratos ou de roupas"),
                ("lavadora", "Lavadora de pratos ou de roupas"),
                ("banheira", "Banheira"),
                ("bide", "Bidê"),
                ("mictorio", "Mictório com sifão integrado"),
                ("bebedouro", "Bebedouro"),
                ("jardim", "Torneira de jardim ou lavagem geral"),
                ("torneira", "Torneira de jardim ou lavagem geral"),
                ("filtro", "Bebedouro"),
                ("purificador", "Bebedouro")
            };

            // Substring tests in array order, so longer phrases come before their prefixes
            // ("chuveiro eletric" before "chuveiro", "ducha hig" before "ducha"). A match whose
            // target name is missing from the table does not stop the loop; later entries are
            // still tried.
            foreach ((string cadeia, string nomeAp) in mapa)
            {
                if (txt.Contains(cadeia))
                {
                    AparelhoFerreto ap = TabelasFerreto.Aparelhos.FirstOrDefault(a => a.Nome == nomeAp);
                    if (ap != null)
                    {
                        return new AparelhoResolvido { Nome = ap.Nome, VazaoLs = ap.VazaoLs, Peso = ap.Peso };
                    }
                }
            }
            return null;
        }

        // ---------------------------------------------------------------- 4) por altura

        private static AparelhoResolvido _AparelhoPorAltura(double alturaM)
        {
            // NaN (no levels) or heights outside −0.5…6.0 m give no estimate.
            if (double.IsNaN(alturaM) || alturaM < -0.5 || alturaM > 6.0)
                return null;

            string nome;
            // Bands by height: 2.1 m → shower, 1.2 m → sink tap, 0.6 m → laundry tub, 0.3 m or a
            // slightly negative height → close-coupled toilet.
            if (alturaM >= 1.8)
                nome = "Chuveiro ou ducha";
            else if (alturaM >= 1.0)
                nome = "Pia torneira ou misturador";
            else if (alturaM >= 0.45)
                nome = "Tanque";
            else
                nome = "Bacia sanitária caixa acoplada";

            AparelhoFerreto ap = TabelasFerreto.Aparelhos.FirstOrDefault(a => a.Nome == nome);
            if (ap == null)
                return null;
            return new AparelhoResolvido { Nome = ap.Nome, VazaoLs = ap.VazaoLs, Peso = ap.Peso };
        }

        /// <summary>Altura (m) sobre o nível mais alto que não fica acima do ponto; sem níveis, NaN.</summary>
        private static double _AlturaSobreNivel(double elevacaoM, IList<double> niveisM)
        {
            // NaN here makes `_AlturaSobreNivel` return NaN. That makes `_AparelhoPorAltura`
            // return null, so a document without levels never gets a height estimate.
            if (niveisM == null || niveisM.Count == 0)
                return double.NaN;

            double nivelBase = double.NaN;
            // Sorted here, so input order does not matter. The last level at or below the point
            // (1e-6 m tolerance, so a point exactly on a level counts) becomes the base. Example:
            // levels [0, 3, 6] and elevation 4.2 → base 3 → 1.2 m.
            foreach (double nivel in niveisM.OrderBy(x => x))
            {
                if (!(nivel <= elevacaoM + 1e-6))
                    break;
                nivelBase = nivel;
            }
            // A point below every level is measured from the lowest one, which gives a negative
            // height (levels [0, 3], elevation −1 → −1.0 m).
            if (double.IsNaN(nivelBase))
                nivelBase = niveisM.Min();
            return elevacaoM - nivelBase;
        }

        /// <summary>Elevações (m) de todos os níveis do documento, em ordem crescente.</summary>
        public static List<double> ColetarNiveisM(Document doc)
        {
            List<double> niveis = new List<double>();
            try
            {
                // Level elevation is in Revit's internal feet; × 0.3048 converts it to metres to
                // match the node elevations.
                foreach (Level lv in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
                {
                    niveis.Add(lv.Elevation * 0.3048);
                }
                niveis.Sort();
            }
            catch
            {
            }
            return niveis;
        }

        // ---------------------------------------------------------------- texto

        /// <summary>Nome da instância, nome/família/descrição do tipo, comentários e descrições — já simplificado.</summary>
        private static string _TextoDoElemento(Element elem)
        {
            // Each source sits in its own try block, so one failing source does not drop text
            // already gathered or text from later sources. Pieces are joined with spaces so words
            // from separate fields do not run together.
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Append(elem.Name).Append(' ');
            }
            catch
            {
            }
            try
            {
                ElementType tipo = elem.Document.GetElement(elem.GetTypeId()) as ElementType;
                if (tipo != null)
                {
                    sb.Append(tipo.Name).Append(' ');
                    sb.Append(tipo.FamilyName).Append(' ');
                    Parameter desc = tipo.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
                    if (desc != null)
                        sb.Append(desc.AsString()).Append(' ');
                }
            }
            catch
            {
            }
            try
            {
                Parameter comentario = elem.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (comentario != null)
                    sb.Append(comentario.AsString()).Append(' ');
            }
            catch
            {
            }
            foreach (string nome in new[] { "Descrição", "Descricao", "UnMEP", "Description" })
            {
                try
                {
                    Parameter p = elem.LookupParameter(nome);
                    if (p != null && p.StorageType == StorageType.String)
                        sb.Append(p.AsString()).Append(' ');
                }
                catch
                {
                }
            }
            // Simplified once here so every later `Contains` compares lowercase, unaccented text.
            return _Simplificar(sb.ToString());
        }

        /// <summary>Minúsculas e sem acentos.</summary>
        private static string _Simplificar(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";

            // Only these accented letters are mapped; every other character is just lowered with
            // the invariant culture. Example: "Lavatório" → "lavatorio", "Ç" → "c".
            Dictionary<char, char> mapa = new Dictionary<char, char>
            {
                { 'á', 'a' }, { 'à', 'a' }, { 'ã', 'a' }, { 'â', 'a' }, { 'ä', 'a' },
                { 'é', 'e' }, { 'ê', 'e' }, { 'è', 'e' }, { 'ë', 'e' },
                { 'í', 'i' }, { 'î', 'i' }, { 'ì', 'i' },
                { 'ó', 'o' }, { 'õ', 'o' }, { 'ô', 'o' }, { 'ò', 'o' }, { 'ö', 'o' },
                { 'ú', 'u' }, { 'û', 'u' }, { 'ù', 'u' }, { 'ü', 'u' },
                { 'ç', 'c' },
                { 'Á', 'a' }, { 'À', 'a' }, { 'Ã', 'a' }, { 'Â', 'a' },
                { 'É', 'e' }, { 'Ê', 'e' },
                { 'Í', 'i' },
                { 'Ó', 'o' }, { 'Õ', 'o' }, { 'Ô', 'o' },
                { 'Ú', 'u' },
                { 'Ç', 'c' }
            };
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                sb.Append(mapa.TryGetValue(ch, out char troca) ? troca : char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }
    }
}
