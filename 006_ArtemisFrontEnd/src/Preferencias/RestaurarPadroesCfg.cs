using System;
using System.Collections.Generic;
using System.IO;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Preferencias
{
    /// <summary>
    /// Volta chaves do preferencias.cfg ao padrão de fábrica: a chave ausente do arquivo
    /// é lida com o valor de fábrica, então restaurar é remover as linhas dela.
    /// </summary>
    public static class RestaurarPadroesCfg
    {
        public static string CaminhoCfg { get { return ArtemisConfig.CaminhoArquivo; } }

        // Linhas de diagnóstico do último "Tudo" (o log da MainWindow as mostra).
        public static string UltimaLinhaUi { get; private set; }
        public static string UltimaLinhaExportar { get; private set; }
        public static string UltimaCopiaTagTubo { get; private set; }

        /// <summary>Texto da opção "restaurar tudo" do diálogo, com o aviso das disciplinas.</summary>
        public static string TextoTudo(string aviso)
        {
            return "Volta todas as preferências, famílias e detalhamento ao padrão de fábrica. Grava na hora."
                + (string.IsNullOrEmpty(aviso) ? "" : " " + aviso);
        }

        /// <summary>
        /// SoEstaSecao remove as linhas das chaves da seção; Tudo remove todas as linhas de chave
        /// (as das Preferências, em todasChaves, e as das Famílias e do Detalhamento) e volta o
        /// Exportar Pranchas à fábrica. Comentários ficam. Devolve quantas linhas saíram.
        /// </summary>
        public static int Aplicar(string caminho, EscolhaRestaurar escolha, HashSet<string> chaves, HashSet<string> todasChaves)
        {
            if (escolha == EscolhaRestaurar.Cancelar) return 0;
            bool tudo = escolha == EscolhaRestaurar.Tudo;
            var alvo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (chaves != null) alvo.UnionWith(chaves);
            if (todasChaves != null) alvo.UnionWith(todasChaves);
            int removidas = 0;
            if (File.Exists(caminho))
            {
                var ficam = new List<string>();
                foreach (string linha in CfgTexto.LerLinhas(caminho))
                {
                    string chave = _Chave(linha);
                    if (chave != null && (tudo || alvo.Contains(chave))) { removidas++; continue; }
                    ficam.Add(linha);
                }
                if (removidas > 0) CfgTexto.GravarLinhas(caminho, ficam);
            }
            if (tudo)
            {
                try { PadraoExportar.Cfg().RestaurarFabricaDwgUnico(); UltimaLinhaExportar = "exportar_pranchas.cfg: DWG único -> fábrica"; }
                catch (Exception ex) { UltimaLinhaExportar = "exportar_pranchas.cfg: falhou (" + ex.Message + ")"; }
            }
            return removidas;
        }

        // Chave de uma linha "chave=valor"; null para comentário, linha vazia ou sem '='.
        private static string _Chave(string linha)
        {
            if (string.IsNullOrWhiteSpace(linha) || linha.TrimStart().StartsWith("#")) return null;
            int i = linha.IndexOf('=');
            return i < 1 ? null : linha.Substring(0, i).Trim();
        }
    }
}
