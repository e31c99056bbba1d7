/*
 * Keeps Help Center progress as a flat string dictionary, loaded lazily from a key=value file and
 * cached for the rest of the process. The typed accessors map to key prefixes (concluido_,
 * voto_faq_, voto_tut_, conquista_) plus two fixed keys. Reads go through _Ler. Every write
 * updates the cache and rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Artemis.FrontEnd.Suporte.Persistencia;

/// <summary>
/// O progresso do usuário na Central de Suporte (tutoriais concluídos, votos, conquistas, última
/// versão vista), em %AppData%\Artemis\suporte_progresso.cfg, uma chave=valor por linha.
/// </summary>
public static class ProgressoUsuario
{
    private static readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "suporte_progresso.cfg");
    /// <summary>
    /// Null until first access. After that the file is not read again, so edits made to it during
    /// the session are not seen.
    /// </summary>
    private static Dictionary<string, string> _cache;

    public static string UltimaVersaoVista { get => _Ler("versao_vista"); set => _Gravar("versao_vista", value); }
    public static string UltimoTutorialAberto { get => _Ler("ultimo_tutorial"); set => _Gravar("ultimo_tutorial", value); }

    public static bool TutorialConcluido(string id) => _Ler("concluido_" + id) == "1";
    public static void MarcarTutorialConcluido(string id) => _Gravar("concluido_" + id, "1");
    /// <summary>
    /// Counts every key with the concluido_ prefix whose value is exactly "1".
    /// </summary>
    public static int TotalConcluidos() => _Carregar().Count(kv => kv.Key.StartsWith("concluido_") && kv.Value == "1");

    /// <summary>
    /// A missing or non-numeric value reads as 0, the same as "no vote".
    /// </summary>
    public static int VotoFAQ(string id) => int.TryParse(_Ler("voto_faq_" + id), out int v) ? v : 0;
    public static void VotarFAQ(string id, int voto) => _Gravar("voto_faq_" + id, voto.ToString());
    public static int VotoTutorial(string id) => int.TryParse(_Ler("voto_tut_" + id), out int v) ? v : 0;
    public static void VotarTutorial(string id, int voto) => _Gravar("voto_tut_" + id, voto.ToString());

    public static bool ConquistaDesbloqueada(string id) => _Ler("conquista_" + id) == "1";
    public static void DesbloquearConquista(string id) => _Gravar("conquista_" + id, "1");

    private static string _Ler(string chave) => _Carregar().TryGetValue(chave, out string v) ? v : null;

    private static Dictionary<string, string> _Carregar()
    {
        if (_cache != null) return _cache;
        var d = new Dictionary<string, string>();
        try
        {
            if (File.Exists(_path))
                foreach (string l in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    // The line is split at the first '=', so a value may itself contain '='.
                    // Example: "concluido_x=1" gives key "concluido_x" and value "1". Lines with
                    // no '=' or starting with '=' are skipped, and a repeated key keeps the last
                    // value.
                    int i = l.IndexOf('=');
                    if (i > 0) d[l.Substring(0, i)] = l.Substring(i + 1);
                }
        }
        catch { }
        // After a read error the cache is an empty dictionary, and the next _Gravar writes only
        // the keys set from then on.
        return _cache = d;
    }

    private static void _Gravar(string chave, string valor)
    {
        var d = _Carregar();
        // Null is stored as an empty string, so reading it back gives "" and not null.
        d[chave] = valor ?? "";
        // progresso nunca derruba a Central: se não gravar, vale só nesta sessão.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // The file is written without a BOM, and reading it with Encoding.UTF8 handles it
            // either way.
            File.WriteAllLines(_path, d.Select(kv => kv.Key + "=" + kv.Value), new UTF8Encoding(false));
        }
        catch { }
    }
}
