/*
 * Turns a .glb held in the assembly's resources, or any GLB byte array, into a tree of GameObjects
 * under a given parent. Load splits the container into its JSON and binary parts, builds every
 * material once, then builds each top-level node with BuildNode, which recurses through children.
 * BuildMesh builds each mesh on first use, and the mesh is cached by index within one Load call.
 * BuildMesh reads vertex and index data out of the binary part through the accessor readers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using FybCommon;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ZenroLix
{
    /// <summary>Reads .glb models into Unity geometry. glTF is Y-up right-handed;
    /// Unity is Y-up left-handed, so every position and normal needs a Z flip and
    /// every winding order needs reversing. Textures aren't loaded; materials use
    /// their flat PBR base colour.</summary>
    internal static class GltfLoader
    {
        /// <summary>
        /// The resource name is Kit.ModelResourcePrefix plus fileName, and the object is named
        /// without the extension, so "crate.glb" becomes "crate".
        /// </summary>
        public static GameObject LoadEmbedded(string fileName, Transform parent)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Kit.ModelResourcePrefix + fileName);
            if (stream == null) throw new FileNotFoundException("Embedded model missing: " + fileName);
            // The resource stream is copied into memory because Load works on one byte array with
            // random offsets.
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return Load(ms.ToArray(), Path.GetFileNameWithoutExtension(fileName), parent);
        }

        public static GameObject Load(byte[] glb, string name, Transform parent)
        {
            // GLB container: magic "glTF", version, length, then chunks (JSON, BIN).
            if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67) throw new InvalidDataException("Not a GLB file");
            // The 12-byte header is followed by the JSON chunk's 4-byte length and 4-byte type, so
            // its text starts at byte 20. With jsonLen 1000 the text spans bytes 20 to 1019, and
            // the binary data begins at 1028, past the next chunk's own 8-byte header.
            int jsonLen = (int)BitConverter.ToUInt32(glb, 12);
            string json = Encoding.UTF8.GetString(glb, 20, jsonLen);
            int binStart = 20 + jsonLen + 8; // skip JSON chunk header too

            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // Materials are made once per file and shared by index across all meshes.
            var mats = BuildMaterials(root);
            // Keyed by glTF mesh index, so nodes that reuse a mesh share one Unity Mesh.
            var meshCache = new Dictionary<int, (Mesh mesh, Material[] mats)>();

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            JsonElement nodes = root.GetProperty("nodes");
            // Only root nodes (not listed as anyone's child) get spawned at the top;
            // everything else hangs off those, so building them too would double
            // every piece of the model.
            var child = new HashSet<int>();
            for (int i = 0; i < nodes.GetArrayLength(); i++)
                if (nodes[i].TryGetProperty("children", out var kids))
                    foreach (var k in kids.EnumerateArray()) child.Add(k.GetInt32());
            for (int i = 0; i < nodes.GetArrayLength(); i++)
                if (!child.Contains(i)) BuildNode(root, nodes, i, go.transform, glb, binStart, mats, meshCache);
            return go;
        }

        /// <summary>
        /// Creates one GameObject per node, applies its translation, rotation and scale in local
        /// space, and attaches a mesh if the node has one. It then recurses into the node's
        /// children with itself as parent.
        /// </summary>
        private static void BuildNode(JsonElement root, JsonElement nodes, int index, Transform parent, byte[] glb, int bin, Material[] materials,
                                      Dictionary<int, (Mesh mesh, Material[] mats)> meshCache)
        {
            JsonElement node = nodes[index];
            string name = node.TryGetProperty("name", out var n) ? n.GetString() : "node" + index;
            var go = new GameObject(name);
            Transform t = go.transform;
            t.SetParent(parent, false);

            if (node.TryGetProperty("translation", out var trans))
                t.localPosition = new Vector3(trans[0].GetSingle(), trans[1].GetSingle(), -trans[2].GetSingle());
            if (node.TryGetProperty("rotation", out var rot)) // quaternion x,y,z,w - flip two axes for handedness
                t.localRotation = new Quaternion(-rot[0].GetSingle(), -rot[1].GetSingle(), rot[2].GetSingle(), rot[3].GetSingle());
            if (node.TryGetProperty("scale", out var sc))
                t.localScale = new Vector3(sc[0].GetSingle(), sc[1].GetSingle(), sc[2].GetSingle());

            if (node.TryGetProperty("mesh", out var mi))
            {
                int meshIndex = mi.GetInt32();
                // Builds the mesh on its first reference and stores it in the cache in the same
                // statement.
                if (!meshCache.TryGetValue(meshIndex, out var built)) built = meshCache[meshIndex] = BuildMesh(root, meshIndex, glb, bin, materials);
                go.AddComponent<MeshFilter>().sharedMesh = built.mesh;
                var renderer = go.AddComponent<MeshRenderer>();
                // A managed Material[] has to be copied into an Il2Cpp array first.
                var arr = new Il2CppReferenceArray<Material>(built.mats.Length);
                for (int m = 0; m < built.mats.Length; m++) arr[m] = built.mats[m];
                renderer.sharedMaterials = arr;
            }

            if (node.TryGetProperty("children", out var childArr))
                foreach (var c in childArr.EnumerateArray())
                    BuildNode(root, nodes, c.GetInt32(), t, glb, bin, materials, meshCache);
        }

        /// <summary>
        /// Merges all primitives of one mesh into a single vertex list, with one submesh per
        /// primitive and each submesh given its own material. vBase offsets each primitive's
        /// indices: if the first primitive has 24 vertices, index 0 of the second becomes 24.
        /// </summary>
        private static (Mesh, Material[]) BuildMesh(JsonElement root, int meshIndex, byte[] glb, int bin, Material[] materials)
        {
            JsonElement primitives = root.GetProperty("meshes")[meshIndex].GetProperty("primitives");
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var uvs = new List<Vector2>();
            var subIndices = new List<int[]>(); var usedMats = new List<Material>();

            foreach (JsonElement prim in primitives.EnumerateArray())
            {
                JsonElement attrs = prim.GetProperty("attributes");
                int vBase = verts.Count;
                float[] posF = ReadFloats(root, attrs.GetProperty("POSITION").GetInt32(), glb, bin, out int count);
                // The POSITION count also sets how many normals and UVs are added, so the three
                // lists stay the same length.
                for (int i = 0; i < count; i++) verts.Add(new Vector3(posF[i * 3], posF[i * 3 + 1], -posF[i * 3 + 2]));

                if (attrs.TryGetProperty("NORMAL", out var nAcc))
                {
                    float[] nF = ReadFloats(root, nAcc.GetInt32(), glb, bin, out _);
                    for (int i = 0; i < count; i++) norms.Add(new Vector3(nF[i * 3], nF[i * 3 + 1], -nF[i * 3 + 2]));
                }
                else for (int i = 0; i < count; i++) norms.Add(Vector3.up); // no normals stored - fill with up
                if (attrs.TryGetProperty("TEXCOORD_0", out var uvAcc))
                {
                    float[] uvF = ReadFloats(root, uvAcc.GetInt32(), glb, bin, out _);
                    for (int i = 0; i < count; i++) uvs.Add(new Vector2(uvF[i * 2], 1f - uvF[i * 2 + 1])); // glTF's V runs opposite Unity's
                }
                else for (int i = 0; i < count; i++) uvs.Add(Vector2.zero);

                int[] idx;
                if (prim.TryGetProperty("indices", out var iAcc)) idx = ReadIndices(root, iAcc.GetInt32(), glb, bin);
                else { idx = new int[count]; for (int i = 0; i < count; i++) idx[i] = i; }
                // With vBase 24, the triangle 0, 1, 2 is stored as 24, 26, 25.
                for (int i = 0; i + 2 < idx.Length; i += 3) { int a = idx[i] + vBase, b = idx[i + 1] + vBase, c = idx[i + 2] + vBase; idx[i] = a; idx[i + 1] = c; idx[i + 2] = b; } // mirroring positions flips winding

                subIndices.Add(idx);
                int mat = prim.TryGetProperty("material", out var mAcc) ? mAcc.GetInt32() : -1;
                // A primitive with no material, or with an index outside the built array, gets a
                // grey default from Models.Mat.
                usedMats.Add(mat >= 0 && mat < materials.Length ? materials[mat] : Models.Mat("gltf_default", Color.gray, 0f, 0.3f));
            }

            var mesh = new Mesh { name = "HTF_" + meshIndex };
            // Above 65000 vertices the mesh switches to 32-bit indices, since Unity's default
            // 16-bit format cannot address past 65535.
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = new Il2CppStructArray<Vector3>(verts.ToArray());
            mesh.normals = new Il2CppStructArray<Vector3>(norms.ToArray());
            mesh.uv = new Il2CppStructArray<Vector2>(uvs.ToArray());
            mesh.subMeshCount = subIndices.Count;
            // subMeshCount must be set before SetTriangles fills each submesh slot.
            for (int i = 0; i < subIndices.Count; i++) mesh.SetTriangles(new Il2CppStructArray<int>(subIndices[i]), i);
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return (mesh, usedMats.ToArray());
        }

        /// <summary>
        /// Reads only the PBR factors and the emission, defaulting to white, metallic 1 and
        /// roughness 1 when they are absent. A file without materials gives an empty array, so
        /// every primitive then falls back to the grey default.
        /// </summary>
        private static Material[] BuildMaterials(JsonElement root)
        {
            if (!root.TryGetProperty("materials", out var arr)) return Array.Empty<Material>();
            var mats = new Material[arr.GetArrayLength()];
            for (int i = 0; i < mats.Length; i++)
            {
                JsonElement m = arr[i];
                string name = m.TryGetProperty("name", out var n) ? n.GetString() : "mat" + i;
                var col = Color.white; float metal = 1f, rough = 1f;
                if (m.TryGetProperty("pbrMetallicRoughness", out var pbr))
                {
                    if (pbr.TryGetProperty("baseColorFactor", out var bc)) col = new Color(bc[0].GetSingle(), bc[1].GetSingle(), bc[2].GetSingle(), bc[3].GetSingle());
                    if (pbr.TryGetProperty("metallicFactor", out var met)) metal = met.GetSingle();
                    if (pbr.TryGetProperty("roughnessFactor", out var rgh)) rough = rgh.GetSingle();
                }
                // Switched-on parts (emissive).
                Color? emiss = null;
                if (m.TryGetProperty("emissiveFactor", out var ef))
                {
                    float str = 1f;
                    if (m.TryGetProperty("extensions", out var ext) && ext.TryGetProperty("KHR_materials_emissive_strength", out var es)
                        && es.TryGetProperty("emissiveStrength", out var sNode)) str = sNode.GetSingle();
                    // Strength is capped at 8 and the result halved: factor (1, 0.5, 0) with
                    // strength 4 becomes (2, 1, 0). A near-black result leaves the material
                    // without emission.
                    var ec = new Color(ef[0].GetSingle(), ef[1].GetSingle(), ef[2].GetSingle()) * Mathf.Min(str, 8f) * 0.5f;
                    if (ec.maxColorComponent > 0.001f) emiss = ec;
                }
                // glTF's roughness is Unity's smoothness, inverted.
                mats[i] = Models.Mat("glb_" + name, col, metal, 1f - rough, emiss);
            }
            return mats;
        }

        // ---------------- accessor readers ----------------

        private static float[] ReadFloats(JsonElement root, int accessor, byte[] glb, int bin, out int count)
        {
            // Element i, component c is read at bin plus the view and accessor offsets plus i *
            // stride + c * 4. With no byteStride, a VEC3 is packed at 12 bytes per element. Every
            // component is read as a 4-byte float.
            JsonElement acc = root.GetProperty("accessors")[accessor];
            count = acc.GetProperty("count").GetInt32();
            int comps = Components(acc.GetProperty("type").GetString());
            JsonElement view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
            int offset = bin + (view.TryGetProperty("byteOffset", out var vo) ? vo.GetInt32() : 0) + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            int stride = view.TryGetProperty("byteStride", out var sn) ? sn.GetInt32() : comps * 4;
            var output = new float[count * comps];
            for (int i = 0; i < count; i++)
                for (int c = 0; c < comps; c++) output[i * comps + c] = BitConverter.ToSingle(glb, offset + i * stride + c * 4);
            return output;
        }

        private static int[] ReadIndices(JsonElement root, int accessor, byte[] glb, int bin)
        {
            JsonElement acc = root.GetProperty("accessors")[accessor];
            int count = acc.GetProperty("count").GetInt32();
            int compType = acc.GetProperty("componentType").GetInt32();
            JsonElement view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
            int offset = bin + (view.TryGetProperty("byteOffset", out var vo) ? vo.GetInt32() : 0) + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            var output = new int[count];
            // Component type 5121 reads one byte per index, 5123 reads two bytes, and any other
            // value reads four bytes, all from consecutive positions.
            for (int i = 0; i < count; i++)
                output[i] = compType == 5121 ? glb[offset + i] : compType == 5123 ? BitConverter.ToUInt16(glb, offset + i * 2) : (int)BitConverter.ToUInt32(glb, offset + i * 4);
            return output;
        }

        /// <summary>
        /// Unrecognised type strings count as one component.
        /// </summary>
        private static int Components(string type) => type switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 1 };
    }
}
