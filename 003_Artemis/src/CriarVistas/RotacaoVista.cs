using System;
using Autodesk.Revit.DB;

namespace CriarVistas
{
    /// <summary>
    /// Suporte a vistas de planta ROTACIONADAS no Criar Vistas.
    ///
    /// Em Revit, a rotacao de uma planta chega na BoundingBoxXYZ.Transform: a caixa
    /// carrega um Transform que define o referencial LOCAL dela. Nela Min/Max sao eixo
    /// alinhado naquele referencial, e so o Transform diz onde a caixa esta e com que
    /// angulo. Quem trate Min/Max como se fossem o mundo calcula a geometria errada.
    ///
    /// O padrao adotado aqui: a caixa rotacionada segue direto para o Revit
    /// (View.CropBox + CropBoxActive) -- o Transform viaja dentro dela, que e o que a
    /// aplicacao espera. Os calculos em COORDENADAS MUNDO passam por
    /// <see cref="ParaMundo"/>; os calculos sobre os limites Min/Max passam por
    /// <see cref="ParaVista"/>, que re-expressa os cantos no referencial da caixa antes
    /// de retirar eixo alinhado.
    ///
    /// So PLANTAS (ViewPlan) com rotacao em torno de Z entram no caminho rotacionado;
    /// as demais vistas seguem o caminho LEGADO.
    /// </summary>
    public static class RotacaoVista
    {
        /// <summary>Abaixo disso o angulo e tratado como nenhuma rotacao.</summary>
        private const double TOL_RAD = 1e-9;

        /// <summary>
        /// Angulo de rotacao da vista em radianos, medido a partir de
        /// <c>View.CropBox</c>. Zero para vista nula, sem caixa de corte, sem Transform
        /// ou de bordo sem rotacao: esses casos seguem o caminho antigo sem diferenca.
        /// </summary>
        public static double Angulo(View vista)
        {
            // Zero means no rotation: a null view, a non-plan view, a missing crop box or
            // Transform, or a sloped basis all take the unrotated path.
            Transform t = _TransformDaVista(vista);
            if (t == null) return 0;
            // BasisX is the box X axis seen from the world, so its heading is the plan rotation;
            // for example BasisX (0.7071, 0.7071) gives pi/4.
            double r = Math.Atan2(t.BasisX.Y, t.BasisX.X);
            // Readings under 1e-9 rad are snapped to exactly 0, so callers can test equality with
            // zero and not drift on round-off.
            return Math.Abs(r) < TOL_RAD ? 0 : r;
        }

        /// <summary>Angulo da vista em graus, para log e leitura humana.</summary>
        public static double AnguloGraus(View vista) => Angulo(vista) * 180.0 / Math.PI;

        /// <summary>
        /// Transform da vista quando ela esta realmente rotacionada; null caso
        /// contrario. E a referencia que todo o resto usa para decidir se entra no
        /// caminho rotacionado -- uma unica condicao, para nao haver duas definicoes de
        /// "esta rotacionada" circulando pelo codigo.
        /// </summary>
        public static Transform TransformDe(View vista)
        {
            // Unrotated plans get null even when the box carries an identity Transform, so every
            // caller sees one single rule for rotated.
            return Angulo(vista) == 0 ? null : _TransformDaVista(vista);
        }

        /// <summary>Transform de alinhamento da caixa de corte da vista, ou null.</summary>
        private static Transform _TransformDaVista(View vista)
        {
            // Reading CropBox can throw on some views; any failure is treated as no rotation and
            // never reaches the caller.
            try
            {
                if (vista == null) return null;
                // Rotacao fora de plantas de piso nao e tratada pelo caminho rotacionado.
                if (!(vista is ViewPlan)) return null;
                BoundingBoxXYZ caixa = vista.CropBox;
                if (caixa == null || caixa.Transform == null) return null;
                Transform t = caixa.Transform;
                // BasisX ausente ou de comprimento nulo nao define referencial. Uma
                // rotacao real em torno de Z mantem BasisZ = +/-1; uma inclinacao
                // apareceria nos outros eixos e e descartada.
                if (t.BasisX == null || t.BasisX.GetLength() < TOL_RAD) return null;
                // BasisZ.Z must be within 1e-6 of +1 or -1; anything else means tilt, not a plan
                // rotation, and is rejected.
                if (t.BasisZ == null || Math.Abs(Math.Abs(t.BasisZ.Z) - 1.0) > 1e-6)
                    return null;
                return t;
            }
            catch
            {
                // Sem dado, o calculo cai no caminho sem rotacao.
                return null;
            }
        }

        /// <summary>
        /// Caixa que revestira os dois cantos dados. Sem a vista rotacionada, devolve a
        /// propria caixa eixo alinhada (Transform nulo) que o calculo sempre montou. Com
        /// ela, os cantos passam antes pela inversa do Transform da vista para o
        /// referencial alinhado da caixa, e o resultado fica embrulhado de volta no mesmo
        /// Transform -- porque e assim que a caixa viaja ate a vista.
        /// Min/Max e o Transform sao duas metades da mesma caixa: uma nao faz sentido sem
        /// a outra, e quem releia identifica a orientacao pelo Transform.
        /// </summary>
        public static BoundingBoxXYZ Converter(View vista, XYZ p1, XYZ p2,
            double zMin, double zMax)
        {
            // TransformDe returns null below the tolerance, so unrotated plans still get the old
            // world-aligned box.
            return ConverterCom(TransformDe(vista), p1, p2, zMin, zMax);
        }

        /// <summary>Mesmo calculo de <see cref="Converter"/>, a partir do Transform.</summary>
        /// <param name="t">Transform para a vista, OU null para nenhuma rotacao.</param>
        public static BoundingBoxXYZ ConverterCom(Transform t, XYZ p1, XYZ p2,
            double zMin, double zMax)
        {
            BoundingBoxXYZ caixa = new BoundingBoxXYZ();
            if (t == null)
            {
                // Taking Min/Max per axis makes p1 and p2 order-free; the caller may pass any two
                // opposite corners.
                caixa.Min = new XYZ(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), zMin);
                caixa.Max = new XYZ(Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y), zMax);
                return caixa;
            }
            // The points arrive in world coordinates; the inverse brings them into the box frame,
            // where Min/Max must be axis-aligned.
            Transform inv = t.Inverse;
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;
            // All four combinations of the two points and two heights are mapped, because after
            // rotation any of them can become the local extreme.
            foreach (XYZ p in new XYZ[] { p1, p2 })
                foreach (double z in new double[] { zMin, zMax })
                {
                    XYZ l = inv.OfPoint(new XYZ(p.X, p.Y, z));
                    if (l.X < minX) minX = l.X;
                    if (l.X > maxX) maxX = l.X;
                    if (l.Y < minY) minY = l.Y;
                    if (l.Y > maxY) maxY = l.Y;
                    if (l.Z < minZ) minZ = l.Z;
                    if (l.Z > maxZ) maxZ = l.Z;
                }
            // The Transform is set together with Min/Max; without it the local limits would be
            // read as world coordinates.
            caixa.Transform = t;
            caixa.Min = new XYZ(minX, minY, minZ);
            caixa.Max = new XYZ(maxX, maxY, maxZ);
            return caixa;
        }

        /// <summary>Oito cantos da caixa, ja no mundo (aplica o Transform se houver).</summary>
        private static XYZ[] _CantosMundo(BoundingBoxXYZ bb)
        {
            Transform t = bb.Transform;
            XYZ[] cantos = new XYZ[8];
            int k = 0;
            foreach (double x in new double[] { bb.Min.X, bb.Max.X })
                foreach (double y in new double[] { bb.Min.Y, bb.Max.Y })
                    foreach (double z in new double[] { bb.Min.Z, bb.Max.Z })
                    {
                        XYZ p = new XYZ(x, y, z);
                        // With no Transform the corners are already world points and pass through
                        // unchanged.
                        cantos[k++] = t == null ? p : t.OfPoint(p);
                    }
            return cantos;
        }

        /// <summary>
        /// Caixa de corte da vista expressa em COORDENADAS MUNDO, eixo alinhado: Min/Max
        /// enquadram todos os cantos apos aplicar o Transform da vista. Com rotacao nula
        /// ou Transform ausente, devolve a propria caixa (o caminho antigo seguia por
        /// aqui).
        /// </summary>
        public static BoundingBoxXYZ ParaMundo(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            Transform t = bb.Transform;
            // Unrotated boxes come back as the same instance, not a copy, so the caller must not
            // change it assuming it is fresh.
            if (t == null || Math.Abs(Angulo(t)) < TOL_RAD) return bb;
            // All eight corners are needed: the world envelope of a rotated box is larger than its
            // local Min/Max.
            XYZ[] cantos = _CantosMundo(bb);
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (XYZ p in cantos)
            {
                if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
                if (p.Z < minZ) minZ = p.Z; if (p.Z > maxZ) maxZ = p.Z;
            }
            // Sem Transform: a caixa devolvida e mundo puro.
            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, maxZ),
            };
        }

        /// <summary>
        /// Re-expressa uma caixa mundo no referencial da vista DESTINO: transforma os
        /// cantos pela inversa do Transform da vista e devolve uma caixa <c>no
        /// referencial da vista</c> (Transform da vista, Min/Max eixo alinhado no
        /// espaco dela).
        ///
        /// O Min/Max sozinho precisa do Transform para ter significado, por isso a
        /// caixa sai com o Transform da vista ja atribuido. Em vista sem rotacao a
        /// caixa devolvida e eixo alinhada sem Transform -- mesmo caminho de sempre.
        /// </summary>
        public static BoundingBoxXYZ ParaVista(View destino, BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            // Unlike Converter, this reads the Transform even when the angle is zero; the next
            // test decides whether to invert.
            Transform t = _TransformDaVista(destino);
            XYZ[] cantos = _CantosMundo(bb);
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;
            // Sem Transform na vista destino, o caminho e o antigo: caixa eixo alinhado,
            // sem inverter nada (cantos medidos aqui continuam no mundo).
            Transform tInv = null;
            // The inverse is skipped below the tolerance, so an identity-like Transform never goes
            // into the result.
            if (t != null && Math.Abs(Angulo(t)) >= TOL_RAD) tInv = t.Inverse;
            foreach (XYZ p in cantos)
            {
                XYZ l = tInv == null ? p : tInv.OfPoint(p);
                if (l.X < minX) minX = l.X; if (l.X > maxX) maxX = l.X;
                if (l.Y < minY) minY = l.Y; if (l.Y > maxY) maxY = l.Y;
                if (l.Z < minZ) minZ = l.Z; if (l.Z > maxZ) maxZ = l.Z;
            }
            // Com rotacao, Min/Max sao coordenadas LOCAIS do destino e a caixa leva o
            // Transform dele. Sem rotacao, a caixa fica no mundo puro e nada muda.
            BoundingBoxXYZ res = new BoundingBoxXYZ();
            // The Transform is attached only when the corners were inverted, keeping Min/Max and
            // the frame consistent.
            if (tInv != null) res.Transform = t;
            res.Min = new XYZ(minX, minY, minZ);
            res.Max = new XYZ(maxX, maxY, maxZ);
            return res;
        }

        /// <summary>
        /// Gira um vetor no plano XY pelo angulo dado (radianos). Z passa direto.
        /// </summary>
        public static XYZ Girar(XYZ v, double rad)
        {
            if (v == null) return null;
            // Angles below the tolerance return the same vector instance, not a copy.
            if (Math.Abs(rad) < TOL_RAD) return v;
            double c = Math.Cos(rad), s = Math.Sin(rad);
            // Standard counter-clockwise rotation in XY: (1,0,z) turned by pi/2 gives (0,1,z).
            return new XYZ(v.X * c - v.Y * s, v.X * s + v.Y * c, v.Z);
        }

        /// <summary>
        /// Angulo (radianos) no qual o eixo X da caixa aponta, medido no mundo. Zero
        /// para caixa nula ou sem Transform.
        /// </summary>
        public static double AnguloDaCaixa(BoundingBoxXYZ bb)
        {
            return bb == null ? 0 : Angulo(bb.Transform);
        }

        /// <summary>
        /// Leva um ponto do referencial LOCAL da caixa para o MUNDO. Com Transform
        /// nulo, ou angulo nulo, devolve o ponto intacto.
        /// </summary>
        public static XYZ PontoParaMundo(BoundingBoxXYZ bb, XYZ p)
        {
            if (bb == null || p == null) return p;
            Transform t = bb.Transform;
            // A Transform with zero angle is ignored, including its origin, so a translation-only
            // Transform does not move the point.
            if (t == null || Math.Abs(Angulo(t)) < TOL_RAD) return p;
            return t.OfPoint(p);
        }

        /// <summary>
        /// Leva um ponto do MUNDO para o referencial LOCAL da caixa (a inversa de
        /// <see cref="PontoParaMundo"/>). Com Transform nulo, ou angulo nulo, devolve
        /// o ponto intacto.
        /// </summary>
        public static XYZ PontoParaCaixa(BoundingBoxXYZ bb, XYZ p)
        {
            if (bb == null || p == null) return p;
            Transform t = bb.Transform;
            if (t == null || Math.Abs(Angulo(t)) < TOL_RAD) return p;
            // Same skip as PontoParaMundo, so the two stay exact inverses for every box.
            return t.Inverse.OfPoint(p);
        }

        /// <summary>
        /// Normaliza um angulo para o intervalo (-pi, pi]. Usado para comparar dois
        /// angulos de caixa sem que uma volta completa pareca diferenca.
        /// </summary>
        public static double NormalizarAngulo(double rad)
        {
            while (rad > Math.PI) rad -= 2.0 * Math.PI;
            while (rad <= -Math.PI) rad += 2.0 * Math.PI;
            // Example: 3*pi/2 becomes -pi/2, and -pi becomes pi, so the upper bound is inclusive.
            return rad;
        }

        /// <summary>
        /// Centro do miolo (em coordenadas locais), levado ao mundo. Em caixa alinhada
        /// o centro cai exatamente em (Min+Max)/2 -- nao usa a origem do Transform
        /// como "pivo", porque o miolo pode estar deslocado em X/Y dentro da caixa e o
        /// Transform tratado como translacao deslocaria todo o resultado.
        /// </summary>
        public static XYZ CentroMundo(BoundingBoxXYZ bb)
        {
            if (bb == null) return XYZ.Zero;
            // The midpoint is taken in the box's local frame, before any Transform, so an
            // off-centre interior is respected.
            XYZ c = new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2,
                (bb.Min.Z + bb.Max.Z) / 2);
            return PontoParaMundo(bb, c);
        }

        /// <summary>
        /// Transform que rotaciona um ponto pelo giro (radianos) CENTRADO em origem: a
        /// origem do Transform fica parada no valor informado, e os basis X/Y/Z giram
        /// juntos no mesmo angulo, continuando ortogonais.
        ///
        /// <c>origem</c> nao entra nos basis, so na translacao.
        /// </summary>
        public static Transform TransformComAngulo(double rad, XYZ origem)
        {
            // Starts as a pure translation so the origin sets only the offset; the bases are
            // overwritten below.
            Transform t = Transform.CreateTranslation(origem ?? XYZ.Zero);
            double c = Math.Cos(rad), s = Math.Sin(rad);
            // BasisX (cos, sin) and BasisY (-sin, cos) stay orthonormal and right-handed with +Z.
            t.BasisX = new XYZ(c, s, 0);
            t.BasisY = new XYZ(-s, c, 0);
            t.BasisZ = XYZ.BasisZ;
            return t;
        }

        /// <summary>
        /// Caixa com as mesmas dimensoes e o mesmo centro da caixa dada, reorientada
        /// para o angulo informado (radianos).
        ///
        /// Quando ha giro nonzero, o resultado e uma caixa COM Transform (origem no
        /// centro, basis girados) e Min/Max em coordenadas LOCAIS ao Transform.
        ///
        /// Quando ha giro nulo, devolve a caixa eixo alinhada de sempre (sem
        /// Transform). Com o mesmo angulo da caixa atual, devolve a propria caixa.
        /// </summary>
        public static BoundingBoxXYZ Reorientar(BoundingBoxXYZ bb, double anguloRad)
        {
            if (bb == null) return null;
            double atual = AnguloDaCaixa(bb);
            // Nada a fazer: mesma orientacao, devolve a caixa intacta.
            if (Math.Abs(NormalizarAngulo(anguloRad - atual)) < TOL_RAD) return bb;

            XYZ c = CentroMundo(bb);
            // Widths come from local Min/Max, so the new box keeps the real side lengths, not the
            // wider world envelope.
            double dx = bb.Max.X - bb.Min.X;
            double dy = bb.Max.Y - bb.Min.Y;
            // Local Z limits are measured from the Transform origin; adding baseZ turns them into
            // world heights on the unrotated path.
            double baseZ = bb.Transform != null ? bb.Transform.Origin.Z : 0.0;

            BoundingBoxXYZ nova = new BoundingBoxXYZ();
            if (Math.Abs(NormalizarAngulo(anguloRad)) < TOL_RAD)
            {
                nova.Min = new XYZ(c.X - dx / 2, c.Y - dy / 2, baseZ + bb.Min.Z);
                nova.Max = new XYZ(c.X + dx / 2, c.Y + dy / 2, baseZ + bb.Max.Z);
                return nova;
            }

            // Origin goes at the world centre in XY with the old base Z, so local Min/Max can be
            // symmetric around zero in XY.
            nova.Transform = TransformComAngulo(anguloRad, new XYZ(c.X, c.Y, baseZ));
            nova.Min = new XYZ(-dx / 2, -dy / 2, bb.Min.Z);
            // Z stays local here because the new Transform keeps the same base Z as its origin.
            nova.Max = new XYZ(dx / 2, dy / 2, bb.Max.Z);
            return nova;
        }

        /// <summary>
        /// Cantos (no mundo) da envolvente da caixa dada depois de re-expressa no
        /// referencial LOCAL de <paramref name="referencia"/>. Em referencia SEM
        /// Transform, e o proprio Min/Max eixo alinhado da caixa no mundo.
        /// </summary>
        public static void EnvolventeNoReferencial(BoundingBoxXYZ caixa,
            BoundingBoxXYZ referencia, out XYZ c1, out XYZ c2)
        {
            // Re-expressa cada canto da caixa no referencial da referencia e
            // pega a envolvente eixo alinhada.
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (XYZ p in _CantosMundo(caixa))
            {
                // A reference with no Transform or zero angle leaves points in the world, so the
                // result is the plain world envelope.
                XYZ lp = PontoParaCaixa(referencia, p);
                if (lp.X < minX) minX = lp.X; if (lp.X > maxX) maxX = lp.X;
                if (lp.Y < minY) minY = lp.Y; if (lp.Y > maxY) maxY = lp.Y;
                if (lp.Z < minZ) minZ = lp.Z; if (lp.Z > maxZ) maxZ = lp.Z;
            }
            // Both corners go back to the world through the same frame; in a rotated reference
            // they are the two opposite ends of its diagonal.
            c1 = PontoParaMundo(referencia, new XYZ(minX, minY, minZ));
            c2 = PontoParaMundo(referencia, new XYZ(maxX, maxY, maxZ));
        }

        private static double Angulo(Transform t)
        {
            if (t == null || t.BasisX == null) return 0;
            double r = Math.Atan2(t.BasisX.Y, t.BasisX.X);
            return Math.Abs(r) < TOL_RAD ? 0 : r;
        }

        /// <summary>
        /// Descricao curta do estado de rotacao da vista, para o log. Mostra o angulo e
        /// de que lado o calculo veio -- o caminho rotacionado ou o de sempre.
        /// </summary>
        public static string Descrever(View vista)
        {
            try
            {
                double graus = AnguloGraus(vista);
                // Equality with zero holds because Angulo snaps small angles to exactly 0.
                if (graus == 0) return "planta sem rotacao (caminho antigo, sem mudanca)";
                // A non-zero angle comes only from a non-null Transform, so BasisX can be read
                // here.
                Transform t = _TransformDaVista(vista);
                return string.Format("planta ROTACIONADA {0:0.###}deg | BasisX ({1:0.####},{2:0.####})",
                    graus, t.BasisX.X, t.BasisX.Y);
            }
            catch
            {
                return "rotacao: nao foi possivel medir";
            }
        }
    }
}
