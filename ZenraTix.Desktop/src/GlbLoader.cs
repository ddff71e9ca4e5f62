/*
 * Parses a binary glTF (GLB) buffer: the JSON chunk is deserialized into the private Root classes,
 * and the binary chunk is read through buffer views and accessors. Load decodes the embedded
 * images and builds one WPF material per glTF material. It then walks the node tree from each root
 * node, and ProcessNode and LoadPrimitive collect world-space meshes together with every vertex
 * position. Load uses those positions to centre, scale and turn the model, gives the screen meshes
 * planar UVs, and builds the final Model3DGroup. DebugLog is static and shared: Load clears it at
 * the start, ProcessNode appends to it, and Load copies it into the log file at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace ZenraTix.Desktop
{
    public static class GlbLoader
    {
        /// <summary>
        /// Shared by every call to Load, so the lines from one load are only valid until the next
        /// load clears the list.
        /// </summary>
        internal static List<string> DebugLog = new List<string>();

        public static Model3DGroup Load(string filePath, Material liveScreenMaterial)
        {
            // The log goes next to the application binaries and is overwritten by each load that
            // reaches a write.
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "glb_debug.log");
            GlbLoader.DebugLog.Clear();
            var log = new List<string>();
            log.Add(DateTime.Now.ToString("o") + " Loading: " + filePath);
            if (!File.Exists(filePath)) { log.Add("  FILE NOT FOUND"); try { File.WriteAllLines(logPath, log.ToArray()); } catch { } return new Model3DGroup(); }
            byte[] glbData = File.ReadAllBytes(filePath);
            // Twenty bytes is the smallest file that can hold the 12-byte header plus the first
            // chunk's 8-byte length-and-type header.
            if (glbData.Length < 20) return new Model3DGroup();
            uint magic = BitConverter.ToUInt32(glbData, 0);
            uint version = BitConverter.ToUInt32(glbData, 4);
            // The first chunk's byte length is read at offset 12, and its JSON text begins at
            // offset 20.
            uint jsonLength = BitConverter.ToUInt32(glbData, 12);
            // Rejects a JSON length that would run past the end of the file before the string is
            // decoded.
            if (jsonLength > (uint)(glbData.Length - 20)) return new Model3DGroup();
            string jsonStr = Encoding.UTF8.GetString(glbData, 20, (int)jsonLength);
            int chunkDataOffset = 20 + (int)jsonLength;
            // Skips the second chunk's 8-byte length-and-type header, so all buffer view offsets
            // below are relative to the binary payload.
            int binDataOffset = chunkDataOffset + 8;
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            // Raises the serializer's default size limit, which would otherwise reject large JSON
            // chunks.
            ser.MaxJsonLength = int.MaxValue;
            // JavaScriptSerializer binds JSON keys to the public fields of Root and its nested
            // classes by name, so those field names must match the glTF keys.
            Root root = ser.Deserialize<Root>(jsonStr);
            if (root == null) return new Model3DGroup();
            // Keyed by the image index, so a texture's source index looks up its brush directly;
            // images that fail to decode have no entry.
            var imageBrushes = new Dictionary<int, ImageBrush>();
            if (root.images != null && root.bufferViews != null)
            {
                for (int idx = 0; idx < root.images.Count; idx++)
                {
                    var img = root.images[idx];
                    if (img.bufferView != null && img.bufferView.Value >= 0 && img.bufferView.Value < root.bufferViews.Count)
                    {
                        var bv = root.bufferViews[img.bufferView.Value];
                        int imgOffset = binDataOffset + bv.byteOffset;
                        int imgLen = bv.byteLength;
                        if (imgOffset + imgLen <= glbData.Length)
                        {
                            try
                            {
                                // The stream is a view over the file bytes, starting at the
                                // image's buffer view.
                                var ms = new MemoryStream(glbData, imgOffset, imgLen);
                                var bmp = new BitmapImage();
                                bmp.BeginInit();
                                // OnLoad decodes the whole image during EndInit, so the bitmap no
                                // longer depends on the stream afterwards.
                                bmp.CacheOption = BitmapCacheOption.OnLoad;
                                bmp.StreamSource = ms;
                                bmp.EndInit();
                                // Freezing makes the bitmap immutable, so it can be shared by
                                // several brushes and used from other threads.
                                bmp.Freeze();
                                imageBrushes[idx] = new ImageBrush(bmp);
                            }
                            catch { }
                        }
                    }
                }
            }
            // Collects every index that appears as some node's child; any node not in this set is
            // treated as a root in the loop below.
            var childSet = new HashSet<int>();
            if (root.nodes != null)
            for (int ni = 0; ni < root.nodes.Count; ni++)
                if (root.nodes[ni].children != null)
                    foreach (int ci in root.nodes[ni].children) childSet.Add(ci);
            // ProcessNode recurses through children without tracking visited nodes, so a cycle
            // would recurse without end; the whole load is rejected instead.
            if (root.nodes != null && HasNodeCycle(root)) return new Model3DGroup();
            var materials = new List<Material>();
            if (root.materials != null)
            foreach (var m in root.materials) materials.Add(CreateMaterial(m, liveScreenMaterial, root, imageBrushes));
            var loadedModels = new List<Tuple<MeshGeometry3D, Material, bool>>();
            var allPositions = new List<Point3D>();
            if (root.nodes != null)
            for (int i = 0; i < root.nodes.Count; i++)
                if (!childSet.Contains(i))
                    ProcessNode(i, Matrix3D.Identity, root, glbData, binDataOffset, materials, liveScreenMaterial, loadedModels, allPositions);
            // No primitive produced vertices, for example because every part was skipped or failed
            // to read.
            if (allPositions.Count == 0) return new Model3DGroup();
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (var v in allPositions) { if (v.X < minX) minX = v.X; if (v.Y < minY) minY = v.Y; if (v.Z < minZ) minZ = v.Z; if (v.X > maxX) maxX = v.X; if (v.Y > maxY) maxY = v.Y; if (v.Z > maxZ) maxZ = v.Z; }
            double cx = (minX + maxX) / 2.0, cy = (minY + maxY) / 2.0, cz = (minZ + maxZ) / 2.0;
            // The clamp avoids dividing by zero for a model with no height. Example: a model 0.16
            // units tall gets a scale factor of 5.12 / 0.16 = 32, so every model ends up 5.12
            // units tall.
            double modelHeight = Math.Max(0.001, maxY - minY);
            double scaleFactor = 5.12 / modelHeight;
            var result = new Model3DGroup();
            var finalTransform = Matrix3D.Identity;
            // Matrix3D appends each operation, so points are first centred, then scaled uniformly,
            // then turned 180° about Y, which negates X and Z.
            finalTransform.Translate(new Vector3D(-cx, -cy, -cz));
            finalTransform.Scale(new Vector3D(scaleFactor, scaleFactor, scaleFactor));
            finalTransform.Rotate(new Quaternion(new Vector3D(0.0, 1.0, 0.0), 180.0));
            // Screen bounds are taken after the final transform, so the UVs computed below line up
            // with the vertex positions that are actually rendered.
            double screenMinX = double.MaxValue, screenMaxX = double.MinValue;
            double screenMinY = double.MaxValue, screenMaxY = double.MinValue;
            foreach (var entry in loadedModels)
            {
                if (!entry.Item3) continue;
                for (int vi = 0; vi < entry.Item1.Positions.Count; vi++)
                {
                    var v = finalTransform.Transform(entry.Item1.Positions[vi]);
                    if (v.X < screenMinX) screenMinX = v.X;
                    if (v.X > screenMaxX) screenMaxX = v.X;
                    if (v.Y < screenMinY) screenMinY = v.Y;
                    if (v.Y > screenMaxY) screenMaxY = v.Y;
                }
            }
            // The 0.0001 floor prevents division by zero for a degenerate screen. When no screen
            // mesh exists, the bounds keep their extreme starting values, but they are then only
            // used for logging.
            double screenSpanX = Math.Max(0.0001, screenMaxX - screenMinX);
            double screenSpanY = Math.Max(0.0001, screenMaxY - screenMinY);
            log.Add(string.Format("BBox center: ({0:F4}, {1:F4}, {2:F4}) scaleFactor: {3:F4}", cx, cy, cz, scaleFactor));
            log.Add(string.Format("Screen bounds X: [{0:F4}..{1:F4}] Y: [{2:F4}..{3:F4}]", screenMinX, screenMaxX, screenMinY, screenMaxY));
            log.Add(string.Format("Screen span: X={0:F4} Y={1:F4}", screenSpanX, screenSpanY));
            foreach (var entry in loadedModels)
            {
                var orig = entry.Item1; var material = entry.Item2; bool isScreen = entry.Item3;
                var t = new MeshGeometry3D();
                for (int vi = 0; vi < orig.Positions.Count; vi++)
                {
                    var v = finalTransform.Transform(orig.Positions[vi]);
                    // Moves screen vertices 0.003 units along +Z in final space, so the screen
                    // sits in front of any chassis surface lying in the same plane.
                    if (isScreen) v.Z += 0.003;
                    t.Positions.Add(v);
                }
                for (int vi = 0; vi < orig.Normals.Count; vi++)
                {
                    // Transforming a Vector3D ignores the translation, and the scale here is
                    // uniform, so only the length changes; the vector is then renormalized unless
                    // it is near zero.
                    var v = finalTransform.Transform(orig.Normals[vi]);
                    if (v.LengthSquared > 0.00001) v.Normalize();
                    t.Normals.Add(v);
                }
                if (isScreen)
                {
                    for (int vi = 0; vi < t.Positions.Count; vi++)
                    {
                        var v = t.Positions[vi];
                        // The screen gets planar UVs from final X and Y, mapping its bounding
                        // rectangle to 0..1. Example: with X bounds -1.2..1.2, a vertex at X = 0
                        // gets u = 1.2 / 2.4 = 0.5. V is measured down from the top edge, so the
                        // top gets v = 0.
                        double u = (v.X - screenMinX) / screenSpanX;
                        double vText = (screenMaxY - v.Y) / screenSpanY;
                        t.TextureCoordinates.Add(new System.Windows.Point(u, vText));
                    }
                }
                else foreach (var uv in orig.TextureCoordinates) t.TextureCoordinates.Add(uv);
                foreach (int idx in orig.TriangleIndices) t.TriangleIndices.Add(idx);
                var geom = new GeometryModel3D(t, material);
                // Using the same material on the back faces makes each triangle visible from
                // either side, whatever its winding order.
                geom.BackMaterial = material;
                result.Children.Add(geom);
            }
            log.Add("Total models: " + result.Children.Count);
            log.AddRange(GlbLoader.DebugLog);
            // A failure to write the log is ignored so that it never stops the model from being
            // returned.
            try { File.WriteAllLines(logPath, log.ToArray()); } catch { }
            return result;
        }

        /// <summary>
        /// Builds the node's world matrix, adds one entry to loadedModels for each primitive that
        /// is kept, and then recurses into the children with that matrix as their parent.
        /// </summary>
        private static void ProcessNode(int nodeIdx, Matrix3D parentMatrix, Root root, byte[] binData, int binOffset, List<Material> materials, Material liveScreenMaterial, List<Tuple<MeshGeometry3D, Material, bool>> loadedModels, List<Point3D> allPositions)
        {
            // The guard also covers child indices taken straight from a node's children array.
            if (nodeIdx < 0 || nodeIdx >= root.nodes.Count) return;
            var node = root.nodes[nodeIdx];
            var matrix = Matrix3D.Identity;
            // glTF stores the matrix column-major for column vectors, which is the same element
            // order as WPF's row-major matrix for row vectors, so the 16 values are copied
            // straight across.
            if (node.matrix != null && node.matrix.Length == 16)
                matrix = new Matrix3D(node.matrix[0],node.matrix[1],node.matrix[2],node.matrix[3],node.matrix[4],node.matrix[5],node.matrix[6],node.matrix[7],node.matrix[8],node.matrix[9],node.matrix[10],node.matrix[11],node.matrix[12],node.matrix[13],node.matrix[14],node.matrix[15]);
            else
            {
                // Each call appends, so a point is scaled first, then rotated, then translated.
                if (node.scale != null && node.scale.Length == 3) matrix.Scale(new Vector3D(node.scale[0],node.scale[1],node.scale[2]));
                if (node.rotation != null && node.rotation.Length == 4) { var q = new Quaternion(node.rotation[0],node.rotation[1],node.rotation[2],node.rotation[3]); matrix.Rotate(q); }
                if (node.translation != null && node.translation.Length == 3) matrix.Translate(new Vector3D(node.translation[0],node.translation[1],node.translation[2]));
            }
            // With row vectors, local * parent applies the node's own transform first and then the
            // parent's.
            var worldMatrix = matrix * parentMatrix;
            if (node.mesh != null && root.meshes != null && node.mesh.Value >= 0 && node.mesh.Value < root.meshes.Count && root.meshes[node.mesh.Value].primitives != null)
            {
                var mesh = root.meshes[node.mesh.Value];
                foreach (var prim in mesh.primitives)
                {
                    bool isScreen = false;
                    bool isGlassOverlay = false;
                    string matName = "";
                    if (prim.material != null && root.materials != null && prim.material.Value >= 0 && prim.material.Value < root.materials.Count)
                    {
                        var matInfo = root.materials[prim.material.Value];
                        // Names are lowercased so the keyword tests below do not depend on case.
                        matName = (matInfo.name ?? "").ToLowerInvariant();
                    }
                    string nodeName = (node.name ?? "").ToLowerInvariant();
                    // A primitive counts as screen-like if its material or node name mentions a
                    // screen. Any such part whose material or node name also contains "glass"
                    // becomes a glass overlay instead of the live screen.
                    if (matName.Contains("screen") || matName.Contains("display") || matName.Contains("phonescreen") ||
                        nodeName.Contains("screen") || nodeName.Contains("phonescreen"))
                    {
                        if (!matName.Contains("glass") && !nodeName.Contains("glass"))
                        { isScreen = true; GlbLoader.DebugLog.Add("  SCREEN: node='" + node.name + "' mat='" + matName + "'"); }
                        else { isGlassOverlay = true; }
                    }
                    // This check runs before the glass check and also applies to screen-like
                    // parts. A skipped part adds no vertices, so it does not affect the bounding
                    // box.
                    if (matName == "material.025" || matName == "material.024" || matName == "material.026" || matName == "material.027" ||
                        matName == "material.031" || nodeName.Contains("plane.005") || nodeName.Contains("plane.006"))
                    { GlbLoader.DebugLog.Add("  SKIP-bezel: node='" + node.name + "' mat='" + matName + "'"); continue; }
                    if (isGlassOverlay) { GlbLoader.DebugLog.Add("  SKIP-glass: node='" + node.name + "' mat='" + matName + "'"); continue; }
                    var geom = LoadPrimitive(prim, root, binData, binOffset, worldMatrix, allPositions);
                    // Primitives that fail to read, or that have no vertices, are left out of the
                    // model.
                    if (geom != null && geom.Positions.Count > 0)
                    {
                        Material mat;
                        // Screen parts always use the caller's live material, whatever their own
                        // material would have been.
                        if (isScreen) mat = liveScreenMaterial;
                        else if (prim.material != null && prim.material.Value >= 0 && prim.material.Value < materials.Count) mat = materials[prim.material.Value];
                        else mat = CreateChassisMaterial(Color.FromRgb(40, 46, 56));
                        GlbLoader.DebugLog.Add("  RENDER: node='" + node.name + "' mat='" + matName + "' isScreen=" + isScreen + " verts=" + geom.Positions.Count);
                        loadedModels.Add(new Tuple<MeshGeometry3D, Material, bool>(geom, mat, isScreen));
                    }
                }
            }
            if (node.children != null) foreach (int cidx in node.children) ProcessNode(cidx, worldMatrix, root, binData, binOffset, materials, liveScreenMaterial, loadedModels, allPositions);
        }

        /// <summary>
        /// Reads positions, and optionally normals and first-set UVs, through their accessors.
        /// Positions are transformed into world space and also added to allPositions. Any accessor
        /// that is invalid or out of bounds makes the method return null.
        /// </summary>
        private static MeshGeometry3D LoadPrimitive(Primitive prim, Root root, byte[] binData, int binOffset, Matrix3D transform, List<Point3D> allPositions)
        {
            if (prim.attributes == null || !prim.attributes.ContainsKey("POSITION")) return null;
            int posAccessorIdx = prim.attributes["POSITION"];
            Accessor posAccessor;
            BufferView posBufferView;
            if (!TryGetAccessor(root, posAccessorIdx, out posAccessor, out posBufferView)) return null;
            // The sum is done in long so that large offsets cannot wrap around before FitsInBuffer
            // checks them.
            long posStart = (long)binOffset + posBufferView.byteOffset + posAccessor.byteOffset;
            // When no stride is given, elements are tightly packed: three 4-byte floats make 12
            // bytes.
            int posStride = posBufferView.byteStride ?? 12;
            if (!FitsInBuffer(binData, posStart, posAccessor.count, posStride, 12)) return null;
            // The cast is safe here because FitsInBuffer has just shown the whole range lies
            // inside the array.
            int posOffset = (int)posStart;
            var positions = new Point3D[posAccessor.count];
            for (int i = 0; i < posAccessor.count; i++)
            {
                int offset = posOffset + i * posStride;
                float x = BitConverter.ToSingle(binData, offset);
                float y = BitConverter.ToSingle(binData, offset + 4);
                float z = BitConverter.ToSingle(binData, offset + 8);
                var pt = transform.Transform(new Point3D(x, y, z));
                positions[i] = pt;
                allPositions.Add(pt);
            }
            Vector3D[] normals = null;
            if (prim.attributes.ContainsKey("NORMAL"))
            {
                int normAccessorIdx = prim.attributes["NORMAL"];
                Accessor normAccessor;
                BufferView normBufferView;
                if (!TryGetAccessor(root, normAccessorIdx, out normAccessor, out normBufferView)) return null;
                long normStart = (long)binOffset + normBufferView.byteOffset + normAccessor.byteOffset;
                int normStride = normBufferView.byteStride ?? 12;
                if (!FitsInBuffer(binData, normStart, normAccessor.count, normStride, 12)) return null;
                int normOffset = (int)normStart;
                normals = new Vector3D[normAccessor.count];
                for (int i = 0; i < normAccessor.count; i++)
                {
                    int offset = normOffset + i * normStride;
                    float nx = BitConverter.ToSingle(binData, offset);
                    float ny = BitConverter.ToSingle(binData, offset + 4);
                    float nz = BitConverter.ToSingle(binData, offset + 8);
                    // The normal goes through the same node world matrix as the positions, with
                    // translation ignored for vectors, and is then renormalized unless it is near
                    // zero.
                    var nv = transform.Transform(new Vector3D(nx, ny, nz));
                    if (nv.LengthSquared > 0.00001) nv.Normalize();
                    normals[i] = nv;
                }
            }
            System.Windows.Point[] uvs = null;
            if (prim.attributes.ContainsKey("TEXCOORD_0"))
            {
                int uvAccessorIdx = prim.attributes["TEXCOORD_0"];
                Accessor uvAccessor;
                BufferView uvBufferView;
                if (!TryGetAccessor(root, uvAccessorIdx, out uvAccessor, out uvBufferView)) return null;
                long uvStart = (long)binOffset + uvBufferView.byteOffset + uvAccessor.byteOffset;
                // A UV pair is two 4-byte floats, so tightly packed UVs have a stride of 8 bytes.
                int uvStride = uvBufferView.byteStride ?? 8;
                if (!FitsInBuffer(binData, uvStart, uvAccessor.count, uvStride, 8)) return null;
                int uvOffset = (int)uvStart;
                uvs = new System.Windows.Point[uvAccessor.count];
                for (int i = 0; i < uvAccessor.count; i++)
                {
                    int offset = uvOffset + i * uvStride;
                    float u = BitConverter.ToSingle(binData, offset);
                    float v = BitConverter.ToSingle(binData, offset + 4);
                    uvs[i] = new System.Windows.Point(u, v);
                }
            }
            var indices = new List<int>();
            if (prim.indices != null)
            {
                Accessor idxAccessor;
                BufferView idxBufferView;
                if (!TryGetAccessor(root, prim.indices.Value, out idxAccessor, out idxBufferView)) return null;
                long idxStart = (long)binOffset + idxBufferView.byteOffset + idxAccessor.byteOffset;
                // The 5123 branch reads 2-byte unsigned indices, the 5125 branch 4-byte, and the
                // 5121 branch single bytes. Any other component type leaves the index list empty,
                // giving a mesh with no triangles.
                if (idxAccessor.componentType == 5123)
                {
                    if (!FitsInBuffer(binData, idxStart, idxAccessor.count, 2, 2)) return null;
                    int idxOffset = (int)idxStart;
                    for (int i = 0; i < idxAccessor.count; i++) indices.Add(BitConverter.ToUInt16(binData, idxOffset + i * 2));
                }
                else if (idxAccessor.componentType == 5125)
                {
                    if (!FitsInBuffer(binData, idxStart, idxAccessor.count, 4, 4)) return null;
                    int idxOffset = (int)idxStart;
                    for (int i = 0; i < idxAccessor.count; i++) indices.Add((int)BitConverter.ToUInt32(binData, idxOffset + i * 4));
                }
                else if (idxAccessor.componentType == 5121)
                {
                    if (!FitsInBuffer(binData, idxStart, idxAccessor.count, 1, 1)) return null;
                    int idxOffset = (int)idxStart;
                    for (int i = 0; i < idxAccessor.count; i++) indices.Add(binData[idxOffset + i]);
                }
            }
            else { for (int i = 0; i < positions.Length; i++) indices.Add(i); }
            var geom = new MeshGeometry3D();
            foreach (var p in positions) geom.Positions.Add(p);
            if (normals != null) foreach (var n in normals) geom.Normals.Add(n);
            if (uvs != null) foreach (var t in uvs) geom.TextureCoordinates.Add(t);
            foreach (var i in indices) geom.TriangleIndices.Add(i);
            return geom;
        }

        /// <summary>
        /// Checks in order: a decoded base colour texture, then a "glass" name, then a colour built
        /// from baseColorFactor and adjusted by name. The first match returns.
        /// </summary>
        private static Material CreateMaterial(MaterialInfo matInfo, Material liveScreenMaterial, Root root, Dictionary<int, ImageBrush> imageBrushes)
        {
            string name = (matInfo.name ?? "").ToLowerInvariant();
            if (matInfo.pbrMetallicRoughness != null && matInfo.pbrMetallicRoughness.ContainsKey("baseColorTexture"))
            {
                // The serializer delivers nested JSON objects under an object-typed dictionary
                // value; if this value is not a dictionary, the cast yields null and the texture
                // path is skipped.
                var texInfo = matInfo.pbrMetallicRoughness["baseColorTexture"] as Dictionary<string, object>;
                if (texInfo != null && texInfo.ContainsKey("index"))
                {
                    int texIdx = Convert.ToInt32(texInfo["index"]);
                    if (root.textures != null && texIdx < root.textures.Count)
                    {
                        var tex = root.textures[texIdx];
                        // If the image failed to decode or has no brush, control falls through to
                        // the plain-colour path below.
                        if (tex.source != null && imageBrushes.ContainsKey(tex.source.Value))
                        {
                            var ib = imageBrushes[tex.source.Value];
                            return new MaterialGroup { Children = { new DiffuseMaterial(ib), new SpecularMaterial(new SolidColorBrush(Color.FromArgb(120, 220, 230, 245)), 70.0) } };
                        }
                    }
                }
            }
            if (name.Contains("glass"))
            {
                return new MaterialGroup { Children = { new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(30, 35, 45))), new SpecularMaterial(new SolidColorBrush(Color.FromRgb(220, 235, 255)), 120.0) } };
            }
            {
                var baseColor = Color.FromRgb(50, 55, 65);
                if (matInfo.pbrMetallicRoughness != null && matInfo.pbrMetallicRoughness.ContainsKey("baseColorFactor"))
                {
                    // If the factor is not delivered as an ArrayList, the cast yields null and the
                    // default colour stays.
                    var factor = matInfo.pbrMetallicRoughness["baseColorFactor"] as System.Collections.ArrayList;
                    if (factor != null && factor.Count >= 3)
                    {
                        double r = Convert.ToDouble(factor[0]), g = Convert.ToDouble(factor[1]), b = Convert.ToDouble(factor[2]);
                        double lum = 0.299 * r + 0.587 * g + 0.114 * b;
                        // Very dark colours are lifted so they stay visible. Example: factor
                        // (0.02, 0.02, 0.02) has luminance 0.02, which becomes (0.17, 0.18, 0.20),
                        // or bytes (43, 45, 51).
                        if (lum < 0.05) { r = Math.Max(0.15, r + 0.15); g = Math.Max(0.16, g + 0.16); b = Math.Max(0.18, b + 0.18); }
                        baseColor = Color.FromRgb(
                            (byte)(Math.Min(1.0, r) * 255),
                            (byte)(Math.Min(1.0, g) * 255),
                            (byte)(Math.Min(1.0, b) * 255)
                        );
                    }
                }
                // A "deep blue" name always replaces the factor colour, and this test wins over
                // the frame and lens names checked after it.
                if (name.Contains("deep blue"))
                    baseColor = Color.FromRgb(32, 48, 72);
                else if (name.Contains("frame") || name.Contains("metal") || name.Contains("titanium"))
                { if (baseColor.R < 40 && baseColor.G < 40 && baseColor.B < 40) baseColor = Color.FromRgb(55, 62, 72); }
                else if (name.Contains("camera lens") || name.Contains("lens"))
                {
                    return new MaterialGroup { Children = { new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(15, 22, 35))), new SpecularMaterial(new SolidColorBrush(Color.FromRgb(140, 190, 240)), 120.0) } };
                }
                return CreateChassisMaterial(baseColor);
            }
        }

        /// <summary>
        /// Resolves an accessor and its buffer view by index. It returns false with both outputs
        /// null, or the accessor set and the view null, whenever an index is out of range or an
        /// entry is missing.
        /// </summary>
        private static bool TryGetAccessor(Root root, int accessorIdx, out Accessor accessor, out BufferView bufferView)
        {
            accessor = null; bufferView = null;
            if (root.accessors == null || root.bufferViews == null || accessorIdx < 0 || accessorIdx >= root.accessors.Count) return false;
            accessor = root.accessors[accessorIdx];
            if (accessor == null || accessor.bufferView == null || accessor.bufferView.Value < 0 || accessor.bufferView.Value >= root.bufferViews.Count) return false;
            bufferView = root.bufferViews[accessor.bufferView.Value];
            return bufferView != null;
        }

        /// <summary>
        /// Checks that count elements of elementSize bytes, placed stride bytes apart from offset,
        /// all fit in data. Example: offset 100, count 3, stride 12 and size 12 need 100 + 24 + 12
        /// = 136 bytes. A stride smaller than the element size is rejected.
        /// </summary>
        private static bool FitsInBuffer(byte[] data, long offset, long count, long stride, int elementSize)
        {
            if (offset < 0 || count < 0 || stride < elementSize) return false;
            // With no elements, only the start offset has to lie within the array.
            if (count == 0) return offset <= data.Length;
            return offset + (count - 1) * stride + elementSize <= data.Length;
        }

        /// <summary>
        /// Uses Kahn's topological sort over the child links. Nodes whose in-degree never drops to
        /// zero lie on a cycle, leaving visited below n. Example: nodes 0 and 1 listing each other
        /// both start with in-degree 1, the queue stays empty, and 0 &lt; 2 reports a cycle.
        /// </summary>
        private static bool HasNodeCycle(Root root)
        {
            int n = root.nodes.Count;
            var inDegree = new int[n];
            foreach (var nd in root.nodes)
                if (nd != null && nd.children != null)
                    foreach (int c in nd.children) if (c >= 0 && c < n) inDegree[c]++;
            var queue = new Queue<int>();
            for (int i = 0; i < n; i++) if (inDegree[i] == 0) queue.Enqueue(i);
            int visited = 0;
            while (queue.Count > 0)
            {
                var nd = root.nodes[queue.Dequeue()];
                visited++;
                if (nd != null && nd.children != null)
                    foreach (int c in nd.children) if (c >= 0 && c < n && --inDegree[c] == 0) queue.Enqueue(c);
            }
            return visited < n;
        }

        /// <summary>
        /// Pairs a diffuse base colour with a pale blue-white specular highlight. It serves both
        /// named materials and the fallback for primitives without a usable material.
        /// </summary>
        private static Material CreateChassisMaterial(Color baseColor)
        {
            return new MaterialGroup
            {
                Children =
                {
                    new DiffuseMaterial(new SolidColorBrush(baseColor)),
                    new SpecularMaterial(new SolidColorBrush(Color.FromRgb(190, 205, 225)), 85.0)
                }
            };
        }
        /// <summary>
        /// A null byteStride means tightly packed; LoadPrimitive supplies the element size as the
        /// default.
        /// </summary>
        private class BufferView { public int buffer; public int byteOffset; public int byteLength; public int? byteStride = null; }
        private class Accessor { public int? bufferView = null; public int byteOffset; public int componentType; public int count; public string type; public double[] min; public double[] max; }
        /// <summary>
        /// attributes maps names such as POSITION, NORMAL and TEXCOORD_0 to accessor indices.
        /// </summary>
        private class Primitive { public Dictionary<string, int> attributes; public int? indices = null; public int? material = null; }
        private class Mesh { public string name; public List<Primitive> primitives; }
        /// <summary>
        /// Kept as a loose dictionary because only baseColorTexture and baseColorFactor are read
        /// from it, and each is cast when used.
        /// </summary>
        private class MaterialInfo { public string name; public Dictionary<string, object> pbrMetallicRoughness; }
        private class ImageInfo { public string name; public string mimeType; public int? bufferView = null; }
        private class TextureInfo { public int? source = null; public int? sampler = null; }
        /// <summary>
        /// Either matrix (16 values) or the translation, rotation and scale arrays are used;
        /// ProcessNode prefers a full 16-element matrix.
        /// </summary>
        private class Node { public string name; public int? mesh = null; public int[] children; public double[] translation; public double[] rotation; public double[] scale; public double[] matrix; }
        /// <summary>
        /// The root glTF JSON object. Lists that are missing from the file stay null, and every
        /// reader above checks for that.
        /// </summary>
        private class Root
        {
            public List<BufferView> bufferViews;
            public List<Accessor> accessors;
            public List<Mesh> meshes;
            public List<MaterialInfo> materials;
            public List<ImageInfo> images;
            public List<TextureInfo> textures;
            public List<Node> nodes;
            public int? scene = null;
            public List<int> scenes;
        }
    }
}
