using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ProdutividadeArtemis.Biblioteca
{
    /// <summary>Config persistente da Biblioteca (convenção do Artemis: AppData\Artemis\*.cfg).
    /// Guarda a pasta da biblioteca ativa e as raízes registradas, pra sobreviver a reboot do Revit.</summary>
    public static class BibliotecaConfig
    {
        static readonly string CFG_DIR  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
        static readonly string CFG_PATH = Path.Combine(CFG_DIR, "biblioteca.cfg");

        /// <summary>Cada usuário pode ter uma pasta própria (banco de dados local). A pasta é
        /// persistida pra sobreviver a reboot do Revit.</summary>
        public static string LerPasta()   // biblioteca ATIVA (a que está em uso agora)
        {
            try
            {
                if (!File.Exists(CFG_PATH)) return "";
                foreach (var l in File.ReadAllLines(CFG_PATH, Encoding.UTF8))
                {
                    var t = l.Trim(); if (t.Length == 0 || t.StartsWith("#")) continue;
                    int i = t.IndexOf('=');
                    // Returns the first "pasta=" line; keys are matched case-insensitively and any
                    // line without '=' is ignored.
                    if (i >= 1 && t.Substring(0, i).Trim().Equals("pasta", StringComparison.OrdinalIgnoreCase))
                        return t.Substring(i + 1).Trim();
                }
            }
            catch { }
            return "";
        }

        /// <summary>Todas as raízes de biblioteca registradas. A ATIVA (<c>pasta=</c>) entra
        /// primeiro se ainda não estiver entre as raízes.</summary>
        public static System.Collections.Generic.List<string> LerRaizes()
        {
            var lista = new System.Collections.Generic.List<string>();
            try
            {
                if (File.Exists(CFG_PATH))
                    foreach (var l in File.ReadAllLines(CFG_PATH, Encoding.UTF8))
                    {
                        var t = l.Trim(); if (t.Length == 0 || t.StartsWith("#")) continue;
                        int i = t.IndexOf('=');
                        if (i >= 1 && t.Substring(0, i).Trim().Equals("raiz", StringComparison.OrdinalIgnoreCase))
                        {
                            var v = t.Substring(i + 1).Trim();
                            // Roots are deduplicated case-insensitively and first occurrence wins,
                            // matching Windows path comparison.
                            if (v.Length > 0 && !lista.Any(r => r.Equals(v, StringComparison.OrdinalIgnoreCase))) lista.Add(v);
                        }
                    }
                var ativa = LerPasta();
                // The active folder is put at the front only if it is missing, so "raiz=" entries
                // normally keep their file order.
                if (!string.IsNullOrEmpty(ativa) && !lista.Any(r => r.Equals(ativa, StringComparison.OrdinalIgnoreCase)))
                    lista.Insert(0, ativa);
            }
            catch { }
            return lista;
        }

        /// <summary>Grava a biblioteca ATIVA e registra a raiz nas conhecidas.</summary>
        public static void DefinirAtiva(string pasta)
        {
            if (string.IsNullOrWhiteSpace(pasta)) return;
            var raizes = LerRaizes();
            if (!raizes.Any(r => r.Equals(pasta, StringComparison.OrdinalIgnoreCase))) raizes.Add(pasta);
            _Gravar(pasta, raizes);
        }

        /// <summary>Remove uma raiz das conhecidas (não apaga pasta do disco).
        /// Se ela era a ativa, promove a próxima raiz conhecida como nova ativa.
        /// Retorna o caminho da biblioteca ativa após a operação.</summary>
        public static string EsquecerRaiz(string pasta)
        {
            if (string.IsNullOrWhiteSpace(pasta)) return LerPasta();
            // Drop the forgotten root before choosing a new active folder, so the forgotten one
            // can never be promoted.
            var raizes = LerRaizes().Where(r => !r.Equals(pasta, StringComparison.OrdinalIgnoreCase)).ToList();
            var ativa = LerPasta();
            if (ativa != null && ativa.Equals(pasta, StringComparison.OrdinalIgnoreCase))
                ativa = raizes.FirstOrDefault() ?? "";
            _Gravar(ativa, raizes);
            return ativa;
        }

        static void _Gravar(string ativa, System.Collections.Generic.List<string> raizes)
        {
            try
            {
                // Rewrites the whole file, so comments or unknown keys added by hand are lost.
                // Write failures are swallowed silently.
                Directory.CreateDirectory(CFG_DIR);
                var linhas = new System.Collections.Generic.List<string>
                {
                    "# RaltaTix — Biblioteca de Familias",
                    "# pasta = biblioteca ATIVA · raiz = cada biblioteca registrada",
                    "pasta=" + ativa
                };
                foreach (var r in raizes) linhas.Add("raiz=" + r);
                File.WriteAllLines(CFG_PATH, linhas, Encoding.UTF8);
            }
            catch { }
        }
    }
}
