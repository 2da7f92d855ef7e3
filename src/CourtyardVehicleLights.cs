/*
 * Drives the emissive glow of three car materials and a ceiling light from a two-bit state, and
 * highlights whichever control is in focus. Awake gives each matched material slot its own copy
 * with emission on, and puts the array back on the renderer. ApplyState then writes emission
 * colours into those copies, and both SetFocus and Toggle go through it. FindControl tests a world
 * ray against two boxes stored in renderer-local space. OnDestroy puts back the original material
 * array and destroys the copies.
 */
using UnityEngine;

namespace ZenteTro
{
    /// <summary>
    /// Turns the Volga's emissive panels into in-world switches. The ceiling light also
    /// illuminates the cabin; the instrument panel only changes emissive materials.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CourtyardVehicleLights : MonoBehaviour
    {
        public Renderer carRenderer;
        public Light ceilingLight;
        /// <summary>
        /// ApplyState switches this off on every call, so ceilingLight is the only light this
        /// component turns on.
        /// </summary>
        [HideInInspector] public Light instrumentLight; // retained for old serialized scenes
        [Min(0)] public float instrumentBrightness = 0.18f;
        [Min(0)] public float cabinGlowBrightness = 2f;
        [Tooltip("Interaction bounds in the car renderer's local coordinates, baked by the lighting setup.")]
        public Bounds ceilingTarget;
        public Bounds instrumentTarget;

        /// <summary>
        /// Kept so OnDestroy can hand the renderer its original array and tell the copies apart by
        /// reference.
        /// </summary>
        Material[] originals;
        Material[] materials;
        /// <summary>
        /// These are slot indices into materials, and each stays -1 when no slot matches, so
        /// Emission ignores it.
        /// </summary>
        int ceiling = -1, dials = -1, needles = -1;
        /// <summary>
        /// Uses FindControl's codes: 0 is the cabin, 1 the dashboard and -1 is nothing.
        /// </summary>
        int focusedControl = -1;

        public bool CabinOn { get; private set; }
        public bool InstrumentsOn { get; private set; }
        /// <summary>
        /// Bit 1 is the cabin and bit 2 the instruments, so cabin on with instruments off gives 1,
        /// and both on give 3.
        /// </summary>
        public byte State => (byte)((CabinOn ? 1 : 0) | (InstrumentsOn ? 2 : 0));

        void Awake()
        {
            if (carRenderer == null) carRenderer = GetComponentInChildren<MeshRenderer>();
            if (carRenderer != null)
            {
                originals = carRenderer.sharedMaterials;
                materials = (Material[])originals.Clone();
                for (int i = 0; i < originals.Length; i++)
                {
                    if (originals[i] == null) continue;
                    string materialName = originals[i].name;
                    // A name with a " (" suffix also matches, and if several slots match, the last
                    // index is the one that gets driven.
                    if (materialName == "Volga_10" || materialName.StartsWith("Volga_10 (")) ceiling = i;
                    else if (materialName == "Volga_24" || materialName.StartsWith("Volga_24 (")) dials = i;
                    else if (materialName == "Volga_19" || materialName.StartsWith("Volga_19 (")) needles = i;
                    else continue;
                    // Only matched slots get a new Material, so the SetColor calls never touch the
                    // shared asset.
                    materials[i] = new Material(originals[i]);
                    materials[i].EnableKeyword("_EMISSION");
                    // This keeps the emission change out of global illumination, so it shows only
                    // on the material itself.
                    materials[i].globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                }
                carRenderer.sharedMaterials = materials;
            }
            // Starts with everything off and writes black emission into every matched slot.
            ApplyState(0);
        }

        /// <summary>0 cabin, 1 dashboard, -1 neither; the closest hit within reach wins.</summary>
        public int FindControl(Ray ray, float reach, out Vector3 hitPoint)
        {
            hitPoint = default;
            if (carRenderer == null) return -1;
            Transform t = carRenderer.transform;
            // The bounds are local, so the ray is moved into local space, where a scaled transform
            // changes distances, and each hit is therefore measured again in world space.
            Ray localRay = new Ray(t.InverseTransformPoint(ray.origin), t.InverseTransformVector(ray.direction));
            int best = -1;
            // Starting at reach makes any hit farther away than reach lose.
            float bestDistance = reach;
            for (int i = 0; i < 2; i++)
            {
                Bounds target = i == 0 ? ceilingTarget : instrumentTarget;
                // A box of zero size counts as unset.
                if (target.size.sqrMagnitude <= 0f || !target.IntersectRay(localRay, out float distance)) continue;
                Vector3 localHit = localRay.GetPoint(distance);
                Vector3 worldHit = t.TransformPoint(localHit);
                float worldDistance = Vector3.Distance(ray.origin, worldHit);
                // The comparison is strict, so at an equal distance the ceiling, tested first,
                // wins.
                if (worldDistance < bestDistance) { bestDistance = worldDistance; best = i; hitPoint = worldHit; }
            }
            return best;
        }

        public void SetFocus(int control)
        {
            if (focusedControl == control) return;
            focusedControl = control;
            // A focus change only alters the glow, so the current State is applied again and keeps
            // the on/off flags as they are.
            ApplyState(State);
        }

        public void ApplyState(byte state)
        {
            CabinOn = (state & 1) != 0;
            InstrumentsOn = (state & 2) != 0;
            if (ceilingLight != null) ceilingLight.enabled = CabinOn;
            if (instrumentLight != null) instrumentLight.enabled = false;
            Color controlGlow = new Color(0.2f, 0.85f, 0.65f) * 0.7f;
            // The dashboard highlight is 0.06 of the colour, against 0.7 for the ceiling, and it
            // is added on top of the base emission.
            Color dashFocus = focusedControl == 1 ? new Color(0.2f, 0.85f, 0.65f) * 0.06f : Color.black;
            Emission(ceiling, (CabinOn ? new Color(1f, .76f, .42f) * cabinGlowBrightness : Color.black) + (focusedControl == 0 ? controlGlow : Color.black));
            Emission(dials, (InstrumentsOn ? new Color(.28f, .75f, .36f) * instrumentBrightness : Color.black) + dashFocus);
            Emission(needles, (InstrumentsOn ? new Color(1f, .55f, .2f) * instrumentBrightness : Color.black) + dashFocus);
        }
        void Emission(int index, Color color)
        {
            // Does nothing when no renderer was found or the slot did not match.
            if (materials != null && index >= 0) materials[index].SetColor("_EmissionColor", color);
        }

        /// <summary>
        /// The XOR flips one bit: with State 1, Toggle(true) gives 1^2=3, and Toggle(false) gives
        /// 0.
        /// </summary>
        public void Toggle(bool instruments) => ApplyState((byte)(State ^ (instruments ? 2 : 1)));

        void OnDestroy()
        {
            if (materials == null) return;
            // The original array goes back onto the renderer before the copies it still refers to
            // are destroyed.
            if (carRenderer != null) carRenderer.sharedMaterials = originals;
            for (int i = 0; i < materials.Length; i++) if (materials[i] != originals[i]) Destroy(materials[i]);
        }
    }
}
