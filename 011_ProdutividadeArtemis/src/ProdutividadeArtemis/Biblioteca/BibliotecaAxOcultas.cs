using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ProdutividadeArtemis.Biblioteca
{
    /// <summary>Categorias e itens da BIBLIOTECA RaltaTix ocultos pelo usuário.
    ///  Estado LOCAL (%AppData%\RaltaTix), 1 chave por linha; carregado uma vez e mantido em memória.</summary>
    public static class BibliotecaAxOcultas
    {
        /// <summary>
        /// Category names and "item:" keys share this one set, compared ignoring case.
        /// </summary>
        private static HashSet<string> _set;
        private static readonly object _lk = new object();
        private static string _Caminho => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RaltaTix", "biblioteca_ax_ocultas.cfg");

        /// <summary>Lê o arquivo na primeira chamada; depois devolve o conjunto em memória.</summary>
        private static HashSet<string> _Carregar()
        {
            lock (_lk)
            {
                // The first load wins; edits made to the file afterwards are not read until the
                // process restarts.
                if (_set != null) return _set;
                _set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (File.Exists(_Caminho))
                        foreach (string l in File.ReadAllLines(_Caminho))
                            if (!string.IsNullOrWhiteSpace(l)) _set.Add(l.Trim());
                }
                catch { _set = null; return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
                return _set;
            }
        }

        private static void _Salvar()
        {
            // Se a leitura falhou, nada é gravado: o arquivo no disco não é sobrescrito.
            if (_set == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_Caminho));
                // The whole set is rewritten on each change. A write error is swallowed, so the
                // in-memory state can end up ahead of the file.
                File.WriteAllLines(_Caminho, _set.ToArray());
            }
            catch { }
        }

        public static bool EstaOculta(string categoria)
            => !string.IsNullOrEmpty(categoria) && _Carregar().Contains(categoria.Trim());

        public static void Ocultar(string categoria)
        {
            if (string.IsNullOrWhiteSpace(categoria)) return;
            // The file is written only when the set actually changed.
            lock (_lk) { if (_Carregar().Add(categoria.Trim())) _Salvar(); }
        }

        public static void Restaurar(string categoria)
        {
            if (string.IsNullOrWhiteSpace(categoria)) return;
            lock (_lk) { if (_Carregar().Remove(categoria.Trim())) _Salvar(); }
        }

        public static List<string> Listar()
        {
            // só NOMES de categoria: as entradas "item:" (itens avulsos) ficam de fora
            lock (_lk)
                return _Carregar().Where(l => !l.StartsWith("item:", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ---------------- ITENS avulsos da Biblioteca RaltaTix ----------------
        // Mesma lista, com prefixo "item:" na chave.
        // A chave fica no cfg mesmo se o item sumir do catálogo: se ele voltar, continua oculto.

        private static string _ChaveItem(string idRemoto) => "item:" + idRemoto;

        public static bool EstaOcultoItem(string idRemoto)
            => !string.IsNullOrEmpty(idRemoto) && _Carregar().Contains(_ChaveItem(idRemoto));

        public static void OcultarItem(string idRemoto)
        {
            if (string.IsNullOrWhiteSpace(idRemoto)) return;
            // The id is not trimmed here, unlike category names. A padded id therefore makes a key
            // that is stored trimmed on reload.
            lock (_lk) { if (_Carregar().Add(_ChaveItem(idRemoto))) _Salvar(); }
        }

        public static void RestaurarItem(string idRemoto)
        {
            if (string.IsNullOrWhiteSpace(idRemoto)) return;
            lock (_lk) { if (_Carregar().Remove(_ChaveItem(idRemoto))) _Salvar(); }
        }

        public static List<string> ListarItens()
        {
            lock (_lk)
                return _Carregar().Where(l => l.StartsWith("item:", StringComparison.OrdinalIgnoreCase))
                    .Select(l => l.Substring(5))
                    .OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
