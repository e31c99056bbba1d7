/*
 * Keeps compressed snapshots of a saved project file in a `_Artemis_Versoes` folder next to it,
 * plus a manifest of commits, branch heads and the current branch. Commit saves the document,
 * gzips the file into `<id>.rvt.gz`, appends a commit whose parent is the old Head, then moves
 * Head and the current branch's pointer. Checkout can first gzip the current file as a backup,
 * then decompresses the chosen snapshot over the document's path and moves Head. The branch
 * operations only edit the manifest. Every public operation reads the manifest from disk and
 * rewrites it, so no state is kept in memory between calls. The manifest is a hand-written JSON
 * layout that `_ParseJson` reads back by position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace ProdutividadeArtemis.Versoes
{
    // ════════════════════════════════════════════════════════════════════
    //                    🌿 VERSÕES — Backup versionado
    // ════════════════════════════════════════════════════════════════════
    //  Cada commit é um snapshot do .rvt em uma pasta ao lado do
    //  arquivo: <pasta>\_Artemis_Versoes\manifest.json + .rvt.gz por commit.
    // ════════════════════════════════════════════════════════════════════

    public class Commit
    {
        /// <summary>
        /// Fourteen digits of local time (yyyyMMddHHmmss) followed by six characters from A–Z/0–9.
        /// The same string is the base name of the snapshot file, which CheckoutCommit and
        /// DeletarCommit rebuild as Id + ".rvt.gz".
        /// </summary>
        public string Id;             // timestamp + 6 chars aleatórios
        public string Descricao;
        public DateTime Data;
        /// <summary>
        /// Copied from Manifest.Head when the commit is made. After a checkout to an older commit,
        /// the next commit therefore branches off from that one.
        /// </summary>
        public string ParentId;       // commit anterior (null se root)
        public long TamanhoBytes;
        /// <summary>
        /// Copied from BranchAtual at commit time, and CheckoutCommit restores BranchAtual from it.
        /// </summary>
        public string Branch;         // "main" por padrão
    }

    public class Manifest
    {
        /// <summary>
        /// Set by both Commit and CheckoutCommit, but CheckoutCommit and TrocarBranch leave
        /// Branches unchanged. Head can therefore differ from Branches[BranchAtual]. It is null in
        /// a fresh manifest.
        /// </summary>
        public string Head;           // último commit da branch atual
        public string BranchAtual = "main";
        /// <summary>
        /// A null value means a branch that has no commit yet. Keys use the default ordinal,
        /// case-sensitive comparer.
        /// </summary>
        public Dictionary<string, string> Branches = new Dictionary<string, string>(); // nome → head
        public List<Commit> Commits = new List<Commit>();
    }

    public static class VersoesAction
    {
        public const string NOME_PASTA = "_Artemis_Versoes";

        // ════════ Verificar se doc está salvo em disco ════════
        public static bool DocEstaSalvoEmDisco(Document doc)
        {
            // Returns false for a null document, a family document, a never-saved document (empty
            // PathName) or a path that no longer exists on disk. Any exception from reading these
            // also gives false.
            try { return doc != null && !doc.IsFamilyDocument && !string.IsNullOrEmpty(doc.PathName) && File.Exists(doc.PathName); }
            catch { return false; }
        }

        // ════════ Pasta de versões ════════
        public static string PastaVersoes(Document doc)
        {
            // Throwing here stops every public operation on an unsaved document; only
            // TamanhoPastaBytes catches it and turns it into 0.
            if (!DocEstaSalvoEmDisco(doc))
                throw new InvalidOperationException("O documento precisa estar salvo em disco para usar Versoes.");
            string dirDoc = Path.GetDirectoryName(doc.PathName);
            return Path.Combine(dirDoc, NOME_PASTA);
        }

        // ════════ Ler manifest ════════
        public static Manifest LerManifest(string pasta)
        {
            string arq = Path.Combine(pasta, "manifest.json");
            // With no manifest yet, Head is null and "main" maps to null, so the first Commit
            // becomes a root with ParentId null.
            if (!File.Exists(arq))
                return new Manifest { BranchAtual = "main", Branches = new Dictionary<string, string> { { "main", null } } };
            // Errors while reading the file propagate to the caller. Parse errors never reach this
            // point, because `_ParseJson` swallows them and returns a partial manifest.
            try
            {
                string txt = File.ReadAllText(arq);
                return _ParseJson(txt);
            }
            catch { throw; }
        }

        // ════════ Salvar manifest ════════
        public static void SalvarManifest(string pasta, Manifest m)
        {
            Directory.CreateDirectory(pasta);
            string json = _ToJson(m);
            File.WriteAllText(Path.Combine(pasta, "manifest.json"), json, Encoding.UTF8);
        }

        // ════════ Commit — cria snapshot compactado ════════
        public static Commit Commit(Document doc, string descricao)
        {
            if (!DocEstaSalvoEmDisco(doc))
                throw new InvalidOperationException("O documento precisa estar salvo em disco antes.");

            // Faz save antes de snapshotar (garante que disco tem versão atual)
            try { doc.Save(); } catch { /* doc pode ter pendências; segue */ }

            string pasta = PastaVersoes(doc);
            Directory.CreateDirectory(pasta);
            Manifest m = LerManifest(pasta);

            // Id: timestamp + 6 chars aleatórios
            string idHex = DateTime.Now.ToString("yyyyMMddHHmmss") + _GerarHashCurto();
            // Errors from doc.Save above are ignored, so the snapshot holds whatever is currently
            // on disk.
            string nomeArq = idHex + ".rvt.gz";
            string caminhoSnap = Path.Combine(pasta, nomeArq);

            // Compacta o .rvt
            long tamanho = 0;
            using (var fileIn = File.OpenRead(doc.PathName))
            using (var fileOut = File.Create(caminhoSnap))
            using (var gz = new GZipStream(fileOut, CompressionLevel.Optimal))
                fileIn.CopyTo(gz);

            // The using block has already disposed the GZipStream by this point, so the gzip
            // trailer is flushed before the size is read. TamanhoBytes is the compressed size, not
            // the size of the .rvt.
            tamanho = new FileInfo(caminhoSnap).Length;

            var commit = new Commit
            {
                Id = idHex,
                Descricao = descricao ?? "",
                Data = DateTime.Now,
                ParentId = m.Head,
                TamanhoBytes = tamanho,
                Branch = m.BranchAtual ?? "main"
            };

            // Head and the current branch's pointer advance together. A null BranchAtual is
            // treated as "main" both here and in Commit.Branch.
            m.Commits.Add(commit);
            m.Head = idHex;
            if (m.Branches == null) m.Branches = new Dictionary<string, string>();
            m.Branches[m.BranchAtual ?? "main"] = idHex;
            // The manifest is written last, so an exception during compression leaves the manifest
            // as it was.
            SalvarManifest(pasta, m);
            return commit;
        }

        // ════════ Checkout — restaura versão antiga ════════
        public static string CheckoutCommit(Document doc, string commitId, bool criarBackupAntes = true)
        {
            string pasta = PastaVersoes(doc);
            string nomeArq = commitId + ".rvt.gz";
            string caminhoSnap = Path.Combine(pasta, nomeArq);
            // Only the presence of the file is checked. commitId is not looked up in the manifest
            // at this step.
            if (!File.Exists(caminhoSnap))
                throw new FileNotFoundException("Snapshot nao encontrado: " + caminhoSnap);

            // The snapshot is written over this path with File.Create, which truncates the file.
            // The document already open in Revit is not reloaded here, and the path is returned to
            // the caller.
            string caminhoAtual = doc.PathName;

            // 1) Backup do estado atual (pré-checkout)
            if (criarBackupAntes && File.Exists(caminhoAtual))
            {
                // The backup is not added to the manifest, and two checkouts within the same
                // second overwrite the same backup file. Passing its name without ".rvt.gz" as
                // commitId would restore it, leaving BranchAtual unchanged because no Commit
                // matches.
                string backupId = "PRE_CHECKOUT_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".rvt.gz";
                string caminhoBackup = Path.Combine(pasta, backupId);
                using (var fileIn = File.OpenRead(caminhoAtual))
                using (var fileOut = File.Create(caminhoBackup))
                using (var gz = new GZipStream(fileOut, CompressionLevel.Optimal))
                    fileIn.CopyTo(gz);
            }

            // 2) Descompacta o snapshot escolhido sobre o atual
            using (var fileIn = File.OpenRead(caminhoSnap))
            using (var gz = new GZipStream(fileIn, CompressionMode.Decompress))
            using (var fileOut = File.Create(caminhoAtual))
                gz.CopyTo(fileOut);

            // 3) Atualiza manifest: HEAD aponta pro commit escolhido
            Manifest m = LerManifest(pasta);
            // Head moves but Branches keeps the branch's latest commit. The next Commit then uses
            // this Head as parent and overwrites that branch's pointer.
            m.Head = commitId;
            // Volta para a branch do commit escolhido
            var cm = m.Commits.FirstOrDefault(x => x.Id == commitId);
            // If the id is not in the manifest, BranchAtual is left unchanged.
            if (cm != null) m.BranchAtual = cm.Branch ?? "main";
            SalvarManifest(pasta, m);

            return caminhoAtual;
        }

        // ════════ Branch ════════
        public static void CriarBranch(Document doc, string nomeBranch)
        {
            if (string.IsNullOrWhiteSpace(nomeBranch))
                throw new ArgumentException("Nome de branch invalido.");
            string pasta = PastaVersoes(doc);
            Directory.CreateDirectory(pasta);
            Manifest m = LerManifest(pasta);
            if (m.Branches == null) m.Branches = new Dictionary<string, string>();
            if (m.Branches.ContainsKey(nomeBranch))
                throw new InvalidOperationException("Branch ja existe: " + nomeBranch);
            // The new branch starts at the current Head (null if there are no commits) and becomes
            // the current branch. The name comparison is case-sensitive, so "Teste" and "teste"
            // are separate branches.
            m.Branches[nomeBranch] = m.Head;
            m.BranchAtual = nomeBranch;
            SalvarManifest(pasta, m);
        }

        /// <summary>
        /// Changes only BranchAtual. Head and the .rvt on disk are untouched, so the next commit's
        /// parent is still the old Head.
        /// </summary>
        public static void TrocarBranch(Document doc, string nomeBranch)
        {
            string pasta = PastaVersoes(doc);
            Manifest m = LerManifest(pasta);
            if (!m.Branches.ContainsKey(nomeBranch))
                throw new InvalidOperationException("Branch nao existe: " + nomeBranch);
            m.BranchAtual = nomeBranch;
            SalvarManifest(pasta, m);
        }

        // ════════ Deletar commit (cuidado!) ════════
        public static bool DeletarCommit(Document doc, string commitId)
        {
            string pasta = PastaVersoes(doc);
            Manifest m = LerManifest(pasta);
            var cm = m.Commits.FirstOrDefault(x => x.Id == commitId);
            if (cm == null) return false;
            // Returns false for an unknown id, but throws when asked to delete HEAD.
            if (m.Head == commitId) throw new InvalidOperationException("Nao pode deletar o commit atual (HEAD).");
            // Failures deleting the snapshot file are ignored. The commit is still removed from
            // the manifest below.
            try
            {
                string arq = Path.Combine(pasta, commitId + ".rvt.gz");
                if (File.Exists(arq)) File.Delete(arq);
            }
            catch { }
            // After removal, each branch whose head was this commit is moved back to its parent,
            // or to null if the commit was a root.
            m.Commits.Remove(cm);
            // Atualiza branches que apontavam pra esse commit
            foreach (var b in m.Branches.Keys.ToList())
                if (m.Branches[b] == commitId)
                    m.Branches[b] = cm.ParentId;
            SalvarManifest(pasta, m);
            return true;
        }

        public static bool DeletarBranch(Document doc, string nomeBranch)
        {
            // "main" can never be deleted. Deleting the current branch falls back to "main". The
            // branch's commits stay in Commits and their snapshots stay on disk.
            if (nomeBranch == "main") return false; // não pode deletar main
            string pasta = PastaVersoes(doc);
            Manifest m = LerManifest(pasta);
            if (!m.Branches.ContainsKey(nomeBranch)) return false;
            if (m.BranchAtual == nomeBranch) m.BranchAtual = "main";
            m.Branches.Remove(nomeBranch);
            SalvarManifest(pasta, m);
            return true;
        }

        // ════════ Tamanho total da pasta ════════
        public static long TamanhoPastaBytes(Document doc)
        {
            // Returns 0 for an unsaved document, a missing folder or any I/O error. The total
            // includes the manifest and PRE_CHECKOUT backups, not only commit snapshots.
            try
            {
                string pasta = PastaVersoes(doc);
                if (!Directory.Exists(pasta)) return 0;
                return Directory.GetFiles(pasta, "*", SearchOption.AllDirectories)
                    .Sum(f => new FileInfo(f).Length);
            }
            catch { return 0; }
        }

        // ════════ Helpers ════════

        private static string _GerarHashCurto()
        {
            // 6 chars alfanumerico
            var rnd = new Random();
            // Six draws from 36 characters give 36^6 = 2,176,782,336 suffixes. Ids can only
            // collide when two commits share the same second of the timestamp prefix.
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var sb = new StringBuilder();
            for (int i = 0; i < 6; i++) sb.Append(chars[rnd.Next(chars.Length)]);
            return sb.ToString();
        }

        // Serialização manual simples (para não depender de Newtonsoft ou similar)
        private static string _ToJson(Manifest m)
        {
            // The keys are written in a fixed order: head, branchAtual, branches, then commits
            // with one object per line. `_ParseJson` finds each section in that order.
            var sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"head\": "); _JsonStr(sb, m.Head); sb.Append(",\n");
            sb.Append("  \"branchAtual\": "); _JsonStr(sb, m.BranchAtual); sb.Append(",\n");
            sb.Append("  \"branches\": {");
            bool first = true;
            foreach (var kv in m.Branches ?? new Dictionary<string, string>())
            {
                if (!first) sb.Append(",");
                sb.Append("\n    "); _JsonStr(sb, kv.Key); sb.Append(": "); _JsonStr(sb, kv.Value);
                first = false;
            }
            sb.Append("\n  },\n");
            sb.Append("  \"commits\": [");
            first = true;
            foreach (var c in m.Commits ?? new List<Commit>())
            {
                if (!first) sb.Append(",");
                sb.Append("\n    { ");
                sb.Append("\"id\": "); _JsonStr(sb, c.Id); sb.Append(", ");
                sb.Append("\"descricao\": "); _JsonStr(sb, c.Descricao); sb.Append(", ");
                // Read back with DateTime.TryParse, where a value that fails to parse becomes
                // default(DateTime).
                sb.Append("\"data\": "); _JsonStr(sb, c.Data.ToString("yyyy-MM-dd HH:mm:ss")); sb.Append(", ");
                sb.Append("\"parentId\": "); _JsonStr(sb, c.ParentId); sb.Append(", ");
                // Written as a bare number, without quotes.
                sb.Append("\"tamanhoBytes\": "); sb.Append(c.TamanhoBytes); sb.Append(", ");
                sb.Append("\"branch\": "); _JsonStr(sb, c.Branch);
                sb.Append(" }");
                first = false;
            }
            sb.Append("\n  ]\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        /// <summary>
        /// A null value is written as the literal null, unquoted, which `_LerValor` and
        /// `_LerStrCampo` treat as null. Control characters other than CR, LF and tab are copied as
        /// they are.
        /// </summary>
        private static void _JsonStr(StringBuilder sb, string s)
        {
            if (s == null) { sb.Append("null"); return; }
            sb.Append("\"");
            foreach (char c in s)
            {
                // Only backslash, quote, CR, LF and tab are escaped. _ParseJson removes these
                // escapes when reading.
                if (c == '\\' || c == '"') { sb.Append('\\'); sb.Append(c); }
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else sb.Append(c);
            }
            sb.Append("\"");
        }

        // Parser super simples — assume o JSON que apenas escrevemos
        private static Manifest _ParseJson(string txt)
        {
            var m = new Manifest();
            try
            {
                int idx = 0;
                // idx advances past each value that is read, so "branchAtual" is searched only
                // after "head".
                m.Head = _LerStrCampo(txt, "\"head\":", ref idx);
                m.BranchAtual = _LerStrCampo(txt, "\"branchAtual\":", ref idx);
                // Branches
                int ibr = txt.IndexOf("\"branches\":", idx);
                // The branches block runs from the first '{' after the key to the first '}' after
                // that brace.
                int ibr0 = txt.IndexOf("{", ibr);
                int ibr1 = txt.IndexOf("}", ibr0);
                string branchesTxt = txt.Substring(ibr0 + 1, ibr1 - ibr0 - 1);
                foreach (var par in _DividirForaDeAspas(branchesTxt))
                {
                    string p = par.Trim();
                    if (string.IsNullOrEmpty(p)) continue;
                    int icol = p.IndexOf(':');
                    if (icol < 0) continue;
                    string k = _LerValor(p.Substring(0, icol).Trim());
                    string v = p.Substring(icol + 1).Trim();
                    // An unquoted null maps the branch to null. Quoted keys and values are
                    // unescaped by `_LerValor`.
                    if (v == "null") m.Branches[k] = null;
                    else m.Branches[k] = _LerValor(v);
                }
                // Commits
                int ic = txt.IndexOf("\"commits\":", ibr1);
                int ic0 = txt.IndexOf("[", ic);
                // The commits array ends at the last ']' in the whole text.
                int ic1 = txt.LastIndexOf("]");
                string commitsTxt = txt.Substring(ic0 + 1, ic1 - ic0 - 1);
                // Commits are separated by "}," as `_ToJson` writes them. The surrounding braces
                // are then trimmed off each piece.
                foreach (var item in commitsTxt.Split(new[] { "}," }, StringSplitOptions.None))
                {
                    string it = item.Trim().TrimStart('{').TrimEnd('}').Trim();
                    if (string.IsNullOrEmpty(it)) continue;
                    var c = new Commit();
                    foreach (var par in _DividirForaDeAspas(it))
                    {
                        int col = par.IndexOf(':');
                        if (col < 0) continue;
                        string k = par.Substring(0, col).Trim().Trim('"');
                        // `_LerValor` removes the quotes from strings. The literal null stays as
                        // the text "null", which the cases below map per field.
                        string v = _LerValor(par.Substring(col + 1).Trim());
                        switch (k)
                        {
                            case "id": c.Id = v == "null" ? null : v; break;
                            case "descricao": c.Descricao = v == "null" ? "" : v; break;
                            case "data": DateTime.TryParse(v, out DateTime dd); c.Data = dd; break;
                            case "parentId": c.ParentId = v == "null" ? null : v; break;
                            case "tamanhoBytes": long.TryParse(v, out long tt); c.TamanhoBytes = tt; break;
                            case "branch": c.Branch = v == "null" ? "main" : v; break;
                        }
                    }
                    // An entry without an Id is dropped.
                    if (!string.IsNullOrEmpty(c.Id)) m.Commits.Add(c);
                }
            }
            catch { }
            // If parsing throws partway, the fields parsed so far are returned. A later
            // SalvarManifest rewrites the file from this partial state.
            return m;
        }

        /// <summary>
        /// Splits on commas outside quotes. For example, `"a": "x,y", "b": null` gives `"a": "x,y"`
        /// and ` "b": null`. An escaped character inside quotes is copied together with its
        /// backslash, so `\"` does not end the quoted span.
        /// </summary>
        private static List<string> _DividirForaDeAspas(string s)
        {
            var partes = new List<string>();
            var sb = new StringBuilder();
            bool emAspas = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (emAspas && c == '\\' && i + 1 < s.Length) { sb.Append(c); sb.Append(s[++i]); continue; }
                if (c == '"') emAspas = !emAspas;
                if (c == ',' && !emAspas) { partes.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(c);
            }
            partes.Add(sb.ToString());
            return partes;
        }

        /// <summary>
        /// Text that is not quoted comes back unchanged, such as null or 1234. For a quoted value,
        /// the quotes are dropped, `\n`, `\r` and `\t` become control characters, and any other
        /// escape yields the next character, so `"a\"b"` becomes a"b.
        /// </summary>
        private static string _LerValor(string v)
        {
            if (v.Length < 2 || v[0] != '"' || v[v.Length - 1] != '"') return v;
            var sb = new StringBuilder();
            for (int i = 1; i < v.Length - 1; i++)
            {
                char c = v[i];
                if (c == '\\' && i + 1 < v.Length - 1)
                {
                    char n = v[++i];
                    if (n == 'n') sb.Append('\n');
                    else if (n == 'r') sb.Append('\r');
                    else if (n == 't') sb.Append('\t');
                    else sb.Append(n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the unescaped string after the key and sets idxStart past it. It returns null,
        /// leaving idxStart unchanged, when the key is missing.
        /// </summary>
        private static string _LerStrCampo(string txt, string chave, ref int idxStart)
        {
            int i = txt.IndexOf(chave, idxStart);
            if (i < 0) return null;
            int v0 = i + chave.Length;
            // skip whitespace and opening "
            int q1 = txt.IndexOf("\"", v0);
            // A comma before the next quote means the value is unquoted. For example, `"head":
            // null,` returns null and sets idxStart to that comma.
            int virgula = txt.IndexOf(",", v0);
            // se vem null
            if (q1 < 0 || (virgula >= 0 && virgula < q1))
            {
                idxStart = virgula > 0 ? virgula : v0;
                return null;
            }
            // The closing quote is the first one not escaped by a backslash; escapes are removed.
            int q2 = q1 + 1;
            while (q2 < txt.Length && txt[q2] != '"') q2 += txt[q2] == '\\' ? 2 : 1;
            // Resumes after the closing quote, so the next field is searched from there.
            idxStart = q2 + 1;
            return _LerValor(txt.Substring(q1, q2 - q1 + 1));
        }
    }
}
