using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Artemis.Shared;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Carregar Modelos de Vista Padrao.
    ///
    /// Copia, do arquivo "Modelos de Vista - RALTATIX.rvt", os templates com os nomes configurados
    /// que faltarem no projeto aberto. Nunca sobrescreve: se o template ja existe, fica do jeito que esta.
    /// </summary>
    public static class CarregarModelosVistaPadraoAction
    {
        /// <summary>Nome do arquivo dentro da pasta local.</summary>
        public const string ARQUIVO_PADRAO = "Modelos de Vista - RALTATIX.rvt";

        /// <summary>Pasta de DEV — ultimo recurso.</summary>
        private const string _pastaDev = @"W:\Meu Drive\Artemis\Artemis\Modelos";

        /// <summary>Quantos modelos de vista padrao foram importados na ultima execucao — para a tela mostrar no status.</summary>
        public static int UltimosImportados { get; private set; }

        /// <summary>Motivo pelo qual a ultima execucao nao importou (ou falhou).</summary>
        public static string UltimoMotivoPulo { get; private set; }

        /// <summary>
        /// Without a document the host year stays 0, so no file is skipped for being newer than
        /// this Revit session.
        /// </summary>
        public static string CaminhoArquivoPadrao()
        {
            return CaminhoArquivoPadrao(null);
        }

        /// <summary>Procura o arquivo de modelos nas pastas candidatas (%APPDATA%\Artemis\Modelos e, em ultimo caso, a pasta dev):
        /// em cada pasta, prefere o arquivo com o maior ano no nome que nao passe da versao desta sessao do Revit e, se nao houver,
        /// o arquivo com o nome padrao.</summary>
        public static string CaminhoArquivoPadrao(Document doc)
        {
            // Seeding runs before the search so that its report, read later as
            // UltimoRelatorioSemear, describes this lookup.
            BibliotecaModelosVista.Semear(null);
            int anoHost = 0;
            try
            {
                // A version number that does not parse leaves anoHost at 0, which turns off the
                // year ceiling in _MelhorPacote.
                if (doc != null) int.TryParse(doc.Application.VersionNumber, out anoHost);
            }
            catch { }
            foreach (var pasta in _PastasCandidatas())
            {
                var caminho = _MelhorPacote(pasta, anoHost);
                if (caminho != null) return caminho;
            }
            return null;
        }

        private static IEnumerable<string> _PastasCandidatas()
        {
            string appData = null;
            try
            {
                appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "Modelos");
            }
            catch { }
            // The AppData folder comes first, so the dev folder is used only when AppData has no
            // usable file.
            if (!string.IsNullOrEmpty(appData)) yield return appData;
            yield return _pastaDev;
        }

        private static string _MelhorPacote(string pasta, int anoHost)
        {
            try
            {
                if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta)) return null;
                string melhor = null;
                int melhorAno = -1;
                // The file name must end in a year, for example "Modelos de Vista - RALTATIX 2024"
                // gives 2024. With a 2025 session, a 2026 file is skipped and the highest year up
                // to 2025 wins.
                foreach (var arquivo in Directory.GetFiles(pasta, "Modelos de Vista - ARTEMIS*.rvt"))
                {
                    if (!BibliotecaModelosVista.FonteValida(arquivo) || !BibliotecaModelosVista.FonteValidaParaHost(arquivo, anoHost)) continue;
                    var m = Regex.Match(Path.GetFileNameWithoutExtension(arquivo), @"(20\d\d)\s*$");
                    if (!m.Success) continue;
                    int ano = int.Parse(m.Groups[1].Value);
                    // A year of 0 for the host means no ceiling, and then the highest year in the
                    // folder is chosen.
                    if (anoHost > 0 && ano > anoHost) continue;
                    if (ano > melhorAno)
                    {
                        melhorAno = ano;
                        melhor = arquivo;
                    }
                }
                if (melhor != null) return melhor;
                // The fixed default name is tried only when no file with a valid year was found.
                // It also skips the FonteValida checks.
                var padrao = Path.Combine(pasta, ARQUIVO_PADRAO);
                if (File.Exists(padrao)) return padrao;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Nomes dos modelos de vista padrao: os do catalogo de disciplinas mais a lista fixa RALTATIX, sem repetir.
        /// </summary>
        public static List<string> NomesConfigurados()
        {
            var nomes = new List<string>();
            // Names are trimmed and deduplicated without regard to case, so catalog and fixed-list
            // entries that differ only in case count once.
            void Add(string s)
            {
                if (string.IsNullOrWhiteSpace(s)) return;
                s = s.Trim();
                if (!nomes.Contains(s, StringComparer.OrdinalIgnoreCase)) nomes.Add(s);
            }
            // Catalogo (DisciplinasVista.Todas().Template): todas as disciplinas x tipos de modelo.
            try
            {
                // If the catalog throws, the names added before the failure are kept and the fixed
                // list still follows, so the result is never empty.
                foreach (var d in DisciplinasVista.Todas())
                    foreach (var tipo in DisciplinasVista.TIPOS_MODELO) Add(d.Template(tipo));
            }
            catch { }
            // PISO de seguranca = lista FIXA dos nomes RALTATIX. Sempre acrescentada.
            foreach (var nome in NOMES_PADRAO_RALTATIX) Add(nome);
            return nomes;
        }

        private static readonly string[] NOMES_PADRAO_RALTATIX = new[]
        {
            "RALTATIX - HID - Prancha", "RALTATIX - ESG - Prancha",
            "RALTATIX - HID - Corte", "RALTATIX - ESG - Corte",
            "RALTATIX - HID - 3D - Prancha", "RALTATIX - ESG - 3D - Prancha",
        };

        /// <summary>Nomes mantidos por ja existirem na ultima execucao / que o memo do documento nao reabriu.</summary>
        public static List<string> UltimosJaExistiam { get; private set; } = new List<string>();
        public static List<string> UltimosSemReabrir { get; private set; } = new List<string>();

        /// <summary>Memo, por documento, dos nomes que o arquivo de modelos ja mostrou nao ter.</summary>
        private static readonly MemoModelosVista _memo = new MemoModelosVista();

        /// <summary>
        /// Copia os modelos de vista padrao do arquivo de CaminhoArquivoPadrao para o projeto aberto, pulando quem ja tem esse nome
        /// e os nomes que o memo sabe faltarem no arquivo. Devolve quantos foram importados.
        /// </summary>
        public static int Execute(Document doc)
        {
            // Every diagnostic is reset before the first early return, so the screen never shows
            // values left over from an earlier run.
            UltimosJaExistiam   = new List<string>();
            UltimosImportados   = 0;
            UltimoMotivoPulo    = null;
            UltimosSemReabrir   = new List<string>();
            UltimaLinhaDiagnostico = null;

            if (doc == null) { UltimoMotivoPulo = "documento nulo"; _Log(UltimoMotivoPulo); return 0; }
            var nomes = NomesConfigurados();
            if (nomes.Count == 0) { UltimoMotivoPulo = "nenhum nome de modelo configurado"; _Log(UltimoMotivoPulo); return 0; }

            var origem = CaminhoArquivoPadrao(doc);
            string diagSemear = BibliotecaModelosVista.UltimoRelatorioSemear;
            string sufixoSemear = string.IsNullOrEmpty(diagSemear) ? "" : " | semeadura: " + diagSemear;
            if (origem == null)
            {
                UltimoMotivoPulo = "\"Modelos de Vista - RALTATIX.rvt\" nao encontrado (nem em %APPDATA%\\Artemis\\Modelos nem na pasta dev)";
                _Log(UltimoMotivoPulo + sufixoSemear); return 0;
            }

            // Arquivo salvo em versao POSTERIOR do Revit e ilegivel para esta sessao: nada e importado.
            try
            {
                // This comparison runs before any import, so a file from a newer Revit ends the
                // run with a reason instead of an exception. If the check itself throws, the
                // import still goes ahead.
                if (VersaoArquivoRevit.EhDeVersaoPosterior(origem, doc, out int anoArquivo, out int anoSessao))
                {
                    UltimoMotivoPulo = "os modelos de vista padrao foram salvos no Revit " + anoArquivo + " e este Revit e " + anoSessao + " — arquivo incompativel, nada foi importado";
                    _Log(UltimoMotivoPulo + sufixoSemear);
                    return 0;
                }
            }
            catch { }

            try
            {
                string docAtualUri = null;
                try { docAtualUri = PreparoFamilias.Identidade(doc); } catch { }
                string conteinerAtual = MemoModelosVista.AssinaturaConteiner(origem);
                var semReabrir = new List<string>();
                // Names already in the project are still requested, so that
                // ImportarTemplatesAction can report them as already existing. Only names that are
                // missing here and already known to be absent are held back.
                var pedir = _memo.NomesAPedir(docAtualUri, conteinerAtual, nomes, _NomesDeModeloNoProjeto(doc), out semReabrir);
                UltimosSemReabrir = semReabrir;
                var jaExistem = new List<string>();
                var importados = ImportarTemplatesAction.Execute(doc, origem, pedir, out jaExistem);

                // O que esta passada acabou de ouvir nao existir no arquivo fica no memo deste documento.
                var ausentesAgora = ImportarTemplatesAction.UltimosAusentesNaOrigem;
                // Registrar does nothing when the identity or the signature is null, so nothing is
                // remembered for a document without an identity.
                _memo.Registrar(docAtualUri, conteinerAtual, ausentesAgora);

                UltimosImportados = importados;
                // A null out list becomes empty, so the Count used in the message below cannot
                // throw.
                UltimosJaExistiam = jaExistem ?? new List<string>();
                string telemMemo = $"modelos de vista padrao: {importados} importado(s), {UltimosJaExistiam.Count} mantido(s) por ja existirem (origem: {origem})";
                if (ausentesAgora != null && ausentesAgora.Count > 0) telemMemo += " | ausente(s) no conteiner (lembrado(s) para este documento): " + string.Join(", ", ausentesAgora);
                if (semReabrir.Count > 0) telemMemo += " | .rvt NAO reaberto para " + semReabrir.Count + " nome(s) que este documento ja ouviu que o conteiner nao tem (memo): " + string.Join(", ", semReabrir);
                string avisoCache = ImportarTemplatesAction.UltimoAvisoCache;
                if (!string.IsNullOrEmpty(avisoCache)) telemMemo += " | cache do ano: " + avisoCache;
                _Log(telemMemo + sufixoSemear);
                return importados;
            }
            catch (Exception ex)
            {
                UltimoMotivoPulo = "falha ao importar: " + ex.Message;
                _Log(UltimoMotivoPulo + sufixoSemear); return 0;
            }
        }

        /// <summary>Ultima mensagem de uma passada (importacao ou pulo) — para o diagnostico da faixa de progresso.</summary>
        public static string UltimaLinhaDiagnostico { get; private set; }

        /// <summary>Guarda a ultima mensagem da passada em UltimaLinhaDiagnostico.</summary>
        private static void _Log(string msg)
        {
            UltimaLinhaDiagnostico = msg;
        }

        /// <summary>Nomes dos templates de vista ja existentes no projeto.</summary>
        private static HashSet<string> _NomesDeModeloNoProjeto(Document doc)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The comparison ignores case, to match the memo, which also treats template names
                // without regard to case.
                foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                    if (v != null && v.IsTemplate && !string.IsNullOrEmpty(v.Name)) set.Add(v.Name);
            } catch { }
            return set;
        }
    }
}
