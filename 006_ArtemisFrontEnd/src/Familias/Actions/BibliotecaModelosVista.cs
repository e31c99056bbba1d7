using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Arquivos .rvt de modelos de vista: o cofre do usuário por versão do Revit e o "derivado do
    /// host", a cópia de um arquivo de versão anterior já atualizada por este Revit, publicada ao lado
    /// dele com o ano do host no nome para que a próxima leitura não o atualize de novo.
    /// </summary>
    public static class BibliotecaModelosVista
    {
        /// <summary>Derivado gravado num arquivo temporário, à espera de ser publicado.</summary>
        public sealed class DerivadoPendente
        {
            public string Temporario;
            public string Destino;
        }

        /// <summary>Cofre do usuário para o Revit do documento (o legado quando a versão é desconhecida).</summary>
        public static string ArquivoDoUsuario(Document doc)
        {
            int ano = VersaoArquivoRevit.VersaoHost(doc);
            return ano > 0 ? PersistirSidecarTemplates.CaminhoDaVersao(ano) : PersistirSidecarTemplates.CaminhoLegado;
        }

        /// <summary>
        /// Se a origem é de um Revit anterior ao do destino, grava-a (já atualizada) num temporário e
        /// devolve o derivado a publicar em <paramref name="destino"/>; senão null.
        /// </summary>
        public static DerivadoPendente PrepararDerivadoDoHost(Document docOrigem, string caminhoOrigem, Document docDestino,
                                                              out string destino, List<string> mensagens)
        {
            destino = null;
            int host = VersaoArquivoRevit.VersaoHost(docDestino);
            int? anoArquivo = VersaoArquivoRevit.LerVersaoArquivo(caminhoOrigem);
            if (host <= 0 || !anoArquivo.HasValue || anoArquivo.Value >= host) return null;
            string nome = Path.GetFileNameWithoutExtension(caminhoOrigem);
            string nomeHost = Regex.IsMatch(nome, @"20\d\d$") ? nome.Substring(0, nome.Length - 4) + host : nome + " " + host;
            destino = Path.Combine(Path.GetDirectoryName(caminhoOrigem) ?? "", nomeHost + ".rvt");
            if (File.Exists(destino)) { destino = null; return null; }
            try
            {
                string tmp = Path.Combine(Path.GetTempPath(), "artemis_derivado_" + Guid.NewGuid().ToString("N") + ".rvt");
                docOrigem.SaveAs(tmp, new SaveAsOptions { OverwriteExistingFile = true, Compact = true });
                return new DerivadoPendente { Temporario = tmp, Destino = destino };
            }
            catch (Exception ex)
            {
                mensagens?.Add("derivado " + anoArquivo + "->" + host + " nao gravado: " + ex.Message);
                return null;
            }
        }

        /// <summary>Copia o derivado para o destino (sem sobrescrever) e apaga o temporário.</summary>
        public static void PublicarDerivado(DerivadoPendente derivado, List<string> mensagens)
        {
            try
            {
                if (!File.Exists(derivado.Destino)) File.Copy(derivado.Temporario, derivado.Destino);
                mensagens?.Add("derivado publicado: " + Path.GetFileName(derivado.Destino));
            }
            catch (Exception ex) { mensagens?.Add("derivado nao publicado: " + ex.Message); }
            finally { try { File.Delete(derivado.Temporario); } catch { } }
        }

        /// <summary>O que a última Semear fez (ou por que não fez).</summary>
        public static string UltimoRelatorioSemear { get; private set; }

        /// <summary>
        /// Semeia %APPDATA%\Artemis\Modelos com os cofres do usuário (modelos_de_vista_&lt;ano&gt;.rvt):
        /// cada um vira "Modelos de Vista - ARTEMIS &lt;ano&gt;.rvt" quando ali falta ou é mais velho.
        /// </summary>
        public static void Semear(Document doc)
        {
            var feitos = new List<string>();
            try
            {
                string cofre = Path.GetDirectoryName(PersistirSidecarTemplates.CaminhoLegado);
                string modelos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "Modelos");
                if (!Directory.Exists(cofre)) { UltimoRelatorioSemear = "sem cofre"; return; }
                foreach (string p in Directory.GetFiles(cofre, "modelos_de_vista_*.rvt"))
                {
                    string ano = Path.GetFileNameWithoutExtension(p).Substring("modelos_de_vista_".Length);
                    if (!Regex.IsMatch(ano, @"^20\d\d$") || !FonteValida(p)) continue;
                    string destino = Path.Combine(modelos, "Modelos de Vista - ARTEMIS " + ano + ".rvt");
                    if (File.Exists(destino) && File.GetLastWriteTimeUtc(destino) >= File.GetLastWriteTimeUtc(p)) continue;
                    Directory.CreateDirectory(modelos);
                    File.Copy(p, destino, true);
                    feitos.Add(ano);
                }
                UltimoRelatorioSemear = feitos.Count == 0 ? null : "semeado(s) " + string.Join(", ", feitos);
            }
            catch (Exception ex) { UltimoRelatorioSemear = "semear FALHOU: " + ex.Message; }
        }

        /// <summary>Um .rvt que existe e não está vazio.</summary>
        public static bool FonteValida(string arquivo)
        {
            try { return !string.IsNullOrEmpty(arquivo) && File.Exists(arquivo) && new FileInfo(arquivo).Length > 0; }
            catch { return false; }
        }

        /// <summary>Abre neste Revit: sem ano gravado, ou ano não maior que o do host (0 = sem teto).</summary>
        public static bool FonteValidaParaHost(string arquivo, int anoHost)
        {
            int? ano = VersaoArquivoRevit.LerVersaoArquivo(arquivo);
            return anoHost <= 0 || !ano.HasValue || ano.Value <= anoHost;
        }
    }
}
