/*
 * Maps pipe materials to hydraulic properties and identifies materials and fittings from text.
 * Detect builds one upper-case string from an element's name, its type's name and its
 * calculated-material parameter, then matches keywords in a fixed order. GetEquivalentLength
 * matches a lower-case fitting description and returns an equivalent length in metres from
 * diameter bands. The extension methods are plain per-material tables with a catch-all default.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Extensões para PipeMaterial com propriedades hidraulicas
    /// </summary>
    public static class PipeMaterialExtensions
    {
        /// <summary>
        /// Rugosidade absoluta em mm
        /// </summary>
        public static double GetRoughness(this PipeMaterial m)
        {
            // Absolute roughness in millimetres; any member not listed, Unknown included, gets
            // 0.01.
            switch (m)
            {
                case PipeMaterial.PVC_Soldavel: return 0.0015;
                case PipeMaterial.PVC_Normal: return 0.0015;
                case PipeMaterial.PVC_Reforcado: return 0.0015;
                case PipeMaterial.CPVC: return 0.0015;
                case PipeMaterial.PPR: return 0.007;
                case PipeMaterial.Cobre: return 0.0015;
                case PipeMaterial.AcoGalvanizado: return 0.15;
                case PipeMaterial.Inox: return 0.002;
                case PipeMaterial.PEAD: return 0.007;
                default: return 0.01;
            }
        }

        /// <summary>
        /// Coeficiente de Hazen-Williams C
        /// </summary>
        public static double GetHazenWilliamsC(this PipeMaterial m)
        {
            // Any material not listed, Unknown included, gets C = 130.
            switch (m)
            {
                case PipeMaterial.PVC_Soldavel: return 140;
                case PipeMaterial.PVC_Normal: return 140;
                case PipeMaterial.PVC_Reforcado: return 140;
                case PipeMaterial.CPVC: return 140;
                case PipeMaterial.PPR: return 140;
                case PipeMaterial.Cobre: return 130;
                case PipeMaterial.AcoGalvanizado: return 125;
                case PipeMaterial.Inox: return 130;
                case PipeMaterial.PEAD: return 140;
                default: return 130;
            }
        }
    }

    /// <summary>
    /// Detecta material a partir do nome/tipo do elemento
    /// </summary>
    public static class MaterialDetector
    {
        public static PipeMaterial Detect(Element elem)
        {
            if (elem == null) return PipeMaterial.Unknown;

            // Null names become empty strings, so the concatenation below cannot fail on them.
            string elemName = (elem.Name ?? "").ToUpperInvariant();
            string typeName = "";
            var typeId = elem.GetTypeId();
            // The type name is read only for a valid type id; otherwise it stays empty.
            if (typeId != null && typeId != ElementId.InvalidElementId)
            {
                typeName = (elem.Document.GetElement(typeId)?.Name ?? "").ToUpperInvariant();
            }

            // Tentar via parametros
            var matParam = elem.get_Parameter(BuiltInParameter.RBS_CALCULATED_MATERIAL);
            string matParamStr = (matParam?.AsString() ?? "").ToUpperInvariant();

            // Spaces separate the three parts, so a keyword cannot be formed across two of them.
            string combined = elemName + " " + typeName + " " + matParamStr;

            // Deteccao por palavras-chave
            if (combined.Contains("PPR") || combined.Contains("AQUATHERM"))
                return PipeMaterial.PPR;

            // CPVC is tested before PVC because every CPVC string also contains PVC. The PPR
            // keywords are tested first of all, so a string naming both comes out as PPR.
            if (combined.Contains("CPVC"))
                return PipeMaterial.CPVC;

            if (combined.Contains("PVC"))
            {
                // Within PVC, the weldable keywords win over reinforced. For example, "TUBO PVC
                // SOLDAVEL 25" gives PVC_Soldavel, and a bare "PVC" gives PVC_Normal.
                if (combined.Contains("SOLD") || combined.Contains("MARROM"))
                    return PipeMaterial.PVC_Soldavel;
                if (combined.Contains("REFOR"))
                    return PipeMaterial.PVC_Reforcado;
                return PipeMaterial.PVC_Normal;
            }

            if (combined.Contains("COBRE") || combined.Contains("COPPER"))
                return PipeMaterial.Cobre;

            if (combined.Contains("GALVANIZADO") || combined.Contains("GALV"))
                return PipeMaterial.AcoGalvanizado;

            if (combined.Contains("INOX") || combined.Contains("STAINLESS"))
                return PipeMaterial.Inox;

            if (combined.Contains("PEAD") || combined.Contains("HDPE"))
                return PipeMaterial.PEAD;

            // Returning Unknown lets HydraulicEngine fall back to its own default material.
            return PipeMaterial.Unknown;
        }
    }

    /// <summary>
    /// Comprimentos equivalentes por tipo de acessorio
    /// </summary>
    public static class FittingLossCoefficients
    {
        /// <summary>
        /// Comprimento equivalente em metros para acessorios
        /// </summary>
        public static double GetEquivalentLength(string fittingType, double diameterMm)
        {
            // A null or empty type returns 0; any other text that matches no branch returns the
            // generic 0.5 m at the end.
            if (string.IsNullOrEmpty(fittingType)) return 0.0;

            string typeLower = fittingType.ToLowerInvariant();

            // Branches are tried in order on substrings, so any text containing "90" counts as an
            // elbow even if it also names a tee; "Cotovelo 90" at 32 mm, for example, returns 1.2
            // m.
            if (typeLower.Contains("90") || typeLower.Contains("cotovelo") || typeLower.Contains("joelho"))
            {
                // Cotovelo 90
                if (diameterMm <= 25) return 1.1;
                // Each bound is inclusive, so 32 mm still returns 1.2 while 33 mm moves to 1.5.
                if (diameterMm <= 32) return 1.2;
                if (diameterMm <= 40) return 1.5;
                if (diameterMm <= 50) return 2.0;
                if (diameterMm <= 75) return 3.2;
                return 3.4;
            }
            else if (typeLower.Contains("45"))
            {
                if (diameterMm <= 25) return 0.4;
                if (diameterMm <= 32) return 0.5;
                if (diameterMm <= 40) return 0.7;
                if (diameterMm <= 50) return 0.9;
                return 1.2;
            }
            else if (Regex.IsMatch(typeLower, @"\bt[eê]\b") || typeLower.Contains("tee"))
            {
                // The regex accepts "te" or "tê" only as a whole word, so words that merely
                // contain those letters are not counted as tees.
                if (diameterMm <= 25) return 0.7;
                if (diameterMm <= 32) return 0.8;
                if (diameterMm <= 40) return 1.0;
                if (diameterMm <= 50) return 1.5;
                return 2.2;
            }
            else if (typeLower.Contains("derivacao") || typeLower.Contains("branch"))
            {
                // Side-branch lengths are the largest in this table, reaching 7.5 m above 50 mm.
                if (diameterMm <= 25) return 2.3;
                if (diameterMm <= 32) return 2.4;
                if (diameterMm <= 40) return 3.1;
                if (diameterMm <= 50) return 4.6;
                return 7.5;
            }
            else if (typeLower.Contains("registro") || typeLower.Contains("valv"))
            {
                // Valves match on "registro" or on any text containing "valv".
                if (diameterMm <= 25) return 0.3;
                if (diameterMm <= 32) return 0.5;
                if (diameterMm <= 40) return 0.6;
                if (diameterMm <= 50) return 0.8;
                return 1.0;
            }
            else if (typeLower.Contains("reducao") || typeLower.Contains("reducer"))
            {
                // Reductions use only three bands, split at 32 and 50 mm.
                if (diameterMm <= 32) return 0.4;
                if (diameterMm <= 50) return 0.7;
                return 1.0;
            }
            else if (typeLower.Contains("curva"))
            {
                // Bends match on "curva" only after the elbow, 45°, tee, branch, valve and
                // reduction tests have all failed.
                if (diameterMm <= 25) return 0.4;
                if (diameterMm <= 32) return 0.5;
                if (diameterMm <= 40) return 0.6;
                if (diameterMm <= 50) return 0.7;
                return 1.0;
            }

            // Default: valor generico
            return 0.5;
        }
    }
}
