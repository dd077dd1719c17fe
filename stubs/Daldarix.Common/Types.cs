// Stand-in for the host application's value types (Daldarix.Common.Base.Types). Plain sequential
// structs, in the field order in which the adapter copies them to the engine.
namespace Daldarix.Common.Base.Types
{
    /// <summary>Two integers, used for resolutions and tile corners.</summary>
    public struct Int2
    {
        public int X;
        public int Y;

        public Int2(int x, int y) { X = x; Y = y; }
    }

    /// <summary>Three integers, used for the vertex indices of a triangle.</summary>
    public struct Int3
    {
        public int X;
        public int Y;
        public int Z;

        public Int3(int x, int y, int z) { X = x; Y = y; Z = z; }
    }

    /// <summary>Two floats.</summary>
    public struct Float2
    {
        public float X;
        public float Y;

        public Float2(float x, float y) { X = x; Y = y; }
    }

    /// <summary>Three floats; passed by value to the engine, so these are its only fields.</summary>
    public struct Float3
    {
        public float X;
        public float Y;
        public float Z;

        public Float3(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    /// <summary>Four floats.</summary>
    public struct Float4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Float4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }

    /// <summary>An RGB colour with float channels.</summary>
    public struct Color3F
    {
        public float R;
        public float G;
        public float B;

        public Color3F(float r, float g, float b) { R = r; G = g; B = b; }
    }

    /// <summary>An RGBA colour with float channels.</summary>
    public struct Color4F
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public Color4F(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }

    /// <summary>An RGB colour with byte channels.</summary>
    public struct Color3
    {
        public byte R;
        public byte G;
        public byte B;

        public Color3(byte r, byte g, byte b) { R = r; G = g; B = b; }

        /// <summary>The same colour with each channel scaled from 0..255 to 0..1.</summary>
        public Color3F ToColor3F() => new Color3F(R / 255f, G / 255f, B / 255f);
    }

    /// <summary>An RGBA colour with byte channels.</summary>
    public struct Color4
    {
        public byte R;
        public byte G;
        public byte B;
        public byte A;

        public Color4(byte r, byte g, byte b, byte a) { R = r; G = g; B = b; A = a; }

        /// <summary>The same colour with each channel scaled from 0..255 to 0..1.</summary>
        public Color4F ToColor4F() => new Color4F(R / 255f, G / 255f, B / 255f, A / 255f);
    }

    /// <summary>A 4x4 matrix stored as the four rows a, b, c and d.</summary>
    public struct Matrix44
    {
        public Row a;
        public Row b;
        public Row c;
        public Row d;

        /// <summary>One row of the matrix.</summary>
        public struct Row
        {
            public float x;
            public float y;
            public float z;
            public float w;

            public Row(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        }
    }
}
