/*
 * Reads, checks and writes the crop limits of Revit views for an editor: the crop rectangle of
 * sections and plans, the far clip depth of sections, and the section box of 3D views. Fatos
 * collects facts about a view, and Suporta passes them to GeometriaEditor to pick an editing mode.
 * LimitesAtuais turns the current crop box into a (u, v) rectangle and a list of keyed limits.
 * Aplicar and Aplicar3D check support and mode again, merge the requested values over the current
 * ones and refuse sizes under 1 cm. They then write inside one transaction and read the view back,
 * so the caller sees what Revit kept. Most readers catch exceptions and report failure as false,
 * null or a message string.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CriarVistas
{
    public static class AplicadorLimites
    {
        public const string CHIP_SCOPE_BOX = "Recorte controlado por scope box";

        // --------------------------- decidir ---------------------------

        public static bool Suporta(View v)
        {
            // Overload for callers that only need the yes/no answer; the mode and the reason are
            // discarded.
            ModoEditor m; string mo;
            return Suporta(v, out m, out mo);
        }

        public static bool Suporta(View v, out ModoEditor modo, out string motivo)
        {
            // The outputs are assigned before the call so they hold defined values even when Fatos
            // or the decision throws.
            modo = ModoEditor.Corte; motivo = null;
            // Any exception becomes false, with the trimmed message, or the exception type name
            // when the message is blank, as the reason.
            try { return GeometriaEditor.SuportaPelosFatos(Fatos(v), out modo, out motivo); }
            catch (Exception ex) { motivo = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message.Trim(); return false; }
        }

        /// <summary>
        /// If reading the facts or deciding throws, this falls back to true.
        /// </summary>
        public static bool AlcasNoCard(View v) { try { return GeometriaEditor.AlcasNoCard(Fatos(v)); } catch { return true; } }

        // --------------------------- fatos ---------------------------

        public static FatosVista Fatos(View v)
        {
            // Each field keeps its default unless a step below sets it, so a failed read leaves
            // the matching fact at its default.
            var f = new FatosVista();
            // A null or deleted view is reported as missing and nothing else is read from it.
            if (v == null || !v.IsValidObject) { f.Existe = false; return f; }
            f.Modelo = v.IsTemplate;
            f.Tipo = v is ViewSection ? TipoVistaEditor.Corte
                   : v is ViewPlan     ? TipoVistaEditor.Planta
                   : v is View3D       ? TipoVistaEditor.Vista3D : TipoVistaEditor.Outro;
            try { f.NomeTipo = v.ViewType.ToString(); } catch { f.NomeTipo = "?"; }
            // Templates and view types other than section, plan and 3D stop here with only Modelo,
            // Tipo and NomeTipo filled.
            if (f.Modelo || f.Tipo == TipoVistaEditor.Outro) return f;

            // Vista3D: a caixa de corte e' a Unica superficie editada
            if (f.Tipo == TipoVistaEditor.Vista3D)
            {
                var v3 = (View3D)v;
                // Each 3D property is read in its own guard, so one failing read does not lose the
                // others.
                try { f.CaixaAtiva = v3.IsSectionBoxActive; } catch { f.CaixaAtiva = false; }
                try { f.Perspectiva = v3.IsPerspective; } catch { }
                try
                {
                    var sb = v3.GetSectionBox();
                    f.RecorteLegivel = sb != null && sb.Transform != null;
                    // EixoVertical is the world Z component of the box's local Z axis, so an
                    // untilted box gives 1.
                    if (f.RecorteLegivel) f.EixoVertical = sb.Transform.BasisZ.Normalize().Z;
                }
                catch { f.RecorteLegivel = false; }
                // 3D views return before the crop-box facts, so RecorteAtivo, ScopeBox and
                // RecorteNaoRetangular keep their defaults.
                return f;
            }

            f.RecorteAtivo = v.CropBoxActive;
            f.ScopeBox = TemScopeBox(v);
            try
            {
                var cb = v.CropBox;
                // A crop box without a Transform counts as unreadable, and EixoVertical is then
                // not set.
                f.RecorteLegivel = cb != null && cb.Transform != null;
                // eixo vertical: corte -> BasisY, planta -> BasisZ
                if (f.RecorteLegivel) f.EixoVertical = f.Tipo == TipoVistaEditor.Corte
                    ? cb.Transform.BasisY.Z : cb.Transform.BasisZ.Z;
            }
            catch { f.RecorteLegivel = false; }
            // Read even when the crop box is unreadable, since it uses the crop shape manager
            // rather than CropBox.
            f.RecorteNaoRetangular = RecorteNaoRetangular(v);
            return f;
        }

        // scope box aplicado na vista: id valido, InvalidElementId quando nao ha
        public static bool TemScopeBox(View v)
        { ElementId def; return TemScopeBox(v, out def); }

        public static bool TemScopeBox(View v, out ElementId scopeBox)
        {
            // Set to invalid first so that every early return and the catch leave the output
            // invalid.
            scopeBox = ElementId.InvalidElementId;
            try
            {
                var p = v == null ? null : v.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
                // A missing parameter, or one that does not store an element id, counts as having
                // no scope box.
                if (p == null || p.StorageType != StorageType.ElementId) return false;
                var id = p.AsElementId();
                if (id == null || id == ElementId.InvalidElementId) return false;
                scopeBox = id;
                return true;
            }
            catch { return false; }
        }

        public static bool RecorteNaoRetangular(View v)
        {
            try
            {
                // A view without a shape manager, or any exception, counts as a rectangular crop.
                var m = v.GetCropRegionShapeManager();
                if (m == null) return false;
                if (m.ShapeSet) return true;        // recorte poligonal
                // Split is read in its own guard; if it throws, the result is false, as for an
                // unsplit crop.
                try { if (m.Split) return true; }   // recorte dividido
                catch { }
                return false;
            }
            catch { return false; }
        }

        // --------------------------- ler ---------------------------

        // eixos do recorte: corte -> [X, cima]; planta -> plano horizontal [X, eixo-Y do recorte]
        public static bool Eixos(View v, ModoEditor modo, out XYZ eU, out XYZ eV)
        {
            // Section: u runs along the crop X axis and v is world up (BasisZ), whatever the crop
            // tilt. Plan: u and v are the crop X and Y axes. A missing crop box throws and gives
            // false.
            eU = eV = null;
            try
            {
                var t = v.CropBox.Transform;
                eU = t.BasisX.Normalize();
                eV = modo == ModoEditor.Corte ? XYZ.BasisZ : t.BasisY.Normalize();
                return true;
            }
            catch { return false; }
        }

        // coordenadas (u, v) -> ponto 3D; com origem e normal, projeta no plano
        public static XYZ PontoNoPlano(XYZ eU, XYZ eV, double u, double v, XYZ origem, XYZ normal)
        {
            // p = u·eU + v·eV. With an origin and a normal, the part of p along the normal,
            // measured from the origin, is removed. Example: eU=(1,0,0), eV=(0,0,1), u=2, v=3 give
            // (2,0,3); origin (0,5,0) and normal (0,1,0) give d=-5, and the result is (2,5,3).
            var p = eU.Multiply(u).Add(eV.Multiply(v));
            if (origem == null || normal == null) return p;
            var n = normal.Normalize();
            var d = p.Subtract(origem).DotProduct(n);
            return p.Subtract(n.Multiply(d));
        }

        public static bool RetanguloDoRecorte(View v, XYZ eU, XYZ eV, out RetanguloModelo r)
        {
            // On any failure r stays default and the method returns false.
            r = default(RetanguloModelo);
            try
            {
                var cb = v.CropBox;
                var t = cb.Transform;
                // Starts from the extreme values so the first corner replaces them.
                double uMin = double.MaxValue, uMax = double.MinValue, vMin = double.MaxValue, vMax = double.MinValue;
                // os 4 cantos do recorte, levados ao mundo e projetados nos eixos
                foreach (var a in new[] { cb.Min.X, cb.Max.X })
                    foreach (var b in new[] { cb.Min.Y, cb.Max.Y })
                    {
                        // Corners are taken at local z=0. Example: identity transform, crop Min
                        // (-1,-2), Max (3,4), eU=X, eV=Y give u in [-1,3] and v in [-2,4].
                        var p = t.OfPoint(new XYZ(a, b, 0));
                        double uu = p.DotProduct(eU), vv = p.DotProduct(eV);
                        uMin = Math.Min(uMin, uu); uMax = Math.Max(uMax, uu);
                        vMin = Math.Min(vMin, vv); vMax = Math.Max(vMax, vv);
                    }
                r = new RetanguloModelo(uMin, uMax, vMin, vMax);
                // Success depends on RetanguloModelo.Valido for the bounds found.
                return r.Valido;
            }
            catch { return false; }
        }

        // o recorte novo leva a mesma Transform do recorte atual
        public static BoundingBoxXYZ RecorteNovo(View v, XYZ eU, XYZ eV, RetanguloModelo r)
        {
            var cb = v.CropBox;
            var t = cb.Transform;
            // The inverse maps the rebuilt world corners back into the current crop's local frame,
            // which is the frame CropBox Min and Max are expressed in.
            var inv = t.Inverse;
            var normal = eU.CrossProduct(eV);
            // a profundidade fica onde estava: u e v passam a mandar do zero no plano
            double d = t.Origin.DotProduct(normal);
            double xMin = double.MaxValue, xMax = double.MinValue;
            double yMin = double.MaxValue, yMax = double.MinValue;
            foreach (var a in new[] { r.UEsq, r.UDir })
                foreach (var b in new[] { r.VBase, r.VTopo })
                {
                    // Each corner of the requested rectangle is rebuilt as a·eU + b·eV + d·normal
                    // before it is taken to local coordinates.
                    var world = eU.Multiply(a).Add(eV.Multiply(b)).Add(normal.Multiply(d));
                    var loc = inv.OfPoint(world);
                    xMin = Math.Min(xMin, loc.X); xMax = Math.Max(xMax, loc.X);
                    yMin = Math.Min(yMin, loc.Y); yMax = Math.Max(yMax, loc.Y);
                }
            // Z original mantido
            var novo = new BoundingBoxXYZ { Min = new XYZ(xMin, yMin, cb.Min.Z), Max = new XYZ(xMax, yMax, cb.Max.Z) };
            // The current Transform is attached so the local Min and Max keep their meaning; a
            // failure to attach it is ignored.
            try { novo.Transform = t; } catch { }
            return novo;
        }

        public static List<LimiteEditavel> LimitesAtuais(View v, ModoEditor modo, out RetanguloModelo refe, out string motivo)
        {
            // Returns null with a reason in motivo on any failure; refe may already hold the
            // rectangle when a later step fails.
            refe = default(RetanguloModelo); motivo = null;
            try
            {
                if (v == null || !v.IsValidObject) { motivo = "sem vista"; return null; }
                XYZ eU, eV;
                if (!Eixos(v, modo, out eU, out eV)) { motivo = "vista sem recorte legível"; return null; }
                if (!RetanguloDoRecorte(v, eU, eV, out refe)) { motivo = "recorte vazio"; return null; }

                if (modo == ModoEditor.Corte)
                {
                    var sv = v as ViewSection;
                    if (sv == null) { motivo = "a vista nao e um corte"; return null; }
                    // prof stays null when the far offset parameter is absent or not a double; the
                    // depth value itself comes from GeometriaEditor.ProfundidadeLida.
                    double? prof = null;
                    string bl = null;
                    var pF = sv.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
                    if (pF != null && pF.StorageType == StorageType.Double)
                    {
                        prof = GeometriaEditor.ProfundidadeLida(pF.AsDouble(), RecorteDistanteAtivo(sv));
                        // A read-only far offset locks the depth limit, and the text recorded here
                        // becomes its Bloqueio.
                        if (pF.IsReadOnly) bl = "o modelo de vista controla a profundidade";
                    }
                    // LimitesCorte takes top and base before left and right, while LimitesPlanta
                    // below takes the u bounds first.
                    var lims = GeometriaEditor.LimitesCorte(refe.VTopo, refe.VBase, refe.UEsq, refe.UDir, prof);
                    var h = GeometriaEditor.Achar(lims, "corte:prof");
                    // Only the depth limit, looked up by the key "corte:prof", is locked; the crop
                    // edges stay editable.
                    if (h != null && bl != null) { h.Bloqueio = bl; h.Editavel = false; }
                    return lims;
                }
                else
                {
                    // Plan mode requires a ViewPlan, since the axes and rectangle above were read
                    // for a plan crop.
                    if (!(v is ViewPlan)) { motivo = "a vista nao e uma planta"; return null; }
                    return GeometriaEditor.LimitesPlanta(refe.UEsq, refe.UDir, refe.VBase, refe.VTopo);
                }
            }
            catch (Exception ex) { motivo = _Msg(ex); return null; }
        }

        // Far Clip Active do corte (VIEWER_BOUND_ACTIVE_FAR). null quando a vista nao expoe o parametro.
        public static bool? RecorteDistanteAtivo(ViewSection vs)
        {
            try
            {
                // Tri-state: null when the view is not a section or the flag is not an integer,
                // otherwise true for any nonzero value.
                var p = vs == null ? null : vs.get_Parameter(BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR);
                if (p == null || p.StorageType != StorageType.Integer) return null;
                return p.AsInteger() != 0;
            }
            catch { return null; }
        }

        // Offset atual do Far Clip (VIEWER_BOUND_OFFSET_FAR), lido direto na vista.
        public static double? OffsetDistante(View v)
        {
            try
            {
                // Only sections are asked for the parameter; any other view, or a non-double
                // parameter, gives null. The value is returned raw, without conversion.
                var p = (v is ViewSection) ? v.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR) : null;
                if (p == null || p.StorageType != StorageType.Double) return null;
                return p.AsDouble();
            }
            catch { return null; }
        }

        // --------------------------- aplicar ---------------------------

        public static string Aplicar(Document doc, View v, ModoEditor modo, IDictionary<string, double> valores,
                                     string nomeTransacao, out IDictionary<string, double> relidos,
                                     double? offsetAoDesligar = null)
        {
            // Returns null on success and a message otherwise; relidos is filled only on success.
            relidos = null;
            if (doc == null || v == null) return "sem vista";
            if (valores == null || valores.Count == 0) return "nada a aplicar";
            try
            {
                if (doc.IsReadOnly) return "o documento está somente leitura";
                // IsModifiable means a transaction is already open; this method opens its own, so
                // it refuses instead.
                if (doc.IsModifiable) return "há uma transação aberta no Revit";
                ModoEditor m; string mo;
                if (!Suporta(v, out m, out mo)) return mo ?? "vista sem editor";
                // Mode is checked again so that values prepared for one mode are never applied
                // after the view's kind has changed.
                if (m != modo) return "o tipo da vista mudou (" + m + ")";

                RetanguloModelo refe; string motivoLeitura;
                // The current limits give the baseline rectangle and the set of keys that callers
                // may send.
                var atuais = LimitesAtuais(v, modo, out refe, out motivoLeitura);
                if (atuais == null) return motivoLeitura ?? "nao consegui ler os limites";

                // 1) recalcula o retangulo pedido em cima do de hoje
                bool mexeuNoRecorte = false;
                double? profFar = null;
                // Starts from today's rectangle, so edges whose keys are absent from valores keep
                // their current position.
                double uEsq = refe.UEsq, uDir = refe.UDir, vBase = refe.VBase, vTopo = refe.VTopo;
                foreach (var kv in valores)
                {
                    var lim = GeometriaEditor.Achar(atuais, kv.Key);
                    if (lim == null) return "limite desconhecido: " + kv.Key;
                    // Infinity is accepted only for the depth, and only when SemLimite treats that
                    // value as "no limit"; NaN is always rejected.
                    bool soProf = lim.Lado == LadoLimite.Profundidade && GeometriaEditor.SemLimite(kv.Value);
                    if (double.IsNaN(kv.Value) || (double.IsInfinity(kv.Value) && !soProf)) return "valor invalido em " + lim.Rotulo;
                    if (lim.Lado == LadoLimite.Profundidade)
                    {
                        // A locked depth is refused here too, before anything is written.
                        if (!string.IsNullOrEmpty(lim.Bloqueio)) return lim.Bloqueio;  // defesa em profundidade
                        profFar = kv.Value;
                    }
                    else
                    {
                        // Any side key marks the crop box for rewriting; a depth-only request
                        // leaves CropBox untouched.
                        mexeuNoRecorte = true;
                        switch (lim.Lado)
                        {
                            case LadoLimite.Esquerda: uEsq = kv.Value; break;
                            case LadoLimite.Direita:  uDir = kv.Value; break;
                            case LadoLimite.Base:     vBase = kv.Value; break;
                            case LadoLimite.Topo:     vTopo = kv.Value; break;
                        }
                    }
                }

                // 2) limites absurdos bloqueiam antes de escrever: a vista nao pode sumir
                const double MIN = 0.032808397950131234;  // 1 cm em pes
                // Example: uEsq=10 and uDir=10.02 give a width of 0.02, below MIN (about 0.0328
                // ft), so the request is refused before any write.
                if (uDir - uEsq < MIN) return (modo == ModoEditor.Corte ? "a largura" : "o recorte") + " ficaria com menos de 1 cm";
                if (vTopo - vBase < MIN) return (modo == ModoEditor.Corte ? "a altura" : "o recorte") + " ficaria com menos de 1 cm";
                // The depth minimum is skipped when the depth means "no limit".
                if (profFar.HasValue && !GeometriaEditor.SemLimite(profFar.Value) && profFar.Value < MIN)
                    return "a profundidade ficaria com menos de 1 cm";

                var cut = v as ViewSection;
                // The before snapshot is recorded only for sections.
                if (cut != null) AssinaturaVista.RegistrarCorte(doc, cut, "EDITOR ANTES (" + nomeTransacao + ")");

                // 3) o recorte novo
                BoundingBoxXYZ novaBb = null;
                XYZ eU = null, eV = null;
                if (mexeuNoRecorte)
                {
                    // The axes are read again here so the new box is built from the crop as it is
                    // now, before the transaction opens.
                    if (!Eixos(v, modo, out eU, out eV)) return "vista sem recorte legível";
                    novaBb = RecorteNovo(v, eU, eV, new RetanguloModelo(uEsq, uDir, vBase, vTopo));
                }

                // 4) as escritas
                using (var tx = new Transaction(doc, nomeTransacao ?? "RaltaTix — Ajustar limites"))
                {
                    tx.Start();
                    try
                    {
                        // The crop box is written first; every later RollBack in this block also
                        // undoes it, so a partial edit is never committed.
                        if (novaBb != null) v.CropBox = novaBb;
                        if (profFar.HasValue)
                        {
                            // cut is null for plans, which gives this "not exposed" message.
                            var pF = cut != null ? cut.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR) : null;
                            if (pF == null) { tx.RollBack(); return "esta vista não expõe o recorte distante"; }
                            if (pF.IsReadOnly) { tx.RollBack(); return "o modelo de vista controla a profundidade"; }
                            var flag = cut.get_Parameter(BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR);
                            if (GeometriaEditor.SemLimite(profFar.Value))
                            {
                                // limite desligado: desativa o recorte distante
                                if (flag == null || flag.IsReadOnly || flag.StorageType != StorageType.Integer)
                                {
                                    tx.RollBack();
                                    return "esta vista não deixa desligar o recorte distante";
                                }
                                // The optional offset is written only when it is at least MIN and
                                // differs from the stored one by more than 1e-9; the flag is
                                // cleared only if it is currently on.
                                if (offsetAoDesligar.HasValue && offsetAoDesligar.Value >= MIN
                                    && Math.Abs(pF.AsDouble() - offsetAoDesligar.Value) > 1e-9)
                                    pF.Set(offsetAoDesligar.Value);
                                if (flag.AsInteger() != 0) flag.Set(0);
                            }
                            else
                            {
                                // liga o recorte distante, se preciso, e escreve o offset
                                try { if (flag != null && !flag.IsReadOnly && flag.AsInteger() == 0) flag.Set(1); } catch { }
                                pF.Set(profFar.Value);
                            }
                        }
                        // Regenerates before committing so the read-back below sees the updated
                        // view.
                        doc.Regenerate();
                        var status = tx.Commit();
                        // A status other than Committed is reported as a message; the using block
                        // disposes the transaction.
                        if (status != TransactionStatus.Committed) return "o Revit não confirmou a alteração (" + status + ")";
                    }
                    catch
                    {
                        // The rollback has its own guard so a throwing rollback does not hide the
                        // original exception, which the outer catch logs and turns into a message.
                        try { if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); } catch { }
                        throw;
                    }
                }
                if (cut != null) AssinaturaVista.RegistrarCorte(doc, cut, "EDITOR DEPOIS (" + nomeTransacao + ")");

                // 5) o que o Revit ficou: a janela deve espelhar a RELEITURA
                var depois = LimitesAtuais(v, modo, out refe, out motivoLeitura);
                var lidos = new Dictionary<string, double>();
                foreach (var kv in valores)
                {
                    var lim = depois != null ? GeometriaEditor.Achar(depois, kv.Key) : null;
                    // Example: if top 12.0 was requested and Revit kept 11.9, relidos holds 11.9.
                    // If the read-back or the key fails, the requested value is echoed.
                    lidos[kv.Key] = lim != null ? lim.Valor : kv.Value;
                }
                relidos = lidos;
                return null;
            }
            catch (Exception ex) { try { DiagVistas.Erro("[editor] AplicadorLimites.Aplicar", ex); } catch { } return _Msg(ex); }
        }

        // ===============================================================
        // caixa de corte 3D
        // ===============================================================

        public static V3 V(XYZ p) { return new V3(p.X, p.Y, p.Z); }
        /// <summary>
        /// V and X copy X, Y and Z component by component between XYZ and V3.
        /// </summary>
        public static XYZ X(V3 v) { return new XYZ(v.X, v.Y, v.Z); }

        public static Camera3D Camera(View3D v)
        {
            try
            {
                // Camera3D gets the forward and up directions; perspective is read best-effort and
                // defaults to false, and any other failure returns null.
                var o = v.GetOrientation();
                bool persp = false; try { persp = v.IsPerspective; } catch { }
                return Camera3D.De(V(o.ForwardDirection), V(o.UpDirection), persp);
            }
            catch { return null; }
        }

        public static Caixa3D EixosDaCaixa(View3D v)
        {
            try
            {
                // Unit axes of the section box's transform; null when the box or its transform
                // cannot be read.
                var t = v.GetSectionBox().Transform;
                return new Caixa3D { Ex = V(t.BasisX).Unit(), Ey = V(t.BasisY).Unit(), Ez = V(t.BasisZ).Unit() };
            }
            catch { return null; }
        }

        // cantos da sectionBox no mundo projetados nos 3 eixos
        public static Caixa3D CaixaAtual(View3D v, Caixa3D eixosRef)
        {
            // The current section box is measured along the reference axes; null on any failure.
            try { return CaixaDaBoundingBox(v.GetSectionBox(), eixosRef); }
            catch { return null; }
        }

        public static Caixa3D CaixaDaBoundingBox(BoundingBoxXYZ sb, Caixa3D eixosRef)
        {
            try
            {
                // A box without a Transform is treated as already being in world coordinates.
                var t = sb.Transform ?? Transform.Identity;
                // Without reference axes the box is measured along its own axes; Copia keeps the
                // axes while Min and Max are reset below.
                var c = eixosRef ?? new Caixa3D { Ex = V(t.BasisX).Unit(), Ey = V(t.BasisY).Unit(), Ez = V(t.BasisZ).Unit() };
                var b = c.Copia();
                for (int i = 0; i < 3; i++) { b.Min[i] = double.MaxValue; b.Max[i] = double.MinValue; }
                for (int i = 0; i < 8; i++)
                {
                    // The bits of i pick each corner: bit 0 chooses X, bit 1 Y and bit 2 Z. For
                    // example, i=5 (binary 101) gives Max.X, Min.Y, Max.Z.
                    var w = V(t.OfPoint(new XYZ((i & 1) == 0 ? sb.Min.X : sb.Max.X, (i & 2) == 0 ? sb.Min.Y : sb.Max.Y, (i & 4) == 0 ? sb.Min.Z : sb.Max.Z)));
                    for (int k = 0; k < 3; k++)
                    {
                        double p = w.Dot(b.Eixo(k));
                        if (p < b.Min[k]) b.Min[k] = p;
                        if (p > b.Max[k]) b.Max[k] = p;
                    }
                }
                // A box that fails Valida is reported as null.
                return b.Valida ? b : null;
            }
            catch { return null; }
        }

        // caixa nova nos eixos da vista -> BoundingBoxXYZ da vista (Transform = a mesma da caixa de corte)
        public static BoundingBoxXYZ CaixaParaRevit(View3D v, Caixa3D nova)
        { return CaixaParaRevit(v.GetSectionBox().Transform, nova); }

        public static BoundingBoxXYZ CaixaParaRevit(Transform transformAtual, Caixa3D nova)
        {
            // Inverse of CaixaDaBoundingBox: the eight corners of nova are mapped into the current
            // box's local frame and enclosed in a box aligned with that frame.
            var t = transformAtual ?? Transform.Identity;
            var inv = t.Inverse;
            // cantos no mundo -> local DA CAIXA ATUAL
            double xMin = double.MaxValue, xMax = double.MinValue;
            double yMin = double.MaxValue, yMax = double.MinValue;
            double zMin = double.MaxValue, zMax = double.MinValue;
            for (int i = 0; i < 8; i++)
            {
                var loc = inv.OfPoint(X(nova.Canto(i)));
                xMin = Math.Min(xMin, loc.X); xMax = Math.Max(xMax, loc.X);
                yMin = Math.Min(yMin, loc.Y); yMax = Math.Max(yMax, loc.Y);
                zMin = Math.Min(zMin, loc.Z); zMax = Math.Max(zMax, loc.Z);
            }
            // a Transform vai junto com a caixa nova
            var novo = new BoundingBoxXYZ { Min = new XYZ(xMin, yMin, zMin), Max = new XYZ(xMax, yMax, zMax) };
            // The current Transform is reattached so Min and Max stay in the frame they were
            // computed in; a failure to attach it is ignored.
            try { novo.Transform = t; } catch { }
            return novo;
        }

        // Rollback em qualquer falha (try/catch + HasStarted guard) — contrato do Aplicar() do recorte.
        public static string Aplicar3D(Document doc, View3D v, Caixa3D eixosRef, IDictionary<string, double> valores, string nomeTransacao, out IDictionary<string, double> relidos)
        {
            // Same contract as Aplicar: null on success, a message otherwise, and relidos is
            // filled only after a commit.
            relidos = null;
            if (doc == null || v == null) return "sem vista";
            if (valores == null || valores.Count == 0) return "nada a aplicar";
            try
            {
                if (doc.IsReadOnly) return "o documento está somente leitura";
                if (doc.IsModifiable) return "há uma transação aberta no Revit";
                ModoEditor m; string mo;
                if (!Suporta(v, out m, out mo)) return mo ?? "vista sem editor";
                if (m != ModoEditor.Caixa3D) return "o tipo da vista mudou (" + m + ")";
                var atual = CaixaAtual(v, eixosRef);
                if (atual == null) return "nao consegui ler a caixa de corte";
                // Edits go to a copy, so atual keeps the box as read.
                var nova = atual.Copia();
                foreach (var kv in valores)
                {
                    // A face key maps to an index f; a positive SINAL[f] moves the Max of axis
                    // EIXO[f], otherwise its Min. Unlike Aplicar, infinity is never accepted here.
                    int f = GeometriaCaixa3D.FaceDaChave(kv.Key);
                    if (f < 0) return "limite desconhecido: " + kv.Key;
                    if (double.IsNaN(kv.Value) || double.IsInfinity(kv.Value)) return "valor invalido em " + kv.Key;
                    if (GeometriaCaixa3D.SINAL[f] > 0) nova.Max[GeometriaCaixa3D.EIXO[f]] = kv.Value; else nova.Min[GeometriaCaixa3D.EIXO[f]] = kv.Value;
                }
                const double MIN = 0.032808397950131234;  // 1 cm em pes
                // Each of the three extents must reach MIN, so no edit can collapse the box.
                for (int i = 0; i < 3; i++) if (nova.Extensao(i) < MIN) return "a caixa ficaria com menos de 1 cm";
                // The Revit box is built before the transaction, from the current transform.
                var novaBb = CaixaParaRevit(v, nova);
                AssinaturaVista.Registrar(doc, v, "EDITOR 3D ANTES (" + nomeTransacao + ")");
                using (var tx = new Transaction(doc, nomeTransacao ?? "RaltaTix — Ajustar caixa de corte"))
                {
                    tx.Start();
                    // The box is written, the document regenerated, and the transaction committed;
                    // a status other than Committed is returned as a message.
                    try { v.SetSectionBox(novaBb); doc.Regenerate(); var st = tx.Commit(); if (st != TransactionStatus.Committed) return "o Revit não confirmou a alteração (" + st + ")"; }
                    catch { try { if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); } catch { } throw; }
                }
                AssinaturaVista.Registrar(doc, v, "EDITOR 3D DEPOIS (" + nomeTransacao + ")");
                // The box is read back along the same reference axes so the values compare with
                // the request. Keys were already checked above, so f is never negative here.
                var depois = CaixaAtual(v, eixosRef);
                var lidos = new Dictionary<string, double>();
                foreach (var kv in valores)
                {
                    int f = GeometriaCaixa3D.FaceDaChave(kv.Key);
                    // If the read-back fails, the requested value is echoed for each key.
                    lidos[kv.Key] = depois == null ? kv.Value : (GeometriaCaixa3D.SINAL[f] > 0 ? depois.Max[GeometriaCaixa3D.EIXO[f]] : depois.Min[GeometriaCaixa3D.EIXO[f]]);
                }
                relidos = lidos;
                return null;
            }
            catch (Exception ex) { try { DiagVistas.Erro("[editor] AplicadorLimites.Aplicar3D", ex); } catch { } return _Msg(ex); }
        }

        /// <summary>
        /// Uses the same rule as Suporta: the trimmed message, or the exception type name when the
        /// message is blank.
        /// </summary>
        private static string _Msg(Exception ex)
        {
            return string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message.Trim();
        }
    }
}
