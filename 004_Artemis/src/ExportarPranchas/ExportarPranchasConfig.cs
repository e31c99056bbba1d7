using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExportarPranchas
{
    // arquivo de configuração dos comandos Exportar Pranchas do RaltaTix, em %AppData%\Artemis\exportar_pranchas.cfg:
    // chave=valor por linha, # comentário, UTF-8; na gravação as linhas que não mudam ficam BYTE A BYTE
    // (terminador original de cada uma), só a linha da chave é trocada.
    //   DwgArquivoUnico       — a última escolha do checkbox "Arquivo único".
    //   DwgArquivoUnicoPadrao — o padrão (booleano, ausente=falso).
    public sealed class ExportarPranchasConfig
    {
        /// <summary>
        /// Key names are matched case-insensitively when read and when written.
        /// </summary>
        public const string CHAVE_DWG_UNICO = "DwgArquivoUnico";
        public const string CHAVE_DWG_UNICO_PADRAO = "DwgArquivoUnicoPadrao";

        // padrão de fábrica do checkbox: desligado
        public const bool FABRICA_DWG_UNICO = false;

        // PDF: negrito Bahnschrift (ausente = ligado)
        public const string CHAVE_PDF_NEGRITO_BAHNSCHRIFT = "PdfNegritoBahnschrift";

        // PDF: maiúsculas acentuadas (ausente = ligado)
        public const string CHAVE_PDF_MAIUSCULAS_ACENTOS = "PdfMaiusculasAcentuadas";

        // DWG único: maiúsculas acentuadas (ausente = ligado)
        public const string CHAVE_DWG_MAIUSCULAS_ACENTOS = "DwgMaiusculasAcentuadas";

        // PDF: texto do DWG na escala (ausente = ligado)
        public const string CHAVE_PDF_TEXTO_DWG = "PdfTextoDwgNaEscala";

        readonly string _caminho;

        /// <summary>
        /// Written only when the file has no lines at all, just before the first key is added.
        /// </summary>
        const string CABECALHO_NOVO = "# RaltaTix - Exportar Pranchas (D-037). Chaves: DwgArquivoUnico (ultima escolha), DwgArquivoUnicoPadrao (padrao das Preferencias)";

        static readonly byte[] BOM_UTF8 = { 0xEF, 0xBB, 0xBF };

        public static string CaminhoPadrao
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "exportar_pranchas.cfg");

        public string Caminho => _caminho;
        // caminho null ou vazio: caminho padrão
        public ExportarPranchasConfig() : this(null) { }
        public ExportarPranchasConfig(string caminho)
        {
            _caminho = String.IsNullOrEmpty(caminho) ? CaminhoPadrao : caminho;
        }

        // última escolha do checkbox: null = nunca escolheu
        public Boolean? UltimaEscolhaDwgUnico() => _LerBool(CHAVE_DWG_UNICO);

        // padrão: ausente = falso
        public Boolean PadraoDwgUnico() => _LerBool(CHAVE_DWG_UNICO_PADRAO) ?? false;

        public Boolean PdfNegritoBahnschrift() => _LerBool(CHAVE_PDF_NEGRITO_BAHNSCHRIFT) ?? true;
        public Boolean PdfMaiusculasAcentuadas() => _LerBool(CHAVE_PDF_MAIUSCULAS_ACENTOS) ?? true;
        public Boolean PdfTextoDwgNaEscala() => _LerBool(CHAVE_PDF_TEXTO_DWG) ?? true;
        public Boolean DwgMaiusculasAcentuadas() => _LerBool(CHAVE_DWG_MAIUSCULAS_ACENTOS) ?? true;

        // estado inicial do checkbox: última escolha se existir; senão o padrão
        public Boolean DwgArquivoUnicoInicial() => UltimaEscolhaDwgUnico() ?? PadraoDwgUnico();

        /// <summary>
        /// Stored as "1" or "0"; when read, true/sim and false/nao/não are also accepted.
        /// </summary>
        public void GravarUltimaEscolhaDwgUnico(Boolean valor) => _Gravar(CHAVE_DWG_UNICO, valor ? "1" : "0");

        // alterar o padrão por padrão esquece a última escolha, para o estado inicial da próxima abertura já ser o novo padrão.
        public void DefinirPadraoDwgUnico(Boolean valor, Boolean esquecerUltimaEscolha = true)
        {
            _Gravar(CHAVE_DWG_UNICO_PADRAO, valor ? "1" : "0");
            // Removing the last choice makes DwgArquivoUnicoInicial fall back to the new default.
            if (esquecerUltimaEscolha) _Gravar(CHAVE_DWG_UNICO, null);
        }

        // estado dos checkboxes da janela: Salvar grava a escolha do DWG único (PdfSeparado não tem chave no arquivo)
        public Boolean PdfSeparado { get; set; } = true;
        Boolean? _dwgUnicoEscolhido;
        public Boolean DwgArquivoUnico { get => _dwgUnicoEscolhido ?? DwgArquivoUnicoInicial(); set => _dwgUnicoEscolhido = value; }
        public void Salvar() { if (_dwgUnicoEscolhido.HasValue) GravarUltimaEscolhaDwgUnico(_dwgUnicoEscolhido.Value); }

        // volta à forma de fábrica: remove ambas as chaves em vez de gravar false.
        public void RestaurarFabricaDwgUnico()
        {
            _Gravar(CHAVE_DWG_UNICO, null);
            _Gravar(CHAVE_DWG_UNICO_PADRAO, null);
        }

        List<String> _Linhas()
        {
            try
            {
                if (File.Exists(_caminho))
                    return File.ReadAllLines(_caminho, Encoding.UTF8).ToList();
            }
            catch { }
            return new List<String>();
        }

        Boolean? _LerBool(String chave)
        {
            String valor = null;
            foreach (String linha in _Linhas())
            {
                String s = linha.Trim();
                // Commented lines and lines with no key before '=' are ignored.
                if (s.Length == 0 || s.StartsWith("#")) continue;
                int i = s.IndexOf('=');
                if (i <= 0) continue;
                if (String.Equals(s.Substring(0, i).Trim(), chave, StringComparison.OrdinalIgnoreCase))
                    valor = s.Substring(i + 1).Trim();   // última ocorrência vale
            }
            if (valor == null) return null;
            String v = valor.ToLowerInvariant();
            if (v == "1" || v == "true" || v == "sim") return true;
            if (v == "0" || v == "false" || v == "nao" || v == "não") return false;
            // Matching is case-insensitive, so "TRUE" and "Não" count. With duplicate keys the
            // last line decides, even when its value is not a valid boolean.
            return null;   // valor que não é booleano: como ausente
        }

        byte[] _LerParaGravar()
        {
            if (!File.Exists(_caminho)) return null;
            return File.ReadAllBytes(_caminho);
        }

        // grava só a chave pedida: BOM e as demais linhas BYTE A BYTE (incl. CRLF/LF misturado);
        // valor null remove a chave
        void _Gravar(String chave, String valor)
        {
            // Works on raw bytes rather than text so a BOM, mixed line endings and untouched lines
            // are written back exactly as they were.
            byte[] fonte = _LerParaGravar();
            bool temBom = fonte != null && fonte.Length >= 3 &&
                fonte[0] == BOM_UTF8[0] && fonte[1] == BOM_UTF8[1] && fonte[2] == BOM_UTF8[2];
            List<byte[]> linhas = _SepararLinhas(fonte, temBom ? 3 : 0);
            byte[] term = _TerminadorDoArquivo(linhas);
            List<byte[]> novas = new List<byte[]>();
            bool gravada = false;
            foreach (byte[] ln in linhas)
            {
                if (!_EhDaChave(ln, chave)) { novas.Add(ln); continue; }
                // The first matching line is replaced and keeps its own line ending; any later
                // duplicates are dropped, and with a null value every match is dropped.
                if (valor != null && !gravada)
                {
                    novas.Add(_Juntar(Encoding.UTF8.GetBytes(chave + "=" + valor), _TerminadorDe(ln)));
                    gravada = true;
                }
            }
            if (valor != null && !gravada)
            {
                // A last line with no line ending gets one first, so the new key does not join
                // onto its end.
                if (novas.Count > 0 && _TerminadorDe(novas[novas.Count - 1]).Length == 0)
                    novas[novas.Count - 1] = _Juntar(novas[novas.Count - 1], term);
                if (novas.Count == 0)
                    novas.Add(_Juntar(Encoding.UTF8.GetBytes(CABECALHO_NOVO), term));
                novas.Add(_Juntar(Encoding.UTF8.GetBytes(chave + "=" + valor), term));
            }
            List<byte> saida = new List<byte>();
            if (temBom) saida.AddRange(BOM_UTF8);
            foreach (byte[] ln in novas) saida.AddRange(ln);
            byte[] novoTexto = saida.ToArray();
            // Nothing is written when the result is identical, or when there was no file and
            // nothing was added, so removing keys never creates an empty file.
            if (fonte == null ? novoTexto.Length == 0 : _Iguais(novoTexto, fonte)) return;   // nada mudou
            String pasta = Path.GetDirectoryName(_caminho);
            if (!String.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
            // Content goes to a .tmp file and is then swapped in, so a failure partway through
            // does not leave a truncated config file.
            String tmp = _caminho + ".tmp";
            File.WriteAllBytes(tmp, novoTexto);
            try
            {
                if (File.Exists(_caminho)) File.Replace(tmp, _caminho, null);
                else File.Move(tmp, _caminho);
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
        }

        // linhas com o terminador original de cada uma ("\r\n", "\n", "\r" ou nenhum na última)
        static List<byte[]> _SepararLinhas(byte[] b, int inicio)
        {
            List<byte[]> linhas = new List<byte[]>();
            if (b == null) return linhas;
            int ini = inicio;
            for (int i = inicio; i < b.Length; i++)
            {
                int fim = -1;
                if (b[i] == 10) fim = i;
                else if (b[i] == 13) fim = (i + 1 < b.Length && b[i + 1] == 10) ? i + 1 : i;
                if (fim < 0) continue;
                byte[] ln = new byte[fim - ini + 1];
                Array.Copy(b, ini, ln, 0, ln.Length);
                linhas.Add(ln);
                i = fim;
                ini = fim + 1;
            }
            if (ini < b.Length)
            {
                byte[] ln = new byte[b.Length - ini];
                Array.Copy(b, ini, ln, 0, ln.Length);
                linhas.Add(ln);
            }
            return linhas;
        }

        static byte[] _TerminadorDe(byte[] ln)
        {
            int n = ln.Length;
            if (n >= 2 && ln[n - 2] == 13 && ln[n - 1] == 10) return new byte[] { 13, 10 };
            if (n >= 1) { byte u = ln[n - 1]; if (u == 10 || u == 13) return new byte[] { u }; }
            return new byte[0];
        }

        // terminador do arquivo: o da primeira linha que tenha um; sem nenhum (vazio/todas sem fim): CRLF
        static byte[] _TerminadorDoArquivo(List<byte[]> linhas)
        {
            foreach (byte[] ln in linhas)
            {
                byte[] t = _TerminadorDe(ln);
                if (t.Length > 0) return t;
            }
            // A file with no line endings at all, or no file, uses CRLF.
            return new byte[] { 13, 10 };
        }

        static bool _Iguais(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        static byte[] _Juntar(byte[] a, byte[] b)
        {
            byte[] ret = new byte[a.Length + b.Length];
            Array.Copy(a, ret, a.Length);
            Array.Copy(b, 0, ret, a.Length, b.Length);
            return ret;
        }

        static bool _EhDaChave(byte[] ln, String chave)
        {
            // Compares the key on the line without its line ending, so keys on CRLF and LF lines
            // are matched the same way.
            String txt = Encoding.UTF8.GetString(ln, 0, ln.Length - _TerminadorDe(ln).Length).Trim();
            int i = txt.IndexOf('=');
            return !txt.StartsWith("#") && i > 0 &&
                String.Equals(txt.Substring(0, i).Trim(), chave, StringComparison.OrdinalIgnoreCase);
        }
    }
}
