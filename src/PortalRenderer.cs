/*
 * Recolors a portal's lights, particle systems and particle materials from a PortalColorSet, and
 * can put them back. Apply picks a visual root, snapshots that root's current state the first time
 * it sees a portal, and then overwrites the colors. Later Apply calls reuse that snapshot, so
 * Restore returns the portal to its state before the first Apply. Restore then forgets the
 * snapshot, letting the next Apply take a fresh one. Snapshots live in one static dictionary keyed
 * by the portal's instance ID.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortalFlare
{
    // Visual policy: this renderer is VFX-only:
    //   - recolors all discovered particle systems, lights, and existing color properties under the portal visual root
    //   - preserves original colors/state so Restore leaves the portal vanilla.
    //
    // The activation argument is ignored for rendering; it is only reported by the debug visual dump.
    internal static class PortalRenderer
    {
        /// <summary>
        /// Property IDs are looked up once. The same three IDs drive both recoloring and the
        /// material snapshot in Capture, so a property added to one list must be added to the
        /// other.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int TintColorId = Shader.PropertyToID("_TintColor");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Holds one snapshot per portal from its first Apply until Restore. An entry is never
        /// replaced while present, so repeated Apply calls cannot overwrite the original colors
        /// with already recolored ones.
        /// </summary>
        private static readonly Dictionary<int, PortalVisualDefaults> DefaultsByPortal = new Dictionary<int, PortalVisualDefaults>();

        internal static void Apply(TeleportWorld portal, PortalColorSet colors)
        {
            if (portal == null || colors == null)
            {
                return;
            }

            Transform root = GetVisualRoot(portal);
            if (root == null)
            {
                return;
            }

            // Capture must run before ApplyLights and ApplyParticles. Capturing after them would
            // record the new colors and leave Restore with nothing to undo.
            int key = portal.GetInstanceID();
            if (!DefaultsByPortal.ContainsKey(key))
            {
                DefaultsByPortal[key] = PortalVisualDefaults.Capture(root);
            }

            // The two counts only feed the debug log line below.
            int lightCount = ApplyLights(root, colors);
            int particleCount = ApplyParticles(root, colors);

            if (ModConfig.DebugRenderingLogging != null && ModConfig.DebugRenderingLogging.Value)
            {
                PortalFlareLog.Rendering(
                    "VFX-only color apply complete. lights=" + lightCount +
                    ", particles=" + particleCount +
                    ", root='" + root.name + "', portal=" + PortalFlareLog.DescribePortal(portal));
            }
        }

        /// <summary>
        /// Does nothing for a portal that was never applied. Otherwise it writes the snapshot back
        /// and drops it. Lights or particle systems added under the root after the snapshot are not
        /// in it, so they keep their applied colors.
        /// </summary>
        internal static void Restore(TeleportWorld portal)
        {
            if (portal == null)
            {
                return;
            }

            int key = portal.GetInstanceID();
            PortalVisualDefaults defaults;
            if (!DefaultsByPortal.TryGetValue(key, out defaults))
            {
                return;
            }

            defaults.Restore();
            DefaultsByPortal.Remove(key);
        }

        internal static void SetActivationVisual(TeleportWorld portal, bool active)
        {
            if (portal == null)
            {
                return;
            }

            if (ModConfig.DebugPortalVisualDump != null && ModConfig.DebugPortalVisualDump.Value)
            {
                DumpVisualState(portal, active);
            }
        }

        /// <summary>
        /// Prefers a direct child named "_target_found_red", then the first such name found by a
        /// depth-first search of all descendants, and finally the portal's own transform. This
        /// fallback means Apply has a root for any non-null portal.
        /// </summary>
        private static Transform GetVisualRoot(TeleportWorld portal)
        {
            if (portal == null)
            {
                return null;
            }

            Transform direct = portal.transform.Find("_target_found_red");
            if (direct != null)
            {
                return direct;
            }

            Transform found = FindChildRecursive(portal.transform, "_target_found_red");
            if (found != null)
            {
                return found;
            }

            return portal.transform;
        }

        /// <summary>
        /// Searches depth-first in child order, so a match deep in an earlier child's subtree wins
        /// over a shallower match in a later child. Example: if child 0 has a grandchild with the
        /// name and child 1 has the name itself, the grandchild is returned.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string childName)
        {
            if (root == null)
            {
                return null;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child == null)
                {
                    continue;
                }

                if (child.name == childName)
                {
                    return child;
                }

                Transform nested = FindChildRecursive(child, childName);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        private static int ApplyLights(Transform root, PortalColorSet colors)
        {
            int count = 0;
            // Passing true includes inactive objects, so lights that are currently switched off
            // are recolored too.
            Light[] lights = root.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (light == null)
                {
                    continue;
                }

                light.color = colors.PointLight;
                count++;
            }

            return count;
        }

        private static int ApplyParticles(Transform root, PortalColorSet colors)
        {
            int count = 0;
            ParticleSystem[] particleSystems = root.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < particleSystems.Length; i++)
            {
                ParticleSystem particleSystem = particleSystems[i];
                if (particleSystem == null)
                {
                    continue;
                }

                ApplyParticleSystem(particleSystem, colors);
                count++;
            }

            return count;
        }

        private static void ApplyParticleSystem(ParticleSystem particleSystem, PortalColorSet colors)
        {
            // Color over lifetime is forced on with the set's gradient. Unity multiplies it with
            // each particle's start color, which the two-color MinMaxGradient below picks at
            // random between Start1 and Start2.
            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particleSystem.colorOverLifetime;
            colorOverLifetime.enabled = true;
            colorOverLifetime.color = colors.Gradient;

            ParticleSystem.MainModule main = particleSystem.main;
            main.startColor = new ParticleSystem.MinMaxGradient(colors.Start1, colors.Start2);

            Renderer renderer = particleSystem.GetComponent<Renderer>();
            if (renderer == null)
            {
                return;
            }

            // Renderer.material gives this renderer its own material instance, the same one
            // Capture recorded, so recoloring leaves the shared material asset untouched.
            Material material = renderer.material;
            if (material == null)
            {
                return;
            }

            SetMaterialColor(material, ColorId, colors.Start1);
            SetMaterialColor(material, TintColorId, colors.Start1);
            // Emission is Start1 scaled by ColorIntensity, with the factor floored at 1 so it
            // never drops below Start1. Example: intensity 0.5 gives factor 1, while intensity 2.5
            // gives Start1 * 2.5. The factor scales alpha as well.
            SetMaterialColor(material, EmissionColorId, colors.Start1 * Mathf.Max(1f, ModConfig.ColorIntensity.Value));
        }

        /// <summary>
        /// Properties the shader lacks are skipped, so the same three calls work across materials
        /// with different shaders.
        /// </summary>
        private static void SetMaterialColor(Material material, int propertyId, Color color)
        {
            if (material != null && material.HasProperty(propertyId))
            {
                material.SetColor(propertyId, color);
            }
        }

        /// <summary>
        /// Logs the root and the total light and particle counts, then one line for each particle
        /// system up to a limit of 40. Null entries are skipped and do not count toward that limit.
        /// Any exception ends the dump with a single log line instead of reaching the caller.
        /// </summary>
        private static void DumpVisualState(TeleportWorld portal, bool requestedActive)
        {
            try
            {
                Transform root = GetVisualRoot(portal);
                PortalFlareLog.Rendering(
                    "VISUAL-DUMP vfx-only requestedActiveIgnored=" + requestedActive +
                    ", root='" + (root != null ? root.name : "null") +
                    "', portal=" + PortalFlareLog.DescribePortal(portal));

                if (root == null)
                {
                    return;
                }

                Light[] lights = root.GetComponentsInChildren<Light>(true);
                ParticleSystem[] particleSystems = root.GetComponentsInChildren<ParticleSystem>(true);
                PortalFlareLog.Rendering("VISUAL-DUMP vfx-only counts lights=" + lights.Length + ", particles=" + particleSystems.Length);

                int max = 40;
                int printed = 0;
                for (int i = 0; i < particleSystems.Length && printed < max; i++)
                {
                    ParticleSystem ps = particleSystems[i];
                    if (ps == null)
                    {
                        continue;
                    }

                    GameObject go = ps.gameObject;
                    Renderer renderer = ps.GetComponent<Renderer>();
                    PortalFlareLog.Rendering(
                        "VISUAL-DUMP particle name='" + ps.name +
                        "', activeSelf=" + (go != null && go.activeSelf) +
                        ", activeInHierarchy=" + (go != null && go.activeInHierarchy) +
                        ", psPlaying=" + ps.isPlaying +
                        ", psEmission=" + ps.emission.enabled +
                        ", rendererEnabled=" + (renderer != null && renderer.enabled));
                    printed++;
                }
            }
            catch (Exception ex)
            {
                PortalFlareLog.Rendering("VISUAL-DUMP failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Snapshot of one portal's effect colors, taken with the same inactive-inclusive searches
        /// that Apply uses. It therefore covers what Apply recolors in that same call.
        /// </summary>
        private sealed class PortalVisualDefaults
        {
            private readonly List<LightState> _lights = new List<LightState>();
            private readonly List<ParticleState> _particles = new List<ParticleState>();
            private readonly List<MaterialState> _materials = new List<MaterialState>();

            internal static PortalVisualDefaults Capture(Transform root)
            {
                PortalVisualDefaults defaults = new PortalVisualDefaults();
                if (root == null)
                {
                    return defaults;
                }

                Light[] lights = root.GetComponentsInChildren<Light>(true);
                for (int i = 0; i < lights.Length; i++)
                {
                    Light light = lights[i];
                    if (light == null)
                    {
                        continue;
                    }

                    defaults._lights.Add(new LightState(light, light.color));
                }

                ParticleSystem[] particleSystems = root.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < particleSystems.Length; i++)
                {
                    ParticleSystem ps = particleSystems[i];
                    if (ps == null)
                    {
                        continue;
                    }

                    // The start color, the enabled flag for color over lifetime and its color are
                    // all saved, because ApplyParticleSystem changes all three.
                    defaults._particles.Add(new ParticleState(ps, ps.main.startColor, ps.colorOverLifetime.enabled, ps.colorOverLifetime.color));
                    Renderer renderer = ps.GetComponent<Renderer>();
                    if (renderer != null && renderer.material != null)
                    {
                        Material material = renderer.material;
                        // Adds one entry per property. MaterialState records whether the shader
                        // has that property, so properties that were absent are never written
                        // back.
                        defaults._materials.Add(new MaterialState(material, ColorId));
                        defaults._materials.Add(new MaterialState(material, TintColorId));
                        defaults._materials.Add(new MaterialState(material, EmissionColorId));
                    }
                }

                return defaults;
            }

            /// <summary>
            /// Writes back lights, then particle modules, then material colors. Each entry's own
            /// Restore skips an object that is gone.
            /// </summary>
            internal void Restore()
            {
                for (int i = 0; i < _lights.Count; i++)
                {
                    _lights[i].Restore();
                }

                for (int i = 0; i < _particles.Count; i++)
                {
                    _particles[i].Restore();
                }

                for (int i = 0; i < _materials.Count; i++)
                {
                    _materials[i].Restore();
                }
            }
        }

        private sealed class LightState
        {
            private readonly Light _light;
            private readonly Color _color;

            internal LightState(Light light, Color color)
            {
                _light = light;
                _color = color;
            }

            internal void Restore()
            {
                // Unity's overloaded null check also treats a destroyed Light as null, so
                // restoring after the light is gone does nothing.
                if (_light != null)
                {
                    _light.color = _color;
                }
            }
        }

        private sealed class ParticleState
        {
            private readonly ParticleSystem _particle;
            private readonly ParticleSystem.MinMaxGradient _startColor;
            private readonly bool _colorOverLifetimeEnabled;
            private readonly ParticleSystem.MinMaxGradient _colorOverLifetimeColor;

            internal ParticleState(ParticleSystem particle, ParticleSystem.MinMaxGradient startColor, bool colorOverLifetimeEnabled, ParticleSystem.MinMaxGradient colorOverLifetimeColor)
            {
                _particle = particle;
                _startColor = startColor;
                _colorOverLifetimeEnabled = colorOverLifetimeEnabled;
                _colorOverLifetimeColor = colorOverLifetimeColor;
            }

            internal void Restore()
            {
                if (_particle == null)
                {
                    return;
                }

                ParticleSystem.MainModule main = _particle.main;
                main.startColor = _startColor;

                ParticleSystem.ColorOverLifetimeModule colorOverLifetime = _particle.colorOverLifetime;
                // The enabled flag is restored along with the color, which undoes the forced
                // enable in ApplyParticleSystem.
                colorOverLifetime.enabled = _colorOverLifetimeEnabled;
                colorOverLifetime.color = _colorOverLifetimeColor;
            }
        }

        private sealed class MaterialState
        {
            private readonly Material _material;
            private readonly int _propertyId;
            private readonly bool _hasProperty;
            private readonly Color _color;

            internal MaterialState(Material material, int propertyId)
            {
                _material = material;
                _propertyId = propertyId;
                _hasProperty = material != null && material.HasProperty(propertyId);
                // The white fallback is never written back, because Restore only writes when the
                // property existed at capture.
                _color = _hasProperty ? material.GetColor(propertyId) : Color.white;
            }

            internal void Restore()
            {
                if (_material != null && _hasProperty)
                {
                    _material.SetColor(_propertyId, _color);
                }
            }
        }
    }
}
