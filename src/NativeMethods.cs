/*
 * Binds a managed program to one native rendering library through P/Invoke and converts managed
 * attribute collections into native attribute sets. Most calls work on opaque IntPtr handles that
 * native constructor-style functions return: transaction handles for declaring and changing scene
 * objects, render target handles, render target buffer handles, attribute set handles and
 * distiller handles. These handles are passed back into the matching functions and finally to the
 * matching delete or destructor function. CreateUnmanagedAttributeSet turns each managed attribute
 * into a type tag and a freshly allocated HGlobal buffer, adds both to a new native set, and
 * DeleteUnmanagedAttributeSet releases that set afterwards. The nested structs copy scene data
 * field by field into the layout the native functions read.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Interfaces.Iray;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Daldarix.Common.Interfaces.Raytrace.Data.Customization;

namespace Daldarix.Raytrace.Iray.Adapter
{
    /// <summary>
    /// Holds only static extern bindings, the attribute-set helpers and the interop structs, so
    /// nothing here keeps state between calls. Each native handle is owned by the code that created
    /// it and must be given back to the matching delete or destructor function.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Every DllImport in this class resolves against this one library name. The runtime loads
        /// the library and looks up each entry point the first time that method is called, not when
        /// the class loads. A missing library or misspelled EntryPoint therefore fails only when
        /// that particular method is first invoked, with DllNotFoundException or
        /// EntryPointNotFoundException.
        /// </summary>
        private const string irayDll = "Iray.Engine.dll";

        /// <summary>
        /// Each EntryPoint string names the exported native symbol explicitly, so the managed
        /// method name can change without breaking the binding. The EntryPoint string itself must
        /// stay exactly as exported.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "HelloWorld")]
        public static extern void HelloWorld();

        /// <summary>
        /// The four values go across by value in their native widths: 4-byte int, 4-byte float,
        /// 2-byte short and 8-byte double.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TestPassingPrimitives")]
        public static extern void TestPassingPrimitives(int integer, float floating, short shorty, double doubly);

        /// <summary>
        /// The struct goes by value, so the native function receives a copy and nothing it changes
        /// comes back to the caller.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TestPassingSimpleData")]
        public static extern void TestPassingSimpleData(SimpleDataStruct data);

        /// <summary>
        /// The managed string field is converted to a temporary ANSI char pointer for the call.
        /// Pointer goes across as a raw address, and the nested SimpleDataStruct is laid inline.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TestPassingComplexData")]
        public static extern void TestPassingComplexData(ComplexDataStruct data);

        /// <summary>
        /// Only the count and the raw pointer go across. The memory behind Ints must stay valid and
        /// unmoved until the call returns.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TestPassingStructWithArrayOfInts")]
        public static extern void TestPassingStructWithArrayOfInts(ArrayOfIntsStruct data);

        [DllImport(irayDll, EntryPoint = "TestPassingStructWithArrayOfStrings")]
        public static extern void TestPassingStructWithArrayOfStrings(ArrayOfStringsStruct data);

        /// <summary>
        /// The [In, Out] attributes tell the marshaller to copy element changes made by native code
        /// back into the managed array after the call. Count should not exceed ints.Length, since
        /// the native side receives only the pointer and this number.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TestArrayOfInts", CharSet = CharSet.Ansi)]
        public static extern void TestArrayOfInts([In, Out]int[] ints, int count);

        /// <summary>
        /// Each element is converted to an ANSI char pointer. Because of [Out], the strings the
        /// native side leaves in the array are converted back into managed strings after the call.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TestArrayOfStrings", CharSet = CharSet.Ansi)]
        public static extern void TestArrayOfStrings([In, Out]string[] strings, int count);

        [DllImport(irayDll, EntryPoint = "TestAttributeSet", CharSet = CharSet.Ansi)]
        public static extern void TestAttributeSet(IntPtr attributeSet);

        /// <summary>
        /// Creates an empty native set sized from a count. It is private because callers are
        /// expected to go through CreateUnmanagedAttributeSet, which pairs it with
        /// AttributeSet_AddAttribute.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "CreateAttributeSet", CharSet = CharSet.Ansi)]
        private static extern IntPtr CreateAttributeSet(int count);

        /// <summary>
        /// The value pointer is an HGlobal buffer built by Convert(object), and the type tag tells
        /// the native side how to read those bytes. The enum tag crosses as its underlying integer,
        /// so the numbers in AttributeTypes carry the meaning.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "AttributeSet_AddAttribute", CharSet = CharSet.Ansi)]
        private static extern void AttributeSet_AddAttribute(IntPtr attributeSet, [In]string name, [In]AttributeTypes type, [In]IntPtr value);

        /// <summary>
        /// Private so that callers use DeleteUnmanagedAttributeSet, which skips IntPtr.Zero, the
        /// value returned for an empty set.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "DeleteAttributeSet", CharSet = CharSet.Ansi)]
        private static extern void DeleteAttributeSet(IntPtr attributeSet);

        /// <summary>
        /// This is the release function for handles from CreateMDLDistiller, matching it by name
        /// and shape.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "DeleteMDLDistiller", CharSet = CharSet.Ansi)]
        public static extern void DeleteMDLDistiller(IntPtr mdlDistillerStruct);

        /// <summary>
        /// Returns an opaque handle. The caller keeps it as an IntPtr and passes it into whatever
        /// native functions expect it.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "Api_CreateTransaction")]
        public static extern IntPtr Api_CreateTransaction();

        [DllImport(irayDll, EntryPoint = "Api_InitializeNeuray")]
        public static extern void Api_InitializeNeuray();

        /// <summary>
        /// The struct is copied for the call. Its LPStr fields become temporary ANSI strings that
        /// exist only while the call runs.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "Api_Configure")]
        public static extern void Api_Configure([In]ConfigurationStruct configuration);

        [DllImport(irayDll, EntryPoint = "Api_AddShaderPath")]
        public static extern void Api_AddShaderPath(string shaderSearchPath);

        [DllImport(irayDll, EntryPoint = "Api_AddResourcePath")]
        public static extern void Api_AddResourcePath(string resourceSearchPath);

        /// <summary>
        /// With UnmanagedType.U1 the bool crosses as a single byte (0 or 1) instead of the default
        /// 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "Api_Start")]
        public static extern void Api_Start([MarshalAs(UnmanagedType.U1)]bool blocking);

        [DllImport(irayDll, EntryPoint = "Api_LoadShaders")]
        public static extern void Api_LoadShaders();

        [DllImport(irayDll, EntryPoint = "Api_Shutdown")]
        public static extern void Api_Shutdown();

        /// <summary>
        /// The bool is marshalled as a single byte, as in Api_Start.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "Api_SetAllowLeaks")]
        public static extern void Api_SetAllowLeaks([MarshalAs(UnmanagedType.U1)]bool allowLeaks);

        /// <summary>
        /// Both flags are single bytes, so false/false reaches the native side as two zero bytes.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "Api_ChangeRenderDevice")]
        public static extern void Api_ChangeRenderDevice([MarshalAs(UnmanagedType.U1)]bool enableGpu, [MarshalAs(UnmanagedType.U1)]bool enableCpu);

        /// <summary>
        /// The return type is an interface, so the marshaller wraps the returned native pointer as
        /// a COM-style interface object rather than handing back a raw IntPtr.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "Api_GetClusterManager")]
        public static extern IClusterManager Api_GetClusterManager();

        /// <summary>
        /// Marshalled the same way as Api_GetClusterManager: the native return is wrapped as an
        /// interface object.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "Api_MdlImporter")]
        public static extern IMdlImporter Api_MdlImporter();

        /// <summary>
        /// Returns a 32-bit int, so the native value must fit in that range to arrive unchanged.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "Api_GetPhysicalMemory")]
        public static extern int Api_GetPhysicalMemory();

        [DllImport(irayDll, EntryPoint = "Api_GetCpuProcessourCount")]
        public static extern int Api_GetCpuProcessourCount();

        [DllImport(irayDll, EntryPoint = "Api_GetNumberOfGpus")]
        public static extern int Api_GetNumberOfGpus();

        /// <summary>
        /// The limit crosses as a 4-byte float. Api_GetCpuLoad reads the value back in the same
        /// type.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "Api_SetCpuLoad")]
        public static extern void Api_SetCpuLoad(float limit);

        [DllImport(irayDll, EntryPoint = "Api_GetCpuLoad")]
        public static extern float Api_GetCpuLoad();

        /// <summary>
        /// The renderer name becomes a temporary ANSI string. The enable flag has no MarshalAs, so
        /// it crosses as a 4-byte BOOL, unlike the one-byte flags of Api_Start and
        /// Api_ChangeRenderDevice.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "Api_EnableCpu")]
        public static extern void Api_EnableCpu([MarshalAs(UnmanagedType.LPStr)]string renderer, bool enable);

        /// <summary>
        /// The bool return also uses the default 4-byte BOOL convention: any nonzero 32-bit result
        /// reads as true.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "Api_IsCpuEnabled")]
        public static extern bool Api_IsCpuEnabled([MarshalAs(UnmanagedType.LPStr)]string renderer);

        /// <summary>
        /// The result is unsigned, and it is the same uint index type that the per-GPU functions
        /// below take.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "Api_GetHighestGpuId")]
        public static extern uint Api_GetHighestGpuId();

        /// <summary>
        /// Takes a GPU index plus a renderer name. As with Api_EnableCpu, the flag crosses as a
        /// 4-byte BOOL.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "Api_EnableGpu")]
        public static extern void Api_EnableGpu(uint index, [MarshalAs(UnmanagedType.LPStr)]string renderer, bool enable);

        [DllImport(irayDll, EntryPoint = "Api_IsGpuEnabled")]
        public static extern bool Api_IsGpuEnabled(uint index, [MarshalAs(UnmanagedType.LPStr)]string renderer);

        /// <summary>
        /// The name comes back as a raw native pointer through the out parameter. This declaration
        /// does not convert it to a string or free it, so the caller must read it, for example with
        /// Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "Api_GetGpuName")]
        public static extern void Api_GetGpuName(uint index, out IntPtr name);

        [DllImport(irayDll, EntryPoint = "Api_GetGpuProcessourCount")]
        public static extern int Api_GetGpuProcessourCount(uint index);

        /// <summary>
        /// Returns a 64-bit long, unlike the 32-bit counts around it, so a large memory size is not
        /// truncated by the binding.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "Api_GetGpuMemorySize")]
        public static extern long Api_GetGpuMemorySize(uint index);

        [DllImport(irayDll, EntryPoint = "Api_GetGpuCudaDeviceId")]
        public static extern int Api_GetGpuCudaDeviceId(uint index);

        [DllImport(irayDll, EntryPoint = "Api_GetGpuCudaComputeCapabilityMajor")]
        public static extern int Api_GetGpuCudaComputeCapabilityMajor(uint index);

        [DllImport(irayDll, EntryPoint = "Api_GetGpuCudaComputeCapabilityMinor")]
        public static extern int Api_GetGpuCudaComputeCapabilityMinor(uint index);

        /// <summary>
        /// Wraps three native handles into a new transaction-API handle. The result is what every
        /// TransactionApi_* function below takes first, and it is released with
        /// TransactionApi_Destructor.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_Construct")]
        public static extern IntPtr TransactionApi_Construct(IntPtr transaction, IntPtr importApi, IntPtr neuray);

        [DllImport(irayDll, EntryPoint = "TransactionApi_Destructor")]
        public static extern void TransactionApi_Destructor(IntPtr transactionApi);

        /// <summary>
        /// Commit and Cancel both take the transaction-API handle built by
        /// TransactionApi_Construct, not the raw handle from Api_CreateTransaction.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_Commit")]
        public static extern void TransactionApi_Commit(IntPtr transactionApi);

        [DllImport(irayDll, EntryPoint = "TransactionApi_Cancel")]
        public static extern void TransactionApi_Cancel(IntPtr transactionApi);

        /// <summary>
        /// This is the pattern shared by the declare/modify functions: a name string, a struct
        /// copied by value and an attribute set handle. That handle comes from
        /// CreateUnmanagedAttributeSet and may be IntPtr.Zero when the managed set was empty.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_DeclareImage", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeclareImage(IntPtr transactionApi, string imageName, [In]ImageStruct image, IntPtr attributeSet);

        [DllImport(irayDll, EntryPoint = "TransactionApi_Delete", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_Delete(IntPtr transactionApi, string objectName);

        [DllImport(irayDll, EntryPoint = "TransactionApi_DeclareTexture", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeclareTexture(IntPtr transactionApi, string textureName, [In]TextureStruct texture, IntPtr attributeSet);

        [DllImport(irayDll, EntryPoint = "TransactionApi_DeclareCameraEnvironment", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeclareCameraEnvironment(IntPtr transactionApi, string cameraName, string environmentShader);

        [DllImport(irayDll, EntryPoint = "TransactionApi_SetBackplateFunction", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_SetBackplateFunction(IntPtr transactionApi, string cameraName, string backplateFn);

        /// <summary>
        /// The four colour channels go as separate floats instead of a struct, so their order must
        /// stay r, g, b, a.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_SetBackplateColor", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_SetBackplateColor(IntPtr transactionApi, string cameraName, float r, float g, float b, float a);

        /// <summary>
        /// The camera name is marked LPStr explicitly. With CharSet.Ansi the other string
        /// parameters in this group are also sent as ANSI char pointers.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_DeclareCamera", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeclareCamera(IntPtr transactionApi, [MarshalAs(UnmanagedType.LPStr)]string cameraName, [In]CameraStruct camera, IntPtr attributeSet);

        [DllImport(irayDll, EntryPoint = "TransactionApi_ModifyCamera", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ModifyCamera(IntPtr transactionApi, string cameraName, [In]CameraStruct camera, IntPtr attributeSet);

        /// <summary>
        /// Uses the same CameraStruct as DeclareCamera and ModifyCamera. The managed side sends the
        /// whole struct either way, including the window fields.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_ModifyCameraWindow", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ModifyCameraWindow(IntPtr transactionApi, string cameraName, [In]CameraStruct camera, IntPtr attributeSet);

        [DllImport(irayDll, EntryPoint = "TransactionApi_DeclareInstance", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeclareInstance(IntPtr transactionApi, [MarshalAs(UnmanagedType.LPStr)]string instanceName, [In]InstanceStruct instance, IntPtr attributeSet);

        [DllImport(irayDll, EntryPoint = "TransactionApi_ModifyInstance", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ModifyInstance(IntPtr transactionApi, string instanceName, [In]InstanceStruct instance, IntPtr attributeSet);

        /// <summary>
        /// Sends the twelve transform floats and the SRT pointer in one struct. The memory behind
        /// SrtData must stay valid until the call returns.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_SetInstanceTransform", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_SetInstanceTransform(IntPtr transactionApi, string instanceName, [In]InstanceTransformStruct instanceTransform);

        [DllImport(irayDll, EntryPoint = "TransactionApi_CreateLightProfile", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_CreateLightProfile(IntPtr transactionApi, string lightProfileName, string lightShaderName, string profileFilepath);

        [DllImport(irayDll, EntryPoint = "TransactionApi_DeclareOptions", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeclareOptions(IntPtr transactionApi, string optionsName, [In]OptionsStruct options, IntPtr attributeSet);

        [DllImport(irayDll, EntryPoint = "TransactionApi_ModifyOptions", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ModifyOptions(IntPtr transactionApi, string optionsName, [In]OptionsStruct options, IntPtr attributeSet);

        [DllImport(irayDll, EntryPoint = "TransactionApi_DeclareProjector", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeclareProjector(IntPtr transactionApi, string projectorName, string instanceName, string coordinateTransformShaderName);

        [DllImport(irayDll, EntryPoint = "TransactionApi_ModifyDecal", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ModifyDecal(IntPtr transactionApi, string decalName, [In]DecalStruct decal, IntPtr attributeSet);

        [DllImport(irayDll, EntryPoint = "TransactionApi_DeclareDecal", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeclareDecal(IntPtr transactionApi, string decalName, [In]DecalStruct decal, IntPtr attributeSet);

        /// <summary>
        /// The first string parameter is named optionsName even though the function sets a camera
        /// value. The native side decides which object that name must refer to.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_SetCameraShutterTime", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_SetCameraShutterTime(IntPtr transactionApi, string optionsName, float minTime, float maxTime);

        [DllImport(irayDll, EntryPoint = "TransactionApi_ModifyAttributes", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ModifyAttributes(IntPtr transactionApi, string objectName, IntPtr attributeSet);

        /// <summary>
        /// Here both the set and the attribute are identified by name strings, not by an attribute
        /// set handle.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_DeleteAttribute", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeleteAttribute(IntPtr transactionApi, string attributeSet, string attribute);

        [DllImport(irayDll, EntryPoint = "TransactionApi_DeclareShader", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeclareShader(IntPtr transactionApi, string functionName, [In]FunctionStruct function, IntPtr attributeSet);

        [DllImport(irayDll, EntryPoint = "TransactionApi_ModifyShader", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ModifyShader(IntPtr transactionApi, string functionName, [In]FunctionStruct function, IntPtr attributeSet);

        /// <summary>
        /// All four identifiers are plain ANSI strings. Which parameter of which function gets
        /// linked is set entirely by their order, so arguments must not be swapped.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_CreateShaderConnection", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_CreateShaderConnection(IntPtr transactionApi, string functionName, string targetFunction, string parameterLinked, string resultParameter);

        [DllImport(irayDll, EntryPoint = "TransactionApi_RemoveShaderConnection", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_RemoveShaderConnection(IntPtr transactionApi, string targetFunction, string parameterLinked);

        [DllImport(irayDll, EntryPoint = "TransactionApi_DeclareMaterial", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeclareMaterial(IntPtr transactionApi, string materialName, [In]MaterialStruct material, IntPtr attributeSet);

        [DllImport(irayDll, EntryPoint = "TransactionApi_ModifyMaterial", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ModifyMaterial(IntPtr transactionApi, string materialName, [In]MaterialStruct material, IntPtr attributeSet);

        [DllImport(irayDll, EntryPoint = "TransactionApi_DeclareShaderGraph", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeclareShaderGraph(IntPtr transactionApi, string graphName, [In]ShaderGraphStruct shaderGraph, IntPtr attributeSet);

        [DllImport(irayDll, EntryPoint = "TransactionApi_ModifyShaderGraph", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ModifyShaderGraph(IntPtr transactionApi, string graphName, [In]ShaderGraphStruct shaderGraph, IntPtr attributeSet);

        /// <summary>
        /// The IntPtr goes by value. Native code can fill the memory it points to but cannot make
        /// the caller's variable point somewhere else, so the caller has to supply the target
        /// pointer before the call.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_ProcessMDLDistiller", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ProcessMDLDistiller(IntPtr transactionApi, string shaderGraphName, int distillerTextureWidth, int distillerTextureHeight, [Out]IntPtr mdlDistillationStruct);

        [DllImport(irayDll, EntryPoint = "TransactionApi_DeclareTriangleMesh", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeclareTriangleMesh(IntPtr transactionApi, string meshName, [In]TriangleMeshStruct mesh, IntPtr attributeSet);

        /// <summary>
        /// This reuses TriangleMeshStruct, so the whole struct is sent. Its counts and pointers
        /// must be set consistently even when only some arrays matter to this call.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_ModifyMeshUVs", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ModifyMeshUVs(IntPtr transactionApi, string meshName, [In]TriangleMeshStruct mesh, IntPtr attributeSet);

        [DllImport(irayDll, EntryPoint = "TransactionApi_DeleteTriangleMesh", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeleteTriangleMesh(IntPtr transactionApi, string meshName);

        /// <summary>
        /// The displacable flag has no MarshalAs, so it goes as a 4-byte BOOL.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_ModifyTriangleMeshDisplacability", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ModifyTriangleMeshDisplacability(IntPtr transactionApi, string meshName, bool displacable);

        [DllImport(irayDll, EntryPoint = "TransactionApi_ModifyTriangleMeshApprox", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ModifyTriangleMeshApprox(IntPtr transactionApi, string meshName, float maxEdgeLength);

        [DllImport(irayDll, EntryPoint = "TransactionApi_DeclareLight", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeclareLight(IntPtr transactionApi, string lightName, [In]LightStruct light, IntPtr attributeSet);

        [DllImport(irayDll, EntryPoint = "TransactionApi_ModifyLight", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ModifyLight(IntPtr transactionApi, string lightName, [In]LightStruct light, IntPtr attributeSet);

        /// <summary>
        /// This group follows the same declare/modify pattern. GroupStruct carries its members as a
        /// raw pointer plus a count.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_DeclareGroup", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeclareGroup(IntPtr transactionApi, [MarshalAs(UnmanagedType.LPStr)]string groupName, [In]GroupStruct group, IntPtr attributeSet);

        [DllImport(irayDll, EntryPoint = "TransactionApi_ModifyGroup", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ModifyGroup(IntPtr transactionApi, string groupName, [In]GroupStruct group, IntPtr attributeSet);

        [DllImport(irayDll, EntryPoint = "TransactionApi_GroupInstanceInsert", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_GroupInstanceInsert(IntPtr transactionApi, string groupName, string instanceName);

        [DllImport(irayDll, EntryPoint = "TransactionApi_GroupInstanceDelete", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_GroupInstanceDelete(IntPtr transactionApi, string groupName, string instanceName);

        /// <summary>
        /// The scene functions take no attribute set. SceneStruct names the options, root group and
        /// camera instance as strings.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_DeclareScene", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_DeclareScene(IntPtr transactionApi, string sceneName, [In]SceneStruct sceneData);

        [DllImport(irayDll, EntryPoint = "TransactionApi_ModifyScene", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ModifyScene(IntPtr transactionApi, string sceneName, [In]SceneStruct sceneData);

        /// <summary>
        /// Width and height go as plain ints. The values are not checked on the managed side, so
        /// zero or negative sizes reach native code unchanged.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_Reshape", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_Reshape(IntPtr transactionApi, string cameraName, int width, int height);

        [DllImport(irayDll, EntryPoint = "TransactionApi_ClearProgression", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ClearProgression(IntPtr transactionApi);

        /// <summary>
        /// Every argument is an ANSI string naming an output file or an already declared object.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "TransactionApi_ExportToMI", CharSet = CharSet.Ansi)]
        public static extern void TransactionApi_ExportToMI(IntPtr transactionApi, string filename, string worldName, string cameraInstanceName, string optionsName);

        /// <summary>
        /// Returns a new native render target handle. It is released with RenderTarget_Destructor,
        /// and the HDR constructor below returns the same handle type.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTargetLDR_Constructor", CharSet = CharSet.Ansi)]
        public static extern IntPtr RenderTargetLDR_Constructor();

        [DllImport(irayDll, EntryPoint = "RenderTargetHDR_Constructor", CharSet = CharSet.Ansi)]
        public static extern IntPtr RenderTargetHDR_Constructor();

        [DllImport(irayDll, EntryPoint = "RenderTarget_Destructor", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_Destructor(IntPtr renderTarget);

        /// <summary>
        /// Width and height go as plain ints with no managed-side checks.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTarget_SetSize", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_SetSize(IntPtr renderTarget, int width, int height);

        [DllImport(irayDll, EntryPoint = "RenderTarget_GetWidth", CharSet = CharSet.Ansi)]
        public static extern int RenderTarget_GetWidth(IntPtr renderTarget);

        [DllImport(irayDll, EntryPoint = "RenderTarget_GetHeight", CharSet = CharSet.Ansi)]
        public static extern int RenderTarget_GetHeight(IntPtr renderTarget);

        [DllImport(irayDll, EntryPoint = "RenderTarget_GetDescaledWidth", CharSet = CharSet.Ansi)]
        public static extern int RenderTarget_GetDescaledWidth(IntPtr renderTarget);

        [DllImport(irayDll, EntryPoint = "RenderTarget_GetDescaledHeight", CharSet = CharSet.Ansi)]
        public static extern int RenderTarget_GetDescaledHeight(IntPtr renderTarget);

        /// <summary>
        /// Takes a single int divisor. RenderTarget_GetDescaling reads the same value back.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTarget_SetDescaling", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_SetDescaling(IntPtr renderTarget, int divisor);

        [DllImport(irayDll, EntryPoint = "RenderTarget_GetDescaling", CharSet = CharSet.Ansi)]
        public static extern int RenderTarget_GetDescaling(IntPtr renderTarget);

        /// <summary>
        /// The stereo flag and the bool results nearby use the default 4-byte BOOL convention.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTarget_SetStereo", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_SetStereo(IntPtr renderTarget, bool stereo);

        [DllImport(irayDll, EntryPoint = "RenderTarget_GetStereo", CharSet = CharSet.Ansi)]
        public static extern bool RenderTarget_GetStereo(IntPtr renderTarget);

        [DllImport(irayDll, EntryPoint = "RenderTarget_GetCanvasCount", CharSet = CharSet.Ansi)]
        public static extern int RenderTarget_GetCanvasCount(IntPtr renderTarget);

        /// <summary>
        /// The active canvas name comes back as a raw pointer that the caller must convert. This
        /// binding neither copies nor frees it.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTarget_GetActiveCanvas", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_GetActiveCanvas(IntPtr renderTarget, out IntPtr canvasName);

        [DllImport(irayDll, EntryPoint = "RenderTarget_SetActiveCanvas", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_SetActiveCanvas(IntPtr renderTarget, [MarshalAs(UnmanagedType.LPStr)]string canvasName);

        [DllImport(irayDll, EntryPoint = "RenderTarget_GetActiveCanvasIndex", CharSet = CharSet.Ansi)]
        public static extern int RenderTarget_GetActiveCanvasIndex(IntPtr renderTarget);

        /// <summary>
        /// Canvas indices here are plain ints and go across without bounds checks.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTarget_SetActiveCanvasIndex", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_SetActiveCanvasIndex(IntPtr renderTarget, int canvasIndex);

        /// <summary>
        /// The same out-pointer pattern as RenderTarget_GetActiveCanvas, but the canvas is chosen
        /// by index.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTarget_GetCanvasName", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_GetCanvasName(IntPtr renderTarget, int canvasIndex, out IntPtr canvasName);

        [DllImport(irayDll, EntryPoint = "RenderTarget_SetSingleCanvas", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_SetSingleCanvas(IntPtr renderTarget, [MarshalAs(UnmanagedType.LPStr)]string canvasName);

        /// <summary>
        /// The canvas names travel as a count plus a raw pointer inside ArrayOfStringsStruct. The
        /// caller must build and keep that native string array alive for the call.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTarget_SetMultiCanvases", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_SetMultiCanvases(IntPtr renderTarget, ArrayOfStringsStruct canvasNames);

        [DllImport(irayDll, EntryPoint = "RenderTarget_GetLayerCount", CharSet = CharSet.Ansi)]
        public static extern int RenderTarget_GetLayerCount(IntPtr renderTarget, int canvasIndex);

        [DllImport(irayDll, EntryPoint = "RenderTarget_GetComponentsPerPixel", CharSet = CharSet.Ansi)]
        public static extern int RenderTarget_GetComponentsPerPixel(IntPtr renderTarget, int canvasIndex);

        /// <summary>
        /// Components per pixel times bytes per component gives the bytes per pixel of a canvas.
        /// For example, 4 components of 4 bytes each make 16 bytes per pixel.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTarget_GetBytesPerComponent", CharSet = CharSet.Ansi)]
        public static extern int RenderTarget_GetBytesPerComponent(IntPtr renderTarget, int canvasIndex);

        /// <summary>
        /// The pixel format text comes back as an unconverted native pointer, like the canvas
        /// names.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTarget_GetPixelFormat", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_GetPixelFormat(IntPtr renderTarget, int canvasIndex, out IntPtr pixelFormat);

        [DllImport(irayDll, EntryPoint = "RenderTarget_IsHdr", CharSet = CharSet.Ansi)]
        public static extern bool RenderTarget_IsHdr(IntPtr renderTarget);

        [DllImport(irayDll, EntryPoint = "RenderTarget_GetToonEnabled", CharSet = CharSet.Ansi)]
        public static extern bool RenderTarget_GetToonEnabled(IntPtr renderTarget);

        [DllImport(irayDll, EntryPoint = "RenderTarget_SetToonEnabled", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_SetToonEnabled(IntPtr renderTarget, bool on);

        /// <summary>
        /// The base canvas name comes back as a raw pointer through the out parameter.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTarget_GetToonBaseCanvas", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_GetToonBaseCanvas(IntPtr renderTarget, out IntPtr canvas);

        [DllImport(irayDll, EntryPoint = "RenderTarget_SetToonBaseCanvas", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_SetToonBaseCanvas(IntPtr renderTarget, [MarshalAs(UnmanagedType.LPStr)]string canvas);

        /// <summary>
        /// Each colour channel comes back as a float, as RenderTarget_SetToonEdgeColor sends it.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTarget_GetToonEdgeColor", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_GetToonEdgeColor(IntPtr renderTarget, out float r, out float g, out float b);

        /// <summary>
        /// Float3 goes by value as one struct, while the getter returns three separate floats. Both
        /// should carry the channels in the same order.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTarget_SetToonEdgeColor", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_SetToonEdgeColor(IntPtr renderTarget, Float3 color);

        [DllImport(irayDll, EntryPoint = "RenderTarget_GetToonDetailLevel", CharSet = CharSet.Ansi)]
        public static extern float RenderTarget_GetToonDetailLevel(IntPtr renderTarget);

        [DllImport(irayDll, EntryPoint = "RenderTarget_SetToonDetailLevel", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_SetToonDetailLevel(IntPtr renderTarget, float level);

        /// <summary>
        /// This sets all four toon settings in one native call instead of the four separate setters
        /// above.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTarget_UpdateToon", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_UpdateToon(IntPtr renderTarget, bool on, [MarshalAs(UnmanagedType.LPStr)]string canvas, Float3 color, float level);

        /// <summary>
        /// Returns a raw pointer to the pixel data of one canvas layer. Its size follows from
        /// width, height and the per-pixel byte counts above, and this binding does not copy it.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTarget_GetData", CharSet = CharSet.Ansi)]
        public static extern IntPtr RenderTarget_GetData(IntPtr renderTarget, int canvasIndex, int layerIndex);

        [DllImport(irayDll, EntryPoint = "RenderTarget_DisposeTarget", CharSet = CharSet.Ansi)]
        public static extern void RenderTarget_DisposeTarget(IntPtr renderTarget);

        /// <summary>
        /// Creates a separate native buffer handle. It is filled from a render target with
        /// RenderTargetBuffer_StoreFromRenderTarget and released with
        /// RenderTargetBuffer_Destructor.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTargetBuffer_Constructor", CharSet = CharSet.Ansi)]
        public static extern IntPtr RenderTargetBuffer_Constructor();

        [DllImport(irayDll, EntryPoint = "RenderTargetBuffer_Destructor", CharSet = CharSet.Ansi)]
        public static extern void RenderTargetBuffer_Destructor(IntPtr renderTargetBuffer);

        [DllImport(irayDll, EntryPoint = "RenderTargetBuffer_GetWidth", CharSet = CharSet.Ansi)]
        public static extern int RenderTargetBuffer_GetWidth(IntPtr renderTargetBuffer);

        [DllImport(irayDll, EntryPoint = "RenderTargetBuffer_GetHeight", CharSet = CharSet.Ansi)]
        public static extern int RenderTargetBuffer_GetHeight(IntPtr renderTargetBuffer);

        [DllImport(irayDll, EntryPoint = "RenderTargetBuffer_GetCanvasCount", CharSet = CharSet.Ansi)]
        public static extern int RenderTargetBuffer_GetCanvasCount(IntPtr renderTargetBuffer);

        [DllImport(irayDll, EntryPoint = "RenderTargetBuffer_GetLayerCount", CharSet = CharSet.Ansi)]
        public static extern int RenderTargetBuffer_GetLayerCount(IntPtr renderTargetBuffer, int canvasIndex);

        /// <summary>
        /// Like RenderTarget_GetData, but reads from the stored buffer, not from the live render
        /// target.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTargetBuffer_GetData", CharSet = CharSet.Ansi)]
        public static extern IntPtr RenderTargetBuffer_GetData(IntPtr renderTargetBuffer, int canvasIndex, int layerIndex);

        [DllImport(irayDll, EntryPoint = "RenderTargetBuffer_IsHdr", CharSet = CharSet.Ansi)]
        public static extern bool RenderTargetBuffer_IsHdr(IntPtr renderTargetBuffer);

        [DllImport(irayDll, EntryPoint = "RenderTargetBuffer_GetComponentsPerPixel", CharSet = CharSet.Ansi)]
        public static extern int RenderTargetBuffer_GetComponentsPerPixel(IntPtr renderTargetBuffer, int canvasIndex);

        [DllImport(irayDll, EntryPoint = "RenderTargetBuffer_GetBytesPerComponent", CharSet = CharSet.Ansi)]
        public static extern int RenderTargetBuffer_GetBytesPerComponent(IntPtr renderTargetBuffer, int canvasIndex);

        [DllImport(irayDll, EntryPoint = "RenderTargetBuffer_GetPixelFormat", CharSet = CharSet.Ansi)]
        public static extern void RenderTargetBuffer_GetPixelFormat(IntPtr renderTargetBuffer, int canvasIndex, out IntPtr pixelFormat);

        /// <summary>
        /// The buffer handle comes first and the render target second. Swapping them would pass
        /// handles of the wrong kind.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "RenderTargetBuffer_StoreFromRenderTarget", CharSet = CharSet.Ansi)]
        public static extern void RenderTargetBuffer_StoreFromRenderTarget(IntPtr renderTargetBuffer, IntPtr renderTarget);

        /// <summary>
        /// With [return: MarshalAs(U1)] the native result is read as one byte, unlike the 4-byte
        /// default used for RenderTarget_IsHdr.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "CudaCheck_IsValid", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool CudaCheck_IsValid();

        /// <summary>
        /// Returns the version as a single int, with no decoding on this side.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "CudaCheck_GetDriverVersion", CharSet = CharSet.Ansi)]
        public static extern int CudaCheck_GetDriverVersion();

        [DllImport(irayDll, EntryPoint = "CudaCheck_GetRuntimeVersion", CharSet = CharSet.Ansi)]
        public static extern int CudaCheck_GetRuntimeVersion();

        [DllImport(irayDll, EntryPoint = "CudaCheck_GetDeviceCount", CharSet = CharSet.Ansi)]
        public static extern int CudaCheck_GetDeviceCount();

        [DllImport(irayDll, EntryPoint = "CudaCheck_GetComputeCapabilityMajorVersion", CharSet = CharSet.Ansi)]
        public static extern int CudaCheck_GetComputeCapabilityMajorVersion(int device);

        /// <summary>
        /// The entry point has no "Get" in its name, unlike the major-version call. The EntryPoint
        /// string must match the export exactly as written.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "CudaCheck_ComputeCapabilityMinorVersion", CharSet = CharSet.Ansi)]
        public static extern int CudaCheck_ComputeCapabilityMinorVersion(int device);

        /// <summary>
        /// The device name comes back as a raw native pointer that the caller must convert.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "CudaCheck_GetDeviceName", CharSet = CharSet.Ansi)]
        public static extern void CudaCheck_GetDeviceName(int device, out IntPtr name);

        /// <summary>
        /// The native result is read as a 4-byte integer and cast to NvAPI_Status, so a value with
        /// no named member still arrives as that number.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "GpuInfo_Initialize", CharSet = CharSet.Ansi)]
        [return:MarshalAs(UnmanagedType.I4)]
        public static extern NvAPI_Status GpuInfo_Initialize();

        [DllImport(irayDll, EntryPoint = "GpuInfo_SLIEnabled", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GpuInfo_SLIEnabled();

        /// <summary>
        /// The return is read as an unsigned 8-byte value into a signed long. Values above
        /// long.MaxValue would show up as negative numbers.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "GpuInfo_DrvVersion", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U8)]
        public static extern long GpuInfo_DrvVersion();

        /// <summary>
        /// Returns an opaque distiller handle that DeleteMDLDistiller releases.
        /// </summary>
        [DllImport(irayDll, EntryPoint = "CreateMDLDistiller", CharSet = CharSet.Ansi)]
        public static extern IntPtr CreateMDLDistiller();

        /// <summary>
        /// Builds a native set sized to the attribute count and then adds each entry.
        /// AttributeSet_AddAttribute gets the key, a type tag from Convert(Type) and a new HGlobal
        /// buffer from Convert(object). Pair the result with DeleteUnmanagedAttributeSet, which
        /// ignores the IntPtr.Zero returned for an empty set.
        /// </summary>
        public static IntPtr CreateUnmanagedAttributeSet(AttributeSet attributeSet)
        {
            // For an empty set no native object is created, so the declare/modify functions
            // receive IntPtr.Zero instead of a handle to an empty set.
            if (attributeSet.Attributes.Count == 0)
                return IntPtr.Zero;
            var unmanaged = CreateAttributeSet(attributeSet.Attributes.Count);
            // Entries are added in the dictionary's key enumeration order.
            foreach(var key in attributeSet.Attributes.Keys)
            {
                // GetType is called on each Value before Convert(object) can check for null, so
                // every attribute value must be non-null here. Every value's runtime type must
                // also be one that both Convert overloads handle.
                AttributeSet_AddAttribute(unmanaged, key, Convert(attributeSet.Attributes[key].Value.GetType()), Convert(attributeSet.Attributes[key].Value));
            }
            return unmanaged;
        }

        /// <summary>
        /// Frees a handle returned by CreateUnmanagedAttributeSet. It returns early on IntPtr.Zero,
        /// so it can be called for empty sets too.
        /// </summary>
        public static void DeleteUnmanagedAttributeSet(IntPtr attributeSet)
        {
            if (attributeSet == IntPtr.Zero)
                return;
            DeleteAttributeSet(attributeSet);
        }

        /// <summary>
        /// Maps a runtime type to the native tag by exact type equality. A subclass or any unlisted
        /// type throws NotImplementedException, so this list must match the cases in
        /// Convert(object).
        /// </summary>
        private static AttributeTypes Convert(Type type)
        {
            if (type == typeof(float))
                return AttributeTypes.Float32;
            if (type == typeof(double))
                return AttributeTypes.Float64;
            if (type == typeof(int))
                return AttributeTypes.SInt32;
            if (type == typeof(uint))
                return AttributeTypes.UInt32;
            if (type == typeof(bool))
                return AttributeTypes.Boolean;
            // Color3 and Color3F share one tag because Convert(object) turns a Color3 into three
            // floats first. Color4 and Color4F below are handled the same way.
            if (type == typeof(Color3F) || type == typeof(Color3))
                return AttributeTypes.Color3F;
            if (type == typeof(Color4F) || type == typeof(Color4))
                return AttributeTypes.Color4F;
            if (type == typeof(Float2))
                return AttributeTypes.Vector2;
            if (type == typeof(Float3))
                return AttributeTypes.Vector3;
            if (type == typeof(Float4))
                return AttributeTypes.Vector4;
            if (type == typeof(string))
                return AttributeTypes.String;
            if (type == typeof(Ref))
                return AttributeTypes.Ref;
            if (type == typeof(Matrix44))
                return AttributeTypes.Matrix44;
            if (type == typeof(string[]))
                return AttributeTypes.StringArray;
            // MdlEnum is tagged as UInt32 because Convert(object) writes its current value in
            // exactly the same four bytes as a uint.
            if (type == typeof(MdlEnum))
                return AttributeTypes.UInt32;
            throw new NotImplementedException();
        }

        /// <summary>
        /// Copies one value into newly allocated unmanaged memory and returns that pointer. The
        /// byte size is fixed per type: 4 for float, int and uint, 8 for double and Float2, 12 for
        /// three-float types, 16 for four-float types, 64 for Matrix44 and 1 for bool. Strings use
        /// null-terminated ANSI. Each buffer comes from the HGlobal allocator, so whatever releases
        /// it must use the matching free.
        /// </summary>
        private static IntPtr Convert(Object value)
        {
            // A null value gives IntPtr.Zero, the same result as a Ref whose Reference is null.
            // The native side therefore cannot tell the two cases apart.
            if (value == null)
                return IntPtr.Zero;
            var type = value.GetType();
            if (type == typeof(float))
            {
                var val = (float)value;
                var data = new float[] { val };
                // The size in bytes is 4 × element count. One float needs 4 bytes, and
                // Marshal.Copy copies a single element.
                var buffer = Marshal.AllocHGlobal(4);
                Marshal.Copy(data, 0, buffer, 1);
                return buffer;
            }
            if (type == typeof(double))
            {
                var val = (double)value;
                var data = new double[] { val };
                // A double takes 8 bytes, twice the size of the float buffer above.
                var buffer = Marshal.AllocHGlobal(8);
                Marshal.Copy(data, 0, buffer, 1);
                return buffer;
            }
            if (type == typeof(int))
            {
                var val = (int)value;
                var data = new int[] { val };
                var buffer = Marshal.AllocHGlobal(4);
                Marshal.Copy(data, 0, buffer, 1);
                return buffer;
            }
            if (type == typeof(uint))
            {
                var val = (uint)value;
                // The uint is split into bytes lowest first, so the layout is little-endian
                // whatever the host's byte order. For example, 0x12345678 is stored as 78, 56, 34,
                // 12.
                var data = new byte[] { (byte)(val & 0xFF), (byte)((val & 0xff00) >> 8), (byte)((val & 0xff0000) >> 16), (byte)((val & 0xff000000) >> 24) };
                var buffer = Marshal.AllocHGlobal(4);
                Marshal.Copy(data, 0, buffer, 4);
                return buffer;
            }
            if (type == typeof(bool))
            {
                var val = (bool)value;
                // A bool becomes exactly one byte, 1 for true and 0 for false, not a 4-byte BOOL.
                var data = new byte[] { val ? (byte)1 : (byte)0 };
                var buffer = Marshal.AllocHGlobal(1);
                Marshal.Copy(data, 0, buffer, 1);
                return buffer;
            }
            if (type == typeof(Color3F))
            {
                var val = (Color3F)value;
                var data = new float[] { val.R, val.G, val.B };
                var buffer = Marshal.AllocHGlobal(12);
                Marshal.Copy(data, 0, buffer, 3);
                return buffer;
            }
            if (type == typeof(Color3))
            {
                // A Color3 is first turned into a Color3F through ToColor3F, then written exactly
                // like a Color3F as three floats in R, G, B order.
                var val = ((Color3)value).ToColor3F();
                var data = new float[] { val.R, val.G, val.B };
                var buffer = Marshal.AllocHGlobal(12);
                Marshal.Copy(data, 0, buffer, 3);
                return buffer;
            }
            if (type == typeof(Color4F))
            {
                var val = (Color4F)value;
                var data = new float[] { val.R, val.G, val.B, val.A };
                var buffer = Marshal.AllocHGlobal(16);
                Marshal.Copy(data, 0, buffer, 4);
                return buffer;
            }
            if (type == typeof(Color4))
            {
                // A Color4 is turned into Color4F and written as four floats R, G, B, A, the same
                // 16-byte layout as the Color4F case.
                var val = ((Color4)value).ToColor4F();
                var data = new float[] { val.R, val.G, val.B, val.A };
                var buffer = Marshal.AllocHGlobal(16);
                Marshal.Copy(data, 0, buffer, 4);
                return buffer;
            }
            if (type == typeof(Float2))
            {
                var val = (Float2)value;
                // Components are written in X, Y order, so a Float2 of (1, 2) becomes the 8 bytes
                // of floats 1.0 then 2.0.
                var data = new float[] { val.X, val.Y };
                var buffer = Marshal.AllocHGlobal(8);
                Marshal.Copy(data, 0, buffer, 2);
                return buffer;
            }
            if (type == typeof(Float3))
            {
                var val = (Float3)value;
                // Components go in X, Y, Z order. A Float3 of (1, 2, 3) fills 12 bytes with floats
                // 1.0, 2.0 and 3.0.
                var data = new float[] { val.X, val.Y, val.Z };
                var buffer = Marshal.AllocHGlobal(12);
                Marshal.Copy(data, 0, buffer, 3);
                return buffer;
            }
            if (type == typeof(Float4))
            {
                var val = (Float4)value;
                var data = new float[] { val.X, val.Y, val.Z, val.W };
                var buffer = Marshal.AllocHGlobal(16);
                Marshal.Copy(data, 0, buffer, 4);
                return buffer;
            }
            if (type == typeof(Matrix44))
            {
                var val = (Matrix44)value;
                // The matrix is flattened row by row: a, then b, c and d, each in x, y, z, w
                // order. The native side receives 16 floats in that sequence.
                var data = new float[] { val.a.x, val.a.y, val.a.z, val.a.w, val.b.x, val.b.y, val.b.z, val.b.w, val.c.x, val.c.y, val.c.z, val.c.w, val.d.x, val.d.y, val.d.z, val.d.w };
                var buffer = Marshal.AllocHGlobal(64);
                Marshal.Copy(data, 0, buffer, 16);
                return buffer;
            }
            if (type == typeof(string))
            {
                var val = (string)value;
                // StringToHGlobalAnsi allocates a null-terminated ANSI copy of the string.
                // Characters with no ANSI mapping are replaced during the conversion.
                return Marshal.StringToHGlobalAnsi(val);
            }
            if (type == typeof(string[]))
            {
                var val = (string[])value;
                // The array is sent as one string with "\n" between the elements. For example,
                // {"a", "b"} becomes "a\nb", and an empty array becomes an empty string.
                return Marshal.StringToHGlobalAnsi(String.Join("\n", val));
            }
            if (type == typeof(MdlEnum))
            {
                // The current value is cast to uint and then laid out in the same little-endian
                // bytes as the uint case.
                var val = (uint)((MdlEnum)value).CurVal;
                var data = new byte[] { (byte)(val & 0xFF), (byte)((val & 0xff00) >> 8), (byte)((val & 0xff0000) >> 16), (byte)((val & 0xff000000) >> 24) };
                var buffer = Marshal.AllocHGlobal(4);
                Marshal.Copy(data, 0, buffer, 4);
                return buffer;
            }
            if (type == typeof(Ref))
            {
                var val = (Ref)value;
                // Only the Reference text is sent, as an ANSI string. A Ref with no Reference
                // gives IntPtr.Zero and allocates nothing.
                if (val.Reference != null)
                {
                    return Marshal.StringToHGlobalAnsi(val.Reference);
                }
                return IntPtr.Zero;
            }
            // This is reached by any type not listed above. Convert(Type) throws for unknown types
            // first, so both lists must be kept in step.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Flags for importing a dll
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        [Flags]
        public enum LoadLibraryExFlags : uint
        {
            /// <summary>
            /// If this value is used, and the executable module is a DLL, the system does not call DllMain for process and thread 
            /// initialization and termination. Also, the system does not load additional executable modules that are referenced 
            /// by the specified module. 
            /// </summary>
            DontResolveDllReferences = 0x00000001,

            /// <summary>
            /// If this value is used, the system maps the file into the calling process's virtual address space as if it were a data 
            /// file. Nothing is done to execute or prepare to execute the mapped file. Therefore, you cannot call functions like 
            /// GetModuleFileName, GetModuleHandle or GetProcAddress with this DLL. Using this value causes writes to read-only memory 
            /// to raise an access violation. Use this flag when you want to load a DLL only to extract messages or resources from it.
            /// LOAD_LIBRARY_AS_DATAFILE_EXCLUSIVE can be used with this value.
            /// </summary>
            LoadLibraryAsDatafile = 0x00000002,

            /// <summary>
            /// If this value is used, the system does not check AppLocker rules or apply Software Restriction Policies for the DLL.
            /// This action applies only to the DLL being loaded and not to its dependencies.This value is recommended for use in 
            /// setup programs and to execute all DLLs in a secure folder.
            /// </summary>
            LoadIgnoreCodeAuthzLevel = 0x00000010
        }

        /// <summary>
        /// Unmanaged referece to an array of integers
        /// </summary>
        public struct ArrayOfIntsStruct
        {
            /// <summary>
            /// Count gives the number of ints behind Ints. Nothing on the managed side checks that
            /// the two match.
            /// </summary>
            public Int32 Count;
            public IntPtr Ints;
        }

        /// <summary>
        /// Unmanaged reference to an array of strings
        /// </summary>
        public struct ArrayOfStringsStruct
        {
            /// <summary>
            /// Count gives the number of string pointers behind Strings. The caller owns that
            /// native array and every string in it.
            /// </summary>
            public Int32 Count;
            public IntPtr Strings;
        }

        /// <summary>
        /// Base simple structure for data
        /// </summary>
        public struct SimpleDataStruct
        {
            /// <summary>
            /// A single 4-byte integer, used inline inside ComplexDataStruct.
            /// </summary>
            public Int32 Number;
        }


        /// <summary>
        /// Unmanaged reference to some complex data
        /// </summary>
        public struct ComplexDataStruct
        {
            /// <summary>
            /// Without StructLayout the struct uses sequential layout. Fields are marshalled in
            /// declaration order, so reordering them changes what native code reads.
            /// </summary>
            public Int32 Number;

            /// <summary>
            /// Marshalled as a temporary ANSI char pointer for the length of the call.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public String Message;

            /// <summary>
            /// Passed as a raw address. The caller must keep whatever it points to valid during the
            /// call.
            /// </summary>
            public IntPtr Pointer;

            /// <summary>
            /// Embedded inline, not through a pointer, so its Number follows Pointer directly in
            /// the native layout.
            /// </summary>
            public SimpleDataStruct simpleData;

            /// <summary>
            /// One byte instead of the default 4-byte BOOL, which changes both the size and the
            /// trailing padding of the struct.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public Boolean Boolean;
        }

        /// <summary>
        /// Field order here fixes the native layout. Orthographic is a single byte, so padding
        /// appears before the following Double.
        /// </summary>
        public struct CameraStruct
        {
            /// <summary>
            /// U1 makes this flag one byte. The two backplate flags at the end are one byte each as
            /// well.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public Boolean Orthographic;
            public Double FocalLength;
            public Double Aperture;
            public Double ClipMin;
            public Double ClipMax;
            public Double OffsetX;
            public Double OffsetY;
            /// <summary>
            /// The resolution and window bounds are Int32, while the optical values around them are
            /// Double.
            /// </summary>
            public Int32 ResolutionX;
            public Int32 ResolutionY;
            public Double Aspect;
            /// <summary>
            /// The window bounds go as four separate ints in the order XL, XH, YL, YH.
            /// </summary>
            public Int32 WindowXL;
            public Int32 WindowXH;
            public Int32 WindowYL;
            public Int32 WindowYH;
            public Int32 Frame;
            /// <summary>
            /// Frame is an integer frame number, while FrameTime is a double.
            /// </summary>
            public Double FrameTime;
            [MarshalAs(UnmanagedType.U1)]
            public Boolean BackplateLensEffectsEnabled;
            [MarshalAs(UnmanagedType.U1)]
            public Boolean BackplateTonemappingEnabled;
        }

        /// <summary>
        /// Enabled has no MarshalAs attribute, so inside a struct it is marshalled as a 4-byte
        /// BOOL.
        /// </summary>
        public struct ConfigGpuDeviceStruct
        {
            public UInt32 GpuId;
            public Boolean Enabled;
        }

        /// <summary>
        /// The strings are copied to temporary ANSI pointers for the Api_Configure call. Fields
        /// left null are sent as null pointers.
        /// </summary>
        public struct ConfigurationStruct
        {
            [MarshalAs(UnmanagedType.U1)]
            public Boolean EnableAdminWebsite;
            public Int32 AdminWebsitePort;
            [MarshalAs(UnmanagedType.LPStr)]
            public String LogFilename;
            [MarshalAs(UnmanagedType.LPStr)]
            public String ShaderPath;
            [MarshalAs(UnmanagedType.LPStr)]
            public String ProxyServer;
            [MarshalAs(UnmanagedType.LPStr)]
            public String ProxyUsername;
            [MarshalAs(UnmanagedType.LPStr)]
            public String ProxyPassword;
            /// <summary>
            /// CpuLoad is a 4-byte Single, the same type Api_SetCpuLoad takes.
            /// </summary>
            public Single CpuLoad;
            [MarshalAs(UnmanagedType.U1)]
            public Boolean CpuEnabled;
            [MarshalAs(UnmanagedType.U1)]
            public Boolean GpuDetectionEnabled;
            /// <summary>
            /// NumGpuDevices and GpuDevices go across as a count and a raw pointer. The memory
            /// behind the pointer must hold that many entries and stay valid during the call.
            /// </summary>
            public Int32 NumGpuDevices;
            public IntPtr GpuDevices;
        }

        /// <summary>
        /// The four bounds are Float3 values embedded inline, so each takes three floats in the
        /// native layout.
        /// </summary>
        public struct DecalStruct
        {
            public Float3 boundsMin;
            public Float3 boundsMax;
            public Float3 uvBoundsMin;
            public Float3 uvBoundsMax;
            public Int32 priority;
            public Int32 textureSpace;
            /// <summary>
            /// The enum crosses as its underlying integer, and projectionReference becomes an ANSI
            /// string pointer.
            /// </summary>
            public Decal.DecalFaceTypes faces;
            [MarshalAs(UnmanagedType.LPStr)]
            public String projectionReference;
        }

        /// <summary>
        /// A single ANSI string containing the function declaration.
        /// </summary>
        public struct FunctionStruct
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public String FunctionDecl;
        }

        /// <summary>
        /// Attached is a raw pointer and NumAttached its element count. The two must describe the
        /// same native array.
        /// </summary>
        public struct GroupStruct
        {
            public IntPtr Attached;
            public Int32 NumAttached;
        }

        /// <summary>
        /// A single ANSI filename string.
        /// </summary>
        public struct ImageFileStruct
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public String Filename;
        }

        /// <summary>
        /// Unmanaged reference to IImage
        /// </summary>
        public struct ImageStruct
        {
            /// <summary>
            /// Three separate pixel pointers with one shared width and height. A pointer that is
            /// not used can be left as IntPtr.Zero.
            /// </summary>
            public IntPtr RGBEColorData;
            public IntPtr LDRColorData;
            public IntPtr HDRColorData;
            public Int32 Width;
            public Int32 Height;
        }

        /// <summary>
        /// The attached item is named by an ANSI string.
        /// </summary>
        public struct InstanceStruct
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public String Attached;
        }

        /// <summary>
        /// Twelve floats stored as four groups of three, A through D, each in X, Y, Z order. They
        /// are followed by SrtCount and the SrtData pointer.
        /// </summary>
        public struct InstanceTransformStruct
        {
            /// <summary>
            /// Field order is the layout, so AX..AZ are the first three floats native code reads.
            /// </summary>
            public Single AX;
            public Single AY;
            public Single AZ;
            public Single BX;
            public Single BY;
            public Single BZ;
            public Single CX;
            public Single CY;
            public Single CZ;
            public Single DX;
            public Single DY;
            public Single DZ;
            /// <summary>
            /// SrtCount describes how much data SrtData points to. The caller owns that memory.
            /// </summary>
            public Int32 SrtCount;
            public IntPtr SrtData;
        }

        /// <summary>
        /// The two enums cross as their underlying integers, followed by three doubles.
        /// </summary>
        public struct LightStruct
        {
            public Light.LightTypes LightType;
            public Light.LightShapes LightShape;
            public Double AreaSize;
            public Double x;
            public Double y;
        }

        /// <summary>
        /// Both group names are ANSI strings, and either may be null.
        /// </summary>
        public struct MaterialStruct
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public String SurfaceGroup;
            [MarshalAs(UnmanagedType.LPStr)]
            public String DisplacementGroup;
        }

        /// <summary>
        /// ClipLight has no MarshalAs, so it is a 4-byte BOOL placed after the six floats.
        /// </summary>
        public struct OptionsSectionPlaneStruct
        {
            public Single NormalX;
            public Single NormalY;
            public Single NormalZ;
            public Single OriginX;
            public Single OriginY;
            public Single OriginZ;
            public Boolean ClipLight;
        }

        /// <summary>
        /// Unmanaged reference for Iray IOptions
        /// </summary>
        public struct OptionsStruct
        {
            /// <summary>
            /// NumSectionPlanes and SectionPlanes form a count and a raw pointer. The pointed-to
            /// memory must stay valid while the call runs.
            /// </summary>
            public Double FilterSize;
            public Int32 NumSectionPlanes;
            public IntPtr SectionPlanes;
        }

        /// <summary>
        /// Three ANSI strings naming already declared objects.
        /// </summary>
        public struct SceneStruct
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public String Options;
            [MarshalAs(UnmanagedType.LPStr)]
            public String RootGroup;
            [MarshalAs(UnmanagedType.LPStr)]
            public String CameraInstance;
        }

        /// <summary>
        /// Both the declaration text and the source file name go as ANSI strings.
        /// </summary>
        public struct ShaderGraphStruct
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public String ShaderGraphDecl;
            [MarshalAs(UnmanagedType.LPStr)]
            public String DeclSourceFile;
        }

        /// <summary>
        /// The image is referenced by an ANSI name string.
        /// </summary>
        public struct TextureStruct
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public String Image;
        }

        /// <summary>
        /// Four count/pointer pairs, one each for vertices, normals, faces and UVs. Each pointer
        /// must be valid for its count, and ModifyMeshUVs receives the whole struct.
        /// </summary>
        public struct TriangleMeshStruct
        {
            /// <summary>
            /// Each count is Int32, which limits the elements in each array to int.MaxValue.
            /// </summary>
            public Int32 NumVertices;
            public IntPtr Vertices;

            public Int32 NumNormals;
            public IntPtr Normals;

            public Int32 NumFaces;
            public IntPtr Faces;

            public Int32 NumUVs;
            public IntPtr UVs;
        }

        /// <summary>
        /// Types of attributes
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        public enum AttributeTypes
        {
            /// <summary>
            /// These integers cross the native boundary unchanged through
            /// AttributeSet_AddAttribute. Renumbering a member changes what the native side
            /// receives.
            /// </summary>
            Float32 = 0,
            Float64 = 1,
            SInt32 = 2,
            UInt32 = 3,
            Boolean = 4,
            Color3F = 5,
            Color4F = 6,
            Vector2 = 7,
            Vector3 = 8,
            Vector4 = 9,
            /// <summary>
            /// String, Ref and StringArray values all arrive as ANSI char pointers. StringArray
            /// text has its elements joined with "\n".
            /// </summary>
            String = 10,
            Ref = 11,
            Matrix44 = 12,
            StringArray = 13,
        }
    }
}
