using System;
using System.Collections.Generic;
using System.IO;

namespace ProdutividadeArtemis.Biblioteca
{
    /// <summary>Favoritos da Biblioteca RaltaTix: itens E categorias marcados com estrela.
    ///  Estado LOCAL (%AppData%\RaltaTix), no padrão da BibliotecaAxOcultas:
    ///   1 chave por linha; carregado uma vez e mantido em memória.
    ///  Chaves: ax:= item RaltaTix; loc:= familia do disco (caminho);
    ///   cat:&lt;fonte>:&lt;nome minúsculo> = categoria inteira.</summary>
    public static class BibliotecaFavoritos
    {
        /// <summary>
        /// This set holds the ax:, loc: and cat: keys together and compares them ignoring case.
        /// </summary>
        private static HashSet<string> _set;
        private static readonly object _lk = new object();
        private static string _Caminho => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RaltaTix", "biblioteca_favoritos.cfg");

        public static string Chave(ItemBiblioteca it)
        {
            // A null item gives an empty key, which _AlternarChave rejects.
            if (it == null) return "";
            // Local keys are lowercased paths, so the same file matches however its path is cased.
            return it.EhRemoto ? "ax:" + it.IdRemoto : "loc:" + (it.CaminhoArquivo ?? "").ToLowerInvariant();
        }

        private static HashSet<string> _Carregar()
        {
            lock (_lk)
            {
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

        /// <summary>Chave de uma categoria — fonte e nome separados por ':'.</summary>
        public static string ChaveCategoria(string categoria, string fonte)
            => "cat:" + fonte + ":" + (categoria ?? "").ToLowerInvariant();

        public static bool EhFavorito(ItemBiblioteca it) => _Carregar().Contains(Chave(it));

        public static bool EhFavoritaCategoria(string categoria, string fonte)
            => _Carregar().Contains(ChaveCategoria(categoria, fonte));

        /// <summary>Alterna o item; devolve o NOVO estado (true = favorito).</summary>
        public static bool Alternar(ItemBiblioteca it) => _AlternarChave(Chave(it));

        /// <summary>Alterna a categoria inteira; devolve o novo estado.</summary>
        public static bool AlternarCategoria(string categoria, string fonte)
            => _AlternarChave(ChaveCategoria(categoria, fonte));

        private static bool _AlternarChave(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return false;
            lock (_lk)
            {
                var s = _Carregar();
                // If the key is present it is removed, giving false; if absent it is added, giving
                // true. Either way the new state is returned.
                bool vira = s.Contains(chave) ? !s.Remove(chave) : s.Add(chave);
                // Written on every toggle, because a toggle always changes the set.
                _Salvar(s);
                return vira;
            }
        }

        /// <summary>Chave de item LOCAL pelo caminho do arquivo (pra migrar "loc:" quando o arquivo
        ///  é renomeado).</summary>
        public static string ChaveLocal(string caminhoArquivo)
            => "loc:" + (caminhoArquivo ?? "").ToLowerInvariant();

        /// <summary>Troca uma chave por outra mantendo a marca (rename de arquivo).
        ///  No-op se a velha não era favorita.</summary>
        public static void MoverChave(string chaveAntiga, string chaveNova)
        {
            if (string.IsNullOrEmpty(chaveAntiga) || string.IsNullOrEmpty(chaveNova)) return;
            lock (_lk)
            {
                var s = _Carregar();
                // Nothing is written if the old key was not a favourite. If the new key already
                // exists, the two simply merge.
                if (!s.Remove(chaveAntiga)) return;
                s.Add(chaveNova);
                _Salvar(s);
            }
        }

        /// <summary>Marca a chave como favorita (sem alternar).</summary>
        public static void Marcar(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return;
            lock (_lk)
            {
                var s = _Carregar();
                if (!s.Add(chave)) return; // já marcado: nenhuma escrita à toa
                _Salvar(s);
            }
        }

        private static void _Salvar(HashSet<string> s)
        {
            // Only the set actually loaded from disk is written back; if reading failed, nothing is saved.
            if (s == null || !ReferenceEquals(s, _set)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_Caminho));
                // Written inside the caller's lock, so concurrent toggles cannot interleave their
                // rewrites.
                File.WriteAllLines(_Caminho, s);
            }
            catch { }
        }
    }
}
