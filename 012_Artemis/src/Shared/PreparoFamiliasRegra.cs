using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Artemis.Shared
{
    /// <summary>
    /// Regra pura do preparo de famílias do RaltaTix.
    ///
    /// Decide, para cada execução, se é preciso preparar de novo ou se basta conferir, monta
    /// a lista de carga e cuida das cópias guardadas na pasta própria do usuário.
    /// </summary>
    public static class PreparoFamiliasRegra
    {
        /// <summary>Janela de deduplicação da mesma ação, em ms.</summary>
        public const int JANELA_MESMA_ACAO_MS = 60000;

        public const string NOME_FAMILIA_COLUNA = "RaltaTix - Tag Coluna";
        public const string NOME_FAMILIA_COLUNA_LEGADA = "ID.COLUNA - ARTEMIS";

        public const string PREFIXO_AVISO_PROPRIA = "Família do padrão não carregada: ";
        public const string PREFIXO_AVISO_FABRICA = "Família padrão não carregada — ";

        /// <summary>Subpasta onde vão as versões substituídas de uma cópia guardada.</summary>
        public const string PASTA_ANTERIOR = "_anterior";
        /// <summary>Quantas versões anteriores do mesmo nome são mantidas.</summary>
        public const int MAX_ANTERIORES = 10;

        /// <summary>Lista de carga com o nome de cada .rfa de fabrica e a marca de "distribuida
        /// de fabrica".</summary>
        public static List<ItemCargaFamilia> ListaDeCarga(Func<string, string> lerCfg)
        {
            List<ItemCargaFamilia> l = new List<ItemCargaFamilia>();
            // as tags de coluna entram sempre, como excecao fixa
            l.Add(new ItemCargaFamilia(NOME_FAMILIA_COLUNA, NOME_FAMILIA_COLUNA + ".rfa", true));
            l.Add(new ItemCargaFamilia(NOME_FAMILIA_COLUNA_LEGADA, NOME_FAMILIA_COLUNA_LEGADA + ".rfa", true));
            foreach (CategoriaTagRaltaTix c in TagConexaoPadrao.Categorias())
            {
                string nome = _Ler(lerCfg, TagConexaoPadrao.ChaveFamilia(c));
                string legada = TagConexaoPadrao.ChaveFamiliaLegada(c);
                if (legada != null)
                {
                    // vide a regra em TagConexaoPadrao.ValorDaPreferencia
                    nome = TagConexaoPadrao.ValorDaPreferencia(nome, _Ler(lerCfg, legada));
                }
                // a preferencia pode apontar para mais de uma familia; todas entram na carga
                bool distribuida = TagConexaoPadrao.FamiliaPadraoJaDistribuida(c);
                foreach (string f in TagConexaoPadrao.FamiliasNaCarga(c, nome))
                {
                    // Names are compared ignoring case, so a preference that repeats a fixed or
                    // earlier family adds nothing. The first entry's "distributed" flag wins.
                    if (!_Contem(l, f)) l.Add(new ItemCargaFamilia(f, f + ".rfa", distribuida));
                }
            }
            // familias de fabrica fora das categorias
            foreach (string extra in TagConexaoPadrao.FamiliasExtrasDeFabrica())
            {
                // Extras from the factory set are added last and never override a category entry
                // of the same name.
                if (!_Contem(l, extra)) l.Add(new ItemCargaFamilia(extra, extra + ".rfa", false));
            }
            return l;
        }

        /// <summary>Diz se um nome de familia carregada pertence ao RaltaTix por fabrica —
        /// as tags de coluna, as tags de conexao e o legado, e as extras de fabrica.</summary>
        public static bool EhFamiliaDeFabrica(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return false;
            string n = nome.Trim();
            // a comparacao nao pode falhar por forma unicode
            try { n = n.Normalize(NormalizationForm.FormC); } catch {}
            return string.Equals(n, NOME_FAMILIA_COLUNA, StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, NOME_FAMILIA_COLUNA_LEGADA, StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "RaltaTix - Tag Conexão", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "RaltaTix - Tag Peça Hidrossanitária", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "RaltaTix - Tag Acessório de Tubo", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "ID.CONEXÃO - ARTEMIS", StringComparison.OrdinalIgnoreCase)
                || TagConexaoPadrao.EhFamiliaExtraDeFabrica(n);
        }

        /// <summary>Nome de arquivo seguro para a familia: cada char inválido vira '_'.</summary>
        public static string NomeDeArquivo(string familia)
        {
            // A null or empty name gives "familia" so the built path always has a file name.
            if (string.IsNullOrEmpty(familia)) return "familia";
            char[] inv = Path.GetInvalidFileNameChars();
            char[] c = familia.ToCharArray();
            for (int i = 0; i < c.Length; i++)
                if (Array.IndexOf(inv, c[i]) >= 0) c[i] = '_';
            return new string(c);
        }

        /// <summary>A lista de carga mais as familias do usuario que nao sao de fabrica.
        /// As de fabrica sao ignoradas aqui — ja entram pela lista de carga; colocar a mesma
        /// familia como "de fabrica" e como "propria" duplicaria a carga. As proprias saem
        /// por ultimo (vide <see cref="ItemCargaFamilia.DoUsuario"/>).</summary>
        public static List<ItemCargaFamilia> ListaDeCargaComProprias(
            Func<string, string> lerCfg, IList<string> familiasDoUsuario)
        {
            List<ItemCargaFamilia> l = ListaDeCarga(lerCfg);
            if (familiasDoUsuario == null) return l;
            for (int i = 0; i < familiasDoUsuario.Count; i++)
            {
                string nome = familiasDoUsuario[i] == null ? "" : familiasDoUsuario[i].Trim();
                // Factory names are skipped even if the user saved them, so one family is never
                // loaded twice under two origins.
                if (nome.Length == 0 || EhFamiliaDeFabrica(nome)) continue;
                if (_Contem(l, nome)) continue;
                // o .rfa segue o nome da familia
                l.Add(new ItemCargaFamilia(nome, NomeDeArquivo(nome) + ".rfa", false, true));
            }
            return l;
        }

        /// <summary>Pasta das <b>proprias</b> familias do padrao, conforme a versao do Revit.
        /// <paramref name="ano"/> &lt;= 0 retorna so a raiz.</summary>
        public static string PastaDoUsuario(string pastaFamilias, int ano)
        {
            string raiz = Path.Combine(pastaFamilias ?? "", PASTA_USUARIO);
            if (ano <= 0) return raiz;
            return Path.Combine(raiz, ano.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Subpasta das familias proprias do usuario; abaixo dela, uma subpasta por
        /// ano do Revit.</summary>
        public const string PASTA_USUARIO = "Usuario";
        public const int PRIMEIRO_ANO = 2022;

        /// <summary>Ano da subpasta de <c>Usuario</c> que guarda o arquivo de uma versao.
        /// Arquivo de versao mais antiga que a primeira conhecida grava na pasta da primeira;
        /// de versao <b>posterior</b> a da sessao, na pasta do ano da sessao. Versao
        /// desconhecida grava no ano da sessao.</summary>
        public static int AnoDaPastaParaArquivo(int? versaoArquivo, int anoHost)
        {
            // A missing, zero or negative file version goes to the session year.
            if (!versaoArquivo.HasValue || versaoArquivo.Value <= 0) return anoHost;
            int a = versaoArquivo.Value;
            // Versions older than PRIMEIRO_ANO share the 2022 folder; for example, a 2020 file
            // goes to 2022.
            if (a < PRIMEIRO_ANO) a = PRIMEIRO_ANO;
            // A file from a newer Revit is filed under the session year, e.g. 2026 with session
            // 2024 gives 2024. When anoHost is 0 or less, no upper clamp is applied.
            if (anoHost > 0 && a > anoHost) a = anoHost;
            return a;
        }

        /// <summary>Primeiro arquivo existente de uma familia na pasta propria do usuario,
        /// percorrendo as subpastas com a versao do Revit.
        ///
        /// <para>Ordem: a subpasta da versao da sessao primeiro, as demais de ano descendente,
        /// e so ao fim o arquivo solto na pasta de familias.</para>
        ///
        /// <para>Uma subpasta de ano <b>posterior</b> a sessao nao e usada: familia salva numa
        /// versao mais nova nao abre na sessao. <paramref name="soPosterior"/> devolve os anos
        /// achados so assim, para o aviso dizer o porque.</para>
        /// </summary>
        public static string AcharRfaDoUsuario(string pastaFamilias, string arquivo,
            int anoHost, out int anoAchado, out string soPosterior)
        {
            anoAchado = 0;
            soPosterior = null;
            if (string.IsNullOrEmpty(pastaFamilias) || string.IsNullOrEmpty(arquivo)) return null;
            List<int> anos = new List<int>();
            try
            {
                string raiz = PastaDoUsuario(pastaFamilias, 0);
                if (Directory.Exists(raiz))
                    foreach (string d in Directory.GetDirectories(raiz))
                    {
                        int a;
                        // NumberStyles.None rejects signs and spaces, so only plain digit folder
                        // names such as "2024" count. The 1990–2999 range and the duplicate check
                        // filter out other numeric folders.
                        if (int.TryParse(Path.GetFileName(d), NumberStyles.None,
                                         CultureInfo.InvariantCulture, out a)
                            && a >= 1990 && a <= 2999 && !anos.Contains(a))
                            anos.Add(a);
                    }
            } catch {}
            anos.Sort();
            anos.Reverse();
            List<string> posteriores = new List<string>();
            if (anoHost > 0)
            {
                // The session's own year folder wins even if a newer or older year also holds the
                // file.
                string raiz = _SeExiste(Path.Combine(PastaDoUsuario(pastaFamilias, anoHost), arquivo));
                if (raiz != null) { anoAchado = anoHost; return raiz; }
            }
            foreach (int a in anos)
            {
                // The session year was already checked above, so it is skipped here rather than
                // probed twice.
                if (anoHost > 0 && a == anoHost) continue;
                string caminho = _SeExiste(Path.Combine(PastaDoUsuario(pastaFamilias, a), arquivo));
                if (caminho == null) continue;
                // posterior a sessao: so anotado para o aviso
                if (anoHost > 0 && a > anoHost) { posteriores.Add(a.ToString(CultureInfo.InvariantCulture)); continue; }
                anoAchado = a; return caminho;
            }
            // A loose file in the families folder is used only after every year folder has failed;
            // it reports anoAchado as 0.
            string solta = _SeExiste(Path.Combine(pastaFamilias, arquivo));
            if (solta != null) return solta;
            if (posteriores.Count > 0)
            {
                // The years were gathered newest first, so reversing lists them oldest first in
                // the warning, e.g. "2025, 2026".
                posteriores.Reverse();
                soPosterior = string.Join(", ", posteriores.ToArray());
            }
            return null;
        }

        /// <summary>Texto do aviso de uma propria do padrao que nao carregou.
        /// <paramref name="soPosterior"/> explica o porque quando o arquivo do padrao veio
        /// de um Revit mais novo que o da sessao (os anos, pela mesma ordem de AcharRfaDoUsuario).</summary>
        public static string AvisoPropriaNaoCarregada(string nome, string soPosterior, int anoHost)
        {
            string familia = string.IsNullOrEmpty(nome) ? "?" : nome;
            string sessao = anoHost > 0 ? anoHost.ToString(CultureInfo.InvariantCulture) : "?";
            if (!string.IsNullOrEmpty(soPosterior))
                return PREFIXO_AVISO_PROPRIA + familia + " — guardada só no Revit " + soPosterior +
                    "; este é o " + sessao +
                    ". Abra neste Revit um projeto que tenha a família e salve as Preferências.";
            return PREFIXO_AVISO_PROPRIA + familia + " — sem cópia guardada neste computador. " +
                "Abra um projeto que tenha a família e salve as Preferências.";
        }

        /// <summary>Diz se a linha e um aviso de familia propria do padrao.</summary>
        public static bool EhAvisoDePropria(string linha)
        {
            return linha != null && linha.StartsWith(PREFIXO_AVISO_PROPRIA, StringComparison.Ordinal);
        }

        /// <summary>Linha do relatorio para uma familia pulada: o aviso de propria segue como
        /// esta, as demais ganham o prefixo das de fabrica.</summary>
        public static string LinhaDoRelatorio(string pulada)
        {
            if (pulada == null) return null;
            // Any line without the user-family prefix is treated as a factory skip and gets the
            // factory prefix added.
            if (!EhAvisoDePropria(pulada)) return PREFIXO_AVISO_FABRICA + pulada;
            return pulada;
        }

        private static string _SeExiste(string caminho)
        {
            try { return File.Exists(caminho) ? caminho : null; } catch { return null; }
        }

        /// <summary>Grava a cópia em <c>Usuario</c>, preservando a versão antiga. Nunca apaga:
        /// a anterior vai para <c>_anterior</c> com a data no nome. Retorna "igual", "nova" ou
        /// "substituida (anterior: ...)".</summary>
        public static string GravarCopiaGuardada(
            string origem, string destino, DateTime agora)
        {
            if (string.IsNullOrEmpty(origem) || string.IsNullOrEmpty(destino))
                throw new ArgumentException("origem/destino vazio");
            string pasta = Path.GetDirectoryName(destino);
            Directory.CreateDirectory(pasta);

            // mesmo conteudo: nao gera versao anterior
            if (File.Exists(destino) && _MesmosBytes(origem, destino)) return "igual";

            // The new content is staged beside the destination first, so the saved copy is
            // replaced in one step rather than being written over in place.
            string novo = destino + ".novo";
            File.Copy(origem, novo, true);
            try
            {
                if (!File.Exists(destino))
                {
                    File.Move(novo, destino);
                    return "nova";
                }
                string antigo = _CaminhoAnterior(pasta, Path.GetFileNameWithoutExtension(destino), agora);
                Directory.CreateDirectory(Path.GetDirectoryName(antigo));
                try
                {
                    // substituicao atomica no mesmo volume: o destino nunca some, e a
                    // versao anterior vai para a subpasta de anteriores
                    File.Replace(novo, destino, antigo, true);
                }
                catch (Exception)
                {
                    // sem Replace, copia em dois passos
                    File.Copy(destino, antigo, true);
                    File.Copy(novo, destino, true);
                }
                _PodarAnteriores(Path.GetDirectoryName(antigo), Path.GetFileNameWithoutExtension(destino));
                return "substituida (anterior: " + Path.GetFileName(antigo) + ")";
            }
            finally
            {
                // Runs on every exit path, so a failed copy, move or replace never leaves a stray
                // ".novo" file next to the saved copy.
                try { if (File.Exists(novo)) File.Delete(novo); } catch {}
            }
        }

        /// <summary>Afasta para <c>_anterior</c> as cópias da família guardadas em subpastas de
        /// ano posterior ao gravado. Retorna os anos afastados, em ordem.</summary>
        public static List<int> AfastarCopiasPosteriores(string pastaFamilias, string arquivo,
            int anoGravado, DateTime agora)
        {
            List<int> movidas = new List<int>();
            if (string.IsNullOrEmpty(pastaFamilias) || string.IsNullOrEmpty(arquivo)
                || anoGravado <= 0) return movidas;
            string raiz = PastaDoUsuario(pastaFamilias, 0);
            if (!Directory.Exists(raiz)) return movidas;

            foreach (string d in Directory.GetDirectories(raiz))
            {
                int ano;
                if (!int.TryParse(Path.GetFileName(d), NumberStyles.None,
                                  CultureInfo.InvariantCulture, out ano)
                    || ano <= anoGravado) continue;
                string caminho = Path.Combine(d, arquivo);
                if (!File.Exists(caminho)) continue;
                string anterior = _CaminhoAnterior(d, Path.GetFileNameWithoutExtension(arquivo), agora);
                Directory.CreateDirectory(Path.GetDirectoryName(anterior));
                // File.Move throws if the target exists; _CaminhoAnterior picks a free name first,
                // apart from the case where all 999 suffixes are taken.
                File.Move(caminho, anterior);
                _PodarAnteriores(Path.GetDirectoryName(anterior),
                    Path.GetFileNameWithoutExtension(arquivo));
                movidas.Add(ano);
            }
            // Directory listing order isn't guaranteed, so the result is sorted to give ascending
            // years.
            movidas.Sort();
            return movidas;
        }

        private static string _CaminhoAnterior(string pastaAno, string nomeSemExt, DateTime agora)
        {
            string dirAnterior = Path.Combine(pastaAno, PASTA_ANTERIOR);
            string baseNome = nomeSemExt + "." + agora.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string caminho = Path.Combine(dirAnterior, baseNome + ".rfa");
            // Same-second collisions get suffixes -2, -3 and so on up to -999; past that the last
            // candidate is returned even though it already exists.
            for (int i = 2; File.Exists(caminho) && i < 1000; i++)
                caminho = Path.Combine(dirAnterior, baseNome + "-" +
                    i.ToString(CultureInfo.InvariantCulture) + ".rfa");
            return caminho;
        }

        /// <summary>Mantém as <see cref="MAX_ANTERIORES"/> versões mais recentes do mesmo nome.
        /// Sem isso a pasta cresceria a cada gravação da família.</summary>
        private static void _PodarAnteriores(string dirAnterior, string nomeSemExt)
        {
            try
            {
                List<FileInfo> podar = new List<FileInfo>();
                foreach (FileInfo fi in new DirectoryInfo(dirAnterior).GetFiles(nomeSemExt + ".*.rfa"))
                {
                    // so as versoes com a data no nome
                    string resto = fi.Name.Substring(nomeSemExt.Length + 1,
                        fi.Name.Length - nomeSemExt.Length - 5);
                    if (resto.Length >= 15 && char.IsDigit(resto[0]))
                    {
                        podar.Add(fi);
                    }
                }
                // Newest first by write time, so entries from MAX_ANTERIORES onward are the oldest
                // and get deleted. With 12 dated files, the two oldest go.
                podar.Sort(delegate(FileInfo x, FileInfo y) { return y.LastWriteTimeUtc.CompareTo(x.LastWriteTimeUtc); });
                for (int i = MAX_ANTERIORES; i < podar.Count; i++)
                    try { podar[i].Delete(); } catch {}
            }
            catch {}
        }

        /// <summary>Compara por tamanho e depois byte a byte. Copia igual nao gera versao
        /// anterior identica a cada abertura do projeto.</summary>
        private static bool _MesmosBytes(string a, string b)
        {
            try
            {
                FileInfo fa = new FileInfo(a), fb = new FileInfo(b);
                if (fa.Length != fb.Length) return false;
                using (FileStream x = fa.OpenRead())
                using (FileStream y = fb.OpenRead())
                {
                    byte[] va = new byte[65536], vb = new byte[65536];
                    while (true)
                    {
                        int ra = x.Read(va, 0, va.Length), rb = y.Read(vb, 0, vb.Length);
                        if (ra != rb) return false;
                        if (ra == 0) return true;
                        for (int i = 0; i < ra; i++) if (va[i] != vb[i]) return false;
                    }
                }
            }
            catch { return false; }
        }

        private static string _Ler(Func<string, string> lerCfg, string chave)
        {
            if (lerCfg == null || chave == null) return null;
            try { return lerCfg(chave); } catch { return null; }
        }

        private static bool _Contem(List<ItemCargaFamilia> l, string nome)
        {
            for (int i = 0; i < l.Count; i++)
                if (string.Equals(l[i].Nome, nome, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>A decisão de agir, dado o estado memorizado e a chamada do erro.</summary>
        public static AcaoPreparo Decidir(
            EstadoPreparo estado,
            long chamadaDoErro,
            long chamadaAtual,
            long msDesdeOErro)
        {
            // já há preparo rodando: chamar de novo só duplicaria o trabalho
            if (estado == EstadoPreparo.Carregando) return AcaoPreparo.Aguardar;

            // Pronta only needs a check, not a new load.
            if (estado == EstadoPreparo.Pronta) return AcaoPreparo.Conferir;

            if (estado == EstadoPreparo.Erro)
            {
                // Com a chamada conhecida, o erro pertence à chamada que o produziu.
                // Chamada posterior é outra: tenta prepará-la.
                if (chamadaDoErro >= 0 && chamadaAtual >= 0)
                    return chamadaDoErro == chamadaAtual
                        ? AcaoPreparo.ManterErro : AcaoPreparo.Preparar;

                // Sem a chamada, a janela de 60s continua como salvaguarda; passado o prazo,
                // tenta de novo.
                if (msDesdeOErro < 0 || msDesdeOErro < PreparoFamiliasRegra.JANELA_MESMA_ACAO_MS)
                    return AcaoPreparo.ManterErro;
                return AcaoPreparo.Preparar;
            }

            // NaoIniciado: preparar é o caminho normal
            return AcaoPreparo.Preparar;
        }

        /// <summary>Monta a identidade do documento: hash da sessão em hexa e o caminho.</summary>
        public static string IdentidadeDoDocumento(int hashDaSessao, string pathName)
        {
            // With X8 the hash is always eight hex digits, including negatives (e.g. -1 gives
            // FFFFFFFF), so the "|" separator lands at a fixed position.
            return hashDaSessao.ToString("X8", CultureInfo.InvariantCulture) + "|" + pathName;
        }

        /// <summary>Decide se a carga avulsa do usuario deve ficar presa no estado de erro:
        /// so quando a decisao manteve o erro e a familia esta entre as falhas do preparo.</summary>
        public static bool SeguraCargaAvulsa(
            AcaoPreparo acao,
            string nomeFamilia,
            IList<string> falhasDoPreparo)
        {
            // Only a kept error holds the manual load; Preparar or Conferir always let it through.
            if (acao != AcaoPreparo.ManterErro) return false;
            if (string.IsNullOrEmpty(nomeFamilia) || falhasDoPreparo == null) return false;
            string nome = nomeFamilia.Trim();
            for (int i = 0; i < falhasDoPreparo.Count; i++)
            {
                string f = falhasDoPreparo[i];
                if (f != null && string.Equals(f.Trim(), nome, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>Se a sessão ainda tem alguma familia da lista para carregar.
        ///
        /// <para>Para cada item: já no documento, ou sem <c>.rfa</c> encontrado, ou de versao
        /// posterior ao host (ignorada), ou a carregar — convertendo quando a versao do arquivo
        /// e anterior a do host. <paramref name="resumo"/> descreve a contagem de cada caso.</para></summary>
        public static bool PrecisaCarregar(
            IList<ItemCargaFamilia> lista,
            Func<string, bool> noDocumento,
            Func<string, string> acharArquivo,
            Func<string, int?> versaoDoArquivo,
            int versaoHost,
            out string resumo)
        {
            List<string> aCarregar = new List<string>();
            List<string> posteriores = new List<string>();
            List<string> semArquivo = new List<string>();
            int noProjeto = 0;
            int total = 0;
            if (lista != null)
            {
                foreach (ItemCargaFamilia item in lista)
                {
                    if (item == null || string.IsNullOrEmpty(item.Nome)) continue;
                    total++;
                    bool presente;
                    // A lookup that throws counts as "not in the document", so the item goes on to
                    // the file search rather than being dropped.
                    try { presente = noDocumento != null && noDocumento(item.Nome); } catch { presente = false; }
                    if (presente) { noProjeto++; continue; }
                    string caminho;
                    try { caminho = acharArquivo != null ? acharArquivo(item.Arquivo) : null; } catch { caminho = null; }
                    if (string.IsNullOrEmpty(caminho)) { semArquivo.Add(item.Nome); continue; }
                    int? versao;
                    try { versao = versaoDoArquivo != null ? versaoDoArquivo(caminho) : null; } catch { versao = null; }
                    // Without a known version or host year, the file goes straight to the load
                    // list with no conversion note.
                    if (versao.HasValue && versaoHost > 0 && versao.Value > versaoHost)
                    {
                        posteriores.Add(item.Nome + " (" + versao.Value.ToString(CultureInfo.InvariantCulture) +
                            " > " + versaoHost.ToString(CultureInfo.InvariantCulture) + ")");
                        continue;
                    }
                    // Only a strictly older file version is marked for conversion; an equal
                    // version loads as is.
                    bool converte = versao.HasValue && versaoHost > 0 && versao.Value < versaoHost;
                    aCarregar.Add(item.Nome + (converte
                        ? " (converte " + versao.Value.ToString(CultureInfo.InvariantCulture) +
                          " -> " + versaoHost.ToString(CultureInfo.InvariantCulture) + ")"
                        : ""));
                }
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(total.ToString(CultureInfo.InvariantCulture)).Append(" na lista: ")
              .Append(noProjeto.ToString(CultureInfo.InvariantCulture)).Append(" no projeto, ")
              .Append(aCarregar.Count.ToString(CultureInfo.InvariantCulture)).Append(" a carregar");
            if (aCarregar.Count > 0) sb.Append(" [").Append(string.Join("; ", aCarregar.ToArray())).Append("]");
            sb.Append(", ").Append(posteriores.Count.ToString(CultureInfo.InvariantCulture))
              .Append(" de versao posterior (ignoradas)");
            if (posteriores.Count > 0) sb.Append(" [").Append(string.Join("; ", posteriores.ToArray())).Append("]");
            sb.Append(", ").Append(semArquivo.Count.ToString(CultureInfo.InvariantCulture)).Append(" sem .rfa");
            if (semArquivo.Count > 0) sb.Append(" [").Append(string.Join("; ", semArquivo.ToArray())).Append("]");
            resumo = sb.ToString();
            // Items newer than the host, or without a file, never count as work to load.
            return aCarregar.Count > 0;
        }

        /// <summary>Linha de relatorio de um preparo, com o estado memorizado do documento.</summary>
        public static string FormatarLinha(ResultadoPreparo r, EstadoPreparo estado)
        {
            if (r == null) return "[FAMILIAS] sem preparo";
            StringBuilder sb = new StringBuilder();
            sb.Append("[FAMILIAS] ").Append(r.Ms.ToString(CultureInfo.InvariantCulture)).Append(" ms");
            if (r.VersaoHost > 0)
                sb.Append(" | Revit ").Append(r.VersaoHost.ToString(CultureInfo.InvariantCulture));
            sb.Append(" | ").Append(r.Carregadas.ToString(CultureInfo.InvariantCulture)).Append(" carregada(s)");
            sb.Append(", ").Append(r.Convertidas.ToString(CultureInfo.InvariantCulture)).Append(" convertida(s)");
            sb.Append(" | ").Append(r.JaNoProjeto.ToString(CultureInfo.InvariantCulture)).Append(" ja no projeto");
            int puladas = r.PuladasComAviso.Count + r.PuladasSemAviso.Count;
            sb.Append(" | ").Append(puladas.ToString(CultureInfo.InvariantCulture)).Append(" pulada(s)");
            if (r.PuladasSemAviso.Count > 0)
                sb.Append(" (").Append(r.PuladasSemAviso.Count.ToString(CultureInfo.InvariantCulture))
                  .Append(" ainda nao distribuida(s))");
            if (r.Ausentes != null && r.Ausentes.Count > 0)
                sb.Append(" | ").Append(r.Ausentes.Count.ToString(CultureInfo.InvariantCulture))
                  .Append(" AUSENTE(S) [").Append(string.Join("; ", r.Ausentes.ToArray()))
                  .Append("]: .rfa nao encontrado em %APPDATA%\\Artemis\\Familias - reinstale o RaltaTix");
            if (r.DoUsuarioNaLista > 0)
            {
                sb.Append(" | proprias do padrao: ").Append(r.DoUsuarioNaLista.ToString(CultureInfo.InvariantCulture))
                  .Append(" na lista, ").Append(r.DoUsuarioCarregadas.ToString(CultureInfo.InvariantCulture))
                  .Append(" carregada(s)");
                if (r.DoUsuarioSemArquivo != null && r.DoUsuarioSemArquivo.Count > 0)
                    sb.Append(", ").Append(r.DoUsuarioSemArquivo.Count.ToString(CultureInfo.InvariantCulture))
                      .Append(" sem .rfa guardado [").Append(string.Join("; ", r.DoUsuarioSemArquivo.ToArray())).Append("]");
            }
            sb.Append(" | erro: ").Append(!r.Erro ? "nenhum" : (r.MotivoErro ?? "sim"));
            sb.Append(" | estado ").Append(estado.ToString());
            if (r.Detalhes.Count > 0)
                sb.Append(" | ").Append(string.Join("; ", r.Detalhes.ToArray()));
            if (!string.IsNullOrEmpty(r.Identidade))
                sb.Append(" | doc ").Append(r.Identidade);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Mantém o estado do preparo por documento. Uma conta por documento, nunca por ação.
    /// <para>Recebe um relógio injetável para o teste não depender do tempo real.</para>
    /// </summary>
    public sealed class MemoPreparoFamilias
    {
        private readonly Func<DateTime> _relogio;
        private readonly Func<long> _chamada;
        private readonly object _trava = new object();
        private readonly Dictionary<string, Entrada> _porDoc =
            new Dictionary<string, Entrada>(StringComparer.Ordinal);

        private sealed class Entrada
        {
            public EstadoPreparo Estado;
            public DateTime QuandoErro;
            /// <summary>Chamada que produziu o erro; -1 se desconhecida.</summary>
            public long ChamadaDoErro = -1;
            public List<string> Tratadas;
            public List<string> Presentes = new List<string>();
            public List<string> Falhas = new List<string>();
        }

        public MemoPreparoFamilias(Func<DateTime> relogio) : this(relogio, null) { }

        public MemoPreparoFamilias(Func<DateTime> relogio, Func<long> chamada)
        {
            _relogio = relogio;
            _chamada = chamada;
        }

        private long _Chamada() { try { return _chamada != null ? _chamada() : -1; } catch { return -1; } }
        private DateTime _Agora() { try { return _relogio != null ? _relogio() : DateTime.UtcNow; } catch { return DateTime.UtcNow; } }

        public EstadoPreparo Estado(string chave)
        {
            lock (_trava)
            {
                Entrada e;
                return chave != null && _porDoc.TryGetValue(chave, out e) ? e.Estado : EstadoPreparo.NaoIniciado;
            }
        }

        public AcaoPreparo Decidir(string chave)
        {
            lock (_trava)
            {
                Entrada e;
                // An unknown document or a null key always prepares. No entry is created here;
                // only Mudar and the Guardar methods create one.
                if (chave == null || !_porDoc.TryGetValue(chave, out e)) return AcaoPreparo.Preparar;
                long ms = -1, chamada = -1;
                if (e.Estado == EstadoPreparo.Erro)
                {
                    // The time and call id are read only in the Erro state, since Decidir ignores
                    // them for every other state.
                    ms = (long)(_Agora() - e.QuandoErro).TotalMilliseconds;
                    chamada = _Chamada();
                }
                return PreparoFamiliasRegra.Decidir(e.Estado, e.ChamadaDoErro, chamada, ms);
            }
        }

        /// <summary>Marca o estado de um documento. Retorna se mudou.</summary>
        public bool Mudar(string chave, EstadoPreparo novo)
        {
            if (chave == null) return false;
            lock (_trava)
            {
                Entrada e;
                if (!_porDoc.TryGetValue(chave, out e))
                {
                    e = new Entrada(); e.Estado = EstadoPreparo.NaoIniciado; _porDoc[chave] = e;
                }
                // The error time and call are refreshed on every Erro mark, even when the state
                // was already Erro. A repeated error therefore restarts the 60 s window, even
                // though the method returns false.
                if (novo == EstadoPreparo.Erro) { e.QuandoErro = _Agora(); e.ChamadaDoErro = _Chamada(); }
                if (e.Estado == novo) return false;
                e.Estado = novo;
                return true;
            }
        }

        /// <summary>Guarda o que o preparo deixou carregado no documento, para a conferencia
        /// ler a lista em vez de refazer a varredura.</summary>
        public void GuardarPresentes(string chave, IList<string> nomes)
        {
            if (chave == null) return;
            lock (_trava)
            {
                Entrada e;
                if (!_porDoc.TryGetValue(chave, out e))
                    _porDoc[chave] = e = new Entrada();
                // The list is copied, so later changes to the caller's list don't alter the stored
                // state.
                e.Presentes = nomes == null ? new List<string>() : new List<string>(nomes);
            }
        }

        public List<string> Presentes(string chave)
        {
            lock (_trava)
            {
                Entrada e;
                return chave != null && _porDoc.TryGetValue(chave, out e)
                    ? new List<string>(e.Presentes) : new List<string>();
            }
        }

        /// <summary>V. <see cref="GuardarPresentes"/>. Guarda as familias que o preparo nao
        /// conseguiu carregar no documento.</summary>
        public void GuardarFalhas(string chave, IList<string> nomes)
        {
            if (chave == null) return;
            lock (_trava)
            {
                Entrada e;
                if (!_porDoc.TryGetValue(chave, out e))
                    _porDoc[chave] = e = new Entrada();
                e.Falhas = nomes == null ? new List<string>() : new List<string>(nomes);
            }
        }

        public List<string> Falhas(string chave)
        {
            lock (_trava)
            {
                Entrada e;
                return chave != null && _porDoc.TryGetValue(chave, out e)
                    ? new List<string>(e.Falhas) : new List<string>();
            }
        }

        /// <summary>Guarda a lista tratada pelo preparo do documento.</summary>
        public void GuardarTratadas(string chave, IList<string> nomes)
        {
            if (chave == null) return;
            lock (_trava)
            {
                Entrada e;
                if (!_porDoc.TryGetValue(chave, out e))
                    _porDoc[chave] = e = new Entrada();
                e.Tratadas = nomes == null ? new List<string>() : new List<string>(nomes);
            }
        }

        /// <summary>Se a lista tratada guardada cobre todos os <paramref name="nomes"/>. Sem
        /// nomes, ou sem lista tratada guardada para o documento, considera coberta.</summary>
        public bool CobreLista(string chave, IList<string> nomes)
        {
            if (chave == null || nomes == null || nomes.Count == 0) return true;
            lock (_trava)
            {
                Entrada e;
                // Having no record counts as covered, so a document that was never prepared
                // doesn't force a reload.
                if (!_porDoc.TryGetValue(chave, out e) || e.Tratadas == null) return true;
                for (int i = 0; i < nomes.Count; i++)
                {
                    string nome = nomes[i];
                    if (string.IsNullOrEmpty(nome)) continue;
                    bool achou = false;
                    for (int j = 0; j < e.Tratadas.Count; j++)
                    {
                        if (string.Equals(e.Tratadas[j], nome, StringComparison.OrdinalIgnoreCase))
                        {
                            achou = true;
                            break;
                        }
                    }
                    if (!achou) return false;
                }
                return true;
            }
        }

        /// <summary>Esquece o documento. Retorna se ele tinha estado diferente de
        /// <c>NaoIniciado</c>.</summary>
        public bool Invalidar(string chave)
        {
            if (chave == null) return false;
            lock (_trava)
            {
                Entrada e;
                if (!_porDoc.TryGetValue(chave, out e)) return false;
                // A removed entry that held only lists and no state reports false.
                bool tinhaEstado = e.Estado != EstadoPreparo.NaoIniciado;
                _porDoc.Remove(chave);
                return tinhaEstado;
            }
        }

        /// <summary>Quantos documentos estao memorizados.</summary>
        public int Documentos()
        {
            lock (_trava)
            {
                return _porDoc.Count;
            }
        }
    }
}
