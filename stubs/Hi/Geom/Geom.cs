// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;
using System.Text;

namespace Hi.Geom;

/// <summary>A triangle of three points.</summary>
public class Tri3d
{
    /// <summary>Creates a triangle.</summary>
    public Tri3d(vec3d_t p0, vec3d_t p1, vec3d_t p2)
    {
        P0 = p0;
        P1 = p1;
        P2 = p2;
    }

    /// <summary>The first point.</summary>
    public vec3d_t P0 { get; set; }
    /// <summary>The second point.</summary>
    public vec3d_t P1 { get; set; }
    /// <summary>The third point.</summary>
    public vec3d_t P2 { get; set; }

    /// <summary>The unit normal by the right-hand rule (zero for a degenerate triangle).</summary>
    public vec3d_t GetNormal()
    {
        var n = (P1 - P0).Cross(P2 - P0);
        var length = n.Length;
        return length > 0 ? n / length : vec3d_t.Zero;
    }

    /// <summary>Moves the points by <paramref name="mat"/>.</summary>
    public void Transform(mat4d_t mat)
    {
        P0 = mat.Transform(P0);
        P1 = mat.Transform(P1);
        P2 = mat.Transform(P2);
    }
}

/// <summary>A triangle mesh in the STL format: read from ASCII or binary STL, written as binary STL.</summary>
public class Stl : IExpandToBox3d
{
    /// <summary>How an STL file is read.</summary>
    public enum StlType
    {
        /// <summary>Binary or ASCII, told apart by the content.</summary>
        Auto,
        /// <summary>ASCII STL.</summary>
        Ascii,
        /// <summary>Binary STL.</summary>
        Bin,
        /// <summary>A product's mesh file: binary or ASCII, told apart by the content.</summary>
        Product,
    }

    /// <summary>Creates an empty mesh.</summary>
    public Stl() { }

    /// <summary>Creates a mesh of the given triangles.</summary>
    public Stl(IEnumerable<Tri3d> tris) => Tris.AddRange(tris);

    /// <summary>Reads an STL file.</summary>
    public Stl(string file, StlType type, CancellationToken token = default)
    {
        using var stream = File.OpenRead(file);
        Read(stream, type, token);
    }

    /// <summary>Reads STL from a stream.</summary>
    public Stl(Stream stream, StlType type, CancellationToken token = default) => Read(stream, type, token);

    /// <summary>The triangles.</summary>
    public List<Tri3d> Tris { get; } = [];

    /// <summary>The bounding box of the triangles (reversed when there are none).</summary>
    public box3d_t GetBox3d()
    {
        var box = box3d_t.ReversedPoleBox;
        ExpandToBox3d(ref box);
        return box;
    }

    /// <inheritdoc/>
    public void ExpandToBox3d(ref box3d_t dst)
    {
        foreach (var tri in Tris)
        {
            dst.Expand(tri.P0);
            dst.Expand(tri.P1);
            dst.Expand(tri.P2);
        }
    }

    /// <summary>Moves every triangle by <paramref name="mat"/>.</summary>
    public void Transform(mat4d_t mat)
    {
        foreach (var tri in Tris)
            tri.Transform(mat);
    }

    /// <summary>Writes the mesh as binary STL.</summary>
    public void WriteBin(BinaryWriter writer)
    {
        var header = new byte[80];
        Encoding.ASCII.GetBytes("HiNC binary STL").CopyTo(header, 0);
        writer.Write(header);
        writer.Write((uint)Tris.Count);
        foreach (var tri in Tris)
        {
            WriteVec(tri.GetNormal());
            WriteVec(tri.P0);
            WriteVec(tri.P1);
            WriteVec(tri.P2);
            writer.Write((ushort)0);
        }
        writer.Flush();

        void WriteVec(vec3d_t v)
        {
            writer.Write((float)v.x);
            writer.Write((float)v.y);
            writer.Write((float)v.z);
        }
    }

    private void Read(Stream stream, StlType type, CancellationToken token)
    {
        byte[] data;
        using (var buffer = new MemoryStream())
        {
            stream.CopyTo(buffer);
            data = buffer.ToArray();
        }
        bool binary = type switch
        {
            StlType.Bin => true,
            StlType.Ascii => false,
            _ => LooksBinary(data),
        };
        if (binary)
            ReadBin(data, token);
        else
            ReadAscii(data, token);
    }

    /// <summary>Binary when the size matches the count in the header, else ASCII when the file starts with "solid".</summary>
    private static bool LooksBinary(byte[] data)
    {
        if (data.Length >= 84)
        {
            uint count = BitConverter.ToUInt32(data, 80);
            if (84L + 50L * count == data.Length)
                return true;
        }
        var head = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 512)).TrimStart();
        return !head.StartsWith("solid", StringComparison.OrdinalIgnoreCase);
    }

    private void ReadBin(byte[] data, CancellationToken token)
    {
        if (data.Length < 84)
            throw new InvalidDataException($"A binary STL needs at least 84 bytes; this one has {data.Length}.");
        uint count = BitConverter.ToUInt32(data, 80);
        if (84L + 50L * count > data.Length)
            throw new InvalidDataException($"The binary STL announces {count} triangles but holds {(data.Length - 84) / 50}.");
        for (int i = 0; i < count; i++)
        {
            if ((i & 0xFFF) == 0)
                token.ThrowIfCancellationRequested();
            int at = 84 + i * 50 + 12; // skip the stored normal
            Tris.Add(new Tri3d(Vec(at), Vec(at + 12), Vec(at + 24)));
        }

        vec3d_t Vec(int at) => new(BitConverter.ToSingle(data, at), BitConverter.ToSingle(data, at + 4), BitConverter.ToSingle(data, at + 8));
    }

    private void ReadAscii(byte[] data, CancellationToken token)
    {
        using var reader = new StringReader(Encoding.UTF8.GetString(data));
        var vertices = new List<vec3d_t>(3);
        int lineNo = 0;
        for (string? line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            lineNo++;
            if ((lineNo & 0xFFF) == 0)
                token.ThrowIfCancellationRequested();
            var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;
            switch (words[0].ToLowerInvariant())
            {
                case "vertex":
                    if (words.Length < 4)
                        throw new InvalidDataException($"STL line {lineNo}: a vertex needs three coordinates.");
                    vertices.Add(new vec3d_t(Num(words[1]), Num(words[2]), Num(words[3])));
                    break;
                case "endloop":
                    if (vertices.Count != 3)
                        throw new InvalidDataException($"STL line {lineNo}: a facet loop has {vertices.Count} vertices, not 3.");
                    Tris.Add(new Tri3d(vertices[0], vertices[1], vertices[2]));
                    vertices.Clear();
                    break;
            }
        }

        double Num(string word) => double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v
            : throw new InvalidDataException($"STL line {lineNo}: '{word}' is not a number.");
    }
}

/// <summary>Stand-in.</summary>
public partial class StlFile
{
}
