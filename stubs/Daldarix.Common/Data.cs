// Stand-in for the host application's scene data (Daldarix.Common.Interfaces.Raytrace.Data): each
// class holds the properties that the adapter's ToStruct reads, named after the engine struct's
// fields, and the attribute sets that go with them.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Daldarix.Common.Base.Types;

namespace Daldarix.Common.Interfaces.Raytrace.Data
{
    /// <summary>One named attribute.</summary>
    public class AttributeData
    {
        public object Value { get; set; }
    }

    /// <summary>Named attributes that travel with a scene element.</summary>
    public class AttributeSet
    {
        public Dictionary<string, AttributeData> Attributes { get; } = new Dictionary<string, AttributeData>();

        /// <summary>Sets the attribute, replacing one of the same name.</summary>
        public void AssignAttribute(string name, object value)
        {
            Attributes[name] = new AttributeData { Value = value };
        }
    }

    /// <summary>A reference to another scene element by name.</summary>
    public class Ref
    {
        public Ref(string reference)
        {
            Reference = reference;
        }

        public string Reference { get; }
    }

    /// <summary>One GPU entry of the configuration.</summary>
    public class ConfigGpuDevice
    {
        public uint GpuId { get; set; }
        public bool Enabled { get; set; }
    }

    /// <summary>Start-up configuration of the engine.</summary>
    public class Configuration
    {
        public bool EnableAdminWebsite { get; set; }
        public int AdminWebsitePort { get; set; }
        public string LogFilename { get; set; }
        public string ShaderPath { get; set; }
        public string ProxyServer { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
        public float CpuLoad { get; set; }
        public bool CpuEnabled { get; set; }
        public bool GpuDetectionEnabled { get; set; }
        public List<ConfigGpuDevice> GpuDevices { get; set; }

        /// <summary>Options set on every renderer that is created, by option name.</summary>
        public Dictionary<string, object> RendererOptions { get; set; }
    }

    /// <summary>An image given as pixel data of one of three kinds.</summary>
    public class Image : AttributeSet
    {
        public IntPtr RGBEColorData { get; set; }
        public IntPtr LDRColorData { get; set; }
        public IntPtr HDRColorData { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    /// <summary>A texture over a declared image.</summary>
    public class Texture : AttributeSet
    {
        public string Image { get; set; }
    }

    /// <summary>A camera.</summary>
    public class Camera : AttributeSet
    {
        public bool Orthographic { get; set; }
        public double FocalLength { get; set; }
        public double Aperture { get; set; }
        public double ClipMin { get; set; }
        public double ClipMax { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public int ResolutionX { get; set; }
        public int ResolutionY { get; set; }
        public double Aspect { get; set; }
        public int WindowXL { get; set; }
        public int WindowXH { get; set; }
        public int WindowYL { get; set; }
        public int WindowYH { get; set; }
        public int Frame { get; set; }
        public double FrameTime { get; set; }
        public bool BackplateLensEffectsEnabled { get; set; }
        public bool BackplateTonemappingEnabled { get; set; }
    }

    /// <summary>An instance of a scene element.</summary>
    public class Instance : AttributeSet
    {
        public string Attached { get; set; }
    }

    /// <summary>The transform of an instance: the rows A to D, and motion data.</summary>
    public class InstanceTransform
    {
        public float AX { get; set; }
        public float AY { get; set; }
        public float AZ { get; set; }
        public float BX { get; set; }
        public float BY { get; set; }
        public float BZ { get; set; }
        public float CX { get; set; }
        public float CY { get; set; }
        public float CZ { get; set; }
        public float DX { get; set; }
        public float DY { get; set; }
        public float DZ { get; set; }
        public List<float> SrtData { get; set; }
    }

    /// <summary>A plane that cuts the scene.</summary>
    public class SectionPlane
    {
        public float NormalX { get; set; }
        public float NormalY { get; set; }
        public float NormalZ { get; set; }
        public float OriginX { get; set; }
        public float OriginY { get; set; }
        public float OriginZ { get; set; }
        public bool ClipLight { get; set; }
    }

    /// <summary>Render options.</summary>
    public class Options : AttributeSet
    {
        public double FilterSize { get; set; }
        public List<SectionPlane> SectionPlanes { get; set; }
    }

    /// <summary>A decal projected onto the scene.</summary>
    public class Decal : AttributeSet
    {
        /// <summary>The faces a decal is put on.</summary>
        public enum DecalFaceTypes
        {
            Front = 1,
            Back = 2,
            Both = 3,
        }

        public Float3 BoundsMin { get; set; }
        public Float3 BoundsMax { get; set; }
        public Float3 UvBoundsMin { get; set; }
        public Float3 UvBoundsMax { get; set; }
        public int Priority { get; set; }
        public int TextureSpace { get; set; }
        public DecalFaceTypes Faces { get; set; }
        public string ProjectionReference { get; set; }
    }

    /// <summary>A shader function.</summary>
    public class Function : AttributeSet
    {
        public string FunctionDecl { get; set; }
    }

    /// <summary>A material made of a surface and a displacement group.</summary>
    public class Material : AttributeSet
    {
        public string SurfaceGroup { get; set; }
        public string DisplacementGroup { get; set; }
    }

    /// <summary>A shader graph with its declaration.</summary>
    public class ShaderGraph : AttributeSet
    {
        public string ShaderGraphDecl { get; set; }
        public string DeclSourceFile { get; set; }
    }

    /// <summary>A triangle mesh.</summary>
    public class TriangleMesh : AttributeSet
    {
        public List<Float3> Vertices { get; set; }
        public List<Float3> Normals { get; set; }
        public List<Int3> Faces { get; set; }
        public List<Float2> UVs { get; set; }
    }

    /// <summary>A light.</summary>
    public class Light : AttributeSet
    {
        /// <summary>Kinds of light.</summary>
        public enum LightTypes
        {
            Point,
            Spot,
            Directional,
        }

        /// <summary>Shapes of an area light.</summary>
        public enum LightShapes
        {
            None,
            Rectangle,
            Disc,
        }

        public LightTypes LightType { get; set; }
        public LightShapes LightShape { get; set; }
        public double AreaSize { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>A group of instances.</summary>
    public class Group : AttributeSet
    {
        public List<string> Attached { get; set; }
    }

    /// <summary>A scene: its options, root group and camera instance.</summary>
    public class Scene
    {
        public string Options { get; set; }
        public string RootGroup { get; set; }
        public string CameraInstance { get; set; }
    }

    /// <summary>What the MDL distiller returns, laid out as the engine fills it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MDLDistillerData
    {
        public int TextureWidth;
        public int TextureHeight;
        [MarshalAs(UnmanagedType.LPStr)]
        public string ShaderGraphDecl;
    }
}

namespace Daldarix.Common.Interfaces.Raytrace.Data.Customization
{
    /// <summary>An MDL enum parameter and its current value.</summary>
    public class MdlEnum
    {
        public MdlEnum(int curVal)
        {
            CurVal = curVal;
        }

        public int CurVal { get; }
    }
}
