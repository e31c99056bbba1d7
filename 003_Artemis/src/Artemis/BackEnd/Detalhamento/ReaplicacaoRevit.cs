/*
 * Supplies the Revit-dependent parts of tag reapplication: converting between ElementId and long,
 * and building a text key for a view's state. The key joins the document path, view id, scale,
 * crop box, view direction and a short hash of the preferences file, so a change in any of them
 * gives a different key.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Trechos da reaplicação de tags que usam a API do Revit: ids e chave de estado de vista.
    /// </summary>
    public static class ReaplicacaoRevit
    {
        private static string _cfgHash;
        private static DateTime _cfgQuando;

        /// <summary>Id Revit como long.</summary>
        public static long Id(ElementId id)
        {
            return id.Value;
        }

        public static ElementId IdDe(long v)
        {
            return new ElementId(v);
        }

        public static string CfgHash()
        {
            // Reuses the hash if it was computed less than 10 seconds ago, so building many view
            // keys in a row reads the file once; on the first call _cfgHash is null.
            if (_cfgHash != null && (DateTime.Now - _cfgQuando).TotalSeconds < 10)
            {
                return _cfgHash;
            }

            // "-" remains when the file is absent or reading or hashing throws; the empty catch
            // keeps the key buildable.
            string h = "-";
            try
            {
                string caminho = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.ApplicationData),
                    "Artemis",
                    "preferencias.cfg");
                if (System.IO.File.Exists(caminho))
                {
                    using (MD5 md5 = MD5.Create())
                    {
                        // MD5 as hex without dashes, first 12 characters (48 bits of the digest).
                        h = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(caminho))).Replace("-", "").Substring(0, 12);
                    }
                }
            }
            catch
            {
            }

            // The fallback "-" is cached as well, so a missing file is rechecked only after the 10
            // seconds.
            _cfgHash = h;
            _cfgQuando = DateTime.Now;
            return h;
        }

        /// <summary>
        /// Chave de estado da vista: documento + id + escala + crop + direção + cfg.
        /// </summary>
        public static string ChaveVista(Document doc, View v)
        {
            // Stays "-" when the crop is inactive or reading it throws.
            string crop = "-";
            try
            {
                if (v.CropBoxActive && v.CropBox != null)
                {
                    BoundingBoxXYZ cb = v.CropBox;
                    // Nine numbers, with the transform origin, so moving the crop changes the key.
                    crop = string.Join(",", new double[]
                    {
                        cb.Min.X, cb.Min.Y, cb.Min.Z, cb.Max.X, cb.Max.Y, cb.Max.Z,
                        cb.Transform.Origin.X, cb.Transform.Origin.Y, cb.Transform.Origin.Z
                    }.Select(ReaplicacaoDeTags.A));
                }
            }
            catch
            {
            }

            XYZ d = v.ViewDirection;
            return doc.PathName + "|" + Id(v.Id).ToString(CultureInfo.InvariantCulture)
                + "|1:" + v.Scale.ToString(CultureInfo.InvariantCulture)
                + "|" + crop
                + "|" + ReaplicacaoDeTags.A(d.X)
                + "," + ReaplicacaoDeTags.A(d.Y)
                + "," + ReaplicacaoDeTags.A(d.Z)
                + "|cfg" + CfgHash();
        }
    }
}
