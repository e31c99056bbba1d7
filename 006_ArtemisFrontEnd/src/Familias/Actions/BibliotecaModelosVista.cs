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
    }
}
