// A plain stand-in of Unity's scriptable render pipeline hooks, written from what
// src/ZENLANOR_2DReflections.cs calls: Camera.Render raises beginCameraRendering as a pipeline does.
using System;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        internal static void BeginCameraRendering(Camera camera)
        {
            beginCameraRendering?.Invoke(new ScriptableRenderContext(), camera);
        }
    }
}
