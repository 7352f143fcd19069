// Does the host's part that Unity plays: builds the worked scene of ../shared/jobs.md, enables the
// reflection component, runs a few frames and prints what came out.
using System;
using System.Linq;
using CalvoVio;
using UnityEngine;

// Camera.aspect reads the screen until set, so this gives the viewer a 16:9 view. With
// finalResolution 0.5 below, the tests expect a 960 x 540 reflection texture.
Screen.SetResolution(1920, 1080, false);

var viewer = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
viewer.transform.position = new Vector3(0, 0, -10);
Camera camera = viewer.GetComponent<Camera>();
camera.orthographic = true;
camera.orthographicSize = 5;

// Layer 4 keeps the water apart from other layers. The tests expect the helper camera's culling
// mask to leave out exactly that bit.
var surface = new GameObject("Water", typeof(Renderer), typeof(ZENLANOR_2DReflections)) { layer = 4 };
surface.transform.position = new Vector3(0, -3, 0);
surface.transform.localScale = new Vector3(10, 2, 1);
var material = new Material(Shader.Find("Reflective Surface"));
material.SetTexture("_2DReflectionTex", Texture2D.blackTexture);
surface.GetComponent<Renderer>().sharedMaterial = material;
var reflections = surface.GetComponent<ZENLANOR_2DReflections>();
reflections.reflectLayers = -1;
reflections.finalResolution = 0.5f;

// No engine calls OnEnable here, so the host calls it before the first frame, as Unity does when
// the component is enabled.
reflections.OnEnable();
for (int frame = 0; frame < 3; frame++)
{
    // Update runs before each render, as in a Unity frame. SendMessage finds the method even when
    // it is not public.
    surface.SendMessage("Update");
    // The viewer's culling mask is -1, so it culls in the water on layer 4 and sends it
    // OnWillRenderObject during the render.
    camera.Render();
}

// The name joins a fixed prefix and the component's instance ID. It exists only once the frames
// above have run, because GameObject.Find gives null for a name no object has.
Camera helper = GameObject.Find("CameraZENLANOR2D " + reflections.GetInstanceID()).GetComponent<Camera>();
var block = new MaterialPropertyBlock();
// The block is a copy of the renderer's values at this moment. Later frames would not change it.
surface.GetComponent<Renderer>().GetPropertyBlock(block);
Texture reflection = block.GetTexture("_2DReflectionTex");
Vector3 position = helper.transform.position;
Vector4 surfaceXY = block.GetVector("_SurfaceXY");
Color tint = block.GetColor("_ReflectionTint");
Console.WriteLine($"{reflections.Version}, valid material: {reflections.validMaterial}");
Console.WriteLine($"helper camera: {helper.name} at {Format(position.x, position.y, position.z)}");
Console.WriteLine($"reflection texture: {reflection.width} x {reflection.height}");
Console.WriteLine($"_SurfaceXY: {Format(surfaceXY.x, surfaceXY.y, surfaceXY.z, surfaceXY.w)}");
Console.WriteLine($"_ReflectionTint: {Format(tint.r, tint.g, tint.b, tint.a)}");
foreach (string name in new[] { "_MaskReflection", "_RenderBackground", "_ParallaxReflection", "_FadeReflection", "_DistortionAmount" })
{
    Console.WriteLine($"{name}: {block.GetFloat(name)}");
}

reflections.OnDisable();
// A destroyed object converts to false, so this reports whether OnDisable destroyed the helper.
Console.WriteLine($"after OnDisable the helper camera is {(helper ? "still there" : "gone")}");

// Rounding to five places hides float noise from the quaternion maths while keeping exact values
// such as 0.21875.
static string Format(params float[] values) => "(" + string.Join(", ", values.Select(value => MathF.Round(value, 5))) + ")";
