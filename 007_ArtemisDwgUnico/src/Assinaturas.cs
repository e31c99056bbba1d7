/*
 * Builds text signatures for colors, layers, text styles, line types, dimension styles and block
 * definitions by joining chosen properties with '|'. Equal signatures mark table entries as
 * duplicates. Doubles go through R, so values that differ only past the third decimal produce the
 * same text. Formatting uses the invariant culture, so the decimal separator does not change with
 * machine settings. Color signatures are reused inside layer and block signatures.
 */
using System;
using System.Linq;
using System.Text;
using CSMath;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Artemis.DwgUnico
{
    /// <summary>
    /// Assinatura canônica de tabelas para deduplicação de estilos e definições.
    /// Formato da assinatura: valor|valor|valor... numa string.
    /// </summary>
    public static class Assinaturas
    {
        static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Rounds to three decimals and prints at most three decimal places with trailing zeros
        /// dropped; e.g. 2.50049 gives "2.5" and 1.0 gives "1".
        /// </summary>
        static string R(double d) => Math.Round(d, 3).ToString("0.###", CI);

        public static string Cor(Color c)
        {
            // ByLayer and ByBlock are tested before true color, so those two states never fall
            // through to the RGB or index form.
            if (c.IsByLayer) return "BL";
            if (c.IsByBlock) return "BB";
            if (c.IsTrueColor) return "T" + c.R + "." + c.G + "." + c.B;
            return "I" + c.Index;
        }

        public static string Camada(Layer l) =>
            Cor(l.Color) + "|" + (l.LineType != null ? l.LineType.Name : "") + "|" + (int)l.LineWeight + "|" + (int)l.Flags + "|" + l.PlotFlag + "|" + l.IsOn;

        public static string EstiloTexto(TextStyle t) =>
            t.Filename + "|" + t.BigFontFilename + "|" + R(t.Height) + "|" + R(t.Width) + "|" + R(t.ObliqueAngle) + "|" + (int)t.Flags + "|" + (int)t.MirrorFlag;

        public static string TipoLinha(LineType lt)
        {
            var sb = new StringBuilder();
            // Pattern length and segment count come before the per-segment length:flags pairs, so
            // patterns with different numbers of segments cannot produce the same text.
            sb.Append(R(lt.PatternLength)).Append('|').Append(lt.Segments.Count());
            foreach (var seg in lt.Segments) sb.Append('|').Append(R(seg.Length)).Append(':').Append((int)seg.Flags);
            return sb.ToString();
        }

        public static string EstiloCota(DimensionStyle d) =>
            R(d.ScaleFactor) + "|" + R(d.ArrowSize) + "|" + R(d.TextHeight) + "|" + R(d.LinearScaleFactor) + "|" + (d.Style != null ? d.Style.Name : "") +
            "|" + R(d.ExtensionLineOffset) + "|" + R(d.ExtensionLineExtension) + "|" + (int)d.DimensionUnit + "|" + d.DecimalPlaces;

        /// <summary>Assinatura canônica de um bloco (definição): ponto base + flags + contagem de tipos de entidade + caixa envolvente.</summary>
        public static string Bloco(BlockRecord b)
        {
            var sb = new StringBuilder();
            // A block with no BlockEntity gets the origin as its base point, and its XRefPath
            // field is left out entirely rather than written empty.
            var bp = b.BlockEntity != null ? b.BlockEntity.BasePoint : XYZ.Zero;
            sb.Append(R(bp.X)).Append(',').Append(R(bp.Y)).Append(',').Append(R(bp.Z)).Append('|');
            sb.Append((int)b.Flags).Append('|');
            if (b.BlockEntity != null) sb.Append(b.BlockEntity.XRefPath ?? "").Append('|');
            // The entities are listed once so the total count and the grouping read the same
            // sequence.
            var ents = b.Entities.ToList();
            sb.Append(ents.Count).Append('|');
            // contagem por (objeto+layer+cor+block-name) — discrimina conteúdos diferentes do mesmo nome
            foreach (var g in ents.GroupBy(e => e.ObjectName + "@" + (e.Layer != null ? e.Layer.Name : "") + "@" + Cor(e.Color) + "@" + (e is ACadSharp.Entities.Insert ins ? ins.Block.Name : "")).OrderBy(g => g.Key, StringComparer.Ordinal))
                sb.Append(g.Key).Append('=').Append(g.Count()).Append(';');
            // bounding box 2D quantizado
            try
            {
                // Only Finite or Point extents add a box, so other extents add nothing. An
                // exception here writes "|bb=?" instead of failing the whole signature.
                var bb = b.GetBoundingBox();
                if (bb.Extent == BoundingBoxExtent.Finite || bb.Extent == BoundingBoxExtent.Point)
                    sb.Append("|bb=").Append(R(bb.Min.X)).Append(',').Append(R(bb.Min.Y)).Append(',').Append(R(bb.Max.X)).Append(',').Append(R(bb.Max.Y));
            }
            catch { sb.Append("|bb=?"); }
            return sb.ToString();
        }
    }
}
