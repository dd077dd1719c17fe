// The start: does the host application's part. It starts the engine, builds a scene around the
// mesh in the given PLY file, renders it until converged and writes the Beauty canvas as a PPM.
// Usage: dotnet run --project example -- <mesh.ply> <out.ppm> [-noleak | -leak]
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Daldarix.Raytrace.Iray.Adapter.Api;

var files = args.Where(a => !a.StartsWith("-")).ToArray();
if (files.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <mesh.ply> <out.ppm> [-noleak | -leak]");
    return 2;
}
const int width = 160, height = 120;

using IIrayApi api = new IrayApi();
api.Configure(new Configuration
{
    CpuEnabled = true,
    CpuLoad = 1,
    RendererOptions = new() { ["progressive_rendering_max_samples"] = 8 },
});
// Initialize reads -noleak or -leak from this program's command line.
api.Initialize();
api.Start(false);

using (var transaction = api.CreateTransaction())
{
    transaction.DeclareOptions("options", new Options { FilterSize = 1 });
    transaction.DeclareCamera("camera", new Camera { FocalLength = 50, ClipMin = 0.1, ClipMax = 100, ResolutionX = width, ResolutionY = height, Aspect = (double)width / height });
    transaction.SetBackplateColor("camera", 0.1f, 0.3f, 0.6f, 1);
    transaction.DeclareInstance("camera-instance", new Instance { Attached = "camera" });
    transaction.SetInstanceTransform("camera-instance", new InstanceTransform { AX = 1, BY = 1, CZ = 1, DZ = -5 });
    transaction.LoadMesh("mesh", files[0]);
    transaction.DeclareInstance("mesh-instance", new Instance { Attached = "mesh" });
    transaction.DeclareGroup("world", new Group { Attached = new() { "camera-instance", "mesh-instance" } });
    transaction.DeclareScene("scene", new Scene { Options = "options", RootGroup = "world", CameraInstance = "camera-instance" });
    transaction.Commit();
}

using var target = api.CreateRenderTarget(new RenderTargetOptions { Type = RenderTargetType.LDR });
target.SetSize(width, height);
target.SetSingleCanvas(RenderLayers.BEAUTY);
var renderer = api.CreateRenderer("scene", "iray", false);
RenderResult result;
while ((result = renderer.Render(target, false)) == RenderResult.Success)
{
}
Console.WriteLine($"{renderer.Iterations} iterations: {result}");
if (result != RenderResult.Converged)
{
    Console.Error.WriteLine(renderer.LastError?.Message);
    return 1;
}

var rgba = new byte[width * height * 4];
Marshal.Copy(target.GetData(0, 0), rgba, 0, rgba.Length);
using (var ppm = File.Create(files[1]))
{
    ppm.Write(Encoding.ASCII.GetBytes($"P6\n{width} {height}\n255\n"));
    for (int i = 0; i < rgba.Length; i += 4)
        ppm.Write(rgba, i, 3);
}
Console.WriteLine($"wrote {files[1]} ({width}x{height})");
return 0;
