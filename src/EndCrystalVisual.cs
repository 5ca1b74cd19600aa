/*
 * Builds and animates a crystal's look on each client: two nested spinning cubes with a pink
 * light, plus a beam to the dragon while this crystal is the healer EndCrystalHealing chose.
 * Enabling registers the owning body in EndCrystals.crystals and disabling removes it, so the list
 * follows the visual's active state. Both materials are created once and shared by every instance.
 */
using RoR2;
using UnityEngine;

namespace TheEndMod;

/// <summary>Local animation for the crystal (spinning cubes + healing beam).</summary>
internal class EndCrystalVisual : MonoBehaviour
{
    Transform inner, outer;
    LineRenderer beam;
    static Material crystalMat;
    static Material beamMat;
    float t;
    CharacterBody body;

    void OnEnable()
    {
        body = GetComponentInParent<CharacterBody>();
        // The Contains check stops a re-enabled visual from adding its body twice.
        if (body && !EndCrystals.crystals.Contains(body)) EndCrystals.crystals.Add(body);
    }
    void OnDisable() { EndCrystals.crystals.Remove(body); }

    void Start()
    {
        if (!crystalMat)
        {
            crystalMat = Assets.Lit("matEndCrystal", PixelTextures.Crystal, Color.white, 0.8f,
                PixelTextures.Crystal, new Color(1f, 0.6f, 1f), 2.5f);
            beamMat = Assets.Lit("matEndBeam", PixelTextures.White, Color.black, 0f,
                PixelTextures.White, new Color(1f, 0.5f, 1f), 6f);
        }
        var host = body ? body.transform : transform.parent;
        if (host) transform.SetPositionAndRotation(host.position, host.rotation);

        // Dividing by the parent's world scale cancels it, so cube sizes stay in world units; a
        // parent scale of 0.5 gives a local scale of 2. The 0.001 floor keeps a zero scale from
        // dividing by zero.
        Vector3 ps = transform.parent ? transform.parent.lossyScale : Vector3.one;
        transform.localScale = new Vector3(1f / Mathf.Max(0.001f, ps.x), 1f / Mathf.Max(0.001f, ps.y),
            1f / Mathf.Max(0.001f, ps.z));

        outer = MakeCube("Outer", 2.6f);
        inner = MakeCube("Inner", 1.5f);

        var light = gameObject.AddComponent<Light>();
        light.color = new Color(1f, 0.45f, 1f);
        light.range = 22f;
        light.intensity = 3f;

        beam = gameObject.AddComponent<LineRenderer>();
        beam.material = beamMat;
        beam.startWidth = 0.6f;
        beam.endWidth = 0.4f;
        beam.positionCount = 2;
        beam.enabled = false;
    }

    Transform MakeCube(string name, float size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var b = new MeshUtil.BoxBuilder(1f / size);
        b.Box(Vector3.zero, Vector3.one * size);
        go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh("mesh" + name);
        go.AddComponent<MeshRenderer>().sharedMaterial = crystalMat;
        return go.transform;
    }

    void Update()
    {
        t += Time.deltaTime;
        outer.localRotation = Quaternion.Euler(t * 40f, t * 60f, 0f);
        inner.localRotation = Quaternion.Euler(-t * 70f, 0f, t * 50f);
        // Bobs 0.3 above and below CoreHeight, with one full swing every π seconds.
        float hover = EndCrystals.CoreHeight + Mathf.Sin(t * 2f) * 0.3f;
        inner.localPosition = outer.localPosition = new Vector3(0, hover, 0);

        var healer = EndCrystalHealing.currentHealer;
        // Only the crystal whose own body is the chosen healer draws a beam, and only while the
        // dragon exists.
        bool healing = healer && healer == body && EndCrystalHealing.dragonBody;
        beam.enabled = healing;
        if (healing)
        {
            beam.SetPosition(0, outer.position);
            beam.SetPosition(1, EndCrystalHealing.dragonBody.corePosition);
        }
    }
}
