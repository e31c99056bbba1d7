/*
 * Holds the hydraulic design settings with their defaults and moves them to and from a UTF-8
 * `key=value` text file under the user's application-data folder. `Carregar` starts from the
 * defaults and applies each recognised, in-range line in turn, so a missing file, unknown key or
 * bad value leaves that default in place. `Salvar` writes the same keys in mixed case, which reads
 * back because keys are lowercased on load. Per-material roughness and Hazen-Williams C overrides
 * are stored by canonical material name. `RugosidadeMm` and `CoefC` resolve them in the order
 * override, table, built-in default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DimensionamentoHidraulico
{
    /// <summary>Parâmetros do Dimensionamento Hidráulico (configuráveis pelo projetista).</summary>
    public class ConfigDH
    {
        /// <summary>
        /// These defaults are what `Carregar` returns when the file is absent. `MetodoVazao` and
        /// `PerdaLocalizada` have no initializer, so they start at their enum's zero value.
        /// </summary>
        public HydraulicMethod MetodoPerda = HydraulicMethod.DarcyWeisbach;
        public MetodoVazao MetodoVazao;
        /// <summary>C da fórmula ABNT: Q (L/s) = C × raiz(Σ pesos relativos). ABNT recomenda 0,3.</summary>
        public double CoeficientePesos = 0.3;
        /// <summary>Raio de busca (mm) da ligação virtual entre pontas soltas.</summary>
        public double RaioBuscaMm = 20.0;
        public double PressaoInicialMca = 15.0;
        public double PressaoMinimaMca = 1.0;
        public double VelocidadeMaxMs = 3.0;
        /// <summary>Aplica também o limite de velocidade v ≤ 14×raiz(D).</summary>
        public bool UsarLimite14RaizD = true;
        public double TemperaturaC = 20.0;
        public ModoPerdaLocalizada PerdaLocalizada;
        public bool GravarParametros = true;
        /// <summary>Limita o cálculo à água fria (+quente).</summary>
        public bool SomenteAguaFria = true;

        // Overrides da config: "rugosidade.<material> = <mm>" e "coefc.<material> = <valor>"
        // (valor vazio/ausente = usa a tabela Ferreto).
        public Dictionary<string, double> RugosidadeMmPorMaterial = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both dictionaries compare keys without regard to case. Keys are normalised to the
        /// `PipeMaterial` member name when the name parses, so lookups by `m.ToString()` find them.
        /// </summary>
        public Dictionary<string, double> CoefCPorMaterial = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Leitura/gravação do arquivo de configuração em %APPDATA%\Artemis.</summary>
    public static class ConfigDHManager
    {
        private const string PrefixoRugosidade = "rugosidade.";
        private const string PrefixoCoefC = "coefc.";

        public static string GetConfigPath()
        {
            // Creates the folder on every call, so later reads and writes can assume it exists.
            string pasta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
            Directory.CreateDirectory(pasta);
            return Path.Combine(pasta, "Artemis_DimensionamentoHidraulico.cfg");
        }

        public static ConfigDH Carregar()
        {
            ConfigDH cfg = new ConfigDH();
            string caminho = GetConfigPath();
            if (File.Exists(caminho) == false)
                return cfg;

            try
            {
                // Lines are applied in file order, so a key repeated later overrides the earlier
                // value.
                foreach (string linha in File.ReadAllLines(caminho, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(linha))
                        continue;
                    string t = linha.Trim();
                    if (t.StartsWith("#"))
                        continue;
                    int eq = t.IndexOf('=');
                    // Skips lines without '=' and lines whose key would be empty (starting with
                    // '=').
                    if (eq <= 0)
                        continue;

                    // The key is lowercased only for matching. The material suffix is taken from
                    // the raw key so its case reaches `Enum.TryParse` unchanged. Example:
                    // "Rugosidade.PVC_Soldavel = 0.0015" → key "rugosidade.pvc_soldavel", material
                    // "PVC_Soldavel".
                    string chaveBruta = t.Substring(0, eq).Trim();
                    string chave = chaveBruta.ToLowerInvariant();
                    string valor = t.Substring(eq + 1).Trim();

                    if (chave.StartsWith(PrefixoRugosidade))
                    {
                        LerOverrideMaterial(cfg.RugosidadeMmPorMaterial, chaveBruta.Substring(PrefixoRugosidade.Length), valor, 0.0, 10.0);
                        continue;
                    }
                    if (chave.StartsWith(PrefixoCoefC))
                    {
                        LerOverrideMaterial(cfg.CoefCPorMaterial, chaveBruta.Substring(PrefixoCoefC.Length), valor, 0.0, 200.0);
                        continue;
                    }

                    switch (chave)
                    {
                        case "metodoperda":
                            // Enum names are matched without regard to case; unknown names keep
                            // the previous value.
                            if (Enum.TryParse(valor, true, out HydraulicMethod mp))
                                cfg.MetodoPerda = mp;
                            break;
                        case "metodovazao":
                            if (Enum.TryParse(valor, true, out MetodoVazao mv))
                                cfg.MetodoVazao = mv;
                            break;
                        case "coeficientepesos":
                            // Numbers are parsed with the invariant culture, so the file must use
                            // a dot as the decimal separator. Values outside each case's range are
                            // ignored, not clamped.
                            if (double.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out double c)
                                && c > 0 && c <= 1.0)
                                cfg.CoeficientePesos = c;
                            break;
                        case "raiobuscamm":
                            if (double.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out double rb)
                                && rb > 0 && rb <= 1000)
                                cfg.RaioBuscaMm = rb;
                            break;
                        case "pressaoinicialmca":
                            if (double.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out double pi)
                                && pi > 0 && pi <= 200)
                                cfg.PressaoInicialMca = pi;
                            break;
                        case "pressaominimamca":
                            if (double.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out double pm)
                                && pm >= 0 && pm <= 50)
                                cfg.PressaoMinimaMca = pm;
                            break;
                        case "velocidademaxms":
                            if (double.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out double vm)
                                && vm > 0 && vm <= 10)
                                cfg.VelocidadeMaxMs = vm;
                            break;
                        case "usarlimite14raizd":
                            // `bool.TryParse` accepts "true"/"false" in any case and nothing else
                            // (no "1"/"0").
                            if (bool.TryParse(valor, out bool lim))
                                cfg.UsarLimite14RaizD = lim;
                            break;
                        case "temperaturac":
                            if (double.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out double t0)
                                && t0 >= 0 && t0 <= 100)
                                cfg.TemperaturaC = t0;
                            break;
                        case "perdalocalizada":
                            if (Enum.TryParse(valor, true, out ModoPerdaLocalizada pl))
                                cfg.PerdaLocalizada = pl;
                            break;
                        case "gravarparametros":
                            if (bool.TryParse(valor, out bool gp))
                                cfg.GravarParametros = gp;
                            break;
                        case "somenteaguafria":
                            if (bool.TryParse(valor, out bool saf))
                                cfg.SomenteAguaFria = saf;
                            break;
                    }
                }
            }
            catch
            {
                // Arquivo corrompido: seguimos com os padrões.
            }

            return cfg;
        }

        /// <summary>
        /// The lower bound is exclusive and the upper inclusive: roughness must be in (0, 10] mm
        /// and C in (0, 200]. Material names that do not parse are stored trimmed as typed and
        /// match only if they equal a `PipeMaterial` name.
        /// </summary>
        private static void LerOverrideMaterial(Dictionary<string, double> destino,
            string nomeMaterial, string valor, double min, double max)
        {
            if (destino == null || string.IsNullOrWhiteSpace(nomeMaterial))
                return;
            if (double.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out double v)
                && v > min && v <= max)
            {
                string chave = nomeMaterial.Trim();
                if (Enum.TryParse(chave, true, out PipeMaterial pm))
                    chave = pm.ToString();
                destino[chave] = v;
            }
        }

        public static void Salvar(ConfigDH c)
        {
            if (c == null)
                return;
            // The header lines start with '#' so `Carregar` skips them.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Artemis - Dimensionamento Hidraulico - Configuracao");
            sb.AppendLine("# MetodoPerda: HazenWilliams | FairWhippleHsiao | DarcyWeisbach");
            sb.AppendLine("# MetodoVazao: Pesos | SomaVazoes");
            sb.AppendLine("# CoeficientePesos: C de Q = C * raiz(soma dos pesos)  (0 < C <= 1)");
            sb.AppendLine("# RaioBuscaMm: raio da ligacao virtual entre pontas soltas, em mm");
            sb.AppendLine("# PressaoInicialMca / PressaoMinimaMca: pressoes em m.c.a.");
            sb.AppendLine("# VelocidadeMaxMs: teto de velocidade em m/s");
            sb.AppendLine("# UsarLimite14RaizD: true aplica tambem v <= 14*raiz(D)");
            sb.AppendLine("# TemperaturaC: temperatura da agua (0 a 100)");
            sb.AppendLine("# PerdaLocalizada: ComprimentoEquivalente | CoeficienteK");
            sb.AppendLine("# GravarParametros: true grava os resultados nos elementos do Revit");
            sb.AppendLine("# SomenteAguaFria: true limita o calculo a agua fria (+quente)");
            sb.AppendLine("# Overrides por material (vazio = tabelas Ferreto), ex.:");
            sb.AppendLine("#   Rugosidade.PVC_Soldavel=0.0015");
            sb.AppendLine("#   CoefC.Cobre=130");
            sb.AppendLine("MetodoPerda=" + c.MetodoPerda.ToString());
            sb.AppendLine("MetodoVazao=" + c.MetodoVazao.ToString());
            // Written with fixed decimal counts and the invariant culture, so anything beyond
            // those digits is rounded away when the file is reloaded.
            sb.AppendLine("CoeficientePesos=" + c.CoeficientePesos.ToString("0.###", CultureInfo.InvariantCulture));
            sb.AppendLine("RaioBuscaMm=" + c.RaioBuscaMm.ToString("0.##", CultureInfo.InvariantCulture));
            sb.AppendLine("PressaoInicialMca=" + c.PressaoInicialMca.ToString("0.##", CultureInfo.InvariantCulture));
            sb.AppendLine("PressaoMinimaMca=" + c.PressaoMinimaMca.ToString("0.##", CultureInfo.InvariantCulture));
            sb.AppendLine("VelocidadeMaxMs=" + c.VelocidadeMaxMs.ToString("0.##", CultureInfo.InvariantCulture));
            sb.AppendLine("UsarLimite14RaizD=" + (c.UsarLimite14RaizD ? "true" : "false"));
            sb.AppendLine("TemperaturaC=" + c.TemperaturaC.ToString("0.#", CultureInfo.InvariantCulture));
            sb.AppendLine("PerdaLocalizada=" + c.PerdaLocalizada.ToString());
            sb.AppendLine("GravarParametros=" + (c.GravarParametros ? "true" : "false"));
            sb.AppendLine("SomenteAguaFria=" + (c.SomenteAguaFria ? "true" : "false"));
            GravarOverrides(sb, "Rugosidade.", c.RugosidadeMmPorMaterial);
            GravarOverrides(sb, "CoefC.", c.CoefCPorMaterial);
            // Overwrites the whole file, UTF-8 without a byte-order mark, and replaces any hand
            // edits or comments.
            File.WriteAllText(GetConfigPath(), sb.ToString(), new UTF8Encoding(false));
        }

        private static void GravarOverrides(StringBuilder sb, string prefixo, Dictionary<string, double> dic)
        {
            if (dic == null || dic.Count == 0)
                return;
            List<string> chaves = new List<string>(dic.Keys);
            // Sorted so the file lists materials in a stable order between saves.
            chaves.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string k in chaves)
            {
                sb.AppendLine(prefixo + k + "=" + dic[k].ToString("0.######", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Apaga o arquivo de configuração (volta aos padrões).</summary>
        public static void ResetarParaPadrao()
        {
            string caminho = GetConfigPath();
            if (File.Exists(caminho))
            {
                // A failed delete is ignored; the file then stays and `Carregar` keeps reading it.
                try { File.Delete(caminho); } catch { }
            }
        }

        // ----------------------------------------------------- prioridade: config → Ferreto → padrão

        /// <summary>Rugosidade efetiva (mm): override da config, depois Ferreto, depois padrão.</summary>
        public static double RugosidadeMm(ConfigDH c, PipeMaterial m)
        {
            // An override counts only when positive. Without one, the table value is used if
            // positive, then the built-in default for the material.
            if (c != null && c.RugosidadeMmPorMaterial != null
                && c.RugosidadeMmPorMaterial.TryGetValue(m.ToString(), out double ov) && ov > 0)
                return ov;
            double f = TabelasFerreto.RugosidadeMm(m);
            if (f > 0)
                return f;
            return PipeMaterialExtensions.GetRoughness(m);
        }

        /// <summary>C de Hazen-Williams efetivo: override da config, depois Ferreto, depois padrão.</summary>
        public static double CoefC(ConfigDH c, PipeMaterial m)
        {
            // Same precedence as `RugosidadeMm`: a positive override, then a positive table value,
            // then the built-in C for the material.
            if (c != null && c.CoefCPorMaterial != null
                && c.CoefCPorMaterial.TryGetValue(m.ToString(), out double ov) && ov > 0)
                return ov;
            double f = TabelasFerreto.CoefHazenWilliams(m);
            if (f > 0)
                return f;
            return PipeMaterialExtensions.GetHazenWilliamsC(m);
        }
    }
}
