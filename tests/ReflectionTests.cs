/*
 * Drives ZENLANOR_2DReflections through the stub engine, as the host would. Each test calls
 * OnEnable, OnDisable, Render or SendMessage, then reads back three things: the surface's property
 * block, the helper cameras found by name, and the cameras a Probe saw. Probes sit on layer 8, so
 * their records show the order in which cameras drew and into which texture. Besides the scene,
 * the gizmo lines and the pool of temporary textures are static, so the constructor resets what it
 * can before every test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

// The engine's scene is shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalvoVio.Tests
{
    // Records where each camera that renders this object stands, what it draws into and its field of view.
    public class Probe : MonoBehaviour
    {
        /// <summary>
        /// Kept in render order. A null target means the camera drew to the screen, as the viewer
        /// does.
        /// </summary>
        public readonly List<(Vector3 position, Texture target, float fieldOfView)> renders = new List<(Vector3, Texture, float)>();

        void OnWillRenderObject()
        {
            // Camera.current is set only while a camera's Render runs, and the stub sends this
            // message only from there.
            renders.Add((Camera.current.transform.position, Camera.current.targetTexture, Camera.current.fieldOfView));
        }
    }

    // Each test starts from an empty scene holding the worked scene of jobs.md, and drives the
    // component as the host does.
    public class ReflectionTests
    {
        readonly Camera viewer;
        readonly Renderer surface;
        readonly ZENLANOR_2DReflections reflections;

        /// <summary>
        /// xUnit makes a new instance for each test, so this runs before every test.
        /// FindObjectsOfTypeAll returns a copied array, so destroying objects removes them from the
        /// scene list without upsetting the loop.
        /// </summary>
        public ReflectionTests()
        {
            foreach (GameObject gameObject in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                UnityEngine.Object.DestroyImmediate(gameObject);
            }
            // A test may change the resolution, and the viewer's aspect and the worked rectangle
            // depend on it.
            Screen.SetResolution(1920, 1080, false);
            Gizmos.drawnLines.Clear();

            viewer = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" }.GetComponent<Camera>();
            viewer.transform.position = new Vector3(0, 0, -10);
            viewer.orthographic = true;
            // Layer 4 is expected to be left out of the helper's culling mask, so the surface does
            // not reflect itself.
            var water = new GameObject("Water", typeof(Renderer), typeof(ZENLANOR_2DReflections)) { layer = 4 };
            water.transform.position = new Vector3(0, -3, 0);
            water.transform.localScale = new Vector3(10, 2, 1);
            surface = water.GetComponent<Renderer>();
            surface.sharedMaterial = new Material(Shader.Find("Surface"));
            // Setting _2DReflectionTex gives the material that property. The editor test shows a
            // material without it counts as not valid.
            surface.sharedMaterial.SetTexture("_2DReflectionTex", Texture2D.blackTexture);
            reflections = water.GetComponent<ZENLANOR_2DReflections>();
            reflections.reflectLayers = -1;
            // Half of the 1920 x 1080 screen gives the 960 x 540 texture asserted below.
            reflections.finalResolution = 0.5f;
        }

        [Fact]
        public void ClassicReflectionIsRenderedFromAboveTheSurfaceIntoTheBlock()
        {
            viewer.clearFlags = CameraClearFlags.Depth;
            reflections.OnEnable();
            viewer.Render();
            Camera helper = Helper();
            // A second render checks that the helper made by the first is reused, not made again.
            viewer.Render();

            Assert.Single(Resources.FindObjectsOfTypeAll<Camera>(), camera => camera.name.StartsWith("CameraZENLANOR2D"));
            Assert.Same(helper, Helper());
            Assert.Equal(HideFlags.HideAndDontSave, helper.gameObject.hideFlags);
            Assert.False(helper.enabled);
            Assert.True(helper.orthographic);
            // The reflection is expected to cull every layer except the surface's layer 4.
            Assert.Equal(~(1 << 4), helper.cullingMask);
            Assert.Equal(CameraClearFlags.SolidColor, helper.clearFlags);
            Assert.True(Near(new Vector3(0, 2, -10), helper.transform.position), helper.transform.position.ToString());
            MaterialPropertyBlock block = Block();
            Texture texture = block.GetTexture("_2DReflectionTex");
            Assert.Same(helper.targetTexture, texture);
            Assert.Equal((960, 540), (texture.width, texture.height));
            AssertWorkedRectangle(block);
            Assert.Equal(Color.white, block.GetColor("_ReflectionTint"));
            Assert.Equal(0, block.GetFloat("_MaskReflection"));
            Assert.Equal(Vector4.zero, block.GetVector("_ProjectionDistortion"));

            // The helper takes the surface's z rotation alone; projection points go only with skewing.
            viewer.transform.rotation = Quaternion.Euler(0, 0, 10);
            surface.transform.rotation = Quaternion.Euler(0, 0, 30);
            reflections.skewedProjection = true;
            reflections.projectionPoints = new Vector4(1, 2, 3, 4);
            viewer.Render();
            // The viewer turns 10 degrees and the surface 30. The helper is expected to show 30
            // about z, the surface's angle alone.
            Assert.True(Near(new Vector3(0, 0, 30), helper.transform.eulerAngles), helper.transform.eulerAngles.ToString());
            Assert.Equal(new Vector4(1, 2, 3, 4), Block().GetVector("_ProjectionDistortion"));

            // A perspective viewer lends the helper its field of view.
            viewer.orthographic = false;
            viewer.fieldOfView = 40;
            viewer.Render();
            Assert.Equal(40, helper.fieldOfView);

            reflections.OnDisable();
            // The helper converts to false once destroyed.
            Assert.False(helper);
        }

        [Fact]
        public void PreviewCamerasAndPipelineSceneViewCamerasAreIgnored()
        {
            // A preview camera rendering alone is expected to make no helper.
            viewer.cameraType = CameraType.Preview;
            reflections.OnEnable();
            viewer.Render();
            Assert.Null(Helper());

            // OnEnable runs again after SRPMode is set. In pipeline mode a scene-view camera is
            // skipped as well.
            reflections.SRPMode = true;
            reflections.OnEnable();
            viewer.cameraType = CameraType.SceneView;
            viewer.Render();
            Assert.Null(Helper());
            reflections.OnDisable();
        }

        [Fact]
        public void AHelperOfAnotherInstanceIsDestroyedAndThatFrameSkipped()
        {
            reflections.OnEnable();
            viewer.Render();
            Camera helper = Helper();
            // After the rename, the helper's name no longer ends in this component's instance ID.
            // The next render destroys it and sets nothing, so the tint stays white although red
            // was asked for. Only the render after that builds a new helper and applies red.
            helper.name = "CameraZENLANOR2D other";
            reflections.reflectionColor = Color.red;
            viewer.Render();
            Assert.False(helper);
            Assert.Equal(Color.white, Block().GetColor("_ReflectionTint"));

            viewer.Render();
            Assert.True(Helper());
            Assert.Equal(Color.red, Block().GetColor("_ReflectionTint"));
        }

        [Fact]
        public void PassiveModeHandsOnTheOutputWithoutRendering()
        {
            // With an output texture given, no helper is made. The block receives this texture and
            // the rectangle as in the worked scene.
            var output = new RenderTexture(512, 256, 24);
            reflections.outputReflection = output;
            reflections.OnEnable();
            viewer.Render();

            Assert.Null(Helper());
            Assert.Same(output, Block().GetTexture("_2DReflectionTex"));
            AssertWorkedRectangle(Block());
        }

        [Fact]
        public void MaskedReflectionsRenderTheMaskFirstAndFlagIt()
        {
            Probe probe = AddProbe(8);
            reflections.maskedReflections = true;
            // The probe's layer 8 is the one the reflection is masked over.
            reflections.reflectOverLayers = 1 << 8;
            viewer.orthographic = false;
            viewer.fieldOfView = 40;
            reflections.OnEnable();
            viewer.Render();

            MaterialPropertyBlock block = Block();
            Texture mask = block.GetTexture("_2DReflectionMask");
            Assert.NotNull(mask);
            // Three renders reach the probe in this order: first the mask, then the reflection,
            // then the viewer itself, whose target is null.
            Assert.Equal(new[] { mask, block.GetTexture("_2DReflectionTex"), null }, probe.renders.Select(render => render.target));
            Assert.Equal(1, block.GetFloat("_MaskReflection"));
            // Both helper renders take the perspective viewer's field of view of 40.
            Assert.All(probe.renders, render => Assert.Equal(40, render.fieldOfView));

            reflections.maskedReflections = false;
            viewer.Render();
            Assert.Equal(0, Block().GetFloat("_MaskReflection"));
        }

        [Fact]
        public void ParallaxLayersAreRenderedOnTheSurfaceAndCombined()
        {
            Probe probe = AddProbe(8);
            // The null entry in parallaxCameras is expected to be passed over. The
            // PostProcessLayer on this camera is expected to lend its fog settings to the helper.
            Camera back = new GameObject("Back", typeof(Camera), typeof(PostProcessLayer)).GetComponent<Camera>();
            back.transform.position = new Vector3(1, 0, -10);
            back.orthographic = true;
            back.orthographicSize = 4;
            back.cullingMask = 1 << 8;
            var combine = new Material(Shader.Find("Combine"));
            reflections.parallaxReflection = true;
            reflections.parallaxCombineShader = combine;
            reflections.parallaxCameras = new[] { viewer, back, null };
            reflections.surfaceOffset = 1;
            reflections.parallaxSurfaceOffset = 0.5f;
            reflections.OnEnable();
            viewer.Render();

            // The layer stands on the surface with its own view size, the main reflection with the viewer's.
            Assert.Contains(probe.renders, render => Near(new Vector3(1, 2, -10), render.position));
            // The main reflection is expected at y 3. The first test, which sets no surfaceOffset,
            // expects 2; here surfaceOffset is 1. The parallax layer above keeps the back camera's
            // x of 1.
            Assert.Contains(probe.renders, render => Near(new Vector3(0, 3, -10), render.position));
            Assert.Equal(1, combine.GetFloat("_KeepBackground"));
            Assert.IsType<RenderTexture>(combine.GetTexture("_Foreground"));
            Assert.Same(back.GetComponent<PostProcessLayer>().fog, Helper().GetComponent<PostProcessLayer>().fog);
            MaterialPropertyBlock block = Block();
            Assert.Equal(1, block.GetFloat("_ParallaxReflection"));
            Assert.IsType<RenderTexture>(block.GetTexture("_ParallaxBackground"));
            Assert.Equal(0.5f, block.GetFloat("_ParallaxSurface"));

            // Accurate parallax: a perspective layer stands parallaxSurfaceOffset above its half
            // view, turned about the surface, and the surface is measured unrotated.
            back.orthographic = false;
            surface.transform.rotation = Quaternion.Euler(0, 0, 90);
            reflections.accurateParallax = true;
            probe.renders.Clear();
            viewer.Render();

            // The back camera stands 10 units in front of the surface, with the default field of
            // view of 60. Its half view there is 10 × tan(30°) ≈ 5.774, and parallaxSurfaceOffset
            // adds 0.5, giving about 6.274. Turned 90 degrees about the surface, that height shows
            // as x ≈ -6.274.
            float height = 10 * MathF.Tan(30 * Mathf.Deg2Rad) + 0.5f;
            Assert.Contains(probe.renders, render => Near(new Vector3(-height, -2, -10), render.position));
            block = Block();
            Assert.Equal(0, block.GetFloat("_ParallaxReflection"));
            Assert.IsType<RenderTexture>(block.GetTexture("_2DReflectionTex"));
            AssertWorkedRectangle(block);
        }

        [Fact]
        public void PipelineModeServesGameCamerasUntilDisabled()
        {
            // Instance IDs start at 1, so ID 0 belongs to no component. The assertion below
            // expects OnEnable in pipeline mode to destroy this stray helper anyway.
            var leftover = new GameObject("CameraZENLANOR2D 0", typeof(Camera));
            viewer.depth = -1;
            // A size of its own, so the temporary pool holds only this test's textures.
            reflections.finalResolution = 0.25f;
            reflections.SRPMode = true;
            reflections.maskedReflections = true;
            reflections.OnEnable();
            Assert.False(leftover);

            viewer.Render();
            Camera helper = Helper();
            Camera mask = Helper("CameraZENLANOR2DMask ");
            Assert.True(helper.enabled);
            Assert.True(mask.enabled);
            // The mask helper is expected 100 below the viewer's depth of -1.
            Assert.Equal(-101, mask.depth);
            AssertWorkedRectangle(Block());

            reflections.maskedReflections = false;
            viewer.Render();
            // Turning masking off disables the mask helper but keeps it.
            Assert.False(mask.enabled);

            reflections.OnDisable();
            Assert.False(helper);
            Assert.False(mask);
            viewer.Render();
            Assert.Null(Helper());

            // Enabled again, it takes a texture of its own, not the one it released and that
            // another caller gets next.
            reflections.OnEnable();
            viewer.Render();
            // A quarter of 1920 x 1080 is 480 x 270. GetTemporary hands back a released texture of
            // the same size and depth before making one.
            Assert.NotSame(RenderTexture.GetTemporary(480, 270, 24), Block().GetTexture("_2DReflectionTex"));
        }

        [Fact]
        public void LocalReflectionFollowsTheTargetWithinTheLimits()
        {
            reflections.localReflection = true;
            reflections.synchSurface = false;
            reflections.horizontalLimits = new Vector2(-5, 5);
            reflections.verticalLimits = new Vector2(-4, -2);
            // With no target set, Update leaves the surface where it was.
            surface.gameObject.SendMessage("Update");
            Assert.Equal(new Vector3(0, -3, 0), surface.transform.position);

            reflections.targetTransform = new GameObject("Target").transform;
            reflections.targetTransform.position = new Vector3(7, 1, 0);
            surface.gameObject.SendMessage("Update");
            // The target's x of 7 is clamped to the horizontal limit of 5. With synchSurface off,
            // y stays at -3.
            Assert.Equal(new Vector3(5, -3, 0), surface.transform.position);

            reflections.synchSurface = true;
            surface.gameObject.SendMessage("Update");
            // With synchSurface on, the target's y of 1 is clamped to the upper vertical limit of
            // -2.
            Assert.Equal(new Vector3(5, -2, 0), surface.transform.position);
        }

        [Fact]
        public void PostEffectsAreSetUpOnTheHelperAndRemovedWhenOff()
        {
            var resources = new PostProcessResources();
            PostProcessLayer viewerLayer = viewer.gameObject.AddComponent<PostProcessLayer>();
            viewerLayer.Init(resources);
            viewerLayer.volumeLayer = 1 << 9;
            viewerLayer.antialiasingMode = PostProcessLayer.Antialiasing.TemporalAntialiasing;
            reflections.OnEnable();
            viewer.Render();

            Camera helper = Helper();
            PostProcessLayer helperLayer = helper.GetComponent<PostProcessLayer>();
            // m_Resources is private, so it is read by reflection. The helper's layer is expected
            // to hold the same resources object as the viewer's.
            Assert.Same(resources, typeof(PostProcessLayer).GetField("m_Resources", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(helperLayer));
            Assert.Equal(1 << 9, (int)helperLayer.volumeLayer);
            Assert.Same(helper.transform, helperLayer.volumeTrigger);
            // Temporal antialiasing on the viewer is expected to become fast approximate
            // antialiasing on the helper. A later render follows the viewer's change to None.
            Assert.Equal(PostProcessLayer.Antialiasing.FastApproximateAntialiasing, helperLayer.antialiasingMode);

            viewerLayer.antialiasingMode = PostProcessLayer.Antialiasing.None;
            viewer.Render();
            Assert.Equal(PostProcessLayer.Antialiasing.None, helperLayer.antialiasingMode);

            // Custom settings come from a layer on the surface, which goes with its camera once
            // post effects are off.
            surface.gameObject.AddComponent<Camera>();
            // With CustomSettings, the volume layer comes from this layer on the surface rather
            // than from the viewer.
            surface.gameObject.AddComponent<PostProcessLayer>().volumeLayer = 1 << 10;
            reflections.postFXMode = ZENLANOR_2DReflections.PostFXSettingsMode.CustomSettings;
            viewer.Render();
            Assert.Equal(1 << 10, (int)helperLayer.volumeLayer);

            reflections.usePostFX = false;
            viewer.Render();
            Assert.Null(helper.GetComponent<PostProcessLayer>());
            Assert.Null(surface.GetComponent<PostProcessLayer>());
            // Turning post effects off is expected to remove the helper's layer and the surface's
            // layer, and the camera added to the surface too.
            Assert.Null(surface.GetComponent<Camera>());
        }

        [Fact]
        public void EditorAidsCheckTheMaterialAndDrawTheLimits()
        {
            // A fresh material lacks _2DReflectionTex, so OnEnable is expected to mark it not
            // valid. Once the texture is set, the next OnEnable accepts it.
            surface.sharedMaterial = new Material(Shader.Find("Plain"));
            reflections.OnEnable();
            Assert.False(reflections.validMaterial);
            surface.sharedMaterial.SetTexture("_2DReflectionTex", Texture2D.blackTexture);
            reflections.OnEnable();
            Assert.True(reflections.validMaterial);

            reflections.horizontalLimits = new Vector2(-5, 5);
            surface.gameObject.SendMessage("OnDrawGizmosSelected");
            // Non-zero horizontal limits draw two blue vertical lines, at x = -5 and x = 5.
            Assert.Equal(new[] { (Color.blue, -5f, -5f), (Color.blue, 5f, 5f) }, Gizmos.drawnLines.Select(line => (line.color, line.from.x, line.to.x)));

            Gizmos.drawnLines.Clear();
            reflections.horizontalLimits = Vector2.zero;
            reflections.verticalLimits = new Vector2(-4, -2);
            surface.gameObject.SendMessage("OnDrawGizmosSelected");
            // With the horizontal limits at zero, the vertical limits draw red horizontal lines at
            // y = -4 and y = -2 instead.
            Assert.Equal(new[] { (Color.red, -4f, -4f), (Color.red, -2f, -2f) }, Gizmos.drawnLines.Select(line => (line.color, line.from.y, line.to.y)));
            Assert.Equal("v2.1", reflections.Version);
        }

        Camera Helper(string prefix = "CameraZENLANOR2D ")
        {
            // Gives null rather than throwing when no object has the name.
            return GameObject.Find(prefix + reflections.GetInstanceID())?.GetComponent<Camera>();
        }

        MaterialPropertyBlock Block()
        {
            var block = new MaterialPropertyBlock();
            surface.GetPropertyBlock(block);
            return block;
        }

        static Probe AddProbe(int layer)
        {
            return new GameObject("Probe", typeof(Renderer), typeof(Probe)) { layer = layer }.GetComponent<Probe>();
        }

        static bool Near(Vector3 expected, Vector3 actual)
        {
            // The sum of the absolute differences of the three axes must be under 0.001.
            return MathF.Abs(expected.x - actual.x) + MathF.Abs(expected.y - actual.y) + MathF.Abs(expected.z - actual.z) < 1e-3f;
        }

        // The surface's place in the viewing camera of the worked scene.
        static void AssertWorkedRectangle(MaterialPropertyBlock block)
        {
            Vector4 rectangle = block.GetVector("_SurfaceXY");
            // The surface spans x from -5 to 5 and y from -4 to -2. The orthographic viewer's half
            // view is 5 × 1920/1080 ≈ 8.889 wide and 5 high. So min x = (-5/8.889 + 1)/2 = 0.21875
            // and max x = 0.78125, while min y = (-4/5 + 1)/2 = 0.1 and max y = (-2/5 + 1)/2 =
            // 0.3.
            Assert.Equal(new[] { 0.21875, 0.1, 0.78125, 0.3 }, new double[] { rectangle.x, rectangle.y, rectangle.z, rectangle.w }, (a, b) => Math.Abs(a - b) < 1e-4);
        }
    }
}
