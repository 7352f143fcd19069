// A plain stand-in of Unity's post-processing package, written from what
// src/ZENLANOR_2DReflections.cs calls: a layer holds its settings and applies no effect.
namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessResources
    {
    }

    public sealed class TemporalAntialiasing
    {
    }

    public sealed class SubpixelMorphologicalAntialiasing
    {
    }

    public sealed class FastApproximateAntialiasing
    {
    }

    public sealed class Fog
    {
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing
        {
            None,
            FastApproximateAntialiasing,
            SubpixelMorphologicalAntialiasing,
            TemporalAntialiasing
        }

        public Antialiasing antialiasingMode;
        public LayerMask volumeLayer;
        public Transform volumeTrigger;
        public TemporalAntialiasing temporalAntialiasing = new TemporalAntialiasing();
        public SubpixelMorphologicalAntialiasing subpixelMorphologicalAntialiasing = new SubpixelMorphologicalAntialiasing();
        public FastApproximateAntialiasing fastApproximateAntialiasing = new FastApproximateAntialiasing();
        public Fog fog = new Fog();
        public bool stopNaNPropagation = true;
        // Private as in the package; only reflection reads it.
        PostProcessResources m_Resources;

        public void Init(PostProcessResources resources)
        {
            m_Resources = resources;
        }
    }
}
