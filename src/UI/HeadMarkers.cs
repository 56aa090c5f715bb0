namespace SharePermissions.UI;

using SharePermissions.Players;
using UnityEngine;

// Material-built in-world head markers: a crown for the host, a gem for
// moderators and a diamond for same-mod-version players. Each marker is
// built under the given head transform, starts inactive, and is driven by a
// HeadMarkerComponent. The meshes are built once and shared.
internal static class HeadMarkers
{
    internal const string CrownName = "SharePermissions_HostCrown";
    internal const string GemName = "SharePermissions_ModGem";
    internal const string DiamondName = "SharePermissions_ModUserDiamond";

    private const float BandOuterRadius = 0.075f;
    private const float BandInnerRadius = 0.058f;
    private const float BandHeight = 0.03f;
    private const int CrownPoints = 8;

    // Liquid gold for the crown, with ruby jewels.
    private static readonly Color GoldColor = new(0.95f, 0.76f, 0.31f);
    private static readonly Color RubyColor = new(0.85f, 0.2f, 0.28f);
    // Cool polished gunmetal for the diamond.
    private static readonly Color ModUserColor = new(0.5f, 0.54f, 0.63f);
    // Built once and shared by every marker.
    private static Mesh? bandMesh;
    private static Mesh? tallSpikeMesh;
    private static Mesh? shortSpikeMesh;
    private static Mesh? jewelMesh;
    private static Mesh? gemMesh;
    private static Mesh? diamondMesh;

    // Crown: a round band with alternating tall and short spikes.
    private static Mesh BandMesh => bandMesh
        ??= MarkerMeshes.Band(16, BandOuterRadius, BandInnerRadius, BandHeight);
    /// <summary>
    /// The tall spike's 0.075 height matches the band's outer radius, so it rises as far above the
    /// band as the band is wide.
    /// </summary>
    private static Mesh TallSpikeMesh => tallSpikeMesh
        ??= MarkerMeshes.Pyramid(0.016f, BandOuterRadius, 6);
    private static Mesh ShortSpikeMesh => shortSpikeMesh
        ??= MarkerMeshes.Pyramid(0.013f, 0.048f, 6);
    // Every other spike carries a ruby at the band's outer face.
    private static Mesh JewelMesh => jewelMesh
        ??= MarkerMeshes.Bipyramid(6, 0.01f, 0.01f, 0.01f);
    private static Mesh GemMesh => gemMesh
        ??= MarkerMeshes.GemCut(10, 0.050f, 0.028f, 0.032f, 0.068f);
    private static Mesh DiamondMesh => diamondMesh
        ??= MarkerMeshes.GemCut(8, 0.032f, 0.018f, 0.020f, 0.042f);

    // ---- Crown: the host's gold crown --------------------------------------
    internal static Transform BuildCrown(Transform attach)
    {
        GameObject root = new GameObject(CrownName);
        root.transform.SetParent(attach, false);
        root.transform.localPosition = new Vector3(0f, 0.20f, 0f);

        // The band and spikes are gold; the rubies have their own glowing
        // material.
        Material gold = NewMaterial(GoldColor, metallic: 0.9f, smoothness: 0.78f);
        Material ruby = NewMaterial(RubyColor, metallic: 0.3f, smoothness: 0.9f, staticGlow: 0.75f);

        // Eight spikes around the band, tall and short in turn; every tall
        // spike carries a ruby.
        AddMesh(root.transform, gold, BandMesh);
        // Spikes sit on a 0.0665 radius, midway between the band's inner 0.058 and outer 0.075
        // radii, so their bases rest on the band wall.
        float baseRadius = 0.0665f;
        for (int i = 0; i < CrownPoints; i++)
        {
            // Steps of 45 degrees: i = 2 gives angle pi/2, placing that spike along +Z.
            float angle = (float)i / CrownPoints * Mathf.PI * 2f;
            Vector3 radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            // Even steps are tall, so spikes 0, 2, 4 and 6 are tall and carry rubies, giving four
            // rubies in all.
            bool tallStep = (i & 1) == 0;
            AddMesh(root.transform, gold, tallStep ? TallSpikeMesh : ShortSpikeMesh,
                radial * baseRadius + Vector3.up * 0.015f);
            if (tallStep)
                AddMesh(root.transform, ruby, JewelMesh, radial * BandOuterRadius);
        }

        HeadMarkerComponent marker = root.AddComponent<HeadMarkerComponent>();
        // The gold material pulses while the ruby material glints, so the two effects never write
        // the same material.
        marker.Initialize(gold, GoldColor, spinDps: 40f, pulsePeriod: 1.6f,
            bobAmp: 0f, bobPeriod: 0f, glintMat: ruby, glintPeriod: 4.5f);
        // Both materials are created per crown and are destroyed with the marker; the shared
        // meshes are never destroyed here.
        marker.TakeOwnership(gold, ruby);
        // Creating the marker inactive defers OnEnable, so the appear animation runs only when the
        // marker is first shown.
        root.SetActive(false);
        return root.transform;
    }

    // ---- Gem: moderators ----------------------------------------------------
    // One cut gem that spins, bobs, pulses and glints.
    internal static Transform BuildGem(Transform attach)
    {
        GameObject root = new GameObject(GemName);
        root.transform.SetParent(attach, false);
        root.transform.localPosition = new Vector3(0f, 0.18f, 0f);

        Material blue = NewMaterial(Moderators.ModeratorColor, metallic: 0.25f, smoothness: 0.92f, staticGlow: 0.25f);
        AddMesh(root.transform, blue, GemMesh);

        HeadMarkerComponent marker = root.AddComponent<HeadMarkerComponent>();
        // Here the pulse and glint material is the same one, so the component blends the glint
        // from the live pulse value.
        marker.Initialize(blue, Moderators.ModeratorColor, spinDps: 60f, pulsePeriod: 1.8f,
            bobAmp: 0.012f, bobPeriod: 2.6f, glintMat: blue, glintPeriod: 6f);
        marker.TakeOwnership(blue);
        root.SetActive(false);
        return root.transform;
    }

    // ---- Diamond: a same-mod-version player ---------------------------------
    // A small, quiet steel gem.
    internal static Transform BuildDiamond(Transform attach)
    {
        GameObject root = new GameObject(DiamondName);
        root.transform.SetParent(attach, false);
        root.transform.localPosition = new Vector3(0f, 0.16f, 0f);

        Material steel = NewMaterial(ModUserColor, metallic: 0.1f, smoothness: 0.65f,
            staticGlow: 0.12f);
        AddMesh(root.transform, steel, DiamondMesh);

        // No spin, bob, pulse or glint: the component only plays the appear
        // animation, disables itself and destroys the material with the marker.
        HeadMarkerComponent marker = root.AddComponent<HeadMarkerComponent>();
        // A null pulse material with zero spin and bob leaves nothing to animate after appear, so
        // Update disables the component.
        marker.Initialize(null, ModUserColor, 0f, 0f, 0f, 0f);
        marker.TakeOwnership(steel);
        root.SetActive(false);
        return root.transform;
    }

    private static GameObject AddMesh(Transform parent, Material mat, Mesh mesh,
        Vector3 localPos = default)
    {
        GameObject facet = new GameObject("facet");
        facet.transform.SetParent(parent, false);
        facet.transform.localPosition = localPos;
        facet.AddComponent<MeshFilter>().sharedMesh = mesh;
        facet.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return facet;
    }

    private static Material NewMaterial(Color color, float metallic, float smoothness, float staticGlow = 0f)
    {
        // This falls back to simpler shaders when Standard is absent; the property checks below
        // skip whatever a fallback lacks.
        Shader? shader = Shader.Find("Standard") ?? Shader.Find("Sprites/Default")
            ?? Shader.Find("Hidden/InternalErrorShader");
        Material mat = new Material(shader);
        mat.color = color;
        if (mat.HasProperty("_Metallic"))
            mat.SetFloat("_Metallic", metallic);
        if (mat.HasProperty("_Glossiness"))
            mat.SetFloat("_Glossiness", smoothness);

        if (staticGlow > 0f && mat.HasProperty("_EmissionColor"))
        {
            // Without the _EMISSION keyword the Standard shader ignores _EmissionColor.
            mat.EnableKeyword("_EMISSION");
            // The glow scales the colour, so ruby at 0.75 emits (0.64, 0.15, 0.21).
            mat.SetColor("_EmissionColor", color * staticGlow);
        }
        return mat;
    }
}
