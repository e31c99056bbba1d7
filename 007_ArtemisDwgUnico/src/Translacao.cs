using System;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace Artemis.DwgUnico {
    /// <summary>Desloca uma entidade lida do DWG de origem por um delta expresso nas coordenadas do desenho (WCS).</summary>
    public static class Translacao {
        private static XYZ Cruz(XYZ a, XYZ b) { return new XYZ(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        private static double Esc(XYZ a, XYZ b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        /// <summary>
        /// A zero vector comes back unchanged, so the zero-vector case leaves no division by zero.
        /// </summary>
        private static XYZ Unit(XYZ a) { double m = Math.Sqrt(Esc(a, a)); return m > 0 ? new XYZ(a.X / m, a.Y / m, a.Z / m) : a; }

        /// <summary>Converte um vetor de mundo para as coordenadas do sistema de coordenadas de objeto (OCS) de normal n (Arbitrary Axis Algorithm).</summary>
        public static XYZ VetorParaOcs(XYZ v, XYZ n) {
            n = Unit(n);
            // The 1/64 threshold picks the reference axis: a normal close to Z uses world Y, any
            // other uses world Z.
            XYZ refX = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64)
                ? Cruz(new XYZ(0, 1, 0), n) : Cruz(new XYZ(0, 0, 1), n);
            XYZ ax = Unit(refX);
            XYZ ay = Unit(Cruz(n, ax));
            // The vector is projected onto the OCS axes. For normal (0,0,1), d=(5,2,0) gives
            // (5,2,0).
            return new XYZ(Esc(v, ax), Esc(v, ay), Esc(v, n));
        }

        /// <summary>
        /// Only a normal of exactly +Z counts; then OCS equals WCS, and the polyline cases can fall
        /// through to ApplyTranslation.
        /// </summary>
        private static bool EhZ(XYZ n) { return Math.Abs(n.X) < 1e-12 && Math.Abs(n.Y) < 1e-12 && n.Z > 0; }

        /// <summary>Classe da entidade que a escrita nao preserva e que no AutoCAD exige correr o script, ou null.</summary>
        public static string NaoPreservado(Entity e) {
            if (e is ModelerGeometry) return e.ObjectName;            // BODY/REGION/3DSOLID/SURFACE/EXTRUDEDSURFACE/LOFTEDSURFACE: os ponteiros SAT/ASM ficam nulos
            if (e is MultiLeader) return "MULTILEADER";               // classe sem leitor registrado: sai como proxy ilegivel
            if (e is ProxyEntity) return "ACAD_PROXY_ENTITY";         // conteudo do proxy nao e reescrito
            if (e is UnknownEntity) return "DESCONHECIDA(" + e.ObjectName + ")"; // tipo sem classe registrada
            return null;
        }

        /// <summary>Desloca a entidade nas coordenadas do mundo. Entidades que a escrita nao preserva levantam falha em vez de sair erradas.</summary>
        public static void Transladar(Entity e, XYZ d) {
            string nao = NaoPreservado(e);
            // Entities the writer does not preserve are rejected instead of being written with
            // wrong geometry.
            if (nao != null)
                throw new FalhaJuncao(CodigoSaida.Geometria,
                    "entidade " + nao + " nao pode ser deslocada sem o AutoCAD.");

            if (e is Insert ins) {
                // The insertion point is stored in OCS, so the delta is converted first;
                // attributes have their own points and are moved separately.
                ins.InsertPoint = ins.InsertPoint + VetorParaOcs(d, ins.Normal);
                foreach (AttributeEntity att in ins.Attributes) TransladarTexto(att, d);
                return;
            }
            if (e is Dimension dim) {
                dim.ApplyTranslation(d);
                // The text midpoint is moved in OCS apart from ApplyTranslation, and the inner
                // block entities are moved one by one.
                dim.TextMiddlePoint = dim.TextMiddlePoint + VetorParaOcs(d, dim.Normal);
                if (dim.Block != null)
                    foreach (Entity inner in dim.Block.Entities.ToList()) Transladar(inner, d);
                return;
            }
            if (e is TextEntity tx) { TransladarTexto(tx, d); return; }
            // MText, Line, Ellipse and wipeout/image points are WCS, so they take the delta
            // unchanged.
            if (e is MText mt) { mt.InsertPoint = mt.InsertPoint + d; return; }
            if (e is Circle c) { c.Center = c.Center + VetorParaOcs(d, c.Normal); return; }
            if (e is Line l) { l.StartPoint = l.StartPoint + d; l.EndPoint = l.EndPoint + d; return; }
            if (e is Ellipse el) { el.Center = el.Center + d; return; }
            if (e is LwPolyline pl && !EhZ(pl.Normal)) {
                XYZ dn = VetorParaOcs(d, pl.Normal);
                // Vertices are 2D in OCS, so X and Y of the converted delta go to the vertices and
                // Z goes to the elevation.
                foreach (LwPolyline.Vertex v in pl.Vertices) v.Location = new XY(v.Location.X + dn.X, v.Location.Y + dn.Y);
                pl.Elevation += dn.Z;
                return;
            }
            if (e is Hatch ha) { TransladarHachura(ha, d); return; }
            if (e is Solid so) {
                XYZ dn = VetorParaOcs(d, so.Normal);
                so.FirstCorner += dn; so.SecondCorner += dn; so.ThirdCorner += dn; so.FourthCorner += dn;
                return;
            }
            if (e is Polyline2D p2 && !EhZ(p2.Normal)) {
                XYZ dn = VetorParaOcs(d, p2.Normal);
                foreach (Vertex2D v in p2.Vertices)
                    v.Location = new XYZ(v.Location.X + dn.X, v.Location.Y + dn.Y, v.Location.Z + dn.Z);
                p2.Elevation += dn.Z;
                return;
            }
            if (e is Shape sh) { sh.InsertionPoint += VetorParaOcs(d, sh.Normal); return; }
            if (e is CadWipeoutBase im) { im.InsertPoint += d; return; }
            e.ApplyTranslation(d);
        }

        /// <summary>Desloca uma hachura: arestas do contorno, linhas do padrao e pontos semente.</summary>
        private static void TransladarHachura(Hatch h, XYZ d) {
            // Hatch edges, pattern lines and seed points are 2D in the hatch OCS, so only the
            // plane part of the delta applies to them.
            XYZ dn = VetorParaOcs(d, h.Normal);
            XY dxy = new XY(dn.X, dn.Y);

            foreach (Hatch.BoundaryPath path in h.Paths) {
                foreach (Hatch.BoundaryPath.Edge edge in path.Edges) {
                    if (edge is Hatch.BoundaryPath.Line arestaLinha) {
                        arestaLinha.Start += dxy; arestaLinha.End += dxy;
                    } else if (edge is Hatch.BoundaryPath.Arc arco) {
                        arco.Center += dxy;                                       // angulos ficam; raio constante no plano
                    } else if (edge is Hatch.BoundaryPath.Ellipse eli) {
                        eli.Center += dxy;                                        // semi-eixos e angulos ficam
                    } else if (edge is Hatch.BoundaryPath.Polyline po) {
                        for (int i = 0; i < po.Vertices.Count; i++) {
                            XYZ v = po.Vertices[i];
                            // The third component of each vertex is kept as it was; the plane
                            // offset is carried by the elevation alone.
                            po.Vertices[i] = new XYZ(v.X + dn.X, v.Y + dn.Y, v.Z);
                        }
                    } else if (edge is Hatch.BoundaryPath.Spline sp) {
                        for (int i = 0; i < sp.ControlPoints.Count; i++) {
                            XYZ v = sp.ControlPoints[i];
                            sp.ControlPoints[i] = new XYZ(v.X + dn.X, v.Y + dn.Y, v.Z);
                        }
                        for (int i = 0; i < sp.FitPoints.Count; i++) sp.FitPoints[i] += dxy;
                    } else {
                        // An unknown edge type fails instead of leaving part of the outline
                        // behind.
                        throw new FalhaJuncao(CodigoSaida.Geometria,
                            "aresta de hachura de tipo desconhecido (" + edge.GetType().Name + ") nao pode ser deslocada sem o AutoCAD.");
                    }
                }
            }
            if (h.Pattern != null)
                foreach (HatchPattern.Line lin in h.Pattern.Lines) lin.BasePoint += dxy;
            for (int i = 0; i < h.SeedPoints.Count; i++) h.SeedPoints[i] += dxy;
            h.Elevation += dn.Z;
        }

        /// <summary>Desloca um TEXT/ATTDEF: ponto de insercao e alinhamento juntos, como o AutoCAD faria.</summary>
        private static void TransladarTexto(TextEntity t, XYZ d) {
            XYZ dn = VetorParaOcs(d, t.Normal);
            t.InsertPoint = t.InsertPoint + dn;
            // Both points move together so aligned or fitted text keeps its justification.
            t.AlignmentPoint = t.AlignmentPoint + dn;
        }
    }
}
