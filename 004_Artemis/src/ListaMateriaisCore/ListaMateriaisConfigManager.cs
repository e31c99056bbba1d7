/*
 * Saves and restores ListaMateriaisConfig as a UTF-8 key=value text file in an Artemis folder
 * under roaming application data. Carregar overlays each recognised key on a fresh default
 * instance, so a missing file, unknown key or unparsable value leaves the default in place. Salvar
 * writes all settings back in the same format, and ResetarParaPadrao deletes the file so the next
 * Carregar returns defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ListaMateriaisCore
{
    public static class ListaMateriaisConfigManager
    {
        public static string GetConfigPath()
        {
            string pasta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis");
            // Runs on every path lookup, so Salvar can write on first use; it does nothing when
            // the folder already exists.
            Directory.CreateDirectory(pasta);
            return Path.Combine(pasta, "Artemis_ListaMateriais.cfg");
        }

        public static ListaMateriaisConfig Carregar()
        {
            ListaMateriaisConfig cfg = new ListaMateriaisConfig();
            string path = GetConfigPath();
            // No file yet: the property initialiser defaults are the result.
            if (!File.Exists(path)) return cfg;

            try
            {
                // Lines apply in order, so a repeated key keeps its last valid value; the '#'
                // header lines written by Salvar have no '=' and are skipped.
                foreach (string linha in File.ReadAllLines(path, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(linha)) continue;
                    if (!linha.Contains("=")) continue;
                    // Splits at the first '=' and lower-cases the trimmed key, so ' ModoTubos =
                    // Barras' matches the case 'modotubos'.
                    int i = linha.IndexOf('=');
                    string chave = linha.Substring(0, i).Trim().ToLowerInvariant();
                    string valor = linha.Substring(i + 1).Trim();

                    switch (chave)
                    {
                        case "modotubos":
                            ModoTubos tmp;
                            // Enum names match ignoring case; a failed parse keeps Ambos.
                            if (Enum.TryParse(valor, true, out tmp)) cfg.ModoTubos = tmp;
                            break;

                        case "tamanhobarra":
                            double tb;
                            // The invariant culture with NumberStyles.Any treats ',' as a group
                            // separator: '6.5' gives 6.5, but '6,5' gives 65 and fails the 24
                            // limit, as do 0 and negatives.
                            if (double.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out tb) && tb > 0 && tb <= 24)
                                cfg.TamanhoBarra = tb;
                            break;

                        case "modosecoes":
                            ModoSecoes ms;
                            if (Enum.TryParse(valor, true, out ms)) cfg.ModoSecoes = ms;
                            break;

                        case "modolayoutpavimentos":
                            ModoLayoutPavimentos ml;
                            if (Enum.TryParse(valor, true, out ml)) cfg.ModoLayoutPavimentos = ml;
                            break;

                        case "mostrarcategoria":
                            bool mc;
                            if (bool.TryParse(valor, out mc)) cfg.MostrarCategoria = mc;
                            break;

                        case "incluirvinculos":
                            bool iv;
                            if (bool.TryParse(valor, out iv)) cfg.IncluirVinculos = iv;
                            break;

                        // Accented and plain spellings of the key are both accepted; Salvar writes
                        // the plain one.
                        case "abrirapósgerar":
                        case "abriraposgerar":
                            bool aa;
                            if (bool.TryParse(valor, out aa)) cfg.AbrirAposGerar = aa;
                            break;

                        case "retratoseletivo":
                            bool rs;
                            if (bool.TryParse(valor, out rs)) cfg.RetratoSeletivo = rs;
                            break;

                        case "conferenciasemtravar":
                            bool cs;
                            if (bool.TryParse(valor, out cs)) cfg.ConferenciaSemTravar = cs;
                            break;

                        case "vinculosselecionados":
                            // The list is replaced, not appended to: ' A.rvt | | B.ifc ' yields
                            // [A.rvt, B.ifc], and an empty value leaves it empty, which the saved
                            // header describes as all loaded links.
                            cfg.VinculosSelecionados = new List<string>();
                            foreach (string v in valor.Split('|'))
                            {
                                string t = v.Trim();
                                if (!string.IsNullOrEmpty(t)) cfg.VinculosSelecionados.Add(t);
                            }
                            break;
                    }
                }
            }
            catch { /* fallback - default */ }

            // After a failure partway through, settings parsed before it are kept and the rest
            // stay at their defaults.
            return cfg;
        }

        public static void Salvar(ListaMateriaisConfig c)
        {
            // A null config writes nothing and leaves the file untouched.
            if (c == null) return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Artemis - Lista de Materiais - Comportamento");
            sb.AppendLine("# ModoTubos: Metros | Barras | Ambos");
            sb.AppendLine("# ModoSecoes: ApenasPavimento | PavimentoComTotal | ApenasTotal");
            sb.AppendLine("# ModoLayoutPavimentos: Separado | Continuo");
            sb.AppendLine("# MostrarCategoria: true | false");
            sb.AppendLine("# IncluirVinculos: true | false  (elementos dos vinculos rvt/ifc carregados)");
            sb.AppendLine("# VinculosSelecionados: nomes separados por | (VAZIO = todos os carregados)");
            sb.AppendLine("# AbrirAposGerar: true | false  (false = so grava; util em lote)");
            sb.AppendLine("ModoTubos="  + c.ModoTubos.ToString());
            // At most two decimals in the invariant culture, so 6.125 is written '6.13' and reads
            // back the same in any locale.
            sb.AppendLine("TamanhoBarra=" + c.TamanhoBarra.ToString("0.##", CultureInfo.InvariantCulture));
            sb.AppendLine("ModoSecoes=" + c.ModoSecoes.ToString());
            sb.AppendLine("ModoLayoutPavimentos=" + c.ModoLayoutPavimentos.ToString());
            sb.AppendLine("MostrarCategoria=" + (c.MostrarCategoria ? "true" : "false"));
            sb.AppendLine("IncluirVinculos=" + (c.IncluirVinculos ? "true" : "false"));
            sb.AppendLine("VinculosSelecionados=" + (c.VinculosSelecionados == null ? "" : string.Join("|", c.VinculosSelecionados)));
            sb.AppendLine("AbrirAposGerar=" + (c.AbrirAposGerar ? "true" : "false"));
            // These two keys are written only when they differ from a new instance's value, so an
            // absent key simply loads the default.
            if (c.RetratoSeletivo != new ListaMateriaisConfig().RetratoSeletivo)
                sb.AppendLine("RetratoSeletivo=" + (c.RetratoSeletivo ? "true" : "false"));
            if (c.ConferenciaSemTravar != new ListaMateriaisConfig().ConferenciaSemTravar)
                sb.AppendLine("ConferenciaSemTravar=" + (c.ConferenciaSemTravar ? "true" : "false"));
            File.WriteAllText(GetConfigPath(), sb.ToString(), new UTF8Encoding(false));
        }

        public static void ResetarParaPadrao()
        {
            string path = GetConfigPath();
            if (File.Exists(path))
            {
                // A failed delete is ignored and the old file is still loaded next time.
                try { File.Delete(path); } catch { }
            }
        }
    }
}
