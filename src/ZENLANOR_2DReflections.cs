/*
 * Renders a 2D reflection of the scene into a texture for the renderer on this object and passes
 * it, with its settings, to that renderer's material through a property block. RenderReflection
 * drives each frame: in the built-in pipeline OnWillRenderObject calls it for the current camera,
 * while with SRPMode set OnEnable hooks it to RenderPipelineManager.beginCameraRendering and
 * OnDisable unhooks it. It keeps a hidden reflection camera, and in SRPMode a hidden mask camera,
 * both named after this component's instance ID. It can render a mask pass and a layered parallax
 * background, then places the reflection camera against the surface and ends in UpdateMaterial.
 * Temporary render textures stay in private fields between frames and are released in OnDisable,
 * and Update moves the surface to follow a target when local reflection is on.
 */
using UnityEngine;
using System;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using System.Reflection;

namespace CalvoVio
{
    [ExecuteAlways]
    public class ZENLANOR_2DReflections : MonoBehaviour
    {
        /// <summary>
        /// Shown through Version with a "v" prefix, giving "v2.1".
        /// </summary>
        string internalVersion = "2.1";
        public string Version => "v" + internalVersion;
        /// <summary>
        /// Set in OnEnable only outside play mode, from whether the shared material has a
        /// _2DReflectionTex property; in play mode it keeps whatever value it already had.
        /// </summary>
        public bool validMaterial;
        public bool invertReflection;
        /// <summary>
        /// Chooses between the two render paths; OnEnable subscribes and OnDisable unsubscribes
        /// only when this is set, so it should not change while the component is enabled.
        /// </summary>
        public bool SRPMode = false;
        //MASKING
        public bool maskedReflections = false;
        /// <summary>
        /// Layers drawn by the mask pass, which renders them with maskShader into the mask texture.
        /// </summary>
        public LayerMask reflectOverLayers;
        /// <summary>
        /// Cameras layered by the parallax pass; element 0 is skipped and the later entries are
        /// rendered and combined in index order.
        /// </summary>
        public Camera[] parallaxCameras = new Camera[0];
        /// <summary>
        /// When set, the mask pass writes here instead of into the temporary
        /// internalReflectionMask, and UpdateMaterial prefers it as _2DReflectionMask.
        /// </summary>
        public RenderTexture outputReflectionMask;
        //Parallax
        public bool parallaxReflection = false;
        /// <summary>
        /// When false, RenderReflection removes PostProcessLayer components instead of configuring
        /// them, and the parallax pass disables the reflection camera's layer.
        /// </summary>
        public bool usePostFX = true;
        /// <summary>
        /// With this on, the combined parallax image becomes the whole reflection and the main
        /// reflection pass is skipped; perspective parallax cameras are also moved to the surface.
        /// </summary>
        public bool accurateParallax = false;
        /// <summary>
        /// Height offset used for perspective parallax cameras under accurateParallax, and sent to
        /// the material as _ParallaxSurface for non accurate parallax.
        /// </summary>
        public float parallaxSurfaceOffset = 0f;
        public Shader maskShader;
        /// <summary>
        /// Material used to blend each parallax layer onto the accumulated image; its _Foreground
        /// and _KeepBackground are set per layer.
        /// </summary>
        public Material parallaxCombineShader;
        public Color chromaKeyColor = Color.green;
        public bool skewedProjection = false;
        /// <summary>
        /// Sent as _ProjectionDistortion only when skewedProjection is on; otherwise the shader
        /// gets a zero vector.
        /// </summary>
        public Vector4 projectionPoints;
        #region PostFX Settings
        //POSTFX
        public enum PostFXSettingsMode
        {
            CopyFromCamera,
            CustomSettings
        }
        /// <summary>
        /// CopyFromCamera takes the PostProcessLayer from the viewing camera, CustomSettings takes
        /// the one on this object.
        /// </summary>
        public PostFXSettingsMode postFXMode = PostFXSettingsMode.CopyFromCamera;
        public float reflectionDistortion;
        //Distortion Map
        public Vector2 distortionMapScale = Vector2.one;
        /// <summary>
        /// Sent to the material as a float under _DistortionMapSpace.
        /// </summary>
        public int distortionMapSpace = 0;
        #endregion PostFX Settings

        //LOCAL

        public bool localReflection = false;
        public bool synchSurface = true;
        /// <summary>
        /// Followed in Update when localReflection is on; while it is null the surface stays where
        /// it is.
        /// </summary>
        public Transform targetTransform;
        float localSurfaceY;
        /// <summary>
        /// Clamp ranges as (min, max) in world units; at the default zero vector the surface is
        /// pinned to 0 on that axis and its gizmo is not drawn. The vertical range applies only
        /// with synchSurface.
        /// </summary>
        public Vector2 verticalLimits;
        public Vector2 horizontalLimits;

        //Reflections
        public LayerMask reflectLayers;
        /// <summary>
        /// Scale on the screen size for every temporary texture, truncated to int; 0.5 at 1920x1080
        /// gives 960x540.
        /// </summary>
        public float finalResolution = 1;
        public Color reflectionColor = Color.white;
        /// <summary>
        /// Sent inverted as _RenderBackground, so true sends 0.
        /// </summary>
        public bool removeBackground = false;


        //Distortion
        public float fadeDistance;
        /// <summary>
        /// Added to the half view height when placing the reflection camera, in world units because
        /// the sum is divided by the surface's y scale before TransformPoint.
        /// </summary>
        public float surfaceOffset;
        public bool passiveMode = true;


        //Addition
        public RenderTexture outputReflection;


        //Internal
        public int verticalReflection = 0;
        /// <summary>
        /// Hidden helper camera created lazily in RenderReflection, named with this component's
        /// instance ID so it can be found again, and destroyed in OnDisable.
        /// </summary>
        Camera reflectionRenderer;
        /// <summary>
        /// Temporary textures from RenderTexture.GetTemporary; each one must go back through
        /// ReleaseTemporary, which RenderReflection and OnDisable do before replacing or dropping
        /// it.
        /// </summary>
        RenderTexture internalReflection;
        RenderTexture internalReflectionMask;

        //Masking
        Camera reflectionMaskRenderer;
        /// <summary>
        /// Holds the combined parallax layers; rebuilt on every parallax pass and read by the
        /// material as _ParallaxBackground.
        /// </summary>
        RenderTexture internalParallax;
       
        public void OnEnable()
        {
            // Outside play mode, records whether the shared material has the reflection texture
            // property; this needs a Renderer with a shared material on the object.
            if (!Application.isPlaying)
            {
                validMaterial = GetComponent<Renderer>().sharedMaterial.HasProperty("_2DReflectionTex");
            }
            

            if(SRPMode)
            {
                // FindObjectsOfTypeAll also returns hidden objects, so helper cameras left with
                // HideAndDontSave are found and destroyed before subscribing.
                Camera[] allCameras = Resources.FindObjectsOfTypeAll<Camera>();
                foreach (Camera cam in allCameras)
                {
                    // The trailing space in "CameraZENLANOR2D " separates reflection cameras from
                    // "CameraZENLANOR2DMask" ones; cameras of every instance of this component
                    // match, not only this one's.
                    if (cam.name.Contains("CameraZENLANOR2D ") || cam.name.Contains("CameraZENLANOR2DMask"))
                    {
                        DestroyImmediate(cam.gameObject);
                    }
                }
                // From here the pipeline calls RenderNewSRP for each camera it begins rendering,
                // and RenderReflection filters out the ones it should not reflect.
                RenderPipelineManager.beginCameraRendering += RenderNewSRP;
            }
        }
        /// <summary>
        /// Adapts the pipeline event signature to RenderReflection; the render context is not used.
        /// </summary>
        public void RenderNewSRP(ScriptableRenderContext context, Camera withCamera)
        {
            RenderReflection(withCamera);
        }
        /// <summary>
        /// Built-in pipeline entry, called for each camera about to render this object; in SRPMode
        /// the work comes from RenderNewSRP instead.
        /// </summary>
        public void OnWillRenderObject()
        {
            if(!SRPMode)
            {
                RenderReflection();
            }
        }
        void Update()
        {
            // Moves the surface to follow targetTransform: x is clamped to horizontalLimits and z
            // is kept. For example limits (-5, 5) and a target at x 8 put the surface at x 5.
            if(localReflection && targetTransform)
            {
                var newPosition = new Vector3(Mathf.Clamp(targetTransform.position.x, horizontalLimits.x, horizontalLimits.y), transform.position.y, transform.position.z);
                if(synchSurface)
                {
                    // With synchSurface off the surface keeps its own height.
                    localSurfaceY = Mathf.Clamp(targetTransform.position.y, verticalLimits.x, verticalLimits.y);
                    newPosition.y = localSurfaceY;
                }
                transform.position = newPosition;
            }
        }
        /// <summary>
        /// Order matters: pick the camera, get textures and helper cameras, run the mask and
        /// parallax passes, set post effects, then place and render the main reflection and update
        /// the material. withCamera is only read in SRPMode.
        /// </summary>
        public void RenderReflection(Camera withCamera = null)
        {
            //Find Camera
            Camera cam;

            if (!SRPMode)
            {
                // Camera.current is the camera rendering at this moment; Camera.main is the
                // fallback. Preview and VR cameras get no reflection.
                cam = Camera.current ? Camera.current : Camera.main;
                if(cam.cameraType == CameraType.Preview || cam.cameraType == CameraType.VR)
                {
                    return;
                }
            }
            else
            {
                cam = withCamera;
                // In SRPMode only game cameras pass, so scene view cameras get no reflection.
                if(cam.cameraType != CameraType.Game)
                {
                    return;
                }
                // The name test stops a helper reflection camera, itself a game camera rendered by
                // the pipeline, from starting another reflection.
                if((Application.isPlaying && cam.cameraType != CameraType.Game) || cam.name.Contains("CameraZENLANOR2D "))
                {
                    return;
                }
            }
            
            //Continue if it's a valid camera
            
            //Don't self render
            if (cam == reflectionRenderer || cam == reflectionMaskRenderer)
            {
                return;
            }

            // Passive Mode
            if (outputReflection && passiveMode && !parallaxReflection)
            {
                UpdateMaterial(cam);
                return;
            }




            //Reflection Texture
            if(outputReflection && !parallaxReflection && internalReflection && !SRPMode)
            {
                RenderTexture.ReleaseTemporary(internalReflection);
                internalReflection = null;
            }
            // In the built-in path a fresh temporary texture is taken each call at the current
            // screen size, while SRPMode keeps the first one. The 24 is the depth buffer bit
            // count.
            if (!internalReflection)
            {
                internalReflection = RenderTexture.GetTemporary((int)(Screen.width * finalResolution), (int)(Screen.height * finalResolution), 24);
            }
            else if(!SRPMode)
            {
                RenderTexture.ReleaseTemporary(internalReflection);
                internalReflection = RenderTexture.GetTemporary((int)(Screen.width * finalResolution), (int)(Screen.height * finalResolution), 24);
            }

            // Create reflection camera if it does not exist already
            if (!reflectionRenderer)
            {
                reflectionRenderer = GameObject.Find("CameraZENLANOR2D " + GetInstanceID()) ? GameObject.Find("CameraZENLANOR2D " + GetInstanceID()).GetComponent<Camera>() : null;
                if (!reflectionRenderer)
                {
                    reflectionRenderer = new GameObject("CameraZENLANOR2D " + GetInstanceID(), typeof(Camera)).GetComponent<Camera>();
                }
            }
            else
            {
                // A held camera whose name lacks this instance ID is destroyed and the frame
                // skipped; the next call finds or creates the right one.
                if(!reflectionRenderer.gameObject.name.Contains(GetInstanceID().ToString()))
                {
                    DestroyImmediate(reflectionRenderer.gameObject);
                    return;
                }
            }

            // The mask camera exists only in SRPMode; in the built-in path any leftover one is
            // destroyed below, since there the reflection camera renders the mask itself.
            if (!reflectionMaskRenderer && SRPMode)
            {
                reflectionMaskRenderer = GameObject.Find("CameraZENLANOR2DMask " + GetInstanceID()) ? GameObject.Find("CameraZENLANOR2DMask " + GetInstanceID()).GetComponent<Camera>() : null;
                if (!reflectionMaskRenderer)
                {
                    reflectionMaskRenderer = new GameObject("CameraZENLANOR2DMask " + GetInstanceID(), typeof(Camera)).GetComponent<Camera>();
                }
                // A depth 100 below the viewing camera's puts the mask camera earlier in the
                // camera order.
                reflectionMaskRenderer.depth = cam.depth - 100;
                reflectionMaskRenderer.gameObject.hideFlags = HideFlags.HideAndDontSave;
            }
            else if(SRPMode)
            {
                if (!reflectionMaskRenderer.gameObject.name.Contains(GetInstanceID().ToString()))
                {
                    DestroyImmediate(reflectionMaskRenderer.gameObject);
                    return;
                }
            }

            else if(reflectionMaskRenderer)
            {
                DestroyImmediate(reflectionMaskRenderer.gameObject);
            }

            // HideAndDontSave keeps the helper out of the hierarchy and out of saved scenes. The
            // pose copied from the viewing camera is only a start; the parallax and main passes
            // move it.
            reflectionRenderer.gameObject.hideFlags = HideFlags.HideAndDontSave;
            reflectionRenderer.depthTextureMode = DepthTextureMode.Depth;
            reflectionRenderer.transform.position = cam.transform.position;
            reflectionRenderer.transform.rotation = cam.transform.rotation;
            // Disabled in the built-in path so it draws only on explicit Render calls; enabled in
            // SRPMode so the pipeline renders it into its target texture.
            if (!SRPMode)
            {
                reflectionRenderer.enabled = false;
            }
            else
            {
                reflectionRenderer.enabled = true;
            }
            //Other
            float surfaceAlignCameraDiff = 0;

            if (!SRPMode)
            {
                //MASKING
                if (maskedReflections)
                {
                    // The mask pass runs without post effects.
                    if (reflectionRenderer.GetComponent<PostProcessLayer>())
                    {
                        reflectionRenderer.GetComponent<PostProcessLayer>().enabled = false;
                    }

                    if (passiveMode && outputReflectionMask)
                    {
                        // goto main reflection
                    }
                    else
                    {
                        if (!outputReflectionMask)
                        {
                            // Without an output mask, a fresh temporary mask texture is taken each
                            // call and the previous one released first.
                            if (!internalReflectionMask)
                            {
                                internalReflectionMask = RenderTexture.GetTemporary((int)(Screen.width * finalResolution), (int)(Screen.height * finalResolution), 24);
                            }
                            else
                            {
                                RenderTexture.ReleaseTemporary(internalReflectionMask);
                                internalReflectionMask = RenderTexture.GetTemporary((int)(Screen.width * finalResolution), (int)(Screen.height * finalResolution), 24);
                            }
                        }
                    }

                    reflectionRenderer.orthographic = cam.orthographic;
                    reflectionRenderer.orthographicSize = cam.orthographicSize;
                    reflectionRenderer.fieldOfView = cam.fieldOfView;
                    reflectionRenderer.aspect = cam.aspect;
                    reflectionRenderer.cullingMask = reflectOverLayers;
                    reflectionRenderer.clearFlags = CameraClearFlags.SolidColor;

                    if (reflectionRenderer.clearFlags == CameraClearFlags.Depth || reflectionRenderer.clearFlags == CameraClearFlags.Nothing)
                    {
                        reflectionRenderer.backgroundColor = chromaKeyColor;
                    }

                    // The mask clears to the viewing camera's background color with alpha 0, and
                    // the empty replacement tag makes every visible object in reflectOverLayers
                    // draw with maskShader.
                    reflectionRenderer.backgroundColor = new Color(cam.backgroundColor.r, cam.backgroundColor.g, cam.backgroundColor.b, 0);
                    reflectionRenderer.targetTexture = outputReflectionMask ? outputReflectionMask : internalReflectionMask;

                    // Skipped only when outputReflection is used passively, which reaches this
                    // point only with parallax on, because the passive case without parallax
                    // returned earlier.
                    if (!outputReflection || !passiveMode)
                    {
                        reflectionRenderer.RenderWithShader(maskShader, "");
                    }
                }

                //PARALLAX
                if (parallaxReflection)
                {
                    // newRender accumulates the layers and copyRender takes each camera's render;
                    // both are released after the loop, while internalParallax is kept for the
                    // material.
                    RenderTexture newRender = RenderTexture.GetTemporary((int)(Screen.width * finalResolution), (int)(Screen.height * finalResolution), 24);
                    RenderTexture copyRender = RenderTexture.GetTemporary((int)(Screen.width * finalResolution), (int)(Screen.height * finalResolution), 24);

                    if (internalParallax)
                    {
                        RenderTexture.ReleaseTemporary(internalParallax);
                    }
                    internalParallax = RenderTexture.GetTemporary((int)(Screen.width * finalResolution), (int)(Screen.height * finalResolution), 24);

                    //Look through all parallax cameras
                    for (int i = 1; i < parallaxCameras.Length; i++) // i = 1 due to main camera being the first in the array.
                    {
                        if (parallaxCameras[i])
                        {
                            Camera parallaxCam = parallaxCameras[i];

                            reflectionRenderer.transform.position = parallaxCam.transform.position;
                            reflectionRenderer.transform.rotation = parallaxCam.transform.rotation;

                            //Copy Camera Render            
                            reflectionRenderer.orthographic = parallaxCam.orthographic;
                            reflectionRenderer.orthographicSize = parallaxCam.orthographicSize;
                            reflectionRenderer.fieldOfView = parallaxCam.fieldOfView;
                            reflectionRenderer.aspect = parallaxCam.aspect;

                            // Recomputed per parallax camera because its projection was just
                            // copied; an orthographic camera of size 5 gives 5.
                            surfaceAlignCameraDiff = reflectionRenderer.ViewportToWorldPoint(new Vector3(0, 0.5f, 10f)).y - reflectionRenderer.ViewportToWorldPoint(new Vector3(0, 0f, 10f)).y;

                            // Orthographic cameras, and perspective ones under accurateParallax,
                            // are raised so the lower edge of their view lies at the surface plus
                            // an offset, then turned about the surface by its z angle; other
                            // perspective cameras keep their own pose.
                            if (parallaxCam.orthographic)
                            {
                                reflectionRenderer.transform.position = new Vector3(reflectionRenderer.transform.position.x, transform.position.y + surfaceAlignCameraDiff + surfaceOffset, reflectionRenderer.transform.position.z);
                                reflectionRenderer.transform.RotateAround(transform.position, reflectionRenderer.transform.forward, transform.eulerAngles.z);
                            }
                            else if (accurateParallax)
                            {
                                reflectionRenderer.transform.position = new Vector3(reflectionRenderer.transform.position.x, transform.position.y + surfaceAlignCameraDiff + parallaxSurfaceOffset, reflectionRenderer.transform.position.z);
                                reflectionRenderer.transform.RotateAround(transform.position, reflectionRenderer.transform.forward, transform.eulerAngles.z);
                            }
                            //PostFX
                            if (parallaxCam.GetComponent<PostProcessLayer>() && usePostFX)
                            {
                                if (!reflectionRenderer.GetComponent<PostProcessLayer>())
                                {
                                    reflectionRenderer.gameObject.AddComponent<PostProcessLayer>();
                                    // The post processing resources are kept in a non public
                                    // field, so they are read by reflection from the parallax
                                    // camera's layer and given to the new layer; without Init the
                                    // added layer has no shaders to work with.
                                    BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
                                    FieldInfo field = typeof(PostProcessLayer).GetField("m_Resources", flags);
                                    reflectionRenderer.GetComponent<PostProcessLayer>().Init((PostProcessResources)field.GetValue(parallaxCam.GetComponent<PostProcessLayer>()));
                                }
                                PostProcessLayer postFXLayer = reflectionRenderer.GetComponent<PostProcessLayer>();
                                PostProcessLayer cameraLayer = parallaxCam.GetComponent<PostProcessLayer>();

                                postFXLayer.enabled = true;

                                postFXLayer.antialiasingMode = cameraLayer.antialiasingMode;
                                postFXLayer.volumeLayer = cameraLayer.volumeLayer;
                                // A trigger set to the viewing camera is swapped for the
                                // reflection camera so volumes are blended at its position; any
                                // other trigger is shared as is.
                                postFXLayer.volumeTrigger = cameraLayer.volumeTrigger == cam.transform ? reflectionRenderer.transform : cameraLayer.volumeTrigger;
                                postFXLayer.temporalAntialiasing = cameraLayer.temporalAntialiasing;
                                postFXLayer.subpixelMorphologicalAntialiasing = cameraLayer.subpixelMorphologicalAntialiasing;
                                postFXLayer.stopNaNPropagation = cameraLayer.stopNaNPropagation;
                                postFXLayer.fog = cameraLayer.fog;
                            }
                            else if (reflectionRenderer.GetComponent<PostProcessLayer>())
                            {
                                reflectionRenderer.GetComponent<PostProcessLayer>().enabled = false;
                            }

                            reflectionRenderer.cullingMask = parallaxCam.cullingMask & ~(1 << 4); //<- Removes Water
                            reflectionRenderer.clearFlags = parallaxCam.clearFlags;
                            // Only the first layer keeps its camera's background; later layers
                            // clear to transparent so the layers beneath show where they draw
                            // nothing.
                            reflectionRenderer.backgroundColor = i > 1 ? Color.clear : parallaxCam.backgroundColor;
                            reflectionRenderer.depth = parallaxCam.depth;
                            reflectionRenderer.allowHDR = parallaxCam.allowHDR;
                            reflectionRenderer.allowMSAA = parallaxCam.allowMSAA;
                            reflectionRenderer.targetTexture = i > 0 ? copyRender : newRender; // Go to texture
                            reflectionRenderer.Render();

                            // _KeepBackground is 1 only for the first layer, so the combine keeps
                            // that layer's background and not the later ones'.
                            parallaxCombineShader.SetFloat("_KeepBackground", i > 1 ? 0 : 1);
                            parallaxCombineShader.SetTexture("_Foreground", i > 0 ? copyRender : newRender);
                            // sRGB writes are on in linear color space and off in gamma, set
                            // before the blits.
                            GL.sRGBWrite = QualitySettings.activeColorSpace != ColorSpace.Gamma; // FIX FOR UNITY 2019/2020
                            // Each layer is blended onto newRender through the combine material
                            // into internalParallax and copied back, so the next layer composes on
                            // the result; the last layer skips this unless accurateParallax is on.
                            if (i < parallaxCameras.Length - 1 || accurateParallax)
                            {
                                Graphics.Blit(newRender, internalParallax, parallaxCombineShader);
                                Graphics.Blit(internalParallax, newRender);
                            }
                        }
                    }

                    RenderTexture.ReleaseTemporary(newRender);
                    RenderTexture.ReleaseTemporary(copyRender);

                    // Under accurateParallax the combined layers become the reflection texture and
                    // UpdateMaterial measures the surface with isParallax true; the main pass
                    // below is skipped.
                    if (accurateParallax)
                    {
                        Graphics.Blit(internalParallax, internalReflection);
                        UpdateMaterial(cam, true);

                        return;
                    }
                }
            }
            
            else // IN SRP MODE
            {
                // In SRPMode the mask camera is only configured and enabled here, and the pipeline
                // renders it into its target. Unlike the built-in path, an existing temporary mask
                // texture is kept between calls.
                if(maskedReflections)
                {
                    reflectionMaskRenderer.enabled = true;
                    if (reflectionMaskRenderer.GetComponent<PostProcessLayer>())
                    {
                        reflectionMaskRenderer.GetComponent<PostProcessLayer>().enabled = false;
                    }

                    if (passiveMode && outputReflectionMask)
                    {
                        // goto main reflection
                    }
                    else
                    {
                        if (!outputReflectionMask)
                        {
                            if (!internalReflectionMask)
                            {
                                internalReflectionMask = RenderTexture.GetTemporary((int)(Screen.width * finalResolution), (int)(Screen.height * finalResolution), 24);
                            }
                        }
                    }
                    reflectionMaskRenderer.transform.position = cam.transform.position;
                    reflectionMaskRenderer.transform.rotation = cam.transform.rotation;
                    reflectionMaskRenderer.orthographic = cam.orthographic;
                    reflectionMaskRenderer.orthographicSize = cam.orthographicSize;
                    reflectionMaskRenderer.aspect = cam.aspect;
                    reflectionMaskRenderer.cullingMask = reflectOverLayers;
                    reflectionMaskRenderer.clearFlags = CameraClearFlags.SolidColor;
                    reflectionMaskRenderer.fieldOfView = cam.fieldOfView;
                    reflectionMaskRenderer.depth = cam.depth - 100;

                    if (reflectionMaskRenderer.clearFlags == CameraClearFlags.Depth || reflectionMaskRenderer.clearFlags == CameraClearFlags.Nothing)
                    {
                        reflectionMaskRenderer.backgroundColor = chromaKeyColor;
                    }

                    reflectionMaskRenderer.backgroundColor = new Color(cam.backgroundColor.r, cam.backgroundColor.g, cam.backgroundColor.b, 0);
                    reflectionMaskRenderer.targetTexture = outputReflectionMask ? outputReflectionMask : internalReflectionMask;
                }
                else
                {
                    reflectionMaskRenderer.enabled = false; // Don't render anything if not using masking
                }
            }

            
            if (usePostFX)
            {
                // The source layer comes from this object with CustomSettings or from the viewing
                // camera otherwise; without one, the reflection camera's layer is left as it is.
                PostProcessLayer postFx = postFXMode == PostFXSettingsMode.CustomSettings ? GetComponent<PostProcessLayer>() : cam.GetComponent<PostProcessLayer>();
                if (postFx)
                {
                    PostProcessLayer reflPostFX = reflectionRenderer.GetComponent<PostProcessLayer>();
                    if (reflPostFX)
                    {
                        reflPostFX.volumeTrigger = reflectionRenderer.transform;
                        reflPostFX.volumeLayer = postFx.volumeLayer;
                        // Any antialiasing other than None becomes FXAA on the reflection camera,
                        // so temporal antialiasing on the viewing camera, for example, is reduced
                        // to FXAA here.
                        reflPostFX.antialiasingMode = postFx.antialiasingMode == PostProcessLayer.Antialiasing.None ? PostProcessLayer.Antialiasing.None : PostProcessLayer.Antialiasing.FastApproximateAntialiasing;
                        reflPostFX.fastApproximateAntialiasing = postFx.fastApproximateAntialiasing;
                    }
                    else
                    {
                        // On first use the layer is added and initialised with the source layer's
                        // non public resources, as in the parallax pass.
                        reflPostFX = reflectionRenderer.gameObject.AddComponent<PostProcessLayer>();
                        BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
                        FieldInfo field = typeof(PostProcessLayer).GetField("m_Resources", flags);
                        reflPostFX.Init((PostProcessResources)field.GetValue(postFx));
                        reflPostFX.volumeTrigger = reflectionRenderer.transform;
                        reflPostFX.volumeLayer = postFx.volumeLayer;
                        reflPostFX.antialiasingMode = postFx.antialiasingMode == PostProcessLayer.Antialiasing.None ? PostProcessLayer.Antialiasing.None : PostProcessLayer.Antialiasing.FastApproximateAntialiasing;
                        reflPostFX.fastApproximateAntialiasing = postFx.fastApproximateAntialiasing;
                    }
                }
            }
            else
            {

                // With post effects off, a PostProcessLayer on this object is removed together
                // with any Camera on this object, then the reflection camera's layer is removed
                // too.
                if (GetComponent<PostProcessLayer>())
                {
                    DestroyImmediate(GetComponent<PostProcessLayer>());
                    if (GetComponent<Camera>())
                    {
                        DestroyImmediate(GetComponent<Camera>());
                    }
                }

                if (reflectionRenderer.GetComponent<PostProcessLayer>())
                {
                    DestroyImmediate(reflectionRenderer.GetComponent<PostProcessLayer>());
                }
            }

            //Camera properties
            reflectionRenderer.orthographic = cam.orthographic;
            reflectionRenderer.orthographicSize = cam.orthographicSize;
            reflectionRenderer.fieldOfView = cam.fieldOfView;
            reflectionRenderer.aspect = cam.aspect;
            // The main pass draws reflectLayers without layer 4, Unity's built-in Water layer, as
            // the parallax pass does.
            reflectionRenderer.cullingMask = reflectLayers & ~(1 << 4);
            reflectionRenderer.clearFlags = cam.clearFlags;

            // Depth-only or no clearing would leave the previous frame's content in the target, so
            // these become SolidColor clears.
            if (reflectionRenderer.clearFlags == CameraClearFlags.Depth || reflectionRenderer.clearFlags == CameraClearFlags.Nothing)
            {
                reflectionRenderer.clearFlags = CameraClearFlags.SolidColor;
            }

            // The alpha 0 background leaves empty areas of the reflection texture transparent.
            reflectionRenderer.backgroundColor = new Color(cam.backgroundColor.r, cam.backgroundColor.g, cam.backgroundColor.b, 0);

            surfaceAlignCameraDiff = reflectionRenderer.ViewportToWorldPoint(new Vector3(0, 0.5f, 10f)).y - reflectionRenderer.ViewportToWorldPoint(new Vector3(0, 0f, 10f)).y;

            // Keeps the camera's local x and z in surface space and replaces local y with the half
            // view height plus surfaceOffset, divided by the surface's y scale. Example: an
            // unrotated surface at y 0 with y scale 2, half height 5 and offset 1 gives local y 3
            // and world y 6, so an orthographic view spans y 1 to 11.
            Vector3 reflectionDiff = transform.InverseTransformPoint(cam.transform.position);

            reflectionDiff = transform.TransformPoint(new Vector3(reflectionDiff.x, (surfaceAlignCameraDiff + surfaceOffset) / transform.lossyScale.y, reflectionDiff.z));
            reflectionRenderer.transform.position = reflectionDiff;
            // Only the surface's z rotation is used, so the camera keeps looking along the world z
            // axis.
            reflectionRenderer.transform.rotation = Quaternion.Euler(0, 0, transform.eulerAngles.z);
            // In SRPMode the enabled camera is rendered later by the pipeline into this target;
            // the built-in path renders it now.
            reflectionRenderer.targetTexture = outputReflection ? outputReflection : internalReflection;
            if (!SRPMode)
            {
                reflectionRenderer.Render();
            }
            // The material is updated from the viewing camera, so the surface rectangle is
            // measured in its view.
            UpdateMaterial(cam);
        }

        //Update Shader
        public void UpdateMaterial(Camera cam, bool isParallax = false)
        {
            // Reads the renderer's current property block, overwrites the reflection values and
            // writes it back, so other per-renderer values survive and the shared material is not
            // changed.
            Renderer rend = GetComponent<Renderer>();

            MaterialPropertyBlock materialPropertyBlock = new MaterialPropertyBlock();
            rend.GetPropertyBlock(materialPropertyBlock);

            // outputReflection is used only without parallax; otherwise internalReflection is
            // used, and if neither exists the texture entry keeps its previous value.
            if (outputReflection && !parallaxReflection)
            {
                materialPropertyBlock.SetTexture("_2DReflectionTex", outputReflection);
            }
            else if (internalReflection)
            {
                materialPropertyBlock.SetTexture("_2DReflectionTex", internalReflection);
            }

            if (maskedReflections)
            {
                if (outputReflectionMask)
                {
                    materialPropertyBlock.SetTexture("_2DReflectionMask", outputReflectionMask);
                }
                else if (internalReflectionMask)
                {
                    materialPropertyBlock.SetTexture("_2DReflectionMask", internalReflectionMask);
                }
            }

            // The parallax background is blended in the shader only for non accurate parallax;
            // otherwise black and zeros are sent so an earlier value is cleared.
            if (parallaxReflection && !accurateParallax)
            {
                materialPropertyBlock.SetFloat("_ParallaxReflection", 1.0f);
                materialPropertyBlock.SetTexture("_ParallaxBackground", internalParallax);
                materialPropertyBlock.SetFloat("_ParallaxSurface", parallaxSurfaceOffset);
            }
            else
            {
                materialPropertyBlock.SetFloat("_ParallaxReflection", 0);
                materialPropertyBlock.SetTexture("_ParallaxBackground", Texture2D.blackTexture);
                materialPropertyBlock.SetFloat("_ParallaxSurface", 0);
            }

            // Written as 1 when masking is on and 0 when off.
            materialPropertyBlock.SetFloat("_MaskReflection", maskedReflections ? 1 : 0);
            materialPropertyBlock.SetFloat("_RenderBackground", removeBackground ? 0 : 1);
            materialPropertyBlock.SetFloat("_FadeReflection", fadeDistance);
            materialPropertyBlock.SetFloat("_DistortionAmount", reflectionDistortion);
            //Distortion Map
            materialPropertyBlock.SetFloat("_DistortionMapSpace", distortionMapSpace);
            materialPropertyBlock.SetVector("_DistortionMapScale", distortionMapScale);
            //Reflection Tint
            materialPropertyBlock.SetColor("_ReflectionTint", reflectionColor);


            // _SurfaceXY holds the viewport corners of the renderer's bounds as (minX, minY, maxX,
            // maxY); a surface filling the lower third of the view across its middle half gives
            // (0.25, 0, 0.75, 0.33). The surface is turned upright for the measurement and its
            // rotation restored afterwards, so its tilt does not enlarge the bounds.
            Vector3 bottomLeft;
            Vector3 topRight;
            Quaternion surfaceRotation = transform.rotation;

            if (isParallax)
            {
                transform.rotation = Quaternion.identity;

                Bounds bounds = GetComponent<Renderer>().bounds;

                bottomLeft = cam.WorldToViewportPoint(bounds.min);
                topRight = cam.WorldToViewportPoint(bounds.max);
            }
            else
            {
                // The camera is swung about the surface pivot by the inverse of the surface
                // rotation and given identity rotation, so the corners are measured as if looking
                // straight at the surface; its pose is then put back.
                Vector3 camLocalPosition = transform.InverseTransformPoint(cam.transform.position);
                var oldPos = cam.transform.position;
                var oldRot = cam.transform.rotation;
                transform.rotation = Quaternion.identity;
                cam.transform.position = transform.TransformPoint(camLocalPosition);
                cam.transform.rotation = Quaternion.identity;

                Bounds bounds = GetComponent<Renderer>().bounds;

                bottomLeft = cam.WorldToViewportPoint(bounds.min);
                topRight = cam.WorldToViewportPoint(bounds.max);

                cam.transform.position = oldPos;
                cam.transform.rotation = oldRot;
            }
            transform.rotation = surfaceRotation;

            materialPropertyBlock.SetVector("_SurfaceXY", new Vector4(bottomLeft.x, bottomLeft.y, topRight.x, topRight.y));
            materialPropertyBlock.SetVector("_ProjectionDistortion", skewedProjection ? projectionPoints : Vector4.zero);
            rend.SetPropertyBlock(materialPropertyBlock);
        }
        /// <summary>
        /// Draws the clamp limits as 2000 unit lines at the surface's z, blue and vertical for the
        /// x limits, red and horizontal for the y limits; a limit pair equal to zero is not drawn.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if(horizontalLimits != Vector2.zero)
            {
                Gizmos.color = Color.blue;
                Gizmos.DrawLine(new Vector3(horizontalLimits.x, 1000, transform.position.z), new Vector3(horizontalLimits.x, -1000, transform.position.z));
                Gizmos.DrawLine(new Vector3(horizontalLimits.y, 1000, transform.position.z), new Vector3(horizontalLimits.y, -1000, transform.position.z));
            }
            if (verticalLimits != Vector2.zero)
            {
                Gizmos.color = Color.red;
                Gizmos.DrawLine(new Vector3(-1000, verticalLimits.x, transform.position.z), new Vector3(1000, verticalLimits.x, transform.position.z));
                Gizmos.DrawLine(new Vector3(-1000, verticalLimits.y, transform.position.z), new Vector3(1000, verticalLimits.y, transform.position.z));
            }
        }
        public void OnDisable()
        {
            // The helper cameras are destroyed so none stay hidden in the scene; RenderReflection
            // finds or creates them again on demand.
            if (reflectionRenderer)
            {
                DestroyImmediate(reflectionRenderer.gameObject);
            }

            if (reflectionMaskRenderer)
            {
                DestroyImmediate(reflectionMaskRenderer.gameObject);
            }

            // Temporary textures are released and forgotten, so the first frame after enabling
            // again takes new ones.
            if (internalReflection)
            {
                RenderTexture.ReleaseTemporary(internalReflection);
                internalReflection = null;
            }

            if (internalReflectionMask)
            {
                RenderTexture.ReleaseTemporary(internalReflectionMask);
                internalReflectionMask = null;
            }

            if (internalParallax)
            {
                RenderTexture.ReleaseTemporary(internalParallax);
                internalParallax = null;
            }

            // Unsubscribes only when SRPMode is set, matching the subscription in OnEnable.
            if(SRPMode)
            {
                RenderPipelineManager.beginCameraRendering -= RenderNewSRP;
            }
        }
    }

}
