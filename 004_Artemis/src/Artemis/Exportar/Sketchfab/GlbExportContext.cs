using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Material = Autodesk.Revit.DB.Material;
using Artemis.Exportar.IFCColorido;

namespace Artemis.Exportar.Sketchfab
{
    // IExportContext que coleta a geometria da visão e monta meshes por material
    public class GlbExportContext : IExportContext
    {
        private readonly Document _doc;
        private readonly View3D _vista;
        private readonly Action<string> _onLog;
        private readonly bool _incluirVinculos;

        private Element _elementoAtual;
        private bool _corTravadaPorElemento;
        private Document _linkDocAtual;
        private byte[] _linkCorGeralAtual;
        private bool _skipProximoPolymesh;

        // v3.27 PBR: refletância e rugosidade do material
        private float _curMetallic;
        private string _curTexturaCaminho; // |v70.10 null = sem textura
        private float _curRoughness = 0.8f;

        private readonly GlbGravacao _grav;

        // Meshes agrupados por material. (Chave = CorKey = HashMaterial.)
        internal Dictionary<int, GlbMeshBuilder> Meshes = new Dictionary<int, GlbMeshBuilder>();

        /// <summary>v91.68: volume minimo em m3 pra entrar no GLB. Elemento cujo bbox
        /// tem volume abaixo disso eh pulado no OnElementBegin.
        /// Pula fios de parafuso, tubinhos e geometria irrelevante.</summary>
        public double VolumeMinElementoM3 { get; set; } = 0;
        private int _profLink;
        private object _chaveDocHost;
        private object _chaveDocLink;
        private readonly Stack<Transform> _txStack = new Stack<Transform>();

        private byte _curR = 180, _curG = 180, _curB = 180, _curA = 255;
        private long _linkInstanceIdAtual = -1;

        // v3.27 PBR: materialId atual + id do elemento que o contém
        private long _curElementoId = -1;
        private long _curMaterialId = -1;

        // Buffers temporarios reaproveitados no caminho streamed
        private float[] _tPos = new float[0];
        private float[] _tNrm = new float[0];
        private float[] _tUv = new float[0];
        private int[] _tTri = new int[0];

        internal GlbExportContext(Document doc, View3D vista, Action<string> onLog, bool incluirVinculos, GlbGravacao gravacao)
        {
            _doc = doc;
            _vista = vista;
            _onLog = onLog ?? (s => { });
            _incluirVinculos = incluirVinculos;
            _grav = gravacao;
            _txStack.Push(Transform.Identity);
            if (_grav != null) _chaveDocHost = _ChaveDoc(doc);
        }

        // Chave de cache de textura por documento: caminho do projeto, senão título, senão a instância.
        private static object _ChaveDoc(Document d)
        {
            if (d == null) return "";
            try { var p = d.PathName; if (!string.IsNullOrEmpty(p)) return p; var t = d.Title; if (!string.IsNullOrEmpty(t)) return "titulo:" + t; } catch { }
            return d;
        }

        public GlbExportContext(Document doc, View3D vista, Action<string> onLog,
            bool incluirVinculos = false)
            : this(doc, vista, onLog, incluirVinculos, null) { }

        public bool Start() => true;
        public void Finish() { }
        /// <summary>
        /// Cancels when the user asks, or when a recording exists and has stopped being Fiel. In
        /// that second case Revit stops sending geometry.
        /// </summary>
        public bool IsCanceled() => CancelamentoExport.Pedido || (_grav != null && !_grav.Fiel);

        public RenderNodeAction OnViewBegin(ViewNode node) => RenderNodeAction.Proceed;
        public void OnViewEnd(ElementId elementId) { }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            // Linked elements keep the id from their own document, so in the key the same id can
            // repeat across the host and links.
            _curElementoId = elementId != null ? ElementIdCompat.ValorId(elementId) : -1;

            // Both the link id and the link document must be set. If OnLinkBegin failed to find
            // the instance, the element is looked up in the host.
            bool emLink = (_linkInstanceIdAtual != -1 && _linkDocAtual != null);
            _elementoAtual = emLink ? _linkDocAtual.GetElement(elementId) : _doc.GetElement(elementId);

            // In the recording path there is no volume test here. The bbox volume is handed to
            // AbrirEscopo instead, and any filtering by volume happens there.
            if (_grav != null)
            {
                // Categorias que nao sao geometria 3D nao entram no GLB.
                if (_PulaPorCategoria(_elementoAtual)) { _grav.PularCategoria(_curElementoId); return RenderNodeAction.Skip; }
                _grav.AbrirEscopo((_profLink > 0), _curElementoId, _VolumeBBoxM3(_elementoAtual));
                return _AplicarCorElemento(emLink);
            }
            else
            {
                // v91.68: filtro de volume mínimo ANTES de gerar geometria.
                // Pula elementos cujo bbox é menor que VolumeMinElementoM3 — fios, parafusos.
                if (_FiltroVolumePulaElemento(_elementoAtual) || _PulaPorCategoria(_elementoAtual))
                    return RenderNodeAction.Skip;
                return _AplicarCorElemento(emLink);
            }
        }

        /// <summary>Define cor inicial do elemento (cor da categoria no link; override gráfico > material do tipo no host).</summary>
        private RenderNodeAction _AplicarCorElemento(bool emLink)
        {
            // v3.27 PBR: em link, tenta a cor da categoria setada no modal colorir
            // (override por Category.Name).
            if (emLink)
            {
                // In a link, only the category colour can lock the element. Graphic overrides from
                // the host view are not read.
                if (_elementoAtual != null && _elementoAtual.Category != null)
                {
                    byte[] corCat = LinkOverrideStore.GetCorCategoria(
                        _linkInstanceIdAtual, _elementoAtual.Category.Name);
                    if (corCat != null)
                    {
                        _curR = corCat[0]; _curG = corCat[1]; _curB = corCat[2]; _curA = 255;
                        _corTravadaPorElemento = true;
                        return RenderNodeAction.Proceed;
                    }
                }
                _corTravadaPorElemento = false;
                return RenderNodeAction.Proceed;
            }

            // No documento host: o override gráfico do elemento vem primeiro; o material do
            // tipo só entra se o elemento não tem override.
            _corTravadaPorElemento = _ResolverCorElemento(_elementoAtual);
            return RenderNodeAction.Proceed;
        }

        // v91.68: estimativa de volume em m3 do bbox (x*y*z, convertido de pés cúbicos para m3).
        // Usa o bbox da vista, que é barato; sem ele, o bbox do modelo.
        private double _VolumeBBoxM3(Element e)
        {
            // Anything that can't be measured returns +Infinity, so the minimum-volume filter
            // never drops it.
            if (e == null) return double.PositiveInfinity; // sem elemento: não pular
            try
            {
                BoundingBoxXYZ bb = null;
                // The view bbox is tried first. If it is null or throws, the model bbox is used.
                try { bb = e.get_BoundingBox(_vista); } catch { }
                if (bb == null) bb = e.get_BoundingBox(null);
                if (bb == null) return double.PositiveInfinity;
                double dx = bb.Max.X - bb.Min.X;
                double dy = bb.Max.Y - bb.Min.Y;
                double dz = bb.Max.Z - bb.Min.Z;
                // Flat or inverted boxes, such as planar elements, count as unmeasurable and are
                // kept rather than filtered.
                if (dx <= 0 || dy <= 0 || dz <= 0) return double.PositiveInfinity;
                // ft³ → m³: ×0.0283168466
                return (dx * dy * dz) * 0.02831685;
            }
            catch
            {
                return double.PositiveInfinity;
            }
        }

        private bool _FiltroVolumePulaElemento(Element e)
        {
            // A minimum of zero or less turns the filter off.
            if (VolumeMinElementoM3 <= 0) return false;
            return _VolumeBBoxM3(e) < VolumeMinElementoM3;
        }

        /// <summary>Categorias que nao sao geometria 3D real: anotacoes e elementos de referencia
        /// (planos de referencia, cameras, caixa de corte, marcadores de vista, niveis, eixos, elevacoes).
        /// Culling na origem: GLB nem recebe a malha.</summary>
        private static bool _PulaPorCategoria(Element e)
        {
            var c = e?.Category;
            if (c == null) return false;
            // CategoryType or BicOf can throw. Such categories are treated as real geometry and
            // are kept.
            try { if (c.CategoryType == CategoryType.Annotation) return true; } catch { }
            BuiltInCategory bic;
            try { bic = ElementIdCompat.BicOf(c); } catch { return false; }
            switch (bic)
            {
                case BuiltInCategory.OST_CLines:
                case BuiltInCategory.OST_Cameras:
                case BuiltInCategory.OST_SectionBox:
                case BuiltInCategory.OST_Viewers:
                case BuiltInCategory.OST_Levels:
                case BuiltInCategory.OST_Grids:
                case BuiltInCategory.OST_Elev:
                    return true;
                default: return false;
            }
        }

        public void OnElementEnd(ElementId elementId)
        {
            if (_grav != null) _grav.FecharEscopo(elementId != null ? ElementIdCompat.ValorId(elementId) : -1);
            // The colour goes back to the neutral 180 grey, so the next element doesn't inherit a
            // lock or colour from this one.
            _elementoAtual = null; _curElementoId = -1; _corTravadaPorElemento = false;
            _curR = 180; _curG = 180; _curB = 180; _curA = 255;
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            var t = node.GetTransform();
            // Transforms compose from the outside in. The top of the stack is always the full
            // transform from the current node to model space.
            _txStack.Push(_txStack.Peek().Multiply(t));
            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node)
        {
            // The base identity is never popped, so Peek stays valid even if an End arrives
            // unbalanced.
            if (_txStack.Count > 1) _txStack.Pop();
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // When links are excluded, Begin and End both return early, so _profLink and the stack
            // stay untouched.
            if (!_incluirVinculos) return RenderNodeAction.Skip;
            _profLink++;
            var t = node.GetTransform();
            _txStack.Push(_txStack.Peek().Multiply(t));

            // v68 fase 6: identifica o link pra aplicar cor global + cores por
            // material específicas se o usuário marcou no modal.
            try
            {
                ElementId linkSymId = node.SymbolId;
                // The link instance is found by matching its type id to SymbolId. With several
                // instances of the same link type, the first one found is used.
                var linkInst = new FilteredElementCollector(_doc)
                    .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                    .FirstOrDefault(i => i.GetTypeId() == linkSymId);
                if (linkInst != null)
                {
                    _linkInstanceIdAtual = ElementIdCompat.ValorId(linkInst.Id);
                    _linkDocAtual = linkInst.GetLinkDocument();
                    if (_grav != null) _chaveDocLink = _ChaveDoc(_linkDocAtual);
                    // Cor geral do link, persistida no LinkOverrideStore pelo modal.
                    _linkCorGeralAtual = LinkOverrideStore.GetCorGeral(_linkInstanceIdAtual);
                }
            }
            catch { }

            return RenderNodeAction.Proceed;
        }

        public void OnLinkEnd(LinkNode node)
        {
            // This must mirror OnLinkBegin: a skipped link pushed nothing, so nothing is popped.
            if (!_incluirVinculos) return;
            if (_profLink > 0) _profLink--;
            if (_txStack.Count > 1) _txStack.Pop();
            // The link state is cleared on exit, so later host elements aren't read from the link
            // document.
            _linkInstanceIdAtual = -1;
            _linkDocAtual = null;
            _linkCorGeralAtual = null;
        }

        public RenderNodeAction OnFaceBegin(FaceNode node) => RenderNodeAction.Proceed;
        public void OnFaceEnd(FaceNode node) { }

        public void OnMaterial(MaterialNode node)
        {
            if (_grav != null) _grav.Material();
            _skipProximoPolymesh = false;
            // v3.27 PBR: reseta para valores neutros — material novo começa limpo
            _curMetallic = 0f; _curRoughness = 0.8f; _curTexturaCaminho = null; // |v70.10
            _curMaterialId = (node.MaterialId != null && node.MaterialId != ElementId.InvalidElementId) ? ElementIdCompat.ValorId(node.MaterialId) : -1;

            // Override por link: cor geral (todos os materiais do link usam essa cor)
            if (_linkInstanceIdAtual != -1 && _linkCorGeralAtual != null)
            {
                _curR = _linkCorGeralAtual[0];
                _curG = _linkCorGeralAtual[1];
                _curB = _linkCorGeralAtual[2];
                _curA = 255;
                return;
            }

            // Override por link: cor por material nomeado (override apenas deste material)
            if (_linkInstanceIdAtual != -1 && _linkDocAtual != null
                && node.MaterialId != ElementId.InvalidElementId)
            {
                try
                {
                    var mat = _linkDocAtual.GetElement(node.MaterialId) as Material;
                    string matName = mat?.Name;
                    if (!string.IsNullOrEmpty(matName))
                    {
                        // Skip per-material: se checkbox desmarcado, pula TODOS os polymeshes deste material
                        if (!LinkOverrideStore.GetVisivelMaterial(_linkInstanceIdAtual, matName))
                        {
                            // This hides every polymesh that follows until the next OnMaterial
                            // resets the flag.
                            _skipProximoPolymesh = true;
                            return;
                        }

                        // v3.27 PBR: lê metallic/roughness do modal.
                        float[] pbr = LinkOverrideStore.GetPbrMaterial(_linkInstanceIdAtual, matName);
                        if (pbr != null)
                        {
                            _curMetallic  = pbr[0];
                            _curRoughness = pbr[1];
                        }

                        byte[] cor = LinkOverrideStore.GetCorMaterial(_linkInstanceIdAtual, matName);
                        if (cor != null)
                        {
                            _curR = cor[0]; _curG = cor[1]; _curB = cor[2]; _curA = 255;
                            // Returning here skips the texture lookup, so a colour override in a
                            // link drops the material texture.
                            return;
                        }
                        // Sem override de cor — lê do material no doc dono (com cor da categoria travada, só a textura)
                        if (_corTravadaPorElemento) _curTexturaCaminho = _ResolverTextura(_linkDocAtual, mat);
                        else _AplicarCorMaterialELinkado(mat, node, _linkDocAtual);
                        return;
                    }
                }
                catch { }
            }

            // v85: se elemento já tem cor travada, NÃO sobrescreve _curR/G/B;
            // só resolve a textura do material.
            if (_corTravadaPorElemento)
            {
                // This branch is only reached in the host or in a link without a per-material hit.
                // It looks up the material in _doc even for linked elements.
                if (node.MaterialId != ElementId.InvalidElementId)
                {
                    try
                    {
                        var matTravado = _doc.GetElement(node.MaterialId) as Material;
                        if (matTravado != null)
                        {
                            _curTexturaCaminho = _ResolverTextura(_doc, matTravado);
                        }
                    }
                    catch { /* material sem textura, segue */ }
                }
                return;
            }

            // 1. Material do elemento
            try
            {
                if (node.MaterialId != ElementId.InvalidElementId)
                {
                    var mat = _doc.GetElement(node.MaterialId) as Material;
                    if (mat != null)
                    {
                        _AplicarCorMaterialELinkado(mat, node, _doc);
                        return;
                    }
                }
                // 2. Cor do próprio MaterialNode
                var col = node.Color;
                if (col != null && col.IsValid)
                {
                    _curR = col.Red;
                    _curG = col.Green;
                    _curB = col.Blue;
                    // The alpha is the inverse of Transparency (0..1), clamped, e.g. 0.25 gives
                    // 192 (255 − 63).
                    _curA = (byte)Math.Max(0, Math.Min(255, 255 - (int)(node.Transparency * 255)));
                }
            }
            catch { }
        }

        /// <summary>Lê a cor + textura de um material (seja do host ou de um link).
        /// Hierarquia de cor: Material.Color → AppearanceAsset → node.Color.</summary>
        private void _AplicarCorMaterialELinkado(Material mat, MaterialNode node, Document docDono)
        {
            if (mat == null) return;

            byte r = 180, g = 180, b = 180;
            bool temCor = false;

            // 1) Cor direta do Material (set via UI no Shading tab)
            try
            {
                if (mat.Color != null && mat.Color.IsValid)
                {
                    // Pure black Material.Color is treated as unset and falls through to the
                    // appearance asset.
                    if (mat.Color.Red != 0 || mat.Color.Green != 0 || mat.Color.Blue != 0)
                    {
                        r = mat.Color.Red; g = mat.Color.Green; b = mat.Color.Blue;
                        temCor = true;
                    }
                }
            }
            catch { }

            // 2) AppearanceAsset (materiais típicos do Revit: Concrete, Wood, etc.)
            if (!temCor)
            {
                var rgb = _CorDoAppearanceAsset(docDono, mat);
                if (rgb != null)
                {
                    r = rgb[0]; g = rgb[1]; b = rgb[2];
                    temCor = true;
                }
            }

            // 3) node.Color como fallback (cor do render quando material é vazio)
            if (!temCor && node.Color != null && node.Color.IsValid)
            {
                r = node.Color.Red; g = node.Color.Green; b = node.Color.Blue;
            }

            _curR = r; _curG = g; _curB = b;
            _curA = (byte)Math.Max(0, Math.Min(255, 255 - (int)(node.Transparency * 255)));

            // Textura — busca no doc dono do material (host ou link).
            try
            {
                _curTexturaCaminho = _ResolverTextura(docDono, mat);
            }
            catch
            {
                _curTexturaCaminho = null;
            }
        }

        // Com gravação streamed, resolve o caminho da textura pelo cache da gravação;
        // sem ela, caminho direto.
        private string _ResolverTextura(Document d, Material m)
        {
            if (_grav == null) return TextureExtractor.CaminhoTexturaDifusa(d, m);
            // The cache key is the host key, the current link key, or the document itself for any
            // other owner.
            object chave = d == _doc ? _chaveDocHost : (d == _linkDocAtual ? _chaveDocLink : (object)d);
            return _grav.ResolverTextura(chave, ElementIdCompat.ValorId(m.Id),
                () => TextureExtractor.CaminhoTexturaSemCache(d, m));
        }

        // Prioridade de cor: generic_diffuse > concrete_color > masonry_cmu_color > metal_color > wood_color > ...

        /// <summary>Extrai RGB do AppearanceAssetElement do material.</summary>
        private static byte[] _CorDoAppearanceAsset(Document doc, Material mat)
        {
            try
            {
                if (doc == null || mat == null) return null;
                ElementId assetId = mat.AppearanceAssetId;
                if (assetId == null || assetId == ElementId.InvalidElementId) return null;

                var assetEl = doc.GetElement(assetId) as AppearanceAssetElement;
                Autodesk.Revit.DB.Visual.Asset safeAsset = null;
                try { safeAsset = assetEl?.GetRenderingAsset(); } catch { }
                if (safeAsset == null) return null;

                // Procura em propriedades de cor em ordem de prioridade
                string[] nomes = {
                    "generic_diffuse", "concrete_color", "masonry_cmu_color",
                    "metal_color", "wood_color", "plastic_color",
                    "glass_color", "stone_color", "ceramic_color"
                };

                foreach (var nome in nomes)
                {
                    try {
                        var prop = safeAsset.FindByName(nome) as Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray4d;
                        if (prop != null) {
                            var valores = prop.GetValueAsDoubles();
                            if (valores != null && valores.Count >= 3) {
                                byte r = (byte)Math.Max(0, Math.Min(255, valores[0] * 255.0));
                                byte g = (byte)Math.Max(0, Math.Min(255, valores[1] * 255.0));
                                byte b = (byte)Math.Max(0, Math.Min(255, valores[2] * 255.0));
                                // Pula cor preta pura (sem info útil)
                                if (r + g + b > 0)
                                    return new byte[] { r, g, b };
                            }
                        }
                    } catch { }
                }
            }
            catch { }
            return null;
        }

        public void OnRPC(RPCNode node) { }
        public void OnLight(LightNode node) { }

        public void OnPolymesh(PolymeshTopology polymesh)
        {
            // ExigirMaterial is called before the skip check, so the recording sees every
            // non-empty polymesh, including those hidden by a per-material checkbox.
            if (_grav != null && polymesh != null && polymesh.NumberOfPoints > 0 && polymesh.NumberOfFacets > 0) _grav.ExigirMaterial();
            if (_skipProximoPolymesh) return;
            if (polymesh == null) return;
            if (polymesh.NumberOfPoints == 0 || polymesh.NumberOfFacets == 0) return;
            // Caminho streamed: grava o polymesh atual direto na gravação.
            if (_grav != null) { _OnPolymeshGravando(polymesh); return; }
            // The key includes element and material ids, so two elements with the same colour
            // still land in separate meshes.
            int key = _HashMaterial(_curR, _curG, _curB, _curA, _curMetallic, _curRoughness, _curTexturaCaminho, _curElementoId, _curMaterialId);
            if (!Meshes.TryGetValue(key, out var mb))
            {
                // v72: elementoId/materialId entram na chave — discrimina por
                // ELEMENTO E por MATERIAL (não apenas cor).
                mb = new GlbMeshBuilder { CorKey = key, ElementoId = _curElementoId, R = _curR, G = _curG, B = _curB, A = _curA,
                                          Metallic = _curMetallic, Roughness = _curRoughness, TexturaCaminho = _curTexturaCaminho }; // |v70.10
                Meshes[key] = mb;
            }

            var tx = _txStack.Peek();
            var srcPts = polymesh.GetPoints(); // IList<XYZ>
            int nPts = srcPts.Count;

            var localNrms = _NormaisLocais(polymesh, tx, nPts);

            IList<UV> uvs = null;
            try { uvs = polymesh.GetUVs(); } catch { uvs = null; }
            // UVs are kept only when the mesh has a texture and there is at least one UV per
            // point. Otherwise u and v stay at 0 and no UV is stored.
            bool temUV = uvs != null && uvs.Count >= nPts && mb.TexturaCaminho != null;

            // Vértices iguais (posição + normal, e UV em mesh com textura) são reaproveitados dentro do mesmo mesh.
            var remap = new uint[nPts];
            for (int i = 0; i < nPts; i++)
            {
                var p = tx.OfPoint(srcPts[i]);
                // Revit feet become metres, and the axes map (x, y, z) to (x, z, -y). That turns
                // Z-up into Y-up while keeping a proper rotation, e.g. (1, 2, 3) ft becomes
                // (0.3048, 0.9144, -0.6096) m.
                float x = (float)(p.X * 0.3048);  // Revit ft -> m
                float y = (float)(p.Z * 0.3048);  // Revit Z up -> glTF Y up
                float z = (float)(-p.Y * 0.3048);
                var nrm = localNrms[i];
                float u = 0f, v = 0f;
                if (temUV) { u = (float)uvs[i].U; v = (float)uvs[i].V; }

                long hv = HashVertice(x, y, z, (float)nrm.X, (float)nrm.Y, (float)nrm.Z);
                if (mb.TexturaCaminho != null) hv = HashComUv(hv, u, v);
                // Deduplication relies on the 64-bit hash alone, with no compare of the stored
                // values. Two different vertices whose hashes collide would share an index.
                if (mb.VertexDedupCache.TryGetValue(hv, out uint existente))
                {
                    remap[i] = existente;
                }
                else
                {
                    // A new vertex index equals the number of vertices already stored, because
                    // positions are stored three floats per vertex.
                    uint novo = (uint)(mb.Positions.Count / 3);
                    mb.Positions.Add(x);
                    mb.Positions.Add(y);
                    mb.Positions.Add(z);
                    mb.Normals.Add((float)nrm.X);
                    mb.Normals.Add((float)nrm.Y);
                    mb.Normals.Add((float)nrm.Z);
                    // UVs are added only for textured meshes. Then UVs.Count / 2 equals
                    // Positions.Count / 3 only when every vertex was added through this branch.
                    if (mb.TexturaCaminho != null)
                    {
                        mb.UVs.Add(u);
                        mb.UVs.Add(v);
                    }
                    mb.VertexDedupCache[hv] = novo;
                    remap[i] = novo;
                }
            }

            var facets = polymesh.GetFacets();
            for (int f = 0; f < facets.Count; f++)
            {
                var facet = facets[f];
                // The winding is swapped to V1, V3, V2. Mirroring Y into -Z flips handedness, so
                // the order is reversed to keep faces pointing outward.
                mb.Indices.Add(remap[facet.V1]);
                mb.Indices.Add(remap[facet.V3]);
                mb.Indices.Add(remap[facet.V2]);
            }
        }

        // v85tt4 4.7.9: distribuicao de normais. Revit entrega POR VERTICE (um por ponto)
        // ou uma so para a malha/face; nesse caso usa normais[0] em todos os pontos.
        // Sem normais, usa +Y.
        private Vector3D[] _NormaisLocais(PolymeshTopology polymesh, Transform tx, int nPts)
        {
            var localNrms = new Vector3D[nPts];
            try
            {
                var polyNormais = polymesh.GetNormals();
                var distrib      = polymesh.DistributionOfNormals;
                if (polyNormais != null && polyNormais.Count > 0)
                {
                    if (distrib == DistributionOfNormals.AtEachPoint
                        && polyNormais.Count >= nPts)
                    {
                        // Per-point normals are used only if there are enough of them. Otherwise
                        // the code falls back to the first normal for every point.
                        for (int i = 0; i < nPts; i++)
                            localNrms[i] = _NormalParaY(tx.OfVector(polyNormais[i]));
                    }
                    else  // OnePerFace OU outro caso: copia normais[0] em todos
                    {
                        var uniforme = _NormalParaY(tx.OfVector(polyNormais[0]));
                        for (int i = 0; i < nPts; i++)
                            localNrms[i] = uniforme;
                    }
                }
                else
                {
                    for (int i = 0; i < nPts; i++)
                        localNrms[i] = new Vector3D(0, 1, 0);
                }
            }
            catch
            {
                for (int i = 0; i < nPts; i++)
                    localNrms[i] = new Vector3D(0, 1, 0);
            }
            return localNrms;
        }

        // Caminho streamed: monta os buffers do polymesh atual e registra um fragmento na gravação.
        private void _OnPolymeshGravando(PolymeshTopology polymesh)
        {
            int key = _HashMaterial(_curR, _curG, _curB, _curA, _curMetallic, _curRoughness, _curTexturaCaminho, _curElementoId, _curMaterialId);
            var tx = _txStack.Peek();
            var srcPts = polymesh.GetPoints();
            int nPts = srcPts.Count;
            var localNrms = _NormaisLocais(polymesh, tx, nPts);

            IList<UV> uvs = null;
            if (_grav.PrecisaUv(key, _curTexturaCaminho))
            {
                try { uvs = polymesh.GetUVs(); } catch { uvs = null; }
            }
            // UVs are fetched only when the recording asks for them, which avoids GetUVs on
            // untextured meshes.
            bool temUV = uvs != null && uvs.Count >= nPts;

            var facets = polymesh.GetFacets();
            int nTri = facets.Count;

            // The buffers grow but never shrink, and they are reused for each call. Registrar gets
            // arrays that can be longer than NVert and NTri, so only the counts say how much is
            // valid.
            if (_tPos.Length < nPts * 3)
            {
                _tPos = new float[nPts * 3];
                _tNrm = new float[nPts * 3];
                _tUv = new float[nPts * 2];
            }
            if (_tTri.Length < nTri * 3) _tTri = new int[nTri * 3];

            for (int i = 0; i < nPts; i++)
            {
                var p = tx.OfPoint(srcPts[i]);
                var nrm = localNrms[i];
                _tPos[3 * i]     = (float)(p.X * 0.3048);
                _tPos[3 * i + 1] = (float)(p.Z * 0.3048);
                _tPos[3 * i + 2] = (float)(-p.Y * 0.3048);
                _tNrm[3 * i]     = (float)nrm.X;
                _tNrm[3 * i + 1] = (float)nrm.Y;
                _tNrm[3 * i + 2] = (float)nrm.Z;
                if (temUV)
                {
                    _tUv[2 * i]     = (float)uvs[i].U;
                    _tUv[2 * i + 1] = (float)uvs[i].V;
                }
            }

            for (int f = 0; f < nTri; f++)
            {
                var facet = facets[f];
                // This uses the same V1, V3, V2 swap as the in-memory path, so both paths emit
                // faces with the same winding.
                _tTri[3 * f]     = facet.V1;
                _tTri[3 * f + 1] = facet.V3;
                _tTri[3 * f + 2] = facet.V2;
            }

            var frag = new GlbFrag { Key = key, ElementoId = _curElementoId, R = _curR, G = _curG, B = _curB, A = _curA,
                                     Metallic = _curMetallic, Roughness = _curRoughness, Textura = _curTexturaCaminho,
                                     NVert = nPts, NTri = nTri };
            _grav.Registrar(frag, _tPos, _tNrm, temUV ? _tUv : null, _tTri);
        }

        // Normal do Revit (Z up) convertida para glTF (Y up) e normalizada; degenerada vira +Y.
        private static Vector3D _NormalParaY(XYZ n)
        {
            // This is the same axis mapping as the positions, so normals stay consistent with the
            // rotated geometry.
            double x = n.X, y = n.Z, z = -n.Y;
            double len = Math.Sqrt(x * x + y * y + z * z);
            if (len > 1e-9) { x /= len; y /= len; z /= len; }
            else { x = 0; y = 1; z = 0; }
            return new Vector3D(x, y, z);
        }

        // Hash FNV-1a da posição (quantizada em 0,1 mm) + normal (quantizada em 1/127).
        // Mixes a vertex's UV into its HashVertice key, for meshes with a texture.
        internal static long HashComUv(long hv, float u, float v) => unchecked(hv * 1099511628211L ^ HashVertice(u, v, 0f, 0f, 0f, 0f));

        internal static long HashVertice(float x, float y, float z, float nx, float ny, float nz)
        {
            const long FnvOffset = unchecked((long)14695981039346656037UL);
            const long FnvPrime = 1099511628211L;
            // Positions are quantised to 0.1 mm before hashing, so vertices closer than that
            // merge; e.g. x = 1.23456 m becomes 12346. Normals are quantised to steps of 1/127, so
            // near-parallel normals share a vertex.
            int qx = (int)Math.Round((double)(x * 10000f));
            int qy = (int)Math.Round((double)(y * 10000f));
            int qz = (int)Math.Round((double)(z * 10000f));
            int qnx = (int)Math.Round((double)(nx * 127f));
            int qny = (int)Math.Round((double)(ny * 127f));
            int qnz = (int)Math.Round((double)(nz * 127f));
            unchecked
            {
                long h = FnvOffset;
                // Each quantised value is cast to uint before mixing, so negative coordinates do
                // not sign-extend across the high 32 bits of the hash.
                h = (h ^ (uint)qx) * FnvPrime;
                h = (h ^ (uint)qy) * FnvPrime;
                h = (h ^ (uint)qz) * FnvPrime;
                h = (h ^ (uint)qnx) * FnvPrime;
                h = (h ^ (uint)qny) * FnvPrime;
                h = (h ^ (uint)qnz) * FnvPrime;
                return h;
            }
        }

        private static void _AddNormalY(GlbMeshBuilder mb, XYZ n)
        {
            double x = n.X, y = n.Z, z = -n.Y;
            double len = Math.Sqrt(x * x + y * y + z * z);
            if (len > 1e-9) { x /= len; y /= len; z /= len; }
            else { x = 0; y = 1; z = 0; }
            mb.Normals.Add((float)x);
            mb.Normals.Add((float)y);
            mb.Normals.Add((float)z);
        }

        /// <summary>Cor por elemento no host: override gráfico da vista (padrão de superfície,
        /// depois linha de projeção); senão a cor do material do tipo (material, depois material estrutural).
        /// Retorna true se achou cor.</summary>
        private bool _ResolverCorElemento(Element e)
        {
            if (e == null) return false;
            try
            {
                var ogs = _vista.GetElementOverrides(e.Id);
                if (ogs != null)
                {
                    var corSuperficie = ogs.SurfaceForegroundPatternColor;
                    if (corSuperficie != null && corSuperficie.IsValid)
                    {
                        _curR = corSuperficie.Red; _curG = corSuperficie.Green; _curB = corSuperficie.Blue; _curA = 255;
                        return true;
                    }
                    var corLinha = ogs.ProjectionLineColor;
                    if (corLinha != null && corLinha.IsValid)
                    {
                        _curR = corLinha.Red; _curG = corLinha.Green; _curB = corLinha.Blue; _curA = 255;
                        return true;
                    }
                }

                ElementId matId = ElementId.InvalidElementId;
                var tipo = _doc.GetElement(e.GetTypeId());
                if (tipo != null)
                {
                    var pMat = tipo.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                    if (pMat != null && pMat.HasValue) matId = pMat.AsElementId();
                    if (matId == ElementId.InvalidElementId)
                    {
                        var pEstrutural = tipo.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                        if (pEstrutural != null && pEstrutural.HasValue) matId = pEstrutural.AsElementId();
                    }
                }

                if (matId != ElementId.InvalidElementId)
                {
                    var mat = _doc.GetElement(matId) as Material;
                    if (mat != null && mat.Color != null && mat.Color.IsValid)
                    {
                        _curR = mat.Color.Red; _curG = mat.Color.Green; _curB = mat.Color.Blue; _curA = 255;
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // Chave do mesh: cor + PBR + textura + elemento + material.
        private static int _HashMaterial(byte r, byte g, byte b, byte a, float metallic, float roughness,
            string texturaCaminho, long elementoId, long materialId)
        {
            // Metallic and roughness are clamped to 0..1 and bucketed to 0..255, e.g. roughness
            // 0.8 gives 204. Values differing by less than 1/255 share a key.
            int m = (int)(Math.Max(0f, Math.Min(1f, metallic)) * 255f);
            int rg = (int)(Math.Max(0f, Math.Min(1f, roughness)) * 255f);
            // The RGBA bytes fill all 32 bits, so h can be negative before the multiply-add
            // mixing, which runs unchecked.
            int h = r << 24 | g << 16 | b << 8 | a;
            unchecked
            {
                h = h * 31 + m;
                h = h * 31 + rg;
                // string.GetHashCode is randomised per process on .NET, so keys that include a
                // texture differ between runs. They are stable only within one export.
                if (!string.IsNullOrEmpty(texturaCaminho))
                    h = h * 31 + texturaCaminho.GetHashCode();
                // A value of -1 means no element or material, and it leaves the hash unchanged.
                // The 64-bit ids are folded in as their low and then high halves.
                if (elementoId != -1)
                {
                    h = h * 31 + (int)(elementoId & 0xFFFFFFFFL);
                    h = h * 31 + (int)((elementoId >> 32) & 0xFFFFFFFFL);
                }
                if (materialId != -1)
                {
                    h = h * 31 + (int)(materialId & 0xFFFFFFFFL);
                    h = h * 31 + (int)((materialId >> 32) & 0xFFFFFFFFL);
                }
            }
            return h;
        }
    }

    // Buffer em blocos de 1M elementos, com endereçamento por offset absoluto.
    internal sealed class Arena<T> where T : struct
    {
        /// <summary>
        /// 1 &lt;&lt; 20 elements make up each block. An offset splits into block number offset
        /// &gt;&gt; 20 and position offset &amp; MASK, e.g. offset 1,048,577 gives block 1,
        /// position 1.
        /// </summary>
        private const int SH = 20, BLOCO = 1 << 20, MASK = BLOCO - 1;
        private readonly List<T[]> _b = new List<T[]>();
        private long _n;

        /// <summary>Anexa src[0..n) no fim; retorna o offset (indice absoluto) do inicio.</summary>
        public long Add(T[] src, int n)
        {
            // The offset returned is the absolute index where this append starts. Appends can span
            // block boundaries.
            long off = _n;
            int done = 0;
            while (done < n)
            {
                int bi = (int)(_n >> SH), bo = (int)(_n & MASK);
                // Blocks are allocated lazily, one at a time, as writes reach them.
                if (bi == _b.Count) _b.Add(new T[BLOCO]);
                int chunk = Math.Min(n - done, BLOCO - bo);
                Array.Copy(src, done, _b[bi], bo, chunk);
                done += chunk; _n += chunk;
            }
            return off;
        }

        /// <summary>Copia n elementos a partir do offset absoluto para dst.</summary>
        public void Copiar(long off, T[] dst, int n)
        {
            int done = 0;
            while (done < n)
            {
                long abs = off + done;
                int bi = (int)(abs >> SH), bo = (int)(abs & MASK);
                // The reader assumes off + n lies within data already added. No bounds check is
                // made beyond the one Array.Copy does.
                int chunk = Math.Min(n - done, BLOCO - bo);
                Array.Copy(_b[bi], bo, dst, done, chunk);
                done += chunk;
            }
        }
    }

    // Escopo de elemento aberto durante a gravação streamed.
    internal sealed class GlbEscopo
    {
        /// <summary>
        /// This is the index of the enclosing scope, as laid out by the recording.
        /// </summary>
        public int Pai;
        public bool EmVinculo;
        public bool FilhoFechado;
        public long ElementoId;
        public double VolM3;
        /// <summary>
        /// FragIni and FragFim mark this scope's range of registered fragments.
        /// </summary>
        public int FragIni;
        public int FragFim;
    }
}
