// Stands in for the Liru3D skinned-model library's importer: reads a placeholder Wavefront .obj
// (v/vt/vn, polygon faces "f v/vt/vn ...", "o NAME" for the mesh name) plus two skeleton lines
// that other OBJ readers skip:
//   bone NAME PARENT|- X Y Z   a bone at rest, offset from its parent (or from the model root)
//   vb NAME                    binds the vertex defined just before to that bone
// into MonoGame's NodeContent: a MeshContent and, when there are bones, a BoneContent skeleton and
// a Weights0 channel. Static placeholders (no bone lines) go through MonoGame's ModelProcessor too,
// as MonoGame's own FbxImporter can't run here: the libassimp.so that dotnet-mgcb 3.8.3 ships needs
// glibc 2.38, newer than Debian 12's.
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;

namespace Liru3D.Pipeline;

[ContentImporter(".obj", DisplayName = "Obj Importer - Liru3D", DefaultProcessor = nameof(SkinnedModelProcessor))]
public class ObjImporter : ContentImporter<NodeContent>
{
    public override NodeContent Import(string filename, ContentImporterContext context)
    {
        var identity = new ContentIdentity(filename, nameof(ObjImporter));
        var root = new NodeContent { Name = Path.GetFileNameWithoutExtension(filename), Identity = identity };
        var bones = new Dictionary<string, BoneContent>();
        var positions = new List<Vector3>();
        var boneOfPosition = new List<string?>();
        var uvs = new List<Vector2>();
        var normals = new List<Vector3>();
        var faces = new List<string[]>();
        string meshName = root.Name;

        foreach (string line in File.ReadLines(filename))
        {
            string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0) continue;
            switch (f[0])
            {
                case "v": positions.Add(new Vector3(F(f[1]), F(f[2]), F(f[3]))); boneOfPosition.Add(null); break;
                // OBJ's texture v runs upward; MonoGame's runs down from the top row.
                case "vt": uvs.Add(new Vector2(F(f[1]), 1f - F(f[2]))); break;
                case "vn": normals.Add(new Vector3(F(f[1]), F(f[2]), F(f[3]))); break;
                case "f": faces.Add(f[1..]); break;
                case "o": meshName = f[1]; break;
                case "bone":
                    var bone = new BoneContent { Name = f[1], Identity = identity, Transform = Matrix.CreateTranslation(F(f[3]), F(f[4]), F(f[5])) };
                    (f[2] == "-" ? root : bones[f[2]]).Children.Add(bone);
                    bones.Add(bone.Name, bone);
                    break;
                case "vb": boneOfPosition[^1] = f[1]; break;
            }
        }

        var builder = MeshBuilder.StartMesh(meshName);
        // OBJ fronts wind counter-clockwise; MonoGame's fronts wind clockwise.
        builder.SwapWindingOrder = true;
        builder.SetMaterial(new BasicMaterialContent());
        foreach (Vector3 p in positions) builder.CreatePosition(p);
        int uvChannel = builder.CreateVertexChannel<Vector2>(VertexChannelNames.TextureCoordinate(0));
        int normalChannel = builder.CreateVertexChannel<Vector3>(VertexChannelNames.Normal(0));
        int weightChannel = bones.Count > 0 ? builder.CreateVertexChannel<BoneWeightCollection>(VertexChannelNames.Weights(0)) : -1;

        foreach (string[] face in faces)
        {
            // A polygon is split into a fan of triangles around its first corner.
            for (int i = 1; i + 1 < face.Length; i++)
            {
                foreach (string corner in new[] { face[0], face[i], face[i + 1] })
                {
                    string[] c = corner.Split('/');
                    int p = int.Parse(c[0], CultureInfo.InvariantCulture) - 1;
                    builder.SetVertexChannelData(uvChannel, uvs[int.Parse(c[1], CultureInfo.InvariantCulture) - 1]);
                    builder.SetVertexChannelData(normalChannel, normals[int.Parse(c[2], CultureInfo.InvariantCulture) - 1]);
                    if (weightChannel >= 0)
                    {
                        string boneName = boneOfPosition[p]
                            ?? throw new InvalidContentException($"Vertex {p + 1} has no vb line.", identity);
                        builder.SetVertexChannelData(weightChannel, new BoneWeightCollection { new BoneWeight(boneName, 1f) });
                    }
                    builder.AddTriangleVertex(p);
                }
            }
        }

        MeshContent mesh = builder.FinishMesh();
        mesh.Identity = identity;
        root.Children.Add(mesh);
        return root;
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
}
