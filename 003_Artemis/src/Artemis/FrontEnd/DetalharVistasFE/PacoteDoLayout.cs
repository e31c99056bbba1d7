/*
 * Reads layouts stored either as a plain cfg file or as a ZIP package with the .artemis or .zip
 * extension. It returns the cfg lines, a map of the family RFA entries inside a package, and the
 * extraction of a single named entry. It also builds a CamadaLayout for the screen, reporting
 * errors through an out string. _Profundidade counts path separators so entries can be ranked by
 * folder depth. FamiliaAPreparar is a plain holder of string fields with no logic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    public static class PacoteDoLayout
    {
        public static bool EhPacote(string arquivo)
        {
            // Only the extension is checked, case-insensitively, and a null path yields false.
            string ext = (Path.GetExtension(arquivo ?? "") ?? "").ToLowerInvariant();
            return ext == ".artemis" || ext == ".zip";
        }

        // Linhas do preferencias.cfg que comandam o detalhamento: o do cfg puro, ou,
        // num pacote, a .cfg mais rasa de dentro dele (empate: a menor pelo nome).
        public static string[] LerLinhasCfg(string arquivo)
        {
            if (string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo))
                throw new FileNotFoundException("O arquivo do layout nao existe mais.", arquivo);
            if (!EhPacote(arquivo)) return CfgTexto.LerLinhas(arquivo);
            // The temp file gets a unique name so parallel reads do not collide. It is deleted in
            // finally even on failure, and deletion errors are ignored.
            string tmp = Path.Combine(Path.GetTempPath(), "Artemis_dvcamada_" + Guid.NewGuid().ToString("N") + ".cfg");
            try
            {
                using (ZipArchive arq = ZipFile.OpenRead(arquivo))
                {
                    ZipArchiveEntry cfg = null;
                    // Example: "preferencias.cfg" (depth 0) beats "a/x.cfg" (depth 1), and of
                    // "b.cfg" and "a.cfg", both at the root, "a.cfg" wins by ordinal comparison.
                    foreach (ZipArchiveEntry e in arq.Entries)
                        if (e.FullName.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)
                            && (cfg == null
                                || _Profundidade(e.FullName) < _Profundidade(cfg.FullName)
                                || (_Profundidade(e.FullName) == _Profundidade(cfg.FullName) && string.CompareOrdinal(e.FullName, cfg.FullName) < 0)))
                            cfg = e;
                    if (cfg == null) throw new FileNotFoundException("Pacote nao contem preferencias.cfg.");
                    cfg.ExtractToFile(tmp, true);
                }
                // The lines are read after the archive is disposed, from the extracted copy.
                return CfgTexto.LerLinhas(tmp);
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        // RFAs do pacote, indexadas pelo nome da família: só as da raiz ou de
        // familias/; a entrada de familias/ tem preferência.
        public static Dictionary<string, string> RfasNoPacote(string arquivo)
        {
            Dictionary<string, string> nomes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A non-package or missing file yields an empty map rather than an exception.
            if (!EhPacote(arquivo) || !File.Exists(arquivo)) return nomes;
            try
            {
                using (ZipArchive arq = ZipFile.OpenRead(arquivo))
                {
                    foreach (ZipArchiveEntry e in arq.Entries)
                    {
                        if (!e.FullName.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase)) continue;
                        int prof = _Profundidade(e.FullName);
                        bool residente = e.FullName.StartsWith("familias/", StringComparison.OrdinalIgnoreCase)
                            || e.FullName.StartsWith("familias\\", StringComparison.OrdinalIgnoreCase);
                        // Keeps root entries and entries directly inside familias;
                        // "familias/sub/x.rfa" (depth 2) and "outra/x.rfa" are skipped.
                        if (prof > 0 && !(prof == 1 && residente)) continue;
                        string fam = Path.GetFileNameWithoutExtension(e.Name);
                        // A root entry fills the key only if it is absent, while a familias entry
                        // always overwrites. Keys ignore case, so "Porta" and "porta" collide.
                        if (!nomes.ContainsKey(fam) || residente) nomes[fam] = e.FullName;
                    }
                }
            }
            catch { nomes.Clear(); }
            return nomes;
        }

        // Extrai uma entrada do pacote pelo nome exato dentro do ZIP.
        public static void ExtrairEntrada(string arquivo, string entrada, string destino)
        {
            using (ZipArchive arq = ZipFile.OpenRead(arquivo))
            {
                // The lookup uses the exact entry name, including its separators.
                ZipArchiveEntry en = arq.GetEntry(entrada);
                if (en == null) throw new FileNotFoundException("Entrada ausente no pacote: " + entrada);
                en.ExtractToFile(destino, true);
            }
        }

        // Lê o layout para a tela. Erro de leitura não vira layout vazio: volta null
        // e a mensagem em erro.
        public static CamadaLayout LerParaTela(LayoutDaVista layout, out string erro)
        {
            erro = null;
            try
            {
                CamadaLayout c = MesclaLayout.MontarCamada(LerLinhasCfg(layout.Arquivo), layout.ChavesMarcadas, null);
                // A file with zero recognized keys is reported as an error instead of being shown
                // as an empty layout.
                if (c.ChavesNoArquivo == 0) { erro = "sem chaves do RaltaTix"; return null; }
                return c;
            }
            catch (Exception e) { erro = e.Message; return null; }
        }

        // Observação de interface: "o layout desliga o nível em: peça, acessório" ou
        // null quando nada foi desligado (ou não há camada).
        public static string NotaNivel(CamadaLayout camada)
        {
            if (camada == null) return null;
            List<string> desl = new List<string>();
            // Only levels set to false are listed; "peca" and "acessorio" are shown with accents,
            // and other keys appear as they are.
            foreach (KeyValuePair<string, bool> np in camada.NivelNoMotor)
                if (!np.Value) desl.Add(np.Key == "peca" ? "peça" : (np.Key == "acessorio" ? "acessório" : np.Key));
            if (desl.Count == 0) return null;
            return "o layout desliga o nível em: " + string.Join(", ", desl.ToArray());
        }

        static int _Profundidade(string entrada)
        {
            int n = 0;
            string s = entrada ?? "";
            // Both '/' and '\\' count, so "familias/x.rfa" has depth 1 and "x.rfa" has depth 0.
            for (int i = 0; i < s.Length; i++) if (s[i] == '/' || s[i] == '\\') n++;
            return n;
        }
    }

    public sealed class FamiliaAPreparar
    {
        public string Nome;
        public string Origem;
        public string Pacote;
        public string Entrada;
        public string Caminho;
        public string Layout;
        public string Chave;
    }
}
