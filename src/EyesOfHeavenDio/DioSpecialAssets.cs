/*
 * Constants for the special moves' timing and geometry, two placement helpers, and a loader for
 * the special-move asset bundle. Load must run before anything reads Roller or Ghost; the effect
 * components build materials from Ghost. It throws if the bundle or either asset is missing, and
 * it rebuilds every renderer material of the roller prefab from the game material.
 */
using System;
using System.IO;
using UnityEngine;

namespace EyesOfHeavenDio;

internal static class DioSpecialMath
{
    internal const float RollerLeap = .3f;
    internal const float RollerVoicePunchStart = 6.07f;
    internal const float RollerVoiceFinisher = 12.11f;
    internal const float RollerHidden = 5.02f;
    internal const float RollerPunch = 11.86f;
    internal const float RollerEscape = .65f;
    internal const float ExDash = .6f;
    internal const int ExKnifeCount = 30;
    internal const float ExThrowInterval = .045f;
    internal const float ExReleaseInterval = .025f;
    internal const float ExRecovery = 2.65f;
    internal const float RollerDrop = .5f;
    internal const float ExFreeze = 1.5f;
    /// <summary>
    /// Never under 24; an origin 10 above the ground gives 34.
    /// </summary>
    internal static float RollerDropHeight(float originY, float groundY) =>
        Mathf.Max(24f, originY - groundY + 24f);
    /// <summary>Places one straight big-knife lane outside an elliptical boss collider.</summary>
    internal static (float x, float z) KnifeOffset(float angle, float halfWidth, float halfDepth)
    {
        // scale is the distance along the angle's direction to the edge of a rectangle with half
        // sizes halfWidth + 2 and halfDepth + 2; angle 0 with halfWidth 3 gives 5, so the offset
        // is (5.5, 0).
        double ux = Math.Cos(angle), uz = Math.Sin(angle);
        double scale = 1 / Math.Max(Math.Abs(ux) / (Math.Max(.1, halfWidth) + 2),
            Math.Abs(uz) / (Math.Max(.1, halfDepth) + 2));
        return ((float)(ux * (scale + .5)), (float)(uz * (scale + .5)));
    }
}

internal static class DioSpecialAssets
{
    internal static GameObject Roller;
    internal static Shader Ghost;

    internal static void Load(Material gameMaterial)
    {
        // The bundle file "diospecial" is read from the plugin assembly's folder.
        var bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(typeof(DioPlugin).Assembly.Location), "diospecial"));
        if (!bundle) throw new InvalidOperationException("Missing diospecial bundle");
        Roller = bundle.LoadAsset<GameObject>("Assets/RoadRoller/RoadRoller.prefab");
        Ghost = bundle.LoadAsset<Shader>("Assets/RoadRoller/DioGhost.shader");
        if (!Roller || !Ghost) throw new InvalidOperationException("Missing special move assets");
        // Changes the loaded prefab's own renderers, so every later copy uses the rebuilt
        // materials.
        foreach (var renderer in Roller.GetComponentsInChildren<Renderer>(true))
        {
            var original = renderer.sharedMaterial;
            var dio = new Material(gameMaterial);
            dio.mainTexture = original.mainTexture;
            // Start from the game material, then apply the original albedo and normal maps.
            if (dio.HasProperty("_Color")) dio.SetColor("_Color", Color.white);
            if (dio.HasProperty("_EmColor")) dio.SetColor("_EmColor", Color.black);
            // The original's _BumpMap feeds the game material's _NormalTex slot.
            if (dio.HasProperty("_NormalTex")) dio.SetTexture("_NormalTex", original.GetTexture("_BumpMap"));
            renderer.sharedMaterial = dio;
        }
    }
}
