/*
 * Wraps a native transaction handle and forwards scene edits to NativeMethods: declaring,
 * modifying and deleting images, textures, cameras, instances, options, decals, shaders,
 * materials, meshes, lights, groups and scenes, plus shader connections and export. Methods that
 * take a data object build a temporary unmanaged attribute set from it, pass it along with the
 * object's ToStruct form and delete it once the native call returns. Toon and stereo updates go to
 * the owning IrayApi instead of the handle. Commit commits the native transaction and then calls
 * api.Touch(); IrayRenderer reads GetTouches from its IrayApi before each pass to decide whether
 * to invalidate.
 */
using System;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.Base.Exceptions;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Graphics.Geometry;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Common.Interfaces.Raytrace.Data;

namespace Daldarix.Raytrace.Iray.Adapter.Api
{
    /// <summary>
    /// Every method passes the same native handle, so all edits made through one instance go to one
    /// transaction.
    /// </summary>
    public class IrayTransactionApi : ITransactionApi
    {
        private static readonly ILog log = LogManager.GetLogger();

        /// <summary>
        /// Native transaction handle owned by this instance; IntPtr.Zero after Dispose.
        /// </summary>
        private IntPtr handle;
        /// <summary>
        /// Owning API, used for toon and stereo updates and for Touch after Commit.
        /// </summary>
        private IrayApi api;

        /// <summary>
        /// Takes ownership of handle: Dispose or the finalizer later passes it to
        /// TransactionApi_Destructor.
        /// </summary>
        public IrayTransactionApi(IntPtr handle, IrayApi api)
        {
            this.handle = handle;
            this.api = api;
        }

        /// <summary>
        /// Releases the handle even without an explicit Dispose, because Dispose(bool) does the
        /// same work for either value of disposing.
        /// </summary>
        ~IrayTransactionApi()
        {
            Dispose(false);
        }

        // dispose pattern
        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes the native destructor run at most once; on the finalizer path it
        /// runs on the finalizer thread.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                NativeMethods.TransactionApi_Destructor(handle);
                handle = IntPtr.Zero;

                disposed = true;
            }
        }

        /// <summary>
        /// IntPtr.Zero once disposed; methods called after Dispose pass that zero handle to native
        /// code.
        /// </summary>
        public IntPtr Handle => handle;

        /// <summary>
        /// The attribute set is built from the image and deleted right after the native call, so it
        /// lives only for that call; the same pattern holds for every Declare and Modify method
        /// that takes a data object.
        /// </summary>
        public void DeclareImage(string imageName, Image image)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(image);
            NativeMethods.TransactionApi_DeclareImage(
                handle,
                imageName,
                image.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        /// <summary>
        /// Same create, call and delete sequence as DeclareImage, keyed by textureName.
        /// </summary>
        public void DeclareTexture(string textureName, Texture texture)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(texture);
            NativeMethods.TransactionApi_DeclareTexture(
                handle,
                textureName,
                texture.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        /// <summary>
        /// Passes only names, so no attribute set is built.
        /// </summary>
        public void DeclareCameraEnvironment(string cameraName, string environmentShader)
        {
            NativeMethods.TransactionApi_DeclareCameraEnvironment(
                handle,
                cameraName,
                environmentShader);
        }

        /// <summary>
        /// Declares the camera under cameraName; ModifyCamera, ModifyCameraWindow, Reshape and the
        /// backplate calls all address a camera by that kind of name.
        /// </summary>
        public void DeclareCamera(string cameraName, Camera camera)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(camera);
            NativeMethods.TransactionApi_DeclareCamera(
                handle,
                cameraName,
                camera.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        /// <summary>
        /// Passes the new width and height for the named camera straight to native code.
        /// </summary>
        public void Reshape(string cameraName, int width, int height)
        {
            NativeMethods.TransactionApi_Reshape(
                handle,
                cameraName,
                width,
                height);
        }

        /// <summary>
        /// Toon settings go through IrayApi, not through this transaction's handle.
        /// </summary>
        public void UpdateToon(bool enabled, RenderLayers baseCanvas, Color3F edgeColor, float detailLevel)
        {
            api.UpdateToon(enabled, baseCanvas, edgeColor, detailLevel);
        }

        public void UpdateToonBaseCanvas(RenderLayers baseCanvas)
        {
            api.UpdateToonBaseCanvas(baseCanvas);
        }

        public void UpdateToonEdgeColor(Color3F edgeColor)
        {
            api.UpdateToonEdgeColor(edgeColor);
        }

        public void UpdateToonDetailLevel(float detailLevel)
        {
            api.UpdateToonDetailLevel(detailLevel);
        }

        /// <summary>
        /// Stereo is also set on IrayApi rather than through the handle.
        /// </summary>
        public void UpdateStereo(bool on)
        {
            api.UpdateStereo(on);
        }

        /// <summary>
        /// Same inputs as ModifyCameraWindow but a different native entry point; both build and
        /// free an attribute set from the camera.
        /// </summary>
        public void ModifyCamera(string cameraName, Camera camera)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(camera);
            NativeMethods.TransactionApi_ModifyCamera(
                handle,
                cameraName,
                camera.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        public void ModifyCameraWindow(string cameraName, Camera camera)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(camera);
            NativeMethods.TransactionApi_ModifyCameraWindow(
                handle,
                cameraName,
                camera.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }
            
        public void SetBackplateFunction(string cameraName, string backplateFn)
        {
            NativeMethods.TransactionApi_SetBackplateFunction(
                handle,
                cameraName,
                backplateFn);
        }

        /// <summary>
        /// Color components are passed as four separate floats, in r, g, b, a order.
        /// </summary>
        public void SetBackplateColor(string cameraName, float r, float g, float b, float a)
        {
            NativeMethods.TransactionApi_SetBackplateColor(
                handle,
                cameraName,
                r,
                g,
                b,
                a);
        }

        public void DeclareInstance(string instanceName, Instance instance)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(instance);
            NativeMethods.TransactionApi_DeclareInstance(
                handle,
                instanceName,
                instance.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        /// <summary>
        /// Modify variants take the same struct and attribute set as their Declare counterparts and
        /// differ only in the native entry point.
        /// </summary>
        public void ModifyInstance(string instanceName, Instance instance)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(instance);
            NativeMethods.TransactionApi_ModifyInstance(
                handle,
                instanceName,
                instance.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        /// <summary>
        /// Sends only the transform struct, with no attribute set.
        /// </summary>
        public void SetInstanceTransform(string instanceName, InstanceTransform instanceTransform)
        {
            NativeMethods.TransactionApi_SetInstanceTransform(
                handle,
                instanceName,
                instanceTransform.ToStruct());
        }

        /// <summary>
        /// The profile file path is handed to native code as given; it is not read here.
        /// </summary>
        public void CreateLightProfile(string lightProfileName, string lightShaderName, string profileFilepath)
        {
            NativeMethods.TransactionApi_CreateLightProfile(
                handle,
                lightProfileName,
                lightShaderName,
                profileFilepath);
        }

        public void DeclareOptions(string optionsName, Options options)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(options);
            NativeMethods.TransactionApi_DeclareOptions(
                handle,
                optionsName,
                options.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        public void ModifyOptions(string optionsName, Options options)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(options);
            NativeMethods.TransactionApi_ModifyOptions(
                handle,
                optionsName,
                options.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        public void DeclareDecal(string decalName, Decal decal)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(decal);
            NativeMethods.TransactionApi_DeclareDecal(
                handle,
                decalName,
                decal.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        public void ModifyDecal(string decalName, Decal decal)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(decal);
            NativeMethods.TransactionApi_ModifyDecal(
                handle,
                decalName,
                decal.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        /// <summary>
        /// Links a projector to an instance and to a coordinate transform shader, all by name; no
        /// attribute set is built.
        /// </summary>
        public void DeclareProjector(string projectorName, string instanceName, string coordinateTransformShaderName)
        {
            NativeMethods.TransactionApi_DeclareProjector(
                handle,
                projectorName,
                instanceName,
                coordinateTransformShaderName);

        }

        /// <summary>
        /// Takes an options name, not a camera name, and passes the shutter interval as minTime and
        /// maxTime.
        /// </summary>
        public void SetCameraShutterTime(string optionsName, float minTime, float maxTime)
        {
            NativeMethods.TransactionApi_SetCameraShutterTime(
                handle,
                optionsName,
                minTime,
                maxTime);
        }

        public void DeclareShader(string functionName, Function function)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(function);
            NativeMethods.TransactionApi_DeclareShader(
                handle,
                functionName,
                function.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        public void ModifyShader(string functionName, Function function)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(function);
            NativeMethods.TransactionApi_ModifyShader(
                handle,
                functionName,
                function.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        public void DeclareMaterial(string materialName, Material material)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(material);
            NativeMethods.TransactionApi_DeclareMaterial(
                handle,
                materialName,
                material.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        public void ModifyMaterial(string materialName, Material material)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(material);
            NativeMethods.TransactionApi_ModifyMaterial(
                handle,
                materialName,
                material.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        /// <summary>
        /// Shader graphs use the same attribute set sequence as shaders and materials.
        /// </summary>
        public void DeclareShaderGraph(string graphName, ShaderGraph shaderGraph)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(shaderGraph);
            NativeMethods.TransactionApi_DeclareShaderGraph(
                handle,
                graphName,
                shaderGraph.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        public void ModifyShaderGraph(string graphName, ShaderGraph shaderGraph)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(shaderGraph);
            NativeMethods.TransactionApi_ModifyShaderGraph(
                handle,
                graphName,
                shaderGraph.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        /// <summary>
        /// Allocates a native result block, lets the native distiller fill it for the named
        /// material instance at the given texture size, copies it into mdlDistillerData and frees
        /// the block. Whatever mdlDistillerData held before the call is replaced entirely.
        /// </summary>
        public void ProcessMDLDistiller(string materialInstanceName, int distillerTextureWidth, int distillerTextureHeight, ref MDLDistillerData mdlDistillerData)
        {
            IntPtr mdlDistillerDataPtr = NativeMethods.CreateMDLDistiller();
            NativeMethods.TransactionApi_ProcessMDLDistiller(
                handle,
                materialInstanceName,
                distillerTextureWidth,
                distillerTextureHeight,
                mdlDistillerDataPtr
                );
            // The copy must happen before the block is deleted below.
            mdlDistillerData = System.Runtime.InteropServices.Marshal.PtrToStructure<MDLDistillerData>(mdlDistillerDataPtr);
            NativeMethods.DeleteMDLDistiller(mdlDistillerDataPtr);
        }

        /// <summary>
        /// The flag and, in the next method, the edge length are passed straight to native code for
        /// the named mesh.
        /// </summary>
        public void ModifyTriangleMeshDisplacability(string meshName, bool displacable)
        {
            NativeMethods.TransactionApi_ModifyTriangleMeshDisplacability(handle, meshName, displacable);
        }

        public void ModifyTriangleMeshApprox(string meshName, float maxEdgeLength)
        {
            NativeMethods.TransactionApi_ModifyTriangleMeshApprox(handle, meshName, maxEdgeLength);
        }

        /// <summary>
        /// Reads a mesh file and declares it in this transaction under meshName. Faces listed in
        /// the file come first, followed by faces built from the strip, if any; vertices and
        /// normals are copied as read. Example: 10 listed faces and a strip that yields 4 more give
        /// 14 faces, with the strip faces at indices 10 to 13.
        /// </summary>
        public void LoadMesh(string meshName, string filename)
        {
            Common.Interfaces.Draw.IMesh mesh = MeshIO.ReadMesh(filename);

            TriangleMesh triangleMesh = new TriangleMesh
            {
                Faces = new System.Collections.Generic.List<Int3>(mesh.Faces)
            };

            if (mesh.HasFacesStrip)
            {
                var facesBuilt = MeshOperator.BuildFacesFromFacesStrip(mesh.FacesStrip);
                triangleMesh.Faces.AddRange(facesBuilt);
            }

            triangleMesh.Vertices = new System.Collections.Generic.List<Float3>(mesh.Vertices);
            triangleMesh.Normals = new System.Collections.Generic.List<Float3>(mesh.Normals);
            // Only the Tex2 coordinates of channel 0 are used; with no channels, UVs stay unset.
            if (mesh.TextureCoordinates.NumberOfChannels > 0)
            {
                triangleMesh.UVs = new System.Collections.Generic.List<Float2>(mesh.TextureCoordinates[0].Tex2);
            }

            // All four boolean attributes are set to true for every loaded mesh.
            triangleMesh.AssignAttribute("shadow", true);
            triangleMesh.AssignAttribute("reflection", true);
            triangleMesh.AssignAttribute("refraction", true);
            triangleMesh.AssignAttribute("finalgather", true);
            // Goes through DeclareTriangleMesh, so the attribute set is built from these
            // attributes.
            DeclareTriangleMesh(meshName, triangleMesh);
        }

        public void DeclareTriangleMesh(string meshName, TriangleMesh triangleMesh)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(triangleMesh);
            NativeMethods.TransactionApi_DeclareTriangleMesh(
                handle, 
                meshName, 
                triangleMesh.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        /// <summary>
        /// Sends the whole mesh struct and its attribute set to the UV entry point.
        /// </summary>
        public void ModifyMeshUVs(string meshName, TriangleMesh mesh)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(mesh);
            NativeMethods.TransactionApi_ModifyMeshUVs(
                handle, 
                meshName, 
                mesh.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        /// <summary>
        /// Removes a mesh by name; Delete below takes any object name.
        /// </summary>
        public void DeleteTriangleMesh(string meshName)
        {
            NativeMethods.TransactionApi_DeleteTriangleMesh(handle, meshName);
        }

        /// <summary>
        /// Lights are declared like meshes: a struct plus a temporary attribute set.
        /// </summary>
        public void DeclareLight(string lightName, Light light)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(light);
            NativeMethods.TransactionApi_DeclareLight(
                handle, 
                lightName, 
                light.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        public void ModifyLight(string lightName, Light light)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(light);
            NativeMethods.TransactionApi_ModifyLight(
                handle, 
                lightName, 
                light.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        /// <summary>
        /// Group membership can change later through GroupInstanceInsert and GroupInstanceDelete,
        /// which take instance names.
        /// </summary>
        public void DeclareGroup(string groupName, Group group)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(group);
            NativeMethods.TransactionApi_DeclareGroup(
                handle, 
                groupName, 
                group.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        public void ModifyGroup(string groupName, Group group)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(group);
            NativeMethods.TransactionApi_ModifyGroup(
                handle, 
                groupName, 
                group.ToStruct(),
                attr);

            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        public void GroupInstanceInsert(string groupName, string instance)
        {
            NativeMethods.TransactionApi_GroupInstanceInsert(handle, groupName, instance);
        }

        public void GroupInstanceDelete(string groupName, string instance)
        {
            NativeMethods.TransactionApi_GroupInstanceDelete(handle, groupName, instance);
        }

        /// <summary>
        /// Scenes are sent as a struct only, with no attribute set.
        /// </summary>
        public void DeclareScene(string sceneName, Scene scene)
        {
            NativeMethods.TransactionApi_DeclareScene(handle, sceneName, scene.ToStruct());
        }

        public void ModifyScene(string sceneName, Scene scene)
        {
            NativeMethods.TransactionApi_ModifyScene(handle, sceneName, scene.ToStruct());
        }

        /// <summary>
        /// Sends only an attribute set for the named target, with no struct; the set is freed right
        /// after the call.
        /// </summary>
        public void ModifyAttributes(string sceneName, AttributeSet attributes)
        {
            IntPtr attr = NativeMethods.CreateUnmanagedAttributeSet(attributes);
            NativeMethods.TransactionApi_ModifyAttributes(handle, sceneName, attr);
            NativeMethods.DeleteUnmanagedAttributeSet(attr);
        }

        /// <summary>
        /// Removes one attribute by name from the named attribute set.
        /// </summary>
        public void DeleteAttribute(string attributeSetName, string attribute)
        {
            NativeMethods.TransactionApi_DeleteAttribute(handle, attributeSetName, attribute);
        }

        /// <summary>
        /// Passes the four names in the order functionName, targetFunction, parameterLinked,
        /// resultParameter; RemoveShaderConnection needs only the target function and the
        /// parameter.
        /// </summary>
        public void CreateShaderConnection(string functionName, string targetFunction, string parameterLinked, string resultParameter)
        {
            NativeMethods.TransactionApi_CreateShaderConnection(handle, functionName, targetFunction, parameterLinked, resultParameter);
        }

        public void RemoveShaderConnection(string targetFunction, string parameterLinked)
        {
            NativeMethods.TransactionApi_RemoveShaderConnection(handle, targetFunction, parameterLinked);
        }

        /// <summary>
        /// Deletes any named object through the generic native delete.
        /// </summary>
        public void Delete(string objectName)
        {
            NativeMethods.TransactionApi_Delete(handle, objectName);
        }

        /// <summary>
        /// Writes the world, with the named camera instance and options, to filename through native
        /// code.
        /// </summary>
        public void ExportToMI(string filename, string worldName, string cameraInstanceName, string optionsName)
        {
            NativeMethods.TransactionApi_ExportToMI(
                handle,
                filename,
                worldName,
                cameraInstanceName,
                optionsName);
        }

        /// <summary>
        /// Touch is called only after the native commit returns, so edits that are never committed
        /// do not touch the IrayApi.
        /// </summary>
        public void Commit()
        {
            NativeMethods.TransactionApi_Commit(handle);
            api.Touch();
        }

        /// <summary>
        /// Cancels the native transaction without calling Touch.
        /// </summary>
        public void Cancel()
        {
            NativeMethods.TransactionApi_Cancel(handle);
        }
    }
}
