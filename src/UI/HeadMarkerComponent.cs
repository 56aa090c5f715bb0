namespace SharePermissions.UI;

using System;
using UnityEngine;

// Drives one head marker: a short overshoot-and-settle appear on enable,
// then optional spin, vertical bob, emission pulsing and a periodic white
// glint, and destroys the materials it owns exactly once.
internal sealed class HeadMarkerComponent : MonoBehaviour
{
    private const float AppearSeconds = 0.35f;
    private const float GlintSeconds = 0.25f;

    private float spinDegreesPerSecond;
    private float pulsePeriodSeconds;
    private float bobAmplitude;
    private float bobPeriodSeconds;
    private Material? pulseMaterial;
    private Color baseColor;
    private bool emissionAvailable;
    private Vector3 basePosition;
    // Negative infinity reads as 'no glint started yet'.
    private float glintStartedAt = float.NegativeInfinity;

    private float appearElapsed;

    private Material? glintMaterial;
    private float glintPeriodSeconds;
    private float nextGlintAt;
    private bool glintAvailable;
    // True while a glint is running, so its end restores the base emission
    // only once.
    private bool glintWasActive;
    private Color glintBaseEmission;

    private Material[]? ownedMaterials;
    private bool materialsDestroyed;

    internal void Initialize(Material? material, Color color, float spinDps, float pulsePeriod, float bobAmp,
        float bobPeriod, Material? glintMat = null, float glintPeriod = 0f)
    {
        pulseMaterial = material;
        baseColor = color;
        spinDegreesPerSecond = spinDps;
        pulsePeriodSeconds = pulsePeriod;
        bobAmplitude = bobAmp;
        bobPeriodSeconds = bobPeriod;
        // The local position captured here is the centre of the bob, so Initialize must run after
        // the builder sets it.
        basePosition = transform.localPosition;

        if (material != null && material.HasProperty("_EmissionColor"))
        {
            material.EnableKeyword("_EMISSION");
            emissionAvailable = true;
        }

        glintMaterial = glintMat;
        glintPeriodSeconds = glintPeriod;
        if (glintMat != null && glintPeriod > 0f && glintMat.HasProperty("_EmissionColor"))
        {
            glintMat.EnableKeyword("_EMISSION");
            glintBaseEmission = glintMat.GetColor("_EmissionColor");
            glintAvailable = true;
            // First glint after 0.7–1.3 glint periods (jittered).
            nextGlintAt = Time.time + (glintPeriod * UnityEngine.Random.Range(0.7f, 1.3f));
        }
    }

    internal void TakeOwnership(params Material[] mats)
    {
        // The array is stored as given, so a null or destroyed entry is skipped at destroy time.
        ownedMaterials = mats;
    }

    // Idempotent: the owned materials are destroyed exactly once.
    internal void DestroyOwnedMaterials()
    {
        if (materialsDestroyed || ownedMaterials == null) return;
        // The flag is set before the loop, so a second call, or OnDestroy after an explicit call,
        // never destroys anything twice.
        materialsDestroyed = true;
        foreach (Material mat in ownedMaterials)
            if (mat != null) Destroy(mat);
    }

    private void OnDestroy()
    {
        DestroyOwnedMaterials();
    }

    private void OnEnable()
    {
        appearElapsed = 0f;
        // Each enable restarts the appear from zero scale, so re-showing a marker pops it in
        // again.
        transform.localScale = Vector3.zero;
        if (glintAvailable)
        {
            // The glint timer is re-jittered on enable so a re-shown marker does not glint
            // immediately from a stale time.
            nextGlintAt = Time.time + (glintPeriodSeconds * UnityEngine.Random.Range(0.7f, 1.3f));
        }
    }

    private void Update()
    {
        // Ease-out-back (c=1.70158): a small overshoot, then settles to 1 by
        // the end of the appear window.
        if (appearElapsed < AppearSeconds)
        {
            appearElapsed += Time.deltaTime;
            // s runs from -1 to 0, so the scale starts at 0 and ends at exactly 1. It peaks near
            // 1.1 at s = -0.41, about 0.21 seconds in.
            float s = Mathf.Clamp01(appearElapsed / AppearSeconds) - 1f;
            const float EaseC = 1.70158f;
            transform.localScale = Vector3.one * (1f + (EaseC + 1f) * s * s * s + EaseC * s * s);
        }

        if (spinDegreesPerSecond != 0f)
        {
            transform.Rotate(0f, spinDegreesPerSecond * Time.deltaTime, 0f);
        }

        if (bobAmplitude > 0f)
        {
            // A zero bobPeriod would divide by zero here; only a positive bobAmplitude reaches
            // this line.
            float y = bobAmplitude * Mathf.Sin(Time.time * (Mathf.PI * 2f / bobPeriodSeconds));
            transform.localPosition = basePosition + new Vector3(0f, y, 0f);
        }

        if (emissionAvailable && pulseMaterial != null)
        {
            // The multiplier swings between 0.6 and 1.5 around 1.05, so the emission never goes
            // dark.
            float scale = 1.05f + 0.45f * Mathf.Sin(Time.time * (Mathf.PI * 2f / pulsePeriodSeconds));
            pulseMaterial.SetColor(EmissionColorId, baseColor * scale);
        }

        // Periodic white glint: every few seconds, a smooth ~0.25s fade from
        // the material's emission towards white and back.
        if (glintAvailable && glintMaterial != null)
        {
            if (Time.time >= nextGlintAt)
            {
                // A new glint starts mid-frame; t is 0 on this frame, so the rise begins at the
                // rest emission.
                glintStartedAt = Time.time;
                nextGlintAt = Time.time + (glintPeriodSeconds * UnityEngine.Random.Range(0.7f, 1.3f));
            }

            // Before the first glint, glintStartedAt is negative infinity, so t is infinity and
            // the glint takes the rest branch.
            float t = (Time.time - glintStartedAt) / GlintSeconds;
            if (t < 1f)
            {
                glintWasActive = true;
                // Rises to full at the midpoint and falls back to rest.
                float folded = t < 0.5f ? t * 2f : 2f - (t * 2f);
                float glint = Mathf.SmoothStep(0f, 1f, folded);
                // When the glint material is also the pulse material, start
                // from the live pulse value; otherwise from the cached base.
                Color restBase = ReferenceEquals(glintMaterial, pulseMaterial) && emissionAvailable
                    ? baseColor * (1.05f + 0.45f * Mathf.Sin(Time.time * (Mathf.PI * 2f / pulsePeriodSeconds)))
                    : glintBaseEmission;
                // At the peak, emission reaches white times 1.6, which exceeds 1 to read as a
                // bright flash.
                glintMaterial.SetColor(EmissionColorId, Color.Lerp(restBase, Color.white * 1.6f, glint));
            }
            else
            {
                // Restore the base emission once the glint ends; a shared
                // pulse material is already rewritten by the pulse each frame.
                if (glintWasActive)
                {
                    glintWasActive = false;
                    // A shared material is not reset here, since the pulse rewrites it on the next
                    // frame.
                    if (!ReferenceEquals(glintMaterial, pulseMaterial))
                    {
                        glintMaterial.SetColor(EmissionColorId, glintBaseEmission);
                    }
                }
            }
        }

        // Only fully static markers stop updating; any spin, bob, pulse or glint keeps Update
        // running.
        if (appearElapsed >= AppearSeconds && spinDegreesPerSecond == 0f && bobAmplitude <= 0f
            && !emissionAvailable && !glintAvailable)
        {
            enabled = false;
        }
    }

    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
}
