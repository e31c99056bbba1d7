/*
 * Holds the rule that decides whether a view is kept for a given mode, plus data carriers used
 * when matching existing views to target views. Manter, HierarquiaVista.DoMarcador and RotuloCurto
 * contain the only logic; the remaining classes carry fields between steps, and an id of -1 means
 * none is set.
 */
using System;
using Autodesk.Revit.DB;

namespace CriarVistas
{
    public static class RegraMarcasCV
    {
        public static bool Manter(string modo, bool ehCorte, bool ehElev, bool nosso, string discDoNosso, string discDaVista)
        {
            // Mode area keeps only views that are neither section nor elevation, and mode corte
            // keeps nothing.
            if (modo == "area") return !ehCorte && !ehElev;
            if (modo == "corte") return false;
            // Any other mode, null included, keeps plain views and also keeps our own view when
            // the view has no discipline or both disciplines are equal; ("x", true, false, true,
            // "E", null) gives true. Strings are compared ordinally.
            return (!ehCorte && !ehElev) || (nosso && (discDaVista == null || discDoNosso == discDaVista));
        }
    }

    public sealed class HierarquiaVista
    {
        public string Pavimento { get; set; }
        public string Area { get; set; }
        public string Sub { get; set; }
        public string Detalhe { get; set; }
        public string Disciplina { get; set; }

        public bool EhMaeDeDependentes { get; set; }

        public bool VeioDoMarcador { get; set; }

        public static HierarquiaVista DoMarcador(string papel, string pavimento, string area, string sub, string detalhe, string disciplina)
        {
            // Empty strings become null so later checks only need to test for null; papel must be
            // exactly mae, case-sensitive, to mark a parent of dependents.
            return new HierarquiaVista
            {
                Pavimento = string.IsNullOrEmpty(pavimento) ? null : pavimento,
                Area      = string.IsNullOrEmpty(area)      ? null : area,
                Sub       = string.IsNullOrEmpty(sub)       ? null : sub,
                Detalhe   = string.IsNullOrEmpty(detalhe)   ? null : detalhe,
                Disciplina= string.IsNullOrEmpty(disciplina)? null : disciplina,
                EhMaeDeDependentes = string.Equals(papel, "mae", StringComparison.Ordinal),
                VeioDoMarcador = true
            };
        }

        public string RotuloCurto
        {
            get
            {
                // Falls back to Planta when no detail is set.
                if (!string.IsNullOrEmpty(Detalhe)) return Detalhe;
                return "Planta";
            }
        }
    }

    public sealed class VistaExistenteCV
    {
        public long Id;
        public string Nome = "";
        public string Papel = "";
        public string NivelUniqueId = "";
        public string Pavimento = "";
        public string Area = "";
        public string Sub = "";
        public string Detalhe = "";
        public string Disciplina = "";
        public string Extra = "";
        public bool TemMarca;
        public int Escala;
        public bool EscalaImposta;
    }

    public sealed class AlvoVistaCV
    {
        public string Nome = "";
        public string Papel = "";
        public string NivelUniqueId = "";
        public string Pavimento = "";
        public string Area = "";
        public string Sub = "";
        public string Detalhe = "";
        public string Disciplina = "";
        public int Escala;
    }

    public sealed class CasamentoVistaCV
    {
        public ComoCasouCV Como;
        public long Id = -1;
        /// <summary>
        /// Only PeloMarcador and PeloNomeLegado count as an existing view; any other ComoCasouCV
        /// value means there is none, and Id starts at -1.
        /// </summary>
        public bool Existe { get { return Como == ComoCasouCV.PeloMarcador || Como == ComoCasouCV.PeloNomeLegado; } }

        public string NomeAtual;
        public bool NomeDifere;
        public bool EscalaPresumida;
    }

    public sealed class PlanoMaeEscalaCV
    {
        public ComoCasouCV Como;
        public string CriarComNome;
        public string NomeAlvo;

        /// <summary>
        /// Both ids default to -1, which means unset.
        /// </summary>
        public long UsarId = -1;

        public long OcupadoPor = -1;
    }
}
