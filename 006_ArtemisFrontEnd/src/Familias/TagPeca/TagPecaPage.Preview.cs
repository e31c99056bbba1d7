/*
 * Recognizes the built-in piece tag family by its name and draws a sample tag preview once,
 * keeping the result in a static cache shared by every page instance.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Preferencias;
using Artemis.Core;

namespace Artemis.FrontEnd.Familias.TagPeca
{
    public partial class TagPecaPage
    {
        // ── Preview da tag de peca hidrossanitaria ─────

        internal static bool EhTagPecaRaltaTix(string nomeFamilia)
        {
            if (string.IsNullOrWhiteSpace(nomeFamilia)) return false;
            // The name is trimmed and compared ignoring case.
            return string.Equals(nomeFamilia.Trim(), "RaltaTix - Tag Peça Hidrossanitária", StringComparison.OrdinalIgnoreCase);
        }

        internal static DrawingImage PreviaTagPecaRaltaTix()
        {
            // A failed drawing leaves the cache null, so the next call tries to draw again.
            if (_previaTagCache != null) return _previaTagCache;
            try
            {
                _previaTagCache = DesenharTagPeca(AMOSTRA_SIGLA, AMOSTRA_DIAMETRO, AMOSTRA_ALTURA);
            }
            catch
            {
                _previaTagCache = null;
            }
            return _previaTagCache;
        }
    }
}
