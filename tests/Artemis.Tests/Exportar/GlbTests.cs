/*
 * Checks the binary glTF written by GlbWriter.Escrever by parsing its bytes directly: the 12-byte
 * header, the JSON chunk after it and the binary chunk after that. _Tubo builds one mesh per
 * colour, a unit square made of two triangles. The tests read materials, meshes and accessors out
 * of the JSON to confirm colours, triangle counts and position bounds.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Artemis.Exportar.Sketchfab;
using Xunit;

namespace Artemis.Tests.Exportar
{
    public class GlbTests
    {
        /// <summary>Um trecho de tubo como a exportação o entrega: um quadrado (dois triângulos) na cor do sistema.</summary>
        private static GlbMeshBuilder _Tubo(int cor, byte r, byte g, byte b, float x)
        {
            // CorKey and the RGBA bytes give the mesh its colour; the two tubes in the first test
            // use different keys and colours.
            var m = new GlbMeshBuilder { CorKey = cor, R = r, G = g, B = b, A = 255 };
            // The four corners of a unit square in the XY plane starting at x, three floats each;
            // every normal points along +Z.
            m.Positions.AddRange(new[] { x, 0f, 0f, x + 1, 0f, 0f, x + 1, 1f, 0f, x, 1f, 0f });
            m.Normals.AddRange(Enumerable.Repeat(new[] { 0f, 0f, 1f }, 4).SelectMany(n => n));
            // Six indices form the two triangles 0-1-2 and 0-2-3.
            m.Indices.AddRange(new uint[] { 0, 1, 2, 0, 2, 3 });
            return m;
        }

        [Fact]
        public void Glb_de_dois_tubos_de_duas_cores_e_gltf2_binario_com_malhas_e_materiais()
        {
            string arq = Path.Combine(Path.GetTempPath(), "artemis_" + Guid.NewGuid().ToString("N") + ".glb");
            try
            {
                GlbWriter.Escrever(arq, new[] { _Tubo(1, 0, 0, 255, 0), _Tubo(2, 255, 0, 0, 3) }, null, long.MaxValue);

                byte[] b = File.ReadAllBytes(arq);
                Assert.Equal(0x46546C67u, BitConverter.ToUInt32(b, 0));   // "glTF"
                // Version 2 and a total length equal to the file size complete the 12-byte header.
                Assert.Equal(2u, BitConverter.ToUInt32(b, 4));
                Assert.Equal((uint)b.Length, BitConverter.ToUInt32(b, 8));
                // The first chunk's length sits at byte 12, its type at 16 and its data from 20.
                int jsonLen = (int)BitConverter.ToUInt32(b, 12);
                Assert.Equal(0x4E4F534Au, BitConverter.ToUInt32(b, 16));
                // Padding spaces or nulls at the end of the JSON chunk are trimmed before parsing.
                using var json = JsonDocument.Parse(Encoding.UTF8.GetString(b, 20, jsonLen).TrimEnd(' ', '\0'));
                var raiz = json.RootElement;
                Assert.Equal("2.0", raiz.GetProperty("asset").GetProperty("version").GetString());
                var cores = raiz.GetProperty("materials").EnumerateArray()
                    .Select(m => m.GetProperty("pbrMetallicRoughness").GetProperty("baseColorFactor").EnumerateArray().Select(v => v.GetDouble()).ToArray())
                    .ToList();
                Assert.Equal(2, cores.Count);
                // One material must be blue and the other red; baseColorFactor holds fractions, so
                // 255 comes out near 1.
                Assert.Contains(cores, c => c[2] > 0.9 && c[0] < 0.1);
                Assert.Contains(cores, c => c[0] > 0.9 && c[2] < 0.1);
                // Sums the index counts of every primitive: two tubes × 6 indices = 12, divided by
                // 3 gives 4 triangles.
                int triangulos = raiz.GetProperty("meshes").EnumerateArray()
                    .SelectMany(m => m.GetProperty("primitives").EnumerateArray())
                    .Sum(p => raiz.GetProperty("accessors")[p.GetProperty("indices").GetInt32()].GetProperty("count").GetInt32()) / 3;
                Assert.Equal(4, triangulos);
                // The binary chunk header follows the JSON data, with its length at 20+jsonLen and
                // its type at 24+jsonLen, so the file must end exactly at 28+jsonLen+binLen.
                int binLen = (int)BitConverter.ToUInt32(b, 20 + jsonLen);
                Assert.Equal(0x004E4942u, BitConverter.ToUInt32(b, 24 + jsonLen));
                Assert.Equal(b.Length, 28 + jsonLen + binLen);
            }
            finally { File.Delete(arq); }
        }

        [Fact]
        public void Glb_de_tubo_a_3_km_da_origem_mantem_os_quatro_vertices()
        {
            string arq = Path.Combine(Path.GetTempPath(), "artemis_" + Guid.NewGuid().ToString("N") + ".glb");
            try
            {
                // A tube at x = 3000, so its positions span 3000 to 3001.
                GlbWriter.Escrever(arq, new[] { _Tubo(1, 0, 0, 255, 3000) }, null, long.MaxValue);

                byte[] b = File.ReadAllBytes(arq);
                int jsonLen = (int)BitConverter.ToUInt32(b, 12);
                using var json = JsonDocument.Parse(Encoding.UTF8.GetString(b, 20, jsonLen).TrimEnd(' ', '\0'));
                var raiz = json.RootElement;
                // Follows the first primitive's POSITION attribute to its accessor.
                int acc = raiz.GetProperty("meshes")[0].GetProperty("primitives")[0].GetProperty("attributes").GetProperty("POSITION").GetInt32();
                var pos = raiz.GetProperty("accessors")[acc];
                Assert.Equal(4, pos.GetProperty("count").GetInt32());
                // All four vertices must remain, and the X bounds must equal the source values
                // 3000 and 3001 exactly.
                Assert.Equal(3000.0, pos.GetProperty("min")[0].GetDouble());
                Assert.Equal(3001.0, pos.GetProperty("max")[0].GetDouble());
            }
            finally { File.Delete(arq); }
        }
    }
}
