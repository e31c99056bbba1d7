using System;
using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;


namespace CriarVistas
{
    /// <summary>
    /// Estado da c&oacute;pia de plantas de <i>um</i> pavimento no lote: a matriz
    /// de onde as plantas s&atilde;o duplicadas e quantas foram tiradas dela.
    /// </summary>
    public sealed class CopiaPlantasCV
    {
        #region Estado

        /// <summary>N&iacute;vel do pavimento. A c&oacute;pia &eacute; de UM pavimento:
        /// se pedirem outro, o caminho antigo.</summary>
        public ElementId NivelId { get; private set; }

        /// <summary>Id da c&oacute;pia do recorte usada como matriz das pr&oacute;ximas.</summary>
        public ElementId MatrizId { get; private set; }

        /// <summary>
        /// Once true it never goes back to false for this object. Every later CapturarMatriz or
        /// Copiar call does nothing or returns null.
        /// </summary>
        public bool Desligada { get; private set; }
        public string MotivoDesligou { get; private set; }
        public int Copias { get; private set; }
        public int Falhas { get; private set; }

        #endregion

        #region Roteiro

        public CopiaPlantasCV(ElementId nivelId)
        {
            NivelId = nivelId;
        }

        /// <summary>
        /// Compares the raw id values. A null on either side never matches, so copying is refused.
        /// </summary>
        private bool _MesmoNivel(ElementId nivelId)
        {
            return nivelId != null && NivelId != null &&
                   ElementIdCompat.ValorId(nivelId) == ElementIdCompat.ValorId(NivelId);
        }

        /// <summary>
        /// Desliga o caminho no resto do lote: a planta passa a nascer pelo
        /// caminho antigo. Um segundo desligar n&atilde;o grava de novo.
        /// </summary>
        public void Desligar(string motivo)
        {
            if (Desligada)
            {
                return;
            }

            Desligada = true;
            MotivoDesligou = motivo;
            _Diag("planta por copia DESLIGADA no resto do pavimento: " + motivo);
        }

        /// <summary>
        /// Guarda a matriz: duplicata da planta recortada, feita uma vez s&oacute;,
        /// antes de escala e modelo serem aplicados.
        /// </summary>
        public void CapturarMatriz(Document doc, ViewPlan recortada, ElementId nivelId,
            List<string> avisos = null, ICollection<ElementId> vinculosOcultosCedo = null)
        {
            // So a PRIMEIRA.
            if (Desligada || MatrizId != null || recortada == null || doc == null)
            {
                // Only the first recorte is captured. Later calls, a disabled state or missing
                // inputs leave the current matriz unchanged.
                return;
            }

            if (!_MesmoNivel(nivelId))
            {
                return;
            }

            var sw = EtapaCV.Agora();
            ElementId dupId = null;
            try
            {
                // The duplicate is taken before scale and template are applied, so every copy
                // starts from the bare cropped plan.
                dupId = recortada.Duplicate(ViewDuplicateOption.Duplicate);
                var dup = doc.GetElement(dupId) as ViewPlan;
                if (dup == null)
                {
                    throw new InvalidOperationException("Duplicate nao devolveu uma planta");
                }

                // A random 6-hex-character suffix avoids clashing with an existing view name. A
                // failed rename is ignored because the name does not affect copying.
                try { dup.Name = "RaltaTix - matriz temporaria " + System.Guid.NewGuid().ToString("N").Substring(0, 6); }
                catch { }
                // Set before cleaning the links. The catch below deletes the duplicate and clears
                // this again if anything later throws.
                MatrizId = dupId;
                var limpaA = _LimparVinculosDaMatriz(doc, dup, vinculosOcultosCedo);
                EtapaCV.Linha("criar.planta.matriz", EtapaCV.Ms(sw), 1, dup,
                    "duplicata da planta id=" + ElementIdCompat.ValorId(recortada.Id) + " logo apos o 1o recorte (antes de escala/modelo)" +
                    (limpaA != null ? " | " + limpaA : ""));
            }
            catch (Exception ex)
            {
                // dupId is still null if Duplicate itself threw. ApagarAuxiliar then returns true
                // without doing anything.
                CopiaVistaCV.ApagarAuxiliar(doc, dupId, "matriz das copias, capturada pela metade", avisos);
                // O motivo fica no diagn&oacute;stico e no log.
                MatrizId = null;
                Desligar("a matriz nao foi capturada (" + _Msg(ex) + ")");
            }
        }

        /// <summary>
        /// Reexibe na matriz os v&iacute;nculos ocultos cedo que ela herdou do recorte.
        /// Tenta de uma vez; se o lote recusar, um a um.
        /// </summary>
        private static string _LimparVinculosDaMatriz(Document doc, View m, ICollection<ElementId> ids)
        {
            if (doc == null || m == null || ids == null || ids.Count == 0)
            {
                return null;
            }

            var deEstaVista = new List<ElementId>();
            foreach (var vid in ids)
            {
                try
                {
                    var el = doc.GetElement(vid);
                    // Only links actually hidden in this view are unhidden. Ids that fail to
                    // resolve are skipped silently.
                    if (el != null && el.IsHidden(m))
                    {
                        deEstaVista.Add(el.Id);
                    }
                }
                catch
                {
                }
            }

            if (deEstaVista.Count == 0)
            {
                // Not an error: the report only says that none of the given links were hidden in
                // the matriz.
                return "vinculos ocultos cedo: a matriz nao os herdou (" + ids.Count + ")";
            }

            int reex = 0, falhas = 0;
            try
            {
                // One call for all ids first. If the batch is refused, each id is tried alone, so
                // one bad element does not block the others.
                m.UnhideElements(deEstaVista);
                reex = deEstaVista.Count;
            }
            catch
            {
                foreach (var eid in deEstaVista)
                {
                    try
                    {
                        m.UnhideElements(new List<ElementId> { eid });
                        reex++;
                    }
                    catch
                    {
                        falhas++;
                    }
                }
            }

            // Reports, for example, "reexibidos na matriz 3 de 4 (REEXIBIR FALHOU 1 ...)".
            // Failures are left for the early-unhide step on each copy.
            return "vinculos ocultos cedo reexibidos na matriz " + reex + " de " + deEstaVista.Count +
                   (falhas > 0 ? " (REEXIBIR FALHOU " + falhas + ": a copia os reexibe pelo passo cedo)" : "");
        }

        /// <summary>
        /// Planta nova como <b>c&oacute;pia da matriz</b>. <c>null</c> &rarr; quem chama cai no
        /// caminho normal. Uma falha leva ao <c>Desligar</c>.
        /// </summary>
        public ViewPlan Copiar(Document doc, ElementId nivelId, string nomeDestino,
            List<string> avisos = null)
        {
            if (Desligada || MatrizId == null || doc == null)
            {
                return null;
            }

            if (!_MesmoNivel(nivelId))
            {
                return null;
            }

            ElementId dupId = null;
            try
            {
                // The matriz is looked up again on each call because it may have been deleted from
                // the document between calls.
                var matriz = doc.GetElement(MatrizId) as ViewPlan;
                if (matriz == null)
                {
                    throw new InvalidOperationException(
                        "a matriz sumiu do documento (id " + ElementIdCompat.ValorId(MatrizId) + ")");
                }

                dupId = matriz.Duplicate(ViewDuplicateOption.Duplicate);
                var dup = doc.GetElement(dupId) as ViewPlan;
                if (dup == null)
                {
                    throw new InvalidOperationException("Duplicate nao devolveu uma planta");
                }

                // A copia tem de estar no nivel certo
                if (dup.GenLevel == null || ElementIdCompat.ValorId(dup.GenLevel.Id) != ElementIdCompat.ValorId(NivelId))
                {
                    throw new InvalidOperationException("a copia nasceu noutro nivel");
                }

                Copias++;
                return dup;
            }
            catch (Exception ex)
            {
                // One failure disables copying for the rest of the pavimento. The half-made
                // duplicate is deleted so no stray view is left behind.
                Falhas++;
                CopiaVistaCV.ApagarAuxiliar(doc, dupId, "copia de planta pela metade, pedida para \"" + nomeDestino + "\"", avisos);
                _Diag("planta \"" + nomeDestino + "\": a COPIA FALHOU (" + _Msg(ex) + ") -> nasce por ViewPlan.Create");
                Desligar("copia falhou em \"" + nomeDestino + "\" (" + _Msg(ex) + ")");
                return null;
            }
        }

        /// <summary>
        /// Fim do pavimento: apaga a matriz e registra o resumo.
        /// </summary>
        public void Finalizar(Document doc, List<string> avisos)
        {
            var sw = EtapaCV.Agora();
            bool apagou = false;
            if (MatrizId != null && doc != null)
            {
                // The matriz is deleted only if one was captured. A failed delete is reported
                // through the warnings.
                apagou = CopiaVistaCV.ApagarAuxiliar(doc, MatrizId, "matriz das copias", avisos);
            }

            EtapaCV.Linha("criar.planta.matriz_apagar", EtapaCV.Ms(sw), Copias,
                null, (MatrizId == null ? "sem matriz" : (apagou ? "apagada" : "NAO APAGADA")) +
                " | copias=" + Copias + " falhas=" + Falhas + (Desligada ? " | desligou: " + MotivoDesligou : ""));
            // Cleared even when the delete failed, so calling Finalizar again does not retry or
            // report the same view twice.
            MatrizId = null;
        }

        /// <summary>Diagn&oacute;stico: no log do lote <b>e</b> no log de vistas.</summary>
        internal static void _Diag(string txt)
        {
            // Each log is guarded separately, so a failure in one log neither blocks the other nor
            // reaches the caller.
            try { BatchLog.Log("  [cv-diag] [cv-copia] " + txt); } catch { }
            try { DiagVistas.Log("[cv-copia] " + txt); } catch { }
        }

        /// <summary>Sem isto, uma exce&ccedil;&atilde;o sem texto chegava ao diagn&oacute;stico
        /// sem mensagem.</summary>
        internal static string _Msg(Exception ex)
        {
            if (ex == null)
            {
                return "?";
            }

            var msg = (ex.Message ?? "").Trim();
            // Example: "InvalidOperationException: x". An empty message gives
            // "InvalidOperationException (sem mensagem)".
            return msg.Length > 0 ? ex.GetType().Name + ": " + msg : ex.GetType().Name + " (sem mensagem)";
        }

        #endregion
    }

    /// <summary>
    /// <b>C&oacute;pia de vista 3D de refer&ecirc;ncia</b>: a vista 3D nasce como c&oacute;pia de
    /// uma 3D registrada como fonte. Igual ao <see cref="CopiaPlantasCV"/> mas a chave &eacute;
    /// a sigla + modelo, e a falha cai no <c>View3D.CreateIsometric</c>.
    /// </summary>
    public sealed class Copia3DCV
    {
        #region Estado

        /// <summary>Chave da sigla + id do modelo.</summary>
        public static string Chave(string sigla, ElementId templateId)
        {
            // Example: " EST " with template id 123 gives "EST|123", and a null template gives
            // "EST|null". The dictionary below ignores case.
            return (sigla ?? "").Trim() + "|" +
                   (templateId == null ? "null" : ElementIdCompat.ValorId(templateId).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>Fontes por <see cref="Chave"/>: o id da 3D de refer&ecirc;ncia.</summary>
        private readonly Dictionary<string, ElementId> _fontes =
            new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);

        public bool Desligada { get; private set; }
        public string MotivoDesligou { get; private set; }
        public int Copias { get; private set; }
        public int Falhas { get; private set; }

        #endregion

        #region Roteiro

        /// <summary>Esta chave tem fonte para copiar? (Se não tem, nasce <c>CreateIsometric</c>.)</summary>
        public bool TemFonte(string sigla, ElementId templateId)
        {
            // While disabled, this always reports no source, so callers go straight to
            // CreateIsometric.
            return !Desligada && _fontes.ContainsKey(Chave(sigla, templateId));
        }

        /// <summary>Guarda a 3D de refer&ecirc;ncia desta chave como fonte das pr&oacute;ximas.</summary>
        public void Registrar(string sigla, ElementId templateId, View3D v)
        {
            if (Desligada || v == null)
            {
                return;
            }

            var chave = Chave(sigla, templateId);
            // The first view registered for a key stays the source. Later registrations are
            // ignored.
            if (_fontes.ContainsKey(chave))
            {
                return;
            }

            _fontes[chave] = v.Id;
            CopiaPlantasCV._Diag("3D fonte de copia da disciplina " + chave + ": \"" + v.Name + "\" (id " + ElementIdCompat.ValorId(v.Id) + ")");
        }

        public void Desligar(string motivo)
        {
            if (Desligada)
            {
                return;
            }

            Desligada = true;
            MotivoDesligou = motivo;
            CopiaPlantasCV._Diag("3D por copia DESLIGADA no resto do pavimento: " + motivo);
        }

        /// <summary>
        /// Vista 3D nova como <b>c&oacute;pia da 3D de refer&ecirc;ncia</b>.
        /// <c>null</c> → quem chama cai no <c>View3D.CreateIsometric</c>.
        /// </summary>
        public View3D Copiar(Document doc, string sigla, ElementId templateId, string nomeDestino, out string fonteNome,
            List<string> avisos = null)
        {
            fonteNome = null;
            if (Desligada || doc == null)
            {
                return null;
            }

            ElementId fonteId;
            if (!_fontes.TryGetValue(Chave(sigla, templateId), out fonteId))
            {
                return null;
            }

            ElementId dupId = null;
            try
            {
                var fonte = doc.GetElement(fonteId) as View3D;
                if (fonte == null)
                {
                    throw new InvalidOperationException(
                        "a fonte sumiu do documento (id " + ElementIdCompat.ValorId(fonteId) + ")");
                }

                // Set before duplicating so the caller still knows which source was tried if
                // Duplicate fails.
                fonteNome = fonte.Name;
                dupId = fonte.Duplicate(ViewDuplicateOption.Duplicate);
                var dup = doc.GetElement(dupId) as View3D;
                if (dup == null)
                {
                    throw new InvalidOperationException("Duplicate nao devolveu uma vista 3D");
                }

                Copias++;
                return dup;
            }
            catch (Exception ex)
            {
                // Same failure rule as the plan copy: count the failure, delete the partial
                // duplicate and disable for the rest of the pavimento.
                Falhas++;
                CopiaVistaCV.ApagarAuxiliar(doc, dupId, "copia de 3D pela metade, pedida para \"" + nomeDestino + "\"", avisos);
                CopiaPlantasCV._Diag("3D \"" + nomeDestino + "\": a COPIA FALHOU (" + CopiaPlantasCV._Msg(ex) + ") -> nasce por CreateIsometric");
                Desligar("copia falhou em \"" + nomeDestino + "\" (" + CopiaPlantasCV._Msg(ex) + ")");
                return null;
            }
        }

        public string Resumo()
        {
            return "fontes=" + _fontes.Count + " copias=" + Copias + " falhas=" + Falhas +
                   (Desligada ? " | desligou: " + MotivoDesligou : "");
        }

        #endregion
    }

}
