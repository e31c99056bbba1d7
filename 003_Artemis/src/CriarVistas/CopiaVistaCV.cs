using System;
using System.Collections.Generic;
using System.IO;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;


namespace CriarVistas
{
    /// <summary>
    /// Configuração do "Criar Vistas" em disco.
    /// </summary>
    public sealed class CfgCopiaCV
    {
        /// <summary>
        /// Planta, MarcasUmaConsulta and VincCedoAntesCaixa start false. Every other switch starts
        /// true, and Interpretar uses the same defaults when a key is missing.
        /// </summary>
        public bool Planta;
        public bool MarcasUmaConsulta;
        public bool VincCedoAntesCaixa;
        public string Descrever()
        {
            // Prints each switch as 1 or 0 under the same key names the file uses, so the output
            // can be pasted back into preferencias.cfg.
            return "cv_etapa_log=" + (Etapa ? 1 : 0) +
                   " cv_planta_por_copia=" + (Planta ? 1 : 0) +
                   " cv_planta_regen_antes=" + (PlantaRegen ? 1 : 0) +
                   " cv_3d_por_copia=" + (TresD ? 1 : 0) +
                   " cv_3d_caixa_antes=" + (Caixa3DAntes ? 1 : 0) +
                   " cv_previa_uma_vista=" + (Previa ? 1 : 0) +
                   " cv_previa_caixa_antes=" + (PreviaCaixaAntes ? 1 : 0) +
                   " cv_marcas_uma_consulta_vista=" + (MarcasUmaConsulta ? 1 : 0) +
                   " cv_chamadas_sem_consulta_vista=" + (ChamadasSemConsulta ? 1 : 0) +
                   " cv_vinc_cedo=" + (VincCedo ? 1 : 0) +
                   " cv_vinc_cedo_antes_caixa=" + (VincCedoAntesCaixa ? 1 : 0) +
                   " (" + Origem + ")";
        }
        public bool Etapa = true;
        public bool TresD = true;
        public bool Previa = true;
        public bool PlantaRegen = true;
        /// <summary>Ligado: as chamadas do caminho inteiro usam UMA consulta de vistas
        /// em vez de varrer o documento em cada chamada.</summary>
        public bool ChamadasSemConsulta = true;
        public bool Caixa3DAntes = true;
        public bool PreviaCaixaAntes = true;
        public bool VincCedo = true;
        /// <summary>
        /// Interpretar sets this to "cfg", and LerCfg appends a marker for each forced override.
        /// </summary>
        public string Origem = "padrao"; // de onde veio o valor (diagnostico)
    }

    /// <summary>
    /// <b>C&oacute;pia de vista: configura&ccedil;&atilde;o e limpeza.</b>
    ///
    /// <para>Plantas e vistas 3D podem ser criadas como <b>c&oacute;pia de uma vista m&atilde;e</b>
    /// em vez do <c>ViewPlan.Create</c> / <c>View3D.CreateIsometric</c>. Cada etapa pode ser
    /// ligada ou desligada pelo arquivo de prefer&ecirc;ncias (<see cref="LerCfg"/>) ou
    /// for&ccedil;ada nesta execu&ccedil;&atilde;o.</para>
    /// </summary>
    public static class CopiaVistaCV
    {
        #region Configura&ccedil;&atilde;o

        public const string CHAVE_ETAPA = "cv_etapa_log";
        public const string CHAVE_PLANTA = "cv_planta_por_copia";
        public const string CHAVE_PLANTA_REGEN = "cv_planta_regen_antes";
        public const string CHAVE_3D = "cv_3d_por_copia";
        public const string CHAVE_3D_CAIXA = "cv_3d_caixa_antes";
        public const string CHAVE_PREVIA = "cv_previa_uma_vista";
        public const string CHAVE_PREVIA_CAIXA = "cv_previa_caixa_antes";
        public const string CHAVE_MARCAS = "cv_marcas_uma_consulta_vista";
        public const string CHAVE_CHAMADAS = "cv_chamadas_sem_consulta_vista";
        public const string CHAVE_VINC_CEDO = "cv_vinc_cedo";
        public const string CHAVE_VINC_CEDO_CAIXA = "cv_vinc_cedo_antes_caixa";

        /// <summary>Configura&ccedil;&atilde;o do lote.</summary>
        public static CfgCopiaCV Lote;

        /// <summary>For&ccedil;a os registros de tempo ligados ou desligados, por cima do cfg.</summary>
        public static bool? ForcarEtapa;

        /// <summary>For&ccedil;a o caminho da c&oacute;pia de planta ligado ou
        /// desligado, por cima do cfg.</summary>
        public static bool? ForcarPlanta;

        /// <summary>For&ccedil;a o caminho de c&oacute;pia de vista 3D ligado ou
        /// desligado, por cima do cfg.</summary>
        public static bool? Forcar3D;

        /// <summary>For&ccedil;a o modo "uma vista por tela", ligado ou
        /// desligado, por cima do cfg.</summary>
        public static bool? ForcarPrevia;
        public static bool? ForcarMarcas;

        /// <summary>For&ccedil;a as consultas de uma volta para todo o caminho, ligado ou
        /// desligado, por cima do cfg.</summary>
        public static bool? ForcarChamadas;
        public static bool? ForcarPlantaRegen;
        public static bool? Forcar3DCaixa;
        public static bool? ForcarPreviaCaixa;
        /// <summary>For&ccedil;a os v&iacute;nculos ocultos cedo, ligado ou desligado, por cima do cfg.</summary>
        public static bool? ForcarVincCedo;

        /// <summary>
        /// L&ecirc; a configura&ccedil;&atilde;o do disco e aplica o que foi for&ccedil;ado nesta
        /// execu&ccedil;&atilde;o.
        /// </summary>
        public static CfgCopiaCV LerCfg()
        {
            CfgCopiaCV c;
            try
            {
                var caminho = ArtemisConfig.CaminhoArquivo;
                if (!string.IsNullOrEmpty(caminho) && File.Exists(caminho))
                {
                    // Keys missing from the file keep their defaults inside Interpretar, so a
                    // partial file is accepted.
                    c = Interpretar(CfgTexto.LerLinhas(caminho));
                    c.Origem = "cfg";
                }
                else
                {
                    c = new CfgCopiaCV { Origem = "padrao (sem preferencias.cfg)" };
                }
            }
            catch (Exception ex)
            {
                // A read or parse failure never stops the batch. Defaults are used and the
                // exception text is kept in Origem.
                c = new CfgCopiaCV { Origem = "erro de leitura -> padrao: " + ex.Message };
            }

            // Forced values are applied after the file, or after the fallback defaults, so they
            // always win. VincCedoAntesCaixa has no override and only comes from the file.
            if (ForcarEtapa.HasValue)
            {
                c.Etapa = ForcarEtapa.Value;
                c.Origem += " | etapa FORCADA";
            }

            if (ForcarPlanta.HasValue)
            {
                c.Planta = ForcarPlanta.Value;
                c.Origem += " | planta FORCADA";
            }

            if (Forcar3D.HasValue)
            {
                c.TresD = Forcar3D.Value;
                c.Origem += " | 3d FORCADA";
            }

            if (ForcarPrevia.HasValue)
            {
                c.Previa = ForcarPrevia.Value;
                c.Origem += " | previa FORCADA";
            }

            if (ForcarMarcas.HasValue)
            {
                c.MarcasUmaConsulta = ForcarMarcas.Value;
                c.Origem += " | marcas FORCADA";
            }

            if (ForcarChamadas.HasValue)
            {
                c.ChamadasSemConsulta = ForcarChamadas.Value;
                c.Origem += " | chamadas FORCADA";
            }

            if (ForcarPlantaRegen.HasValue)
            {
                c.PlantaRegen = ForcarPlantaRegen.Value;
                c.Origem += " | planta_regen FORCADA";
            }

            if (Forcar3DCaixa.HasValue)
            {
                c.Caixa3DAntes = Forcar3DCaixa.Value;
                c.Origem += " | 3d_caixa FORCADA";
            }

            if (ForcarPreviaCaixa.HasValue)
            {
                c.PreviaCaixaAntes = ForcarPreviaCaixa.Value;
                c.Origem += " | previa_caixa FORCADA";
            }

            if (ForcarVincCedo.HasValue)
            {
                c.VincCedo = ForcarVincCedo.Value;
                c.Origem += " | vinc_cedo FORCADA";
            }

            return c;
        }

        public static CfgCopiaCV Interpretar(IEnumerable<string> linhas)
        {
            // Key matching ignores case, so "CV_PLANTA_POR_COPIA" and "cv_planta_por_copia" are
            // the same key.
            var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (linhas != null)
            {
                foreach (var linha in linhas)
                {
                    if (linha == null)
                    {
                        continue;
                    }

                    var t = linha.Trim();
                    // "#" marks a comment only at the start of the trimmed line. An inline "#"
                    // stays in the value: "cv_3d_por_copia=0 # x" gives "0 # x", which is not
                    // recognised, so the switch keeps its default of true.
                    if (t.Length == 0 || t.StartsWith("#"))
                    {
                        continue;
                    }

                    var i = t.IndexOf('=');
                    // Skips lines with no '=' (i = -1) and lines with an empty key (i = 0, such as
                    // "=1").
                    if (i < 1)
                    {
                        continue;
                    }

                    // If a key repeats, the last line wins. An empty value such as
                    // "cv_3d_por_copia=" falls back to the default in ValorLigado.
                    m[t.Substring(0, i).Trim()] = t.Substring(i + 1).Trim();
                }
            }

            string v;
            // The second argument false makes these three switches default off when the key is
            // missing or its value is not recognised.
            return new CfgCopiaCV
            {
                Etapa = ValorLigado(m.TryGetValue(CHAVE_ETAPA, out v) ? v : null),
                Planta = ValorLigado(m.TryGetValue(CHAVE_PLANTA, out v) ? v : null, false),
                PlantaRegen = ValorLigado(m.TryGetValue(CHAVE_PLANTA_REGEN, out v) ? v : null),
                TresD = ValorLigado(m.TryGetValue(CHAVE_3D, out v) ? v : null),
                Caixa3DAntes = ValorLigado(m.TryGetValue(CHAVE_3D_CAIXA, out v) ? v : null),
                Previa = ValorLigado(m.TryGetValue(CHAVE_PREVIA, out v) ? v : null),
                PreviaCaixaAntes = ValorLigado(m.TryGetValue(CHAVE_PREVIA_CAIXA, out v) ? v : null),
                MarcasUmaConsulta = ValorLigado(m.TryGetValue(CHAVE_MARCAS, out v) ? v : null, false),
                ChamadasSemConsulta = ValorLigado(m.TryGetValue(CHAVE_CHAMADAS, out v) ? v : null),
                VincCedo = ValorLigado(m.TryGetValue(CHAVE_VINC_CEDO, out v) ? v : null),
                VincCedoAntesCaixa = ValorLigado(m.TryGetValue(CHAVE_VINC_CEDO_CAIXA, out v) ? v : null, false),
            };
        }

        #endregion

        #region Limpeza dos ajudantes

        /// <summary>
        /// Every warning about a helper view that could not be deleted starts with this text.
        /// </summary>
        public const string PFX_VISTA_SOBROU = "Criar Vistas: vista auxiliar nao apagada - ";

        /// <summary>
        /// Apaga uma vista auxiliar criada para trabalhar. Se n&atilde;o conseguir, registra um aviso
        /// pedindo que seja apagada pelo Navegador de Projeto e devolve <c>false</c>.
        /// </summary>
        public static bool ApagarAuxiliar(Document doc, ElementId id, string papel, List<string> avisos)
        {
            // Nothing to delete counts as success, so callers can pass an id that was never
            // created.
            if (doc == null || id == null || id == ElementId.InvalidElementId)
            {
                return true;
            }

            string nome = null;
            try
            {
                var el = doc.GetElement(id);
                if (el == null)
                {
                    // A view that is already gone also counts as deleted.
                    return true;
                }

                // The name is read before deleting so the warning can name the view. If reading it
                // fails, the message falls back to the numeric id.
                nome = el.Name;
            }
            catch
            {
            }

            try
            {
                doc.Delete(id);
                return true;
            }
            catch (Exception ex)
            {
                // The warning asks the user to delete the view by hand. It goes to the caller's
                // list (when given) and to both diagnostic logs.
                var txt = PFX_VISTA_SOBROU + '"' +
                          (nome ?? "id " + ElementIdCompat.ValorId(id)) + "\" (" + papel + ") - apague-a pelo Navegador de Projeto. Detalhe: " +
                          CopiaPlantasCV._Msg(ex);
                if (avisos != null)
                {
                    avisos.Add(txt);
                }

                CopiaPlantasCV._Diag(txt);
                return false;
            }
        }

        #endregion

        #region Valores

        public static bool ValorLigado(string valor)
        {
            // With no default given, an unrecognised or missing value counts as on.
            return ValorLigado(valor, true);
        }

        public static bool ValorLigado(string valor, bool padrao)
        {
            if (valor == null)
            {
                return padrao;
            }

            // Values are trimmed and lowercased first, so " SIM " is true and "Off" is false.
            var t = valor.Trim().ToLowerInvariant();
            if (t == "0" || t == "false" || t == "nao" || t == "não" || t == "off" || t == "n")
            {
                return false;
            }

            if (t == "1" || t == "true" || t == "sim" || t == "on" || t == "s" || t == "yes" || t == "y")
            {
                return true;
            }

            // Any other text, such as "talvez" or "2", returns the default rather than failing.
            return padrao;
        }

        #endregion
    }
}
