using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Cache de previa por <c>FamilySymbol</c>, limitado aos <c>TETO</c> itens mais recentes.
    /// A chave junta a identidade do documento, o <c>UniqueId</c> do símbolo e o
    /// <c>VersionGuid</c> da família e do símbolo, então edição que sobe a versão vira miss.
    /// </summary>
    internal static class CachePreviaTag
    {
        private const int TETO = 48;

        private static readonly object _trava = new object();
        private static readonly List<string> _ordem = new List<string>();
        private static readonly Dictionary<string, BitmapImage> _mapa =
            new Dictionary<string, BitmapImage>(StringComparer.Ordinal);

        /// <summary>
        /// These counters are changed only under _trava and are never reset, not even by
        /// LimparTudo.
        /// </summary>
        internal static int Acertos;
        internal static int Faltas;

        /// <summary>
        /// Chave composta pelos componentes separados por <c>|</c>, com o marcador de versão da
        /// chave no fim. Devolve null quando não há documento, símbolo ou família.
        /// </summary>
        internal static string Chave(Document doc, FamilySymbol sym, bool ocultarPlanos)
        {
            // A null key makes Buscar return null without counting a miss, and makes Guardar store
            // nothing.
            if (doc == null || sym == null) return null;
            try
            {
                Family fam = sym.Family;
                if (fam == null) return null;
                return ChaveDe(
                    IdentidadeDoc(doc),
                    sym.UniqueId,
                    fam.VersionGuid, sym.VersionGuid,
                    ocultarPlanos);
            }
            catch { return null; }
        }

        internal static string ChaveDe(string identidadeDoc, string simboloUniqueId,
            Guid famVG, Guid symVG, bool ocultarPlanos)
        {
            return identidadeDoc + "|"
                + simboloUniqueId + "|"
                + famVG.ToString("N") + "|"
                + symVG.ToString("N") + "|"
                + (ocultarPlanos ? "1" : "0")
                + "|r2";
        }

        /// <summary>
        /// Identidade do documento a partir do hash da sessão e do caminho do arquivo.
        /// </summary>
        internal static string IdentidadeDoc(Document doc)
        {
            if (doc == null) return null;
            // If reading PathName throws, the empty path is used, so the document falls back to
            // the session identity.
            string path = "";
            try { path = doc.PathName ?? ""; } catch { }
            return IdentidadeDoDocumento(doc.GetHashCode(), path);
        }

        /// <summary>
        /// Doc salvo entra pelo path, sem diferenciar maiúsculas. Unsaved fica em sessão.
        /// </summary>
        internal static string IdentidadeDoDocumento(int hashDaSessao, string pathName)
        {
            string path = (pathName ?? "").Trim();
            if (path.Length == 0)
                return Artemis.Shared.PreparoFamiliasRegra.IdentidadeDoDocumento(hashDaSessao, "");
            // Upper-casing the path means "C:\a.rvt" and "c:\A.RVT" give the same identity, so
            // both documents share their entries.
            return "rvt:" + path.ToUpperInvariant();
        }

        internal static BitmapImage Buscar(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return null;
            lock (_trava)
            {
                BitmapImage img;
                if (_mapa.TryGetValue(chave, out img) && img != null)
                { Acertos++; return img; }
                Faltas++;
                return null;
            }
        }

        internal static void Guardar(string chave, BitmapImage img)
        {
            if (string.IsNullOrEmpty(chave) || img == null) return;
            // WPF images can be shared across threads only once frozen; an image that cannot be
            // frozen is never stored, so every entry in the map is frozen.
            if (img.CanFreeze && !img.IsFrozen) img.Freeze();
            if (!img.IsFrozen) return;
            lock (_trava)
            {
                // A key already present keeps its original position in _ordem, so replacing it
                // does not make it newer; eviction follows insertion order, not last use.
                if (!_mapa.ContainsKey(chave)) _ordem.Add(chave);
                _mapa[chave] = img;
                // _ordem and _mapa always hold the same keys, so trimming _ordem down to TETO (48)
                // also bounds the map; inserting a 49th key drops the oldest one.
                while (_ordem.Count > TETO)
                {
                    string velho = _ordem[0];
                    _ordem.RemoveAt(0);
                    _mapa.Remove(velho);
                }
            }
        }

        /// <summary>
        /// Derruba o executor de tubo e as previas do doc.
        /// </summary>
        internal static void Limpar(Document doc)
        {
            // The pipe executor is dropped even when no identity can be built for the document.
            try { PreviaTagNoTuboAction.Limpar(doc); } catch { }
            string prefixo;
            try
            {
                string id = IdentidadeDoc(doc);
                if (id == null) return;
                prefixo = id + "|";
            }
            catch { return; }
            lock (_trava)
            {
                List<string> derrubar = new List<string>();
                // The prefix ends in "|", so identity "rvt:C:\A" does not match keys belonging to
                // "rvt:C:\AB".
                foreach (string chave in _ordem)
                    if (chave.StartsWith(prefixo, StringComparison.Ordinal)) derrubar.Add(chave);
                foreach (string chave in derrubar)
                {
                    _ordem.Remove(chave);
                    _mapa.Remove(chave);
                }
            }
        }

        /// <summary>
        /// Derruba o executor de tubo e as previas de todos os documentos.
        /// </summary>
        internal static void LimparTudo()
        {
            try { PreviaTagNoTuboAction.Limpar(null); } catch { }
            lock (_trava)
            {
                _ordem.Clear();
                _mapa.Clear();
            }
        }

        internal static string Resumo()
        {
            lock (_trava)
                return _mapa.Count + " previa(s) no cache"
                    + " | acertos " + Acertos + " de " + (Acertos + Faltas) + " busca(s)";
        }
    }
}
