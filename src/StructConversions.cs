/*
 * Extension methods that turn the host's scene objects into the engine's native structs, one
 * ToStruct overload per type, and each copies fields across without conversion or validation.
 * Where a native struct needs a list, the count is read from the list and the items go through
 * ToUnmanagedArray, so a count and its pointer always come from the same list. Blocks allocated
 * here are not released by any method in this class. Freeing them is left to the code that passes
 * the struct on to the engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Interfaces.Raytrace.Data;

namespace Daldarix.Raytrace.Iray.Adapter
{
    /// <summary>
    /// Fills the native structs from the host's scene data, field by field. Lists are copied into
    /// unmanaged arrays that the engine copies in turn; a null list gives a count of 0 and
    /// IntPtr.Zero.
    /// </summary>
    public static class StructConversions
    {
        /// <summary>
        /// Copies the items into one unmanaged block, one after another.
        /// </summary>
        private static IntPtr ToUnmanagedArray<T>(IList<T> items) where T : struct
        {
            // Both a null list and an empty list give IntPtr.Zero, which matches the callers'
            // `?.Count ?? 0`, so a count of 0 always comes with a null pointer and nothing is
            // allocated.
            if (items == null || items.Count == 0)
                return IntPtr.Zero;
            // The unmanaged size of T is used, not the managed one. Element i starts at `array + i
            // * size`; for IntPtr items in a 64-bit process the size is 8, so the third pointer
            // sits at offset 16.
            int size = Marshal.SizeOf<T>();
            IntPtr array = Marshal.AllocHGlobal(size * items.Count);
            for (int i = 0; i < items.Count; i++)
                Marshal.StructureToPtr(items[i], array + i * size, false);
            return array;
        }

        public static NativeMethods.ConfigurationStruct ToStruct(this Configuration configuration)
        {
            // The GPU entries are projected into ConfigGpuDeviceStruct values before marshalling.
            // RendererOptions has no field in this struct and stays on the managed side.
            return new NativeMethods.ConfigurationStruct
            {
                EnableAdminWebsite = configuration.EnableAdminWebsite,
                AdminWebsitePort = configuration.AdminWebsitePort,
                LogFilename = configuration.LogFilename,
                ShaderPath = configuration.ShaderPath,
                ProxyServer = configuration.ProxyServer,
                ProxyUsername = configuration.ProxyUsername,
                ProxyPassword = configuration.ProxyPassword,
                CpuLoad = configuration.CpuLoad,
                CpuEnabled = configuration.CpuEnabled,
                GpuDetectionEnabled = configuration.GpuDetectionEnabled,
                NumGpuDevices = configuration.GpuDevices?.Count ?? 0,
                GpuDevices = ToUnmanagedArray(configuration.GpuDevices?.Select(d => new NativeMethods.ConfigGpuDeviceStruct { GpuId = d.GpuId, Enabled = d.Enabled }).ToList()),
            };
        }

        public static NativeMethods.ImageStruct ToStruct(this Image image)
        {
            // The three pixel pointers pass through unchanged, so no pixel data is copied here,
            // and the buffers they point to belong to the caller.
            return new NativeMethods.ImageStruct
            {
                RGBEColorData = image.RGBEColorData,
                LDRColorData = image.LDRColorData,
                HDRColorData = image.HDRColorData,
                Width = image.Width,
                Height = image.Height,
            };
        }

        public static NativeMethods.TextureStruct ToStruct(this Texture texture)
        {
            // The image is referred to by its declared name, not by its data.
            return new NativeMethods.TextureStruct { Image = texture.Image };
        }

        public static NativeMethods.CameraStruct ToStruct(this Camera camera)
        {
            // Values are copied as given. For example, the example program's Aspect of 160.0 / 120
            // ≈ 1.333 reaches the struct unchanged.
            return new NativeMethods.CameraStruct
            {
                Orthographic = camera.Orthographic,
                FocalLength = camera.FocalLength,
                Aperture = camera.Aperture,
                ClipMin = camera.ClipMin,
                ClipMax = camera.ClipMax,
                OffsetX = camera.OffsetX,
                OffsetY = camera.OffsetY,
                ResolutionX = camera.ResolutionX,
                ResolutionY = camera.ResolutionY,
                Aspect = camera.Aspect,
                WindowXL = camera.WindowXL,
                WindowXH = camera.WindowXH,
                WindowYL = camera.WindowYL,
                WindowYH = camera.WindowYH,
                Frame = camera.Frame,
                FrameTime = camera.FrameTime,
                BackplateLensEffectsEnabled = camera.BackplateLensEffectsEnabled,
                BackplateTonemappingEnabled = camera.BackplateTonemappingEnabled,
            };
        }

        public static NativeMethods.InstanceStruct ToStruct(this Instance instance)
        {
            return new NativeMethods.InstanceStruct { Attached = instance.Attached };
        }

        public static NativeMethods.InstanceTransformStruct ToStruct(this InstanceTransform transform)
        {
            // SrtCount counts floats, not transforms. An SrtData list of 10 floats gives SrtCount
            // 10 and a block of 10 × 4 = 40 bytes.
            return new NativeMethods.InstanceTransformStruct
            {
                AX = transform.AX,
                AY = transform.AY,
                AZ = transform.AZ,
                BX = transform.BX,
                BY = transform.BY,
                BZ = transform.BZ,
                CX = transform.CX,
                CY = transform.CY,
                CZ = transform.CZ,
                DX = transform.DX,
                DY = transform.DY,
                DZ = transform.DZ,
                SrtCount = transform.SrtData?.Count ?? 0,
                SrtData = ToUnmanagedArray(transform.SrtData),
            };
        }

        public static NativeMethods.OptionsStruct ToStruct(this Options options)
        {
            // Each section plane is projected into an OptionsSectionPlaneStruct with its normal,
            // origin and ClipLight flag, then laid out in one block.
            return new NativeMethods.OptionsStruct
            {
                FilterSize = options.FilterSize,
                NumSectionPlanes = options.SectionPlanes?.Count ?? 0,
                SectionPlanes = ToUnmanagedArray(options.SectionPlanes?.Select(p => new NativeMethods.OptionsSectionPlaneStruct
                {
                    NormalX = p.NormalX,
                    NormalY = p.NormalY,
                    NormalZ = p.NormalZ,
                    OriginX = p.OriginX,
                    OriginY = p.OriginY,
                    OriginZ = p.OriginZ,
                    ClipLight = p.ClipLight,
                }).ToList()),
            };
        }

        public static NativeMethods.DecalStruct ToStruct(this Decal decal)
        {
            // The struct's fields are lower-case, and the Faces enum and ProjectionReference name
            // are copied without conversion.
            return new NativeMethods.DecalStruct
            {
                boundsMin = decal.BoundsMin,
                boundsMax = decal.BoundsMax,
                uvBoundsMin = decal.UvBoundsMin,
                uvBoundsMax = decal.UvBoundsMax,
                priority = decal.Priority,
                textureSpace = decal.TextureSpace,
                faces = decal.Faces,
                projectionReference = decal.ProjectionReference,
            };
        }

        public static NativeMethods.FunctionStruct ToStruct(this Function function)
        {
            return new NativeMethods.FunctionStruct { FunctionDecl = function.FunctionDecl };
        }

        public static NativeMethods.MaterialStruct ToStruct(this Material material)
        {
            return new NativeMethods.MaterialStruct
            {
                SurfaceGroup = material.SurfaceGroup,
                DisplacementGroup = material.DisplacementGroup,
            };
        }

        public static NativeMethods.ShaderGraphStruct ToStruct(this ShaderGraph shaderGraph)
        {
            return new NativeMethods.ShaderGraphStruct
            {
                ShaderGraphDecl = shaderGraph.ShaderGraphDecl,
                DeclSourceFile = shaderGraph.DeclSourceFile,
            };
        }

        public static NativeMethods.TriangleMeshStruct ToStruct(this TriangleMesh mesh)
        {
            // Each of the four lists gets its own count and block, and none is checked against
            // another. A mesh without normals gives NumNormals 0 and a null Normals pointer while
            // its vertices and faces are still sent.
            return new NativeMethods.TriangleMeshStruct
            {
                NumVertices = mesh.Vertices?.Count ?? 0,
                Vertices = ToUnmanagedArray(mesh.Vertices),
                NumNormals = mesh.Normals?.Count ?? 0,
                Normals = ToUnmanagedArray(mesh.Normals),
                NumFaces = mesh.Faces?.Count ?? 0,
                Faces = ToUnmanagedArray(mesh.Faces),
                NumUVs = mesh.UVs?.Count ?? 0,
                UVs = ToUnmanagedArray(mesh.UVs),
            };
        }

        public static NativeMethods.LightStruct ToStruct(this Light light)
        {
            return new NativeMethods.LightStruct
            {
                LightType = light.LightType,
                LightShape = light.LightShape,
                AreaSize = light.AreaSize,
                x = light.X,
                y = light.Y,
            };
        }

        /// <summary>
        /// The attached names become an unmanaged array of ANSI string pointers.
        /// </summary>
        public static NativeMethods.GroupStruct ToStruct(this Group group)
        {
            // Each name gets its own ANSI copy from StringToHGlobalAnsi, and ToUnmanagedArray then
            // packs those pointers into one more block. The example's "world" group with two names
            // gives two string blocks, a 16-byte pointer array in a 64-bit process, and
            // NumAttached 2.
            return new NativeMethods.GroupStruct
            {
                Attached = ToUnmanagedArray(group.Attached?.Select(Marshal.StringToHGlobalAnsi).ToList()),
                NumAttached = group.Attached?.Count ?? 0,
            };
        }

        public static NativeMethods.SceneStruct ToStruct(this Scene scene)
        {
            // Options, root group and camera instance are all passed by the names they were
            // declared under in the transaction.
            return new NativeMethods.SceneStruct
            {
                Options = scene.Options,
                RootGroup = scene.RootGroup,
                CameraInstance = scene.CameraInstance,
            };
        }
    }
}
