/*
 * Two short-lived effect components spawned at a world point: a fire-and-smoke burst with an
 * expanding ring, and ground cracks with thrown rubble. Spawn makes the object, marks it through
 * DioTimeWorld.MarkRollerEffect, sets its position and adds the component. Start builds the
 * children and per-instance materials shared by them, so one color change in Update recolors every
 * lobe or crack of that kind. Update advances age only on frames not frozen by a time stop,
 * animates from age, and destroys the object at the end of its life, when OnDestroy frees the
 * materials.
 */
using UnityEngine;

namespace EyesOfHeavenDio;

/// <summary>
/// Sixteen sphere lobes, the first eight fire and the rest smoke, plus a 64-point ring.
/// </summary>
public sealed class DioRollerExplosion : MonoBehaviour
{
    private Material fire, smoke, ringMaterial;
    private Transform[] lobes;
    private Vector3[] offsets;
    private LineRenderer ring;
    private float age;

    public static void Spawn(Vector3 point)
    {
        var go = new GameObject("RoadRollerExplosion");
        DioTimeWorld.MarkRollerEffect(go);
        go.transform.position = point;
        go.AddComponent<DioRollerExplosion>();
    }

    private void Start()
    {
        fire = new Material(DioSpecialAssets.Ghost);
        smoke = new Material(DioSpecialAssets.Ghost);
        fire.SetColor("_Color", new Color(1, .45f, .04f, .85f));
        smoke.SetColor("_Color", new Color(.22f, .17f, .12f, .5f));
        lobes = new Transform[16];
        offsets = new Vector3[16];
        for (int i = 0; i < 16; i++)
        {
            var lobe = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Lobes are visual only, so their colliders are removed.
            var collider = lobe.GetComponent<Collider>(); collider.enabled = false; Destroy(collider);
            lobe.transform.SetParent(transform, false);
            lobes[i] = lobe.transform;
            // Steps of 2.4 radians spread the lobes around a unit circle without lining up;
            // heights cycle through 0.2, 0.4 and 0.6.
            offsets[i] = new Vector3(Mathf.Cos(i * 2.4f), .2f + i % 3 * .2f, Mathf.Sin(i * 2.4f));
            lobe.GetComponent<Renderer>().sharedMaterial = i < 8 ? fire : smoke;
        }
        var ringObject = new GameObject("BlastShockwave");
        ringObject.transform.SetParent(transform, false);
        ring = ringObject.AddComponent<LineRenderer>();
        ringMaterial = new Material(DioFeedback.RingShader);
        ring.sharedMaterial = ringMaterial;
        // Points are local, so the ring follows the explosion's position.
        ring.useWorldSpace = false; ring.positionCount = 64; ring.loop = true;
    }

    private void Update()
    {
        // While time is stopped the blast stays frozen, unless it is exempt.
        if (DioTimeWorld.Active && !GetComponent<DioTimeStopExempt>()) return;
        // Frozen frames add nothing, so the 1.6 second life counts only running time.
        age += Time.deltaTime;
        if (age >= 1.6f) { Destroy(gameObject); return; }
        // ramp reaches 1 at 0.32 s and decay reaches 0 at 0.65 s; at 0.16 s ramp is 0.5 and decay
        // about 0.75.
        float ramp = Mathf.Clamp01(age / .32f), decay = 1 - Mathf.Clamp01(age / .65f);
        // Fire shifts from yellow-orange toward red and is fully transparent by 0.65 s.
        fire.SetColor("_Color", new Color(1, Mathf.Lerp(.85f, .18f, ramp), .04f, decay * .85f));
        // Smoke alpha falls linearly from 0.45 to 0 over the whole life.
        smoke.SetColor("_Color", new Color(.22f, .17f, .12f, .45f * (1 - age / 1.6f)));
        for (int i = 0; i < lobes.Length; i++)
        {
            bool fireLobe = i < 8;
            // Fire lobes burst out to 3.5 times their offsets and stop when ramp tops out; smoke
            // keeps drifting out at 3 and rising at 2 units per second.
            lobes[i].localPosition = offsets[i] * (fireLobe ? ramp * 3.5f : age * 3f) + Vector3.up * (fireLobe ? 0 : age * 2f);
            lobes[i].localScale = Vector3.one * (fireLobe ? Mathf.Lerp(.3f, 5f, ramp) : 1.5f + age * 2f);
        }
        // The ring grows from 0.5 to 12 units over 0.5 s, thins to nothing by 0.7 s and lies 1.05
        // below the spawn point.
        float radius = Mathf.Lerp(.5f, 12f, Mathf.Clamp01(age / .5f));
        ring.startWidth = ring.endWidth = .25f * (1 - Mathf.Clamp01(age / .7f));
        ring.startColor = ring.endColor = new Color(1, .6f, .15f, decay);
        for (int i = 0; i < 64; i++)
        {
            float a = i * Mathf.PI * 2 / 64;
            ring.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, -1.05f, Mathf.Sin(a) * radius));
        }
    }

    /// <summary>
    /// The three materials were created in Start and are freed here.
    /// </summary>
    private void OnDestroy()
    {
        if (fire) Destroy(fire);
        if (smoke) Destroy(smoke);
        if (ringMaterial) Destroy(ringMaterial);
    }
}

/// <summary>
/// Ground cracks where the roller lands: glowing fissures run out from the point and rubble hops
/// up, then all of it fades within 1.2 seconds.
/// </summary>
public sealed class DioGroundBreak : MonoBehaviour
{
    private Material crackMaterial, rubbleMaterial;
    private LineRenderer[] cracks;
    private Vector3[][] paths;
    private Transform[] rubble;
    private Vector3[] throws;
    private float scale = 1f, age;

    /// <summary>
    /// scale multiplies crack length and start width, rubble throw distance and rubble size.
    /// </summary>
    public static void Spawn(Vector3 point, float scale)
    {
        var go = new GameObject("RoadRollerGroundBreak");
        // Marked before its first frame, like the explosion.
        DioTimeWorld.MarkRollerEffect(go);
        go.transform.position = point;
        // Start runs after this assignment, so it builds with the given scale.
        go.AddComponent<DioGroundBreak>().scale = scale;
    }

    private void Start()
    {
        crackMaterial = new Material(DioFeedback.RingShader);
        rubbleMaterial = new Material(DioSpecialAssets.Ghost);
        rubbleMaterial.SetColor("_Color", new Color(.3f, .24f, .18f, .9f));
        cracks = new LineRenderer[10];
        paths = new Vector3[10][];
        for (int i = 0; i < 10; i++)
        {
            var crack = new GameObject("GroundCrack");
            crack.transform.SetParent(transform, false);
            cracks[i] = crack.AddComponent<LineRenderer>();
            cracks[i].sharedMaterial = crackMaterial;
            cracks[i].useWorldSpace = false; cracks[i].positionCount = 6;
            // End width stays 0.04 whatever the scale.
            cracks[i].startWidth = .22f * scale; cracks[i].endWidth = .04f;
            // Ten spokes, each 2.5 to 4 times the scale long; every joint after the first strays
            // up to 0.45 radians off its spoke, which makes the crack zigzag.
            float spoke = i * Mathf.PI * 2 / 10 + Random.Range(-.25f, .25f), length = scale * Random.Range(2.5f, 4f);
            paths[i] = new Vector3[6];
            for (int p = 0; p < 6; p++)
            {
                float a = spoke + (p == 0 ? 0 : Random.Range(-.45f, .45f));
                // Joint p sits p/5 of the way out, so joint 0 is the center; a 3-unit crack has
                // joints at 0, 0.6 and so on up to 3.
                paths[i][p] = new Vector3(Mathf.Cos(a) * length * p / 5, .05f, Mathf.Sin(a) * length * p / 5);
            }
        }
        rubble = new Transform[8];
        throws = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            var chunk = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Same as the explosion lobes: disabled at once, since Destroy waits for the frame end.
            var collider = chunk.GetComponent<Collider>(); collider.enabled = false; Destroy(collider);
            chunk.transform.SetParent(transform, false);
            chunk.GetComponent<Renderer>().sharedMaterial = rubbleMaterial;
            rubble[i] = chunk.transform;
            float a = i * Mathf.PI * 2 / 8 + Random.Range(-.3f, .3f);
            // Each chunk flies 1.5 to 3 scaled units outward and is thrown up at 5 to 8 units per
            // second.
            throws[i] = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Random.Range(1.5f, 3f) * scale + Vector3.up * Random.Range(5f, 8f);
        }
    }

    private void Update()
    {
        // Frozen by a time stop unless exempt, and only unfrozen time counts toward its life.
        if (DioTimeWorld.Active && !GetComponent<DioTimeStopExempt>()) return;
        age += Time.deltaTime;
        if (age >= 1.2f) { Destroy(gameObject); return; }
        // The cracks run out over the first 0.12 seconds; everything fades over the last 0.6.
        float grow = Mathf.Clamp01(age / .12f), fade = 1 - Mathf.Clamp01((age - .6f) / .6f);
        for (int i = 0; i < cracks.Length; i++)
        {
            cracks[i].startColor = cracks[i].endColor = new Color(1, .55f, .15f, fade);
            for (int p = 0; p < 6; p++)
                cracks[i].SetPosition(p, new Vector3(paths[i][p].x * grow, paths[i][p].y, paths[i][p].z * grow));
        }
        // Rubble flies on an arc under 20 units of gravity and rests where it comes back down.
        for (int i = 0; i < rubble.Length; i++)
        {
            // Height vy·t − 10t² is zero again at t = vy/10, so a chunk thrown up at 6 lands at
            // 0.6 s and stays there.
            float flight = Mathf.Min(age, throws[i].y / 10f);
            rubble[i].localPosition = throws[i] * flight + Vector3.down * 10f * flight * flight + Vector3.up * .1f;
            // Chunks are flattened to 0.6 in height and shrink with the fade.
            rubble[i].localScale = new Vector3(1, .6f, 1) * .35f * scale * fade;
        }
    }

    /// <summary>
    /// The materials created in Start are freed here.
    /// </summary>
    private void OnDestroy()
    {
        if (crackMaterial) Destroy(crackMaterial);
        if (rubbleMaterial) Destroy(rubbleMaterial);
    }
}
