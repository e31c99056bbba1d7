/*
 * Builds a binary glTF 2.0 file from mesh builders, either writing it to disk (Escrever) or only
 * counting its bytes (Medir). Both paths first run _Preparar, which drops empty meshes and,
 * through _ReduzirProgressivo and _DedupMesh, rewrites each builder's positions, indices, UVs and
 * normals in place until a rough size estimate fits the limit. _Serializar then appends
 * 4-byte-aligned vertex, index and image data to a stream while building the JSON tables that
 * point into it. It returns the padded JSON and the lengths the header needs. GlbTexturaCache
 * supplies image bytes from memory, and ContadorStream replaces the memory buffer when only the
 * size is wanted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Artemis.Exportar.Sketchfab
{
    // Gravador de GLB (glTF 2.0 binário) manual — zero dependências externas.
    internal static class GlbWriter
    {
        /// <summary>
        /// Codes written into bufferView "target" and accessor "componentType"; each must agree
        /// with the bytes actually written for that view.
        /// </summary>
        const int GLTF_ARRAY_BUFFER        = 34962; // ARRAY_BUFFER
        const int GLTF_ELEMENT_ARRAY_BUFFER = 34963; // ELEMENT_ARRAY_BUFFER
        const int GLTF_CT_UINT16 = 5123;
        const int GLTF_CT_UINT32 = 5125;
        const int GLTF_CT_FLOAT  = 5126;

        /// <summary>
        /// Result of _Serializar: JSON already space-padded to a multiple of 4, the BIN chunk
        /// length, and the full file length for the header.
        /// </summary>
        struct GlbLayout
        {
            public byte[] JsonBytes;
            public int    BinLen;
            public int    TotalLen;
        }

        // Assinatura de produção — lê texturas do disco (como antes).
        public static void Escrever(
            string caminhoGlb,
            System.Collections.Generic.ICollection<GlbMeshBuilder> meshesIn,
            Action<string> onLog,
            long limiteBytes)
            => Escrever(caminhoGlb, meshesIn, onLog, limiteBytes, null);

        // Assinatura com cache opcional — usada pelo caller em modo Medir+Escrever.
        // `antesDeAbrirArquivo` é chamado depois da serialização, logo antes de criar o arquivo.
        internal static void Escrever(
            string caminhoGlb,
            System.Collections.Generic.ICollection<GlbMeshBuilder> meshesIn,
            Action<string> onLog,
            long limiteBytes,
            GlbTexturaCache tex,
            CancellationToken ct = default,
            Action antesDeAbrirArquivo = null)
        {
            // A null logger becomes a no-op, so the helpers can call onLog without checks.
            onLog ??= _ => { };

            // The builders passed in are modified in place by the reduction, not copied.
            var meshes = _Preparar(meshesIn, limiteBytes, onLog, ct);

            using var ms = new MemoryStream();
            // Everything is serialized to memory first because the header needs the total length
            // before the first byte is written.
            var layout = _Serializar(meshes, ms, tex, ct);

            // GetBuffer exposes the internal array, which can be longer than the data; only the
            // first BinLen bytes are copied out below.
            var binData = ms.GetBuffer(); // valid range is [0, ms.Length)
            // Last cancellation point before the file exists; a cancel or error during preparation
            // or serialization leaves any existing file untouched.
            ct.ThrowIfCancellationRequested();
            // Runs after all serialization succeeded and right before the file is created or
            // truncated.
            antesDeAbrirArquivo?.Invoke();
            // FileMode.Create replaces an existing file of the same name.
            using (var fs = new FileStream(caminhoGlb, FileMode.Create, FileAccess.Write))
            using (var bw = new BinaryWriter(fs))
            {
                // Cabeçalho GLB (12 bytes): "glTF" + versão 2 + tamanho total
                bw.Write(0x46546C67u);
                // Container version field, always 2.
                bw.Write(2u);
                // TotalLen already counts the 12-byte header, both 8-byte chunk headers, the JSON
                // and the BIN data.
                bw.Write((uint)layout.TotalLen);
                // Chunk JSON: tamanho + tipo 0x4E4F534A ("JSON")
                bw.Write((uint)layout.JsonBytes.Length);
                // The JSON chunk must come first; JsonBytes is already padded, so its length is a
                // multiple of 4.
                bw.Write(0x4E4F534Au);
                bw.Write(layout.JsonBytes);
                // Chunk BIN: tamanho + tipo 0x004E4942 ("BIN\0")
                bw.Write((uint)layout.BinLen);
                bw.Write(0x004E4942u);
                // BinLen equals the stream position after the final pad, so the zero padding is
                // included.
                bw.Write(binData, 0, layout.BinLen);
            }

            onLog($"GLB gravado: {meshes.Count} mesh(es), {layout.TotalLen} bytes.");
        }

        // Mede o tamanho do GLB gerado sem gravar no disco.
        // Aplica as mesmas reduções progressivas, respeitando `ct` no
        // loop de redução para poder ser cancelado. Retorna o total de bytes
        // do GLB (mesmo valor que GlbLayout.TotalLen escreve no disco).
        internal static long Medir(
            System.Collections.Generic.ICollection<GlbMeshBuilder> meshesIn,
            Action<string> onLog,
            long limiteBytes,
            GlbTexturaCache tex,
            CancellationToken ct = default)
        {
            // Same no-op default as in Escrever.
            onLog ??= _ => { };

            // Because the reduction edits the builders in place, a later Escrever on the same
            // builders starts from already-reduced geometry.
            var meshes = _Preparar(meshesIn, limiteBytes, onLog, ct);

            // Its Position grows exactly like a MemoryStream's, so offsets, padding and the
            // returned TotalLen match what Escrever would produce for the same input.
            using var cs = new ContadorStream(); // conta bytes sem alocar buffer
            return _Serializar(meshes, cs, tex, ct).TotalLen;
        }

        // ------------------------------------------------------------------
        // _Preparar — filtra meshes vazias e aplica redução progressiva
        // ------------------------------------------------------------------
        static List<GlbMeshBuilder> _Preparar(
            System.Collections.Generic.ICollection<GlbMeshBuilder> meshesIn,
            long limiteBytes,
            Action<string> onLog,
            CancellationToken ct)
        {
            // A mesh needs at least one position value and one index to be kept.
            var meshes = meshesIn.Where(m => m.Positions.Count > 0 && m.Indices.Count > 0).ToList();

            // Raised when every mesh was empty, before any reduction or writing.
            if (meshes.Count == 0)
                throw new InvalidOperationException("Nenhuma geometria foi coletada — nada a exportar.");

            _ReduzirProgressivo(meshes, limiteBytes, onLog, ct);
            return meshes;
        }

        // ------------------------------------------------------------------
        // _Serializar — escreve BIN + JSON + GlbLayout em `bin`.
        // ------------------------------------------------------------------
        static GlbLayout _Serializar(
            List<GlbMeshBuilder> meshes, Stream bin, GlbTexturaCache tex, CancellationToken ct)
        {
            var bufferViews  = new List<Dictionary<string, object>>();
            var accessorsJson = new List<Dictionary<string, object>>();
            var meshesJson   = new List<Dictionary<string, object>>();
            var nodesJson    = new List<Dictionary<string, object>>();
            var materials    = new List<Dictionary<string, object>>();
            var imagesJson   = new List<Dictionary<string, object>>();
            var samplersJson = new List<Dictionary<string, object>>();
            var texturesJson = new List<Dictionary<string, object>>();

            // Maps a texture path to its image index, ignoring case, so each file is embedded at
            // most once.
            var imagensPorCaminho = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // -1 means the shared sampler has not been created yet; _AdicionarTextura sets it on
            // first use.
            int samplerIdx = -1;

            int meshIdx = 0;

            foreach (var mesh in meshes)
            {
                ct.ThrowIfCancellationRequested();

                // --------------------------------------------------------
                // Textura opcional da mesh — registra a imagem no GLB criando
                // o sampler se necessario e usa o caminho do arquivo
                // p/ reutilizar a image entre meshes.
                // --------------------------------------------------------
                int textureIdx = -1;
                if (!string.IsNullOrEmpty(mesh.TexturaCaminho))
                {
                    textureIdx = _AdicionarTextura(
                        mesh.TexturaCaminho,
                        bin, bufferViews, imagesJson, samplersJson, texturesJson,
                        imagensPorCaminho, ref samplerIdx, tex);
                }

                // --------------------------------------------------------
                // Material
                // --------------------------------------------------------
                int materialIdx = materials.Count;
                materials.Add(_BuildMaterial(mesh.R, mesh.G, mesh.B, mesh.A,
                    mesh.Metallic, mesh.Roughness, textureIdx));

                // --------------------------------------------------------
                // Positions (float32 VEC3)
                // --------------------------------------------------------
                _Pad4(bin);
                // Each block starts after _Pad4, so every byteOffset is a multiple of 4.
                int posOffset = (int)bin.Position;
                // Starting at the opposite extremes lets the first vertex set both bounds;
                // POSITION accessors carry these min/max values.
                float mn0 = float.MaxValue, mn1 = float.MaxValue, mn2 = float.MaxValue;
                float mx0 = float.MinValue, mx1 = float.MinValue, mx2 = float.MinValue;
                // leaveOpen keeps the shared stream alive when this writer is disposed;
                // BinaryWriter stores floats as 4-byte little-endian.
                using (var wpos = new BinaryWriter(bin, System.Text.Encoding.UTF8, leaveOpen: true))
                    for (int i = 0; i < mesh.Positions.Count; i += 3)
                    {
                        float px = mesh.Positions[i], py = mesh.Positions[i+1], pz = mesh.Positions[i+2];
                        wpos.Write(px); wpos.Write(py); wpos.Write(pz);
                        if (px < mn0) mn0 = px; if (px > mx0) mx0 = px;
                        if (py < mn1) mn1 = py; if (py > mx1) mx1 = py;
                        if (pz < mn2) mn2 = pz; if (pz > mx2) mx2 = pz;
                    }
                int posLen = (int)bin.Position - posOffset;
                // Three floats per vertex, e.g. 30 position values give 10 vertices.
                int vertexCount = mesh.Positions.Count / 3;

                int posBv = bufferViews.Count;
                bufferViews.Add(new Dictionary<string, object> {
                    { "buffer", 0 }, { "byteOffset", posOffset }, { "byteLength", posLen },
                    { "target", GLTF_ARRAY_BUFFER }
                });
                int posAcc = accessorsJson.Count;
                accessorsJson.Add(new Dictionary<string, object> {
                    { "bufferView", posBv }, { "componentType", GLTF_CT_FLOAT },
                    { "count", vertexCount }, { "type", "VEC3" },
                    { "min", new object[] { mn0, mn1, mn2 } },
                    { "max", new object[] { mx0, mx1, mx2 } }
                });

                // --------------------------------------------------------
                // Normais (opcional)
                // --------------------------------------------------------
                int nrmAcc = -1;
                // Normals are emitted only when there is one normal per position. If the
                // counts do not match, NORMAL is omitted.
                if (mesh.Normals != null && mesh.Normals.Count == mesh.Positions.Count)
                {
                    // Normals are written only when there are as many values as positions; after a
                    // dedup that merged conflicting normals the old list is longer, so this test
                    // drops NORMAL.
                    _Pad4(bin);
                    int nrmOffset = (int)bin.Position;
                    using (var wn = new BinaryWriter(bin, System.Text.Encoding.UTF8, leaveOpen: true))
                        for (int i = 0; i < mesh.Normals.Count; i += 3)
                        { wn.Write(mesh.Normals[i]); wn.Write(mesh.Normals[i+1]); wn.Write(mesh.Normals[i+2]); }
                    int nrmLen = (int)bin.Position - nrmOffset;

                    int nrmBv = bufferViews.Count;
                    bufferViews.Add(new Dictionary<string, object> {
                        { "buffer", 0 }, { "byteOffset", nrmOffset }, { "byteLength", nrmLen },
                        { "target", GLTF_ARRAY_BUFFER }
                    });
                    nrmAcc = accessorsJson.Count;
                    accessorsJson.Add(new Dictionary<string, object> {
                        { "bufferView", nrmBv }, { "componentType", GLTF_CT_FLOAT },
                        { "count", mesh.Normals.Count / 3 }, { "type", "VEC3" }
                    });
                }

                // --------------------------------------------------------
                // TEXCOORD_0 (opcional, só se a mesh tem textura e UVs compativeis)
                // --------------------------------------------------------
                int uvAcc = -1;
                // UVs are written only when the texture was actually added (textureIdx >= 0) and
                // there are exactly two floats per vertex.
                int vertexCountMesh = mesh.Positions.Count / 3;
                if (textureIdx >= 0 && mesh.UVs != null && mesh.UVs.Count == vertexCountMesh * 2)
                {
                    _Pad4(bin);
                    int uvOffset = (int)bin.Position;
                    using (var wuv = new BinaryWriter(bin, System.Text.Encoding.UTF8, leaveOpen: true))
                        for (int i = 0; i < mesh.UVs.Count; i += 2)
                        {
                            // U passa direto; V invertido (1 - v).
                            wuv.Write(mesh.UVs[i]);
                            // Flips V, e.g. a stored 0.25 becomes 0.75.
                            wuv.Write(1f - mesh.UVs[i + 1]);
                        }
                    int uvLen = (int)bin.Position - uvOffset;

                    int uvBv = bufferViews.Count;
                    bufferViews.Add(new Dictionary<string, object> {
                        { "buffer", 0 }, { "byteOffset", uvOffset }, { "byteLength", uvLen },
                        { "target", GLTF_ARRAY_BUFFER }
                    });
                    uvAcc = accessorsJson.Count;
                    accessorsJson.Add(new Dictionary<string, object> {
                        { "bufferView", uvBv }, { "componentType", GLTF_CT_FLOAT },
                        { "count", vertexCountMesh }, { "type", "VEC2" }
                    });
                }

                // --------------------------------------------------------
                // Indices
                // --------------------------------------------------------
                _Pad4(bin);
                int idxOffset = (int)bin.Position;
                // Index width follows the vertex count, e.g. 70000 vertices use 4-byte indices and
                // 1000 vertices use 2-byte ones.
                bool useUint32 = vertexCount > 65535;
                int idxCT = useUint32 ? GLTF_CT_UINT32 : GLTF_CT_UINT16;
                using (var widx = new BinaryWriter(bin, System.Text.Encoding.UTF8, leaveOpen: true))
                    for (int i = 0; i < mesh.Indices.Count; i++)
                    {
                        // The ushort cast holds only while every index is below 65536, which the
                        // vertex count test is meant to keep.
                        if (useUint32) widx.Write(mesh.Indices[i]);
                        else           widx.Write((ushort)mesh.Indices[i]);
                    }
                int idxLen = (int)bin.Position - idxOffset;

                int idxBv = bufferViews.Count;
                bufferViews.Add(new Dictionary<string, object> {
                    { "buffer", 0 }, { "byteOffset", idxOffset }, { "byteLength", idxLen },
                    { "target", GLTF_ELEMENT_ARRAY_BUFFER }
                });
                int idxAcc = accessorsJson.Count;
                accessorsJson.Add(new Dictionary<string, object> {
                    { "bufferView", idxBv }, { "componentType", idxCT },
                    { "count", mesh.Indices.Count }, { "type", "SCALAR" }
                });

                // --------------------------------------------------------
                // Primitive
                // --------------------------------------------------------
                var attrs = new Dictionary<string, object> { { "POSITION", posAcc } };
                // Optional attributes are added only when their accessor was created above.
                if (nrmAcc  >= 0) attrs["NORMAL"]     = nrmAcc;
                if (uvAcc   >= 0) attrs["TEXCOORD_0"] = uvAcc;

                var primitive = new Dictionary<string, object> {
                    { "attributes", attrs },
                    { "indices",    idxAcc },
                    { "material",   materialIdx },
                    { "mode",       4 } // TRIANGLES
                };

                // One glTF mesh with one triangle primitive per builder, and one node per mesh
                // with the same index.
                meshesJson.Add(new Dictionary<string, object> { { "primitives", new object[] { primitive } } });
                nodesJson.Add(new Dictionary<string, object> { { "mesh", meshIdx } });
                meshIdx++;
            }

            // Pads the data end so the BIN chunk length is a multiple of 4.
            _Pad4(bin);
            // checked makes a stream past int.MaxValue throw instead of wrapping to a negative
            // length.
            int totalBinLen = checked((int)bin.Position);

            // A single buffer holds all data; the scene lists nodes 0..n-1, matching nodesJson
            // order.
            var root = new Dictionary<string, object> {
                { "asset",    new Dictionary<string, object> {
                    { "version",   "2.0" },
                    { "generator", "RaltaTix Sketchfab Exporter" }
                } },
                { "scene",    0 },
                { "scenes",   new object[] { new Dictionary<string, object> {
                    { "nodes", Enumerable.Range(0, meshes.Count).Cast<object>().ToArray() }
                } } },
                { "nodes",       nodesJson.Cast<object>().ToArray() },
                { "meshes",      meshesJson.Cast<object>().ToArray() },
                { "materials",   materials.Cast<object>().ToArray() },
                { "accessors",   accessorsJson.Cast<object>().ToArray() },
                { "bufferViews", bufferViews.Cast<object>().ToArray() },
                { "buffers",     new object[] { new Dictionary<string, object> {
                    { "byteLength", totalBinLen }
                } } }
            };

            // images/samplers/textures so entram quando algum material referenciou textura
            if (imagesJson.Count > 0)   root["images"]   = imagesJson.Cast<object>().ToArray();
            // Empty tables are left out rather than written as empty arrays.
            if (samplersJson.Count > 0) root["samplers"] = samplersJson.Cast<object>().ToArray();
            if (texturesJson.Count > 0) root["textures"] = texturesJson.Cast<object>().ToArray();

            string jsonStr   = MiniJson.Serialize(root);
            byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonStr);
            // Bytes needed to reach a multiple of 4, e.g. 1001 bytes need 3 and 1000 need 0.
            int jsonPad = (4 - jsonBytes.Length % 4) % 4;
            if (jsonPad > 0)
            {
                var padded = new byte[jsonBytes.Length + jsonPad];
                Buffer.BlockCopy(jsonBytes, 0, padded, 0, jsonBytes.Length);
                // The JSON chunk is padded with spaces, while the BIN chunk uses zero bytes.
                for (int i = jsonBytes.Length; i < padded.Length; i++) padded[i] = 0x20;
                jsonBytes = padded;
            }
            // For example 1000 JSON bytes and 5000 BIN bytes give 12 + 8 + 1000 + 8 + 5000 = 6028.
            int totalLen = 12 + 8 + jsonBytes.Length + 8 + totalBinLen;

            return new GlbLayout { JsonBytes = jsonBytes, BinLen = totalBinLen, TotalLen = totalLen };
        }

        static Dictionary<string, object> _BuildMaterial(
            byte r, byte g, byte b, byte a,
            float metallic = 0.0f, float roughness = 0.8f,
            int textureIdx = -1)
        {
            // Maps 0..255 to 0..1, e.g. 128 becomes about 0.502.
            double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0, af = a / 255.0;
            double met = Math.Max(0.0, Math.Min(1.0, metallic));
            // Metallic is clamped to 0..1 and roughness to 0.04..1, so a roughness of 0 is written
            // as 0.04.
            double rgh = Math.Max(0.04, Math.Min(1.0, roughness));

            var pbr = new Dictionary<string, object> {
                { "metallicFactor",  met },
                { "roughnessFactor", rgh }
            };

            if (textureIdx >= 0)
            {
                // Com textura: cores quase brancas (>=240 em R, G e B) viram
                // baseColorFactor branco puro; as demais mantêm a cor do material.
                var isPureWhite = r >= 240 && g >= 240 && b >= 240;
                // The texture always uses the first UV set, the only one written.
                pbr["baseColorTexture"] = new Dictionary<string, object> {
                    { "index",    textureIdx },
                    { "texCoord", 0 }
                };
                // For example a color of 250/245/240 gives a factor of 1,1,1 so the texture shows
                // unchanged, while 239 in any channel keeps the tint.
                if (isPureWhite)
                    pbr["baseColorFactor"] = new object[] { 1.0, 1.0, 1.0, af };
                else
                    pbr["baseColorFactor"] = new object[] { rf, gf, bf, af };
            }
            else
            {
                pbr["baseColorFactor"] = new object[] { rf, gf, bf, af };
            }

            var mat = new Dictionary<string, object> {
                { "pbrMetallicRoughness", pbr },
                { "doubleSided", true }
            };
            // Only an alpha of 255 (1.0) stays opaque; 254 gives about 0.996 and switches to
            // blending.
            if (af < 0.999) mat["alphaMode"] = "BLEND";
            return mat;
        }

        // Registra a textura no JSON/BIN do GLB. Retorna o indice da texture
        // (para referenciar no material) ou -1 se o arquivo nao existir ou
        // falhar na leitura. Reutiliza image por caminho de arquivo.
        static int _AdicionarTextura(
            string caminho,
            Stream bin,
            List<Dictionary<string, object>> bufferViews,
            List<Dictionary<string, object>> imagesJson,
            List<Dictionary<string, object>> samplersJson,
            List<Dictionary<string, object>> texturesJson,
            Dictionary<string, int> imagensPorCaminho,
            ref int samplerIdx,
            GlbTexturaCache tex)
        {
            // Any exception in here returns -1, so the mesh is exported untextured instead of
            // failing the export.
            try
            {
                // With a cache, only captured paths count as present and the disk is not
                // consulted; without one, the file must exist on disk.
                if (string.IsNullOrEmpty(caminho) || !(tex?.Existe(caminho) ?? File.Exists(caminho))) return -1;

                // Reusa image ja registrada para a mesma textura (varias meshes
                // compartilham o mesmo arquivo de imagem).
                if (!imagensPorCaminho.TryGetValue(caminho, out int imageIdx))
                {
                    // The same source must be used in Medir and Escrever for the sizes to match.
                    var bytes   = tex != null ? tex.Ler(caminho) : File.ReadAllBytes(caminho);
                    string mime = _MimeTypeDoCaminho(caminho);

                    // Image bytes sit in the same BIN buffer as the geometry, aligned like the
                    // other views.
                    _Pad4(bin);
                    int imgOffset = (int)bin.Position;
                    bin.Write(bytes, 0, bytes.Length);
                    int imgLen = bytes.Length;

                    int imgBv = bufferViews.Count;
                    bufferViews.Add(new Dictionary<string, object> {
                        { "buffer", 0 }, { "byteOffset", imgOffset }, { "byteLength", imgLen }
                    });

                    imageIdx = imagesJson.Count;
                    imagesJson.Add(new Dictionary<string, object> {
                        { "bufferView", imgBv },
                        { "mimeType", mime }
                    });
                    // Later meshes using the same path reuse this image and its bytes.
                    imagensPorCaminho[caminho] = imageIdx;
                }

                // Um unico sampler compartilhado por todas as texturas do GLB.
                if (samplerIdx < 0)
                {
                    // Primeira textura do GLB — cria o sampler e guarda o indice.
                    samplerIdx = samplersJson.Count;
                    // Created once and shared by every texture in the file.
                    samplersJson.Add(new Dictionary<string, object> {
                        { "magFilter", 9729 }, { "minFilter", 9987 }, { "wrapS", 10497 }, { "wrapT", 10497 }
                    });
                }

                // A new texture entry is added on every call, even when the image is reused, so
                // two meshes sharing a file get two textures pointing at one image.
                int textureIdx = texturesJson.Count;
                texturesJson.Add(new Dictionary<string, object> {
                    { "source",  imageIdx },
                    { "sampler", samplerIdx }
                });

                return textureIdx;
            }
            catch { return -1; }
        }

        static string _MimeTypeDoCaminho(string caminho)
        {
            // Extension is lower-cased, so ".JPG" matches too; a path without an extension yields
            // an empty string.
            string ext = (Path.GetExtension(caminho) ?? "").ToLowerInvariant();
            switch (ext)
            {
                case ".png":  return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
            }
            // Any extension other than png, jpg or jpeg is also labelled PNG.
            return "image/png";
        }

        /// <summary>
        /// Rough size counting only positions (12 bytes per vertex) and indices (2 or 4 bytes each)
        /// plus 4096; normals, UVs, textures and JSON are not counted.
        /// </summary>
        static long _EstimarBytes(List<GlbMeshBuilder> meshes)
        {
            long total = 0;
            foreach (var m in meshes)
            {
                int vertCount = m.Positions.Count / 3;
                // Long arithmetic keeps large meshes from overflowing int.
                total += vertCount * 12L;
                bool useU32 = vertCount > 65535;
                total += m.Indices.Count * (useU32 ? 4L : 2L);
            }
            return total + 4096;
        }

        static void _ReduzirProgressivo(
            List<GlbMeshBuilder> meshes, long limiteBytes, Action<string> onLog, CancellationToken ct)
        {
            // Exact dedup always runs, even when the input already fits the limit.
            long antes = _EstimarBytes(meshes);
            foreach (var m in meshes) { ct.ThrowIfCancellationRequested(); _DedupMesh(m, 0.0); }
            long depoisDedup = _EstimarBytes(meshes);
            // Sizes are logged in whole MB by integer division, so anything under 1 MB shows as 0.
            onLog($"Dedup exato: ~{antes / 1048576} MB -> ~{depoisDedup / 1048576} MB");
            if (depoisDedup <= limiteBytes) return;

            // Tolerances grow step by step and each pass works on the result of the previous one;
            // the loop stops at the first estimate within the limit, and if none fits the 0.025
            // result is kept without error.
            foreach (double tol in new[] { 0.001, 0.005, 0.010, 0.025 })
            {
                foreach (var m in meshes) { ct.ThrowIfCancellationRequested(); _DedupMesh(m, tol); }
                long depois = _EstimarBytes(meshes);
                // The tolerance is logged in millimetres, e.g. 0.005 appears as "5mm".
                onLog($"Quantizado a {(tol * 1000).ToString("0.#", CultureInfo.InvariantCulture)}mm: ~{depois / 1048576} MB");
                if (depois <= limiteBytes) return;
            }
        }

        // Colapsa vertices duplicados por posição (com tolerância opcional) e
        // remapeia os indices. Com tolerância, as posições são arredondadas
        // para a grade da tolerância.
        static void _DedupMesh(GlbMeshBuilder m, double tolMeters)
        {
            // Assumes positions come in groups of three and every index is below the vertex count.
            int vertCount = m.Positions.Count / 3;
            if (vertCount == 0) return;

            // Positions are snapped to a grid of 1/scale, e.g. tolerance 0.005 gives scale 200;
            // with no tolerance the grid is one millionth, which only merges near-identical
            // positions.
            double scale = tolMeters > 0 ? 1.0 / tolMeters : 1_000_000.0;

            // UVs and normals are carried along only when they have one entry per vertex.
            bool temUv  = m.UVs != null && m.UVs.Count == vertCount * 2;
            bool temNrm = m.Normals != null && m.Normals.Count == vertCount * 3;
            // The key holds rounded positions plus exact UVs, so vertices at the same spot with
            // different UVs stay separate.
            var map = new Dictionary<(long X, long Y, long Z, float U, float V), int>(vertCount);
            var newPos = new List<float>(vertCount * 3);
            var newUv  = temUv ? new List<float>(vertCount * 2) : null;
            var newNrm = temNrm ? new List<float>(vertCount * 3) : null;
            var remap = new int[vertCount];

            for (int i = 0; i < vertCount; i++)
            {
                float px = m.Positions[i*3+0], py = m.Positions[i*3+1], pz = m.Positions[i*3+2];
                // For example px = 1.2374 with scale 200 gives 247.48, rounded to 247.
                var key = (X: (long)Math.Round(px * scale),
                           Y: (long)Math.Round(py * scale),
                           Z: (long)Math.Round(pz * scale),
                           U: temUv ? m.UVs[i*2+0] : 0f,
                           V: temUv ? m.UVs[i*2+1] : 0f);
                if (!map.TryGetValue(key, out int newIdx))
                {
                    // New vertices are numbered in order of first appearance.
                    newIdx = newPos.Count / 3;
                    map[key] = newIdx;
                    if (temUv) { newUv.Add(m.UVs[i*2+0]); newUv.Add(m.UVs[i*2+1]); }
                    if (temNrm) { newNrm.Add(m.Normals[i*3+0]); newNrm.Add(m.Normals[i*3+1]); newNrm.Add(m.Normals[i*3+2]); }
                    // With a tolerance the vertex moves to the grid point, e.g. 247 / 200 = 1.235;
                    // in exact mode the first vertex's original values are kept.
                    if (tolMeters > 0)
                    {
                        newPos.Add((float)(key.X / scale));
                        newPos.Add((float)(key.Y / scale));
                        newPos.Add((float)(key.Z / scale));
                    }
                    else
                    {
                        newPos.Add(px); newPos.Add(py); newPos.Add(pz);
                    }
                }
                else if (temNrm && (newNrm[newIdx*3+0] != m.Normals[i*3+0] || newNrm[newIdx*3+1] != m.Normals[i*3+1] || newNrm[newIdx*3+2] != m.Normals[i*3+2]))
                {
                    // Vertices merged with different normals leave NORMAL out of the mesh, and the
                    // viewer computes flat normals instead.
                    temNrm = false;
                }
                // Every old vertex maps to the kept vertex that shares its key.
                remap[i] = newIdx;
            }

            // Indices are rewritten in place, so the triangle list keeps its length while pointing
            // into the smaller vertex list.
            for (int i = 0; i < m.Indices.Count; i++)
                m.Indices[i] = (uint)remap[(int)m.Indices[i]];

            // Positions are always replaced; UVs and normals are replaced only when still
            // consistent, otherwise the old longer lists remain and the serializer leaves them
            // out.
            m.Positions = newPos;
            if (temUv) m.UVs = newUv;
            if (temNrm) m.Normals = newNrm;
        }

        static void _Pad4(Stream ms)
        {
            // For example position 13 gets 3 zero bytes and position 16 gets none.
            long pad = (4 - ms.Position % 4) % 4;
            for (int i = 0; i < pad; i++) ms.WriteByte(0);
        }
    }

    // Cache de texturas para medição e escrita sem reler o arquivo de disco.
    // O caller captura os bytes via Capturar(); _AdicionarTextura usa Ler()
    // em vez de File.ReadAllBytes(), mantendo o resultado binário idêntico.
    // O cache é opcional — se for null, _AdicionarTextura lê do disco normalmente.
    internal sealed class GlbTexturaCache
    {
        /// <summary>
        /// Paths are compared ignoring case, the same way as imagensPorCaminho.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, byte[]> _d =
            new System.Collections.Generic.Dictionary<string, byte[]>(
                StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Missing files and read errors are ignored, so that path is later treated as absent and
        /// its mesh gets no texture.
        /// </summary>
        public void Capturar(string caminho)
        {
            try { if (File.Exists(caminho)) _d[caminho] = File.ReadAllBytes(caminho); }
            catch { }
        }
        /// <summary>
        /// _AdicionarTextura checks Existe before Ler, so Ler is only reached for captured paths.
        /// </summary>
        public bool   Existe(string caminho) => _d.ContainsKey(caminho);
        public byte[] Ler(string caminho)    => _d[caminho];
    }

    // Stream sem armazenamento que apenas conta bytes escritos.
    // Permite medir o tamanho do GLB sem alocar o buffer completo.
    internal sealed class ContadorStream : System.IO.Stream
    {
        /// <summary>
        /// Total bytes written so far; it serves as both Length and Position.
        /// </summary>
        private long _n = 0;

        public override bool CanRead  => false;
        public override bool CanSeek  => false;
        public override bool CanWrite => true;

        public override long Length   => _n;
        public override long Position
        {
            // Reading Position is what _Serializar uses for every offset, so it must grow exactly
            // like a real stream.
            get => _n;
            set => throw new System.NotSupportedException();
        }

        public override void Flush() { }

        public override int Read(byte[] b, int o, int c)
            => throw new System.NotSupportedException();
        public override long Seek(long o, System.IO.SeekOrigin s)
            => throw new System.NotSupportedException();
        public override void SetLength(long v)
            => throw new System.NotSupportedException();

        // Escrita base — acumula bytes, lança IOException se ultrapassar 2 GB.
        // Mesmo limite que MemoryStream (int.MaxValue).
        public override void Write(byte[] b, int o, int c)
        {
            // Throws once the total passes int.MaxValue, where the serializer's int offsets would
            // no longer hold.
            _n += c;
            if (_n > int.MaxValue) throw new System.IO.IOException("Stream was too long.");
        }

        // BinaryWriter chama WriteByte (1 byte por vez em alguns campos)
        public override void WriteByte(byte v)
        {
            // Counts the single padding bytes from _Pad4 and other one-byte writes.
            _n++;
            if (_n > int.MaxValue) throw new System.IO.IOException("Stream was too long.");
        }

        // BinaryWriter pode chamar Write(ReadOnlySpan<byte>); contar direto
        // evita a cópia para array feita pela implementação base.
        public override void Write(System.ReadOnlySpan<byte> b)
        {
            // Counted directly, so no temporary array is made.
            _n += b.Length;
            if (_n > int.MaxValue) throw new System.IO.IOException("Stream was too long.");
        }
    }
}
