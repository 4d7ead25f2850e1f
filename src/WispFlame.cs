using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace CyleTia;

// Llama de Wisp Tea: flota sobre los pies de su dueno, proyecta un cono de luz azulada hacia donde mira, con un brillo
// suave alrededor, y vuela hasta el enemigo que paraliza. Durante la espera brilla menos.
public class WispFlame : MonoBehaviour
{
    private static readonly Color Bluish = new(0.55f, 0.8f, 1f);
    /// <summary>
    /// Seconds of the trip to the target and back.
    /// </summary>
    private const float FlySeconds = 1.2f;

    public float cooldownUntil;
    public bool lightOn = true;

    private PlayerControllerB owner;
    private Material material;
    private HDAdditionalLightData cone, glow;
    private Transform target;
    private float flyStart = -1f;

    internal void Init(PlayerControllerB owner, Mesh mesh, Material mat)
    {
        this.owner = owner;
        gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
        // Each flame dims on its own cooldown, so it draws with its own copy of the shared material.
        material = mat != null ? new Material(mat) : null;
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // The model is one unit tall, so its scale is its height in metres.
        transform.localScale = Vector3.one * Perks.WispFlameSize.Value;
        cone = MakeLight("WispCone", HDLightTypeAndShape.ConeSpot, Perks.WispLightRange.Value);
        cone.SetSpotAngle(Perks.WispLightAngle.Value);
        glow = MakeLight("WispGlow", HDLightTypeAndShape.Point, 3f);
    }

    private HDAdditionalLightData MakeLight(string name, HDLightTypeAndShape shape, float range)
    {
        GameObject go = new(name);
        go.transform.SetParent(transform, false);
        HDAdditionalLightData hd = go.AddHDLight(shape);
        hd.SetColor(Bluish);
        hd.SetRange(range);
        hd.EnableShadows(false);
        return hd;
    }

    /// <summary>
    /// The flame goes to the target and comes back to its owner within FlySeconds.
    /// </summary>
    internal void FlyTo(Transform target)
    {
        this.target = target;
        flyStart = Time.time;
    }

    private void Update()
    {
        if (owner == null) { Destroy(gameObject); return; }
        Vector3 home = owner.transform.position + Vector3.up * Perks.WispHeight.Value;
        float u = (Time.time - flyStart) / FlySeconds;
        if (flyStart < 0f || u >= 1f || target == null) { flyStart = -1f; transform.position = home; }
        else transform.position = Vector3.Lerp(home, target.position + Vector3.up, Mathf.Sin(u * Mathf.PI));

        // Until cooldownUntil every brightness is dimmed. Outside the facility the cone is weaker, so it
        // doesn't blind in daylight.
        float dim = Time.time < cooldownUntil ? Perks.WispCooldownDim.Value : 1f;
        float outdoor = owner.isInsideFactory ? 1f : Perks.WispOutdoorFactor.Value;
        cone.SetIntensity(Perks.WispLightIntensity.Value * outdoor * dim);
        cone.GetComponent<Light>().enabled = lightOn;
        glow.SetIntensity(Perks.WispGlowIntensity.Value * dim);
        // The cone points where the owner looks.
        cone.transform.rotation = (owner.gameplayCamera != null ? owner.gameplayCamera.transform : owner.transform).rotation;
        if (material != null) material.SetColor("_BaseColor", new Color(dim, dim, dim));
    }
}
