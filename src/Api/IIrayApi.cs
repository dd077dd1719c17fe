/*
 * Declares the renderer API contract for this adapter, adding disposal and a Touched event to
 * IRendererApi.
 */
using System;
using System.Reflection;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Common.Interfaces.Raytrace.Data;

namespace Daldarix.Raytrace.Iray.Adapter.Api
{
    [Obfuscation(Exclude = true)]
    public interface IIrayApi : IRendererApi, IDisposable
    {
        event EventHandler Touched;
    }
}
