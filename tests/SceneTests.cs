/*
 * Tests for the adapter: each one starts an engine with Engine.Start, changes it through
 * transactions from the returned API, and checks the text that Engine.Export renders. The checks
 * search that text for substrings. Each test uses its own engine, so no state is shared between
 * tests. The tests check that only committed work reaches the engine and that Modify calls replace
 * some fields while keeping others. They also cover the attribute types the adapter maps, loading
 * of mesh files, and the values the MDL distiller fills in.
 */
using System;
using System.Collections.Generic;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Daldarix.Common.Interfaces.Raytrace.Data.Customization;
using Xunit;

namespace Daldarix.Raytrace.Iray.Adapter.Tests
{
    /// <summary>Scenes built in transactions, attributes, mesh files and the MDL distiller.</summary>
    public class SceneTests
    {
        /// <summary>
        /// Runs three transactions. The first declares one element of each kind and removes a few,
        /// the second modifies most of them, and the third is cancelled. The export must reflect
        /// only the first two.
        /// </summary>
        [Fact]
        public void CommittedElementsReachTheEngineAndCancelledOnesDoNot()
        {
            using var api = Engine.Start();
            // The decal and the light are reused in the second transaction after one field is
            // changed, so ModifyDecal and ModifyLight receive the full objects again, not partial
            // updates.
            var decal = new Decal { BoundsMin = new Float3(-1, -2, -3), UvBoundsMax = new Float3(1, 1, 0), TextureSpace = 2, Faces = Decal.DecalFaceTypes.Both, ProjectionReference = "proj" };
            var light = new Light { LightType = Light.LightTypes.Spot, LightShape = Light.LightShapes.Disc, AreaSize = 2, X = 3, Y = 4 };
            int touched = 0;
            // Counts Touched events. The assertion expects exactly two across the two commits and
            // the cancel.
            api.Touched += (sender, e) => touched++;
            using (var t = api.CreateTransaction())
            {
                t.DeclareImage("img", new Image { Width = 2, Height = 3 });
                t.DeclareTexture("tex", new Texture { Image = "img" });
                t.DeclareCamera("cam", new Camera { Orthographic = true, FocalLength = 50, ResolutionX = 64, ResolutionY = 48 });
                // These window values do not last: the ModifyCamera in the second transaction
                // passes a fresh Camera, so the export expects WindowXH 0.
                t.ModifyCameraWindow("cam", new Camera { WindowXH = 31, WindowYH = 23 });
                // The 32 by 24 size is also replaced later, by ResolutionX 16 and ResolutionY 8
                // from the second transaction.
                t.Reshape("cam", 32, 24);
                // The backplate and environment settings are expected to survive the later
                // ModifyCamera and appear at the end of the camera block.
                t.SetBackplateColor("cam", 0.25f, 0.5f, 0.75f, 1);
                t.SetBackplateFunction("cam", "backplate_fn");
                t.DeclareCameraEnvironment("cam", "environment_fn");
                t.DeclareInstance("cam-inst", new Instance { Attached = "cam" });
                // Only AX, BY, CZ and DZ are set, so the exported rows read 1 0 0, 0 1 0, 0 0 1, 0
                // 0 -5, followed by SrtData 7, 8.
                t.SetInstanceTransform("cam-inst", new InstanceTransform { AX = 1, BY = 1, CZ = 1, DZ = -5, SrtData = new() { 7, 8 } });
                // The section plane is expected as 0 1 0 0 2 0 1 and must still be there after
                // ModifyOptions changes FilterSize to 2.
                t.DeclareOptions("opt", new Options { FilterSize = 1.5, SectionPlanes = new() { new SectionPlane { NormalY = 1, OriginY = 2, ClipLight = true } } });
                // The shutter is set on the options element, not the camera, and is exported
                // inside the options block as shutter 0 0.5.
                t.SetCameraShutterTime("opt", 0, 0.5f);
                t.DeclareDecal("decal", decal);
                t.DeclareProjector("proj", "cam-inst", "xform_fn");
                t.DeclareShader("checker", new Function { FunctionDecl = "mdl::base::checker" });
                t.DeclareShader("tint", new Function { FunctionDecl = "mdl::base::tint" });
                t.CreateShaderConnection("checker", "tint", "color", "out");
                // This connection has a null output and is removed on the next line, so only the
                // color connection appears on tint, as checker.out.
                t.CreateShaderConnection("checker", "tint", "scale", null);
                t.RemoveShaderConnection("tint", "scale");
                t.DeclareMaterial("mat", new Material { SurfaceGroup = "tint" });
                t.DeclareShaderGraph("graph", new ShaderGraph { ShaderGraphDecl = "mdl::graph", DeclSourceFile = "graph.mdl" });
                t.DeclareLight("light", light);
                t.CreateLightProfile("profile", "light", "/profiles/a.ies");
                // Face 0 1 2 indexes the three vertices in the order listed.
                t.DeclareTriangleMesh("mesh", new TriangleMesh { Vertices = new() { new(0, 0, 0), new(1, 0, 0), new(0, 1, 0) }, Faces = new() { new(0, 1, 2) } });
                t.ModifyTriangleMeshDisplacability("mesh", true);
                t.ModifyTriangleMeshApprox("mesh", 0.25f);
                t.ModifyMeshUVs("mesh", new TriangleMesh { UVs = new() { new(0, 0), new(1, 0), new(0, 1) } });
                t.DeclareInstance("mesh-inst", new Instance { Attached = "mesh" });
                t.DeclareGroup("world", new Group { Attached = new() { "cam-inst" } });
                t.GroupInstanceInsert("world", "mesh-inst");
                // The light is inserted and then deleted in the same transaction. It comes back
                // only through the ModifyGroup in the second transaction, which the export shows
                // after cam-inst and mesh-inst rather than replacing them.
                t.GroupInstanceInsert("world", "light");
                t.GroupInstanceDelete("world", "light");
                t.DeclareScene("scene", new Scene { Options = "opt", RootGroup = "world", CameraInstance = "cam-inst" });
                // The instance and the mesh below are declared and deleted before the commit. The
                // DoesNotContain check for deleted covers both names.
                t.DeclareInstance("deleted", new Instance { Attached = "cam" });
                t.Delete("deleted");
                t.DeclareTriangleMesh("deleted-mesh", new TriangleMesh());
                t.DeleteTriangleMesh("deleted-mesh");
                t.Commit();
            }
            using (var t = api.CreateTransaction())
            {
                // Because this Camera is fresh, Orthographic goes from true back to false in the
                // export and FocalLength becomes 35.
                t.ModifyCamera("cam", new Camera { FocalLength = 35, ResolutionX = 16, ResolutionY = 8 });
                t.ModifyInstance("mesh-inst", new Instance { Attached = "mesh2" });
                t.ModifyOptions("opt", new Options { FilterSize = 2 });
                decal.Priority = 9;
                t.ModifyDecal("decal", decal);
                t.ModifyShader("checker", new Function { FunctionDecl = "mdl::base::checker2" });
                t.ModifyMaterial("mat", new Material { SurfaceGroup = "checker", DisplacementGroup = "tint" });
                t.ModifyShaderGraph("graph", new ShaderGraph { ShaderGraphDecl = "mdl::graph2" });
                light.AreaSize = 5;
                t.ModifyLight("light", light);
                t.ModifyGroup("world", new Group { Attached = new() { "light" } });
                // opt2 is never declared, yet the scene is expected to export Options opt2 as
                // given.
                t.ModifyScene("scene", new Scene { Options = "opt2", RootGroup = "world", CameraInstance = "cam-inst" });
                t.Commit();
            }
            using (var t = api.CreateTransaction())
            {
                t.DeclareInstance("cancelled", new Instance { Attached = "cam" });
                // Cancel must drop both the new instance and this focal length.
                t.ModifyCamera("cam", new Camera { FocalLength = 1 });
                t.Cancel();
            }

            string export = Engine.Export(api);
            // The export is taken after all three transactions, so it also shows that the cancel
            // left no trace.
            Assert.Equal(2, touched);
            Assert.DoesNotContain("cancelled", export);
            Assert.DoesNotContain("deleted", export);
            // The newline makes this match only a focal length of exactly 1, not 35 or any value
            // that starts with 1.
            Assert.DoesNotContain("FocalLength 1\n", export);
            // Each fragment is matched as a substring, so order is checked only within a fragment.
            // Enum values are written as numbers: Both becomes faces 3, Spot becomes LightType 1
            // and Disc becomes LightShape 2.
            foreach (var expected in new[]
            {
                "image \"img\"\n  RGBEColorData none\n  LDRColorData none\n  HDRColorData none\n  Width 2\n  Height 3\nend image\n",
                "texture \"tex\"\n  Image img\nend texture\n",
                "camera \"cam\"\n  Orthographic false\n  FocalLength 35\n",
                "  ResolutionX 16\n  ResolutionY 8\n",
                "  WindowXH 0\n",
                "  backplate_color 0.25 0.5 0.75 1\n  backplate_function backplate_fn\n  environment environment_fn\nend camera\n",
                "instance \"cam-inst\"\n  Attached cam\n  transform 1 0 0, 0 1 0, 0 0 1, 0 0 -5\n  SrtData 7, 8\nend instance\n",
                "options \"opt\"\n  FilterSize 2\n  SectionPlanes 0 1 0 0 2 0 1\n  shutter 0 0.5\nend options\n",
                "decal \"decal\"\n  boundsMin -1 -2 -3\n  boundsMax 0 0 0\n  uvBoundsMin 0 0 0\n  uvBoundsMax 1 1 0\n  priority 9\n  textureSpace 2\n  faces 3\n  projectionReference proj\nend decal\n",
                "projector \"proj\"\n  instance cam-inst\n  shader xform_fn\nend projector\n",
                "shader \"checker\"\n  FunctionDecl mdl::base::checker2\nend shader\n",
                "shader \"tint\"\n  FunctionDecl mdl::base::tint\n  connection \"color\" checker.out\nend shader\n",
                "material \"mat\"\n  SurfaceGroup checker\n  DisplacementGroup tint\nend material\n",
                "shadergraph \"graph\"\n  ShaderGraphDecl mdl::graph2\n  DeclSourceFile graph.mdl\nend shadergraph\n",
                "light \"light\"\n  LightType 1\n  LightShape 2\n  AreaSize 5\n  x 3\n  y 4\nend light\n",
                "lightprofile \"profile\"\n  shader light\n  filename /profiles/a.ies\nend lightprofile\n",
                "trianglemesh \"mesh\"\n  Vertices 0 0 0, 1 0 0, 0 1 0\n  Faces 0 1 2\n  displaceable true\n  approx_max_edge_length 0.25\n  UVs 0 0, 1 0, 0 1\nend trianglemesh\n",
                "instance \"mesh-inst\"\n  Attached mesh2\nend instance\n",
                "group \"world\"\n  member \"cam-inst\"\n  member \"mesh-inst\"\n  member \"light\"\nend group\n",
                "scene \"scene\"\n  Options opt2\n  RootGroup world\n  CameraInstance cam-inst\nend scene\n",
                "render \"world\" \"camera-instance\" \"options\"\n",
            })
                Assert.Contains(expected, export);
        }

        /// <summary>
        /// Attributes assigned on the instance come first in the export, followed by those merged
        /// in by ModifyAttributes. Both groups keep their assignment order.
        /// </summary>
        [Fact]
        public void AttributesOfEverySupportedTypeArriveWithTheirValues()
        {
            using var api = Engine.Start();
            var instance = new Instance { Attached = "cam" };
            instance.AssignAttribute("f", 0.5f);
            instance.AssignAttribute("d", 2.25);
            instance.AssignAttribute("i", -3);
            // The u suffix makes this a uint, which is exported as uint32 4000000000.
            instance.AssignAttribute("u", 4000000000u);
            instance.AssignAttribute("b", true);
            // This attribute is removed by DeleteAttribute in the transaction, so the expected
            // block has no attribute named deleted.
            instance.AssignAttribute("deleted", false);
            var attributes = new AttributeSet();
            attributes.AssignAttribute("c3f", new Color3F(0.1f, 0.2f, 0.3f));
            // Byte colors are divided by 255 into color3f: 51, 102 and 153 become 0.2, 0.4 and
            // 0.6. Likewise the Color4 values 255, 0, 51 and 102 export as 1 0 0.2 0.4.
            attributes.AssignAttribute("c3", new Color3(51, 102, 153));
            attributes.AssignAttribute("c4f", new Color4F(0.1f, 0.2f, 0.3f, 0.4f));
            attributes.AssignAttribute("c4", new Color4(255, 0, 51, 102));
            attributes.AssignAttribute("v2", new Float2(1, 2));
            attributes.AssignAttribute("v3", new Float3(1, 2, 3));
            attributes.AssignAttribute("v4", new Float4(1, 2, 3, 4));
            attributes.AssignAttribute("s", "text");
            attributes.AssignAttribute("r", new Ref("cam"));
            // A Ref holding null exports as ref null rather than as a quoted name.
            attributes.AssignAttribute("rn", new Ref(null));
            attributes.AssignAttribute("m", new Matrix44 { a = new(1, 2, 3, 4), b = new(5, 6, 7, 8), c = new(9, 10, 11, 12), d = new(13, 14, 15, 16) });
            // Each string array element is quoted separately, so the space in b c stays inside one
            // value.
            attributes.AssignAttribute("sa", new[] { "a", "b c" });
            // An MdlEnum exports as uint32 with its numeric value.
            attributes.AssignAttribute("e", new MdlEnum(7));
            var unsupported = new Instance { Attached = "cam" };
            // long has no mapping. DeclareInstance must throw NotImplementedException and leave
            // nothing named unsupported in the export, while the rest of the transaction still
            // commits.
            unsupported.AssignAttribute("long", 1L);
            using (var t = api.CreateTransaction())
            {
                t.DeclareInstance("inst", instance);
                t.ModifyAttributes("inst", attributes);
                t.DeleteAttribute("inst", "deleted");
                t.DeclareInstance("plain", new Instance { Attached = "cam" });
                Assert.Throws<NotImplementedException>(() => t.DeclareInstance("unsupported", unsupported));
                t.Commit();
            }

            string export = Engine.Export(api);
            Assert.Contains("instance \"inst\"\n  Attached cam\n"
                + "  attribute \"f\" float32 0.5\n  attribute \"d\" float64 2.25\n  attribute \"i\" sint32 -3\n"
                + "  attribute \"u\" uint32 4000000000\n  attribute \"b\" boolean true\n"
                + "  attribute \"c3f\" color3f 0.1 0.2 0.3\n  attribute \"c3\" color3f 0.2 0.4 0.6\n"
                + "  attribute \"c4f\" color4f 0.1 0.2 0.3 0.4\n  attribute \"c4\" color4f 1 0 0.2 0.4\n"
                + "  attribute \"v2\" vector2 1 2\n  attribute \"v3\" vector3 1 2 3\n  attribute \"v4\" vector4 1 2 3 4\n"
                + "  attribute \"s\" string \"text\"\n  attribute \"r\" ref \"cam\"\n  attribute \"rn\" ref null\n"
                + "  attribute \"m\" matrix44 1 2 3 4 5 6 7 8 9 10 11 12 13 14 15 16\n"
                + "  attribute \"sa\" string[] \"a\" \"b c\"\n  attribute \"e\" uint32 7\nend instance\n", export);
            // An instance without attributes exports only its Attached line.
            Assert.Contains("instance \"plain\"\n  Attached cam\nend instance\n", export);
            Assert.DoesNotContain("unsupported", export);
        }

        /// <summary>
        /// Loads PLY files from the data folder beside the test assembly. Whatever geometry is
        /// read, the mesh block is expected to end with shadow, reflection, refraction and
        /// finalgather boolean attributes, all true.
        /// </summary>
        [Theory]
        [InlineData("strip.ply", "  Vertices 0 0 0, 1 0 0, 0 1 0, 1 1 0, 2 0 0, 2 1 0\n  Normals 0 0 1, 0 0 1, 0 0 1, 0 0 1, 0 0 1, 0 0 1\n"
            + "  Faces 0 2 4, 0 1 2, 2 1 3, 3 4 5\n  UVs 0 0, 1 0, 0 1, 1 1, 0.5 0, 0.5 1\n")]
        [InlineData("plain.ply", "  Vertices 0 0 0, 1 0 0, 0 1 0\n  Faces 0 1 2\n")]
        public void LoadedMeshReachesTheEngineWithItsFlags(string file, string expected)
        {
            using var api = Engine.Start();
            using (var t = api.CreateTransaction())
            {
                t.LoadMesh("mesh", System.IO.Path.Combine(AppContext.BaseDirectory, "data", file));
                t.Commit();
            }

            // The strip case expects four triangles, per-vertex normals and UVs. The plain case
            // expects only vertices and one face, so normals and UVs appear only when the file
            // provides them.
            Assert.Contains("trianglemesh \"mesh\"\n" + expected
                + "  attribute \"shadow\" boolean true\n  attribute \"reflection\" boolean true\n"
                + "  attribute \"refraction\" boolean true\n  attribute \"finalgather\" boolean true\nend trianglemesh\n", Engine.Export(api));
        }

        /// <summary>
        /// ProcessMDLDistiller is called on the same transaction after Commit. It copies the
        /// requested width and height into the data and takes ShaderGraphDecl from the named graph.
        /// </summary>
        [Fact]
        public void DistillerReturnsTheTextureSizeAndTheGraphDeclaration()
        {
            using var api = Engine.Start();
            using var t = api.CreateTransaction();
            t.DeclareShaderGraph("graph", new ShaderGraph { ShaderGraphDecl = "mdl::base::wood(0.5)" });
            t.Commit();

            var data = new MDLDistillerData();
            // The data is passed by ref, so the results are read back from the same local.
            t.ProcessMDLDistiller("graph", 256, 128, ref data);
            var unknown = new MDLDistillerData();
            // For a name that was never declared, the width and height are still filled in, but
            // ShaderGraphDecl stays null.
            t.ProcessMDLDistiller("unknown", 64, 32, ref unknown);

            Assert.Equal((256, 128, "mdl::base::wood(0.5)"), (data.TextureWidth, data.TextureHeight, data.ShaderGraphDecl));
            Assert.Equal((64, 32, null), (unknown.TextureWidth, unknown.TextureHeight, unknown.ShaderGraphDecl));
        }
    }
}
