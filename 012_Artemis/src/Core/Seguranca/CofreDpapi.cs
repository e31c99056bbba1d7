using System.Text;
using System.Security.Cryptography;

namespace Artemis.Core.Seguranca;

/// <summary>
///     Arquivo guardado criptografado pelo DPAPI, do usuario.
///     So o mesmo usuario do Windows consegue decifrar.
///     Arquivos antigos, gravados em texto claro (sem o cabecalho), continuam
///     sendo lidos como estao.
///         ARTX1 + DPAPI(bytes)  -  ARQUIVO INTEIRO cifrado.
///         Base64(DPAPI(linha))  -  UMA LINHA cifrada, sem tab.
/// </summary>
public static class CofreDpapi
{
    // Cabecalho dos arquivos cifrados.
    private static readonly byte[] MAGICO = System.Text.Encoding.ASCII.GetBytes("ARTX1");

    // Entropia fixa da aplicacao; junto com a conta do Windows forma a chave no DPAPI.
    private static readonly byte[] ENTROPIA =
        System.Text.Encoding.UTF8.GetBytes("Artemis-Cache-DPAPI-v1");

    private static readonly UTF8Encoding UTF8_SEM_BOM = new(false);

    /// <summary>Bytes claros cifrados, com o cabecalho <c>ARTX1</c>, para guardar o arquivo.</summary>
    public static byte[] Proteger(byte[] plain)
    {
        if (plain == null) plain = System.Array.Empty<byte>();
        // CurrentUser scope plus ENTROPIA: only the same Windows account, passing the same
        // entropy, can decrypt the result.
        var cifrado = ProtectedData.Protect(plain, ENTROPIA, DataProtectionScope.CurrentUser);
        // Layout is header followed by cipher; with a 5-byte header and 200 cipher bytes the file
        // has 205 bytes.
        var cabecalho = new byte[MAGICO.Length + cifrado.Length];
        System.Buffer.BlockCopy(MAGICO, 0, cabecalho, 0, MAGICO.Length);
        System.Buffer.BlockCopy(cifrado, 0, cabecalho, MAGICO.Length, cifrado.Length);
        return cabecalho;
    }

    /// <summary>
    /// Desprotege, null se nao começa com o HEADER /
    /// não descriptografou / erro
    /// </summary>
    public static byte[] DesprotegerOuNulo(byte[] raw)
    {
        // Without the header this returns null without attempting to decrypt, so plain-text files
        // never reach Unprotect.
        if (!ComecaComMagico(raw)) return null;
        try
        {
            // A file holding only the header yields an empty cipher array; Unprotect then throws
            // and the method returns null.
            var cifrado = new byte[raw.Length - MAGICO.Length];
            System.Buffer.BlockCopy(raw, MAGICO.Length, cifrado, 0, cifrado.Length);
            return ProtectedData.Unprotect(cifrado, ENTROPIA, DataProtectionScope.CurrentUser);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>HEADER ARTX1</summary>
    public static bool ComecaComMagico(byte[] raw)
    {
        // Null or anything shorter than the 5-byte header counts as having no header.
        if (raw == null || raw.Length < MAGICO.Length) return false;
        for (var i = 0; i < MAGICO.Length; i++)
            if (raw[i] != MAGICO[i]) return false;
        return true;
    }

    /// <summary>
    /// Le o arquivo:
    ///     Tem header?
    ///         -Sim : decifra; se falhar, array vazio
    ///         -Nao : gravado claro, bytes como estao
    ///     Sem arquivo: null.
    /// </summary>
    public static byte[] LerBytesClaro(string caminho)
    {
        // Null here means no file; an empty array means the file was encrypted but could not be
        // decrypted, and callers can tell the two apart.
        if (string.IsNullOrEmpty(caminho) || !System.IO.File.Exists(caminho)) return null;
        var raw = System.IO.File.ReadAllBytes(caminho);
        if (ComecaComMagico(raw))
            return DesprotegerOuNulo(raw) ?? System.Array.Empty<byte>();

        return raw;
    }
    
    /// <summary>Grava criptografado, atômicamente o arquivo tambem com o cabecalho <c>ARTX1</c>.</summary>
    public static void GravarBytesAtomico(string caminho, byte[] plain)
    {
        var pasta = System.IO.Path.GetDirectoryName(caminho);
        if (!string.IsNullOrEmpty(pasta)) System.IO.Directory.CreateDirectory(pasta);

        var protegido = Proteger(plain);

        // The temporary file is written first, so a crash part way through leaves the previous
        // file whole.
        var tmp = caminho + ".tmp";
        System.IO.File.WriteAllBytes(tmp, protegido);

        if (System.IO.File.Exists(caminho))
        {
            // Replace keeps the previous content in .cofrebak; if it fails, the copy overwrites in
            // place without a backup.
            try { System.IO.File.Replace(tmp, caminho, caminho + ".cofrebak"); }
            catch
            {
                System.IO.File.Copy(tmp, caminho, true);
                System.IO.File.Delete(tmp);
            }
        }
        else
        {
            System.IO.File.Move(tmp, caminho);
        }
    }

    /// <summary>Linhas decifradas do arquivo.</summary>
    public static string[] LerLinhas(string caminho, System.Text.Encoding enc)
    {
        var raw = LerBytesClaro(caminho);
        if (raw == null) return null;

        // Any BOM in the decoded text is stripped so that the first line does not start with
        // U+FEFF.
        var texto = TirarBom((enc ?? UTF8_SEM_BOM).GetString(raw));
        var lst = new System.Collections.Generic.List<string>();
        using (var rd = new System.IO.StringReader(texto))
        {
            string ln;
            while ((ln = rd.ReadLine()) != null) lst.Add(ln);
        }

        return lst.ToArray();
    }

    /// <summary>Grava as linhas no cofre, o arquivo inteiro cifrado.</summary>
    public static void GravarLinhasAtomico(string caminho, System.Collections.Generic.IEnumerable<string> linhas,
        System.Text.Encoding enc)
    {
        var sb = new System.Text.StringBuilder();
        // Every line, including the last, ends in CRLF, and ReadLine on the reading side accepts
        // this without adding an empty line.
        foreach (var l in linhas) sb.Append($"{l}\r\n");
        
        var bytes = (enc ?? UTF8_SEM_BOM).GetBytes(sb.ToString());
        GravarBytesAtomico(caminho, bytes);
    }

    /// <summary>
    ///     Uma linha em cifra. Base64 e ASCII, nunca tab: assim a linha cifrada
    ///     nunca se confunde com uma linha de texto em colunas.
    /// </summary>
    public static string ProtegerLinha(string linha) => System.Convert.ToBase64String(
        ProtectedData.Protect(UTF8_SEM_BOM.GetBytes(linha ?? ""), ENTROPIA, DataProtectionScope.CurrentUser));

    /// <summary>
    ///     Decifra uma linha, nulo se a linha tem tab (texto antigo), nao e Base64
    ///     ou se foi cifrada por outro usuario.
    /// </summary>
    public static string DesprotegerLinhaOuNulo(string linhaFisica)
    {
        if (string.IsNullOrEmpty(linhaFisica)) return null;
        // A tab marks an old plain-text line; because Base64 never contains a tab, these lines are
        // rejected without trying to decrypt.
        if (linhaFisica.IndexOf('\t') >= 0) return null;
        try
        {
            // Surrounding whitespace is trimmed so that a trailing space or CR does not break the
            // Base64 decoding.
            var raw = System.Convert.FromBase64String(linhaFisica.Trim());
            var dec = ProtectedData.Unprotect(raw, ENTROPIA, DataProtectionScope.CurrentUser);
            return UTF8_SEM_BOM.GetString(dec);
        }
        catch { return null; }
    }

    private static string TirarBom(string s)
        => s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
}
