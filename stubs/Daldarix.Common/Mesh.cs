// Stand-in for the host application's mesh types (Daldarix.Common.Interfaces.Draw) and mesh file
// reading (Daldarix.Common.Graphics.Geometry): ASCII PLY files with faces and triangle strips.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Interfaces.Draw;

namespace Daldarix.Common.Interfaces.Draw
{
    /// <summary>One texture coordinate channel.</summary>
    public class TextureChannel
    {
        public List<Float2> Tex2 { get; } = new List<Float2>();
    }

    /// <summary>The texture coordinate channels of a mesh.</summary>
    public class TextureCoordinateSet
    {
        public List<TextureChannel> Channels { get; } = new List<TextureChannel>();
        public int NumberOfChannels => Channels.Count;
        public TextureChannel this[int channel] => Channels[channel];
    }

    /// <summary>A mesh as read from a file.</summary>
    public interface IMesh
    {
        List<Int3> Faces { get; }
        bool HasFacesStrip { get; }

        /// <summary>Vertex indices of triangle strips; -1 starts a new strip.</summary>
        List<int> FacesStrip { get; }
        List<Float3> Vertices { get; }
        List<Float3> Normals { get; }
        TextureCoordinateSet TextureCoordinates { get; }
    }
}

namespace Daldarix.Common.Graphics.Geometry
{
    /// <summary>A mesh held in memory.</summary>
    public class Mesh : IMesh
    {
        public List<Int3> Faces { get; } = new List<Int3>();
        public bool HasFacesStrip => FacesStrip.Count > 0;
        public List<int> FacesStrip { get; } = new List<int>();
        public List<Float3> Vertices { get; } = new List<Float3>();
        public List<Float3> Normals { get; } = new List<Float3>();
        public TextureCoordinateSet TextureCoordinates { get; } = new TextureCoordinateSet();
    }

    /// <summary>Reads mesh files.</summary>
    public static class MeshIO
    {
        /// <summary>
        /// Reads an ASCII PLY file: the vertex element with x y z, optionally nx ny nz and s t
        /// (or u v); face lists of three indices; optional tristrips lists.
        /// </summary>
        public static IMesh ReadMesh(string path)
        {
            var mesh = new Mesh();
            var elements = new List<(string Name, int Count, List<string> Properties)>();
            using var reader = new StreamReader(path);
            if (reader.ReadLine()?.Trim() != "ply")
                throw new InvalidDataException($"{path} is not a PLY file");
            string line;
            while ((line = reader.ReadLine()) != null && line.Trim() != "end_header")
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 1 && words[0] == "format" && words[1] != "ascii")
                    throw new InvalidDataException($"{path}: only ASCII PLY files are read");
                if (words.Length > 2 && words[0] == "element")
                    elements.Add((words[1], int.Parse(words[2], CultureInfo.InvariantCulture), new List<string>()));
                if (words.Length > 1 && words[0] == "property" && elements.Count > 0)
                    elements[^1].Properties.Add(words[^1]);
            }

            foreach (var element in elements)
            {
                var properties = element.Properties;
                bool hasNormals = properties.Contains("nx");
                string u = properties.Contains("s") ? "s" : "u", v = properties.Contains("s") ? "t" : "v";
                bool hasUVs = properties.Contains(u) && properties.Contains(v);
                if (element.Name == "vertex" && hasUVs)
                    mesh.TextureCoordinates.Channels.Add(new TextureChannel());

                for (int i = 0; i < element.Count; i++)
                {
                    var words = (reader.ReadLine() ?? throw new InvalidDataException($"{path} ends early"))
                        .Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    float Value(string name) => float.Parse(words[properties.IndexOf(name)], CultureInfo.InvariantCulture);
                    List<int> Indices() => words.Skip(1).Take(int.Parse(words[0], CultureInfo.InvariantCulture))
                        .Select(w => int.Parse(w, CultureInfo.InvariantCulture)).ToList();

                    switch (element.Name)
                    {
                        case "vertex":
                            mesh.Vertices.Add(new Float3(Value("x"), Value("y"), Value("z")));
                            if (hasNormals)
                                mesh.Normals.Add(new Float3(Value("nx"), Value("ny"), Value("nz")));
                            if (hasUVs)
                                mesh.TextureCoordinates[0].Tex2.Add(new Float2(Value(u), Value(v)));
                            break;
                        case "face":
                            var indices = Indices();
                            if (indices.Count != 3)
                                throw new InvalidDataException($"{path}: only triangles are read");
                            mesh.Faces.Add(new Int3(indices[0], indices[1], indices[2]));
                            break;
                        case "tristrips":
                            if (mesh.FacesStrip.Count > 0)
                                mesh.FacesStrip.Add(-1);
                            mesh.FacesStrip.AddRange(Indices());
                            break;
                    }
                }
            }
            return mesh;
        }
    }

    /// <summary>Operations on mesh data.</summary>
    public static class MeshOperator
    {
        /// <summary>
        /// Turns triangle strips into triangles. Every second triangle of a strip has its first
        /// two vertices swapped, so all triangles keep the strip's winding; -1 starts a new strip.
        /// </summary>
        public static List<Int3> BuildFacesFromFacesStrip(List<int> facesStrip)
        {
            var faces = new List<Int3>();
            int start = 0;
            for (int i = 0; i < facesStrip.Count; i++)
            {
                if (facesStrip[i] < 0)
                {
                    start = i + 1;
                    continue;
                }
                int position = i - start;
                if (position < 2)
                    continue;
                faces.Add(position % 2 == 0
                    ? new Int3(facesStrip[i - 2], facesStrip[i - 1], facesStrip[i])
                    : new Int3(facesStrip[i - 1], facesStrip[i - 2], facesStrip[i]));
            }
            return faces;
        }
    }
}
