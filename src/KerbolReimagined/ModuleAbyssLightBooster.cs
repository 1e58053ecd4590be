/*
 * Takes a snapshot of the settings of every Light under the part. Each frame it then either raises
 * those lights toward the configured underwater values or writes the snapshot back. CacheLights
 * runs at start and again on any frame where the cache is empty. Update decides whether to boost
 * from the scene, the body name and water contact. RestoreLights puts the snapshot back when the
 * module is destroyed. The snapshot is the baseline for both boosting and restoring, so it has to
 * be taken while the lights still hold their unboosted values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbolReimagined
{
    /// <summary>
    /// Boost Nereion abyss-light fixtures only while their vessel is below the ocean surface.
    /// </summary>
    public sealed class ModuleAbyssLightBooster : PartModule
    {
        [KSPField] public string bodyName = "Nereion";
        [KSPField] public float underwaterRange = 240.0f;
        [KSPField] public float underwaterIntensity = 8.5f;
        [KSPField] public float underwaterSpotAngle = 78.0f;
        [KSPField] public float underwaterColorR = 0.76f;
        [KSPField] public float underwaterColorG = 0.92f;
        [KSPField] public float underwaterColorB = 1.0f;

        /// <summary>
        /// Holds one record per Light found under the part, with that light's values as captured.
        /// This list is the only state that Update and RestoreLights share.
        /// </summary>
        private readonly List<LightRecord> lights = new List<LightRecord>();

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            CacheLights();
        }

        public void OnDestroy()
        {
            RestoreLights();
        }

        public void Update()
        {
            // While no lights have been captured, for example when part was null at OnStart, the
            // cache is retried every frame. A part with no lights rescans on every frame.
            if (lights.Count == 0)
            {
                CacheLights();
            }

            // Boosting happens only in flight, on the body whose bodyName matches the field, and
            // while in water. In every other case the else branch restores the lights.
            bool underwater = HighLogic.LoadedSceneIsFlight && vessel != null && vessel.mainBody != null &&
                              vessel.mainBody.bodyName == bodyName && VesselIsInWater(vessel);

            for (int i = 0; i < lights.Count; i++)
            {
                LightRecord record = lights[i];
                if (record.Light == null)
                {
                    continue;
                }

                if (underwater)
                {
                    // Mathf.Max means a boost never lowers a value. With the defaults, a light at
                    // range 300 keeps 300, and a light at range 50 goes to 240.
                    record.Light.range = Mathf.Max(record.Range, underwaterRange);
                    record.Light.intensity = Mathf.Max(record.Intensity, underwaterIntensity);
                    record.Light.spotAngle = Mathf.Max(record.SpotAngle, underwaterSpotAngle);
                    // The blend goes 65% of the way from the captured color toward the clamped
                    // underwater color. Because it starts from the captured color and not the
                    // current one, the result stays the same every frame.
                    record.Light.color = Color.Lerp(record.Color, UnderwaterColor(), 0.65f);
                }
                else
                {
                    // The captured values are written back on every frame the vessel is not
                    // underwater.
                    record.Light.range = record.Range;
                    record.Light.intensity = record.Intensity;
                    record.Light.spotAngle = record.SpotAngle;
                    record.Light.color = record.Color;
                }
            }
        }

        private void CacheLights()
        {
            lights.Clear();
            if (part == null)
            {
                return;
            }

            // Passing true includes inactive children, so lights that are disabled at start are
            // captured too.
            Light[] foundLights = part.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < foundLights.Length; i++)
            {
                Light light = foundLights[i];
                if (light == null)
                {
                    continue;
                }

                lights.Add(new LightRecord
                {
                    Light = light,
                    Range = light.range,
                    Intensity = light.intensity,
                    SpotAngle = light.spotAngle,
                    Color = light.color
                });
            }
        }

        private void RestoreLights()
        {
            for (int i = 0; i < lights.Count; i++)
            {
                LightRecord record = lights[i];
                if (record.Light == null)
                {
                    continue;
                }

                record.Light.range = record.Range;
                record.Light.intensity = record.Intensity;
                record.Light.spotAngle = record.SpotAngle;
                record.Light.color = record.Color;
            }
        }

        /// <summary>
        /// Each component is clamped to the range 0 to 1, so a configured 1.4 becomes 1. Alpha is
        /// always 1.
        /// </summary>
        private Color UnderwaterColor()
        {
            return new Color(
                Mathf.Clamp01(underwaterColorR),
                Mathf.Clamp01(underwaterColorG),
                Mathf.Clamp01(underwaterColorB),
                1.0f
            );
        }

        private static bool VesselIsInWater(Vessel targetVessel)
        {
            // A vessel counts as in water if it is Splashed, if its altitude is below sea level,
            // or if any single part is Splashed or has WaterContact.
            if (targetVessel.Splashed || targetVessel.altitude < 0.0)
            {
                return true;
            }

            for (int i = 0; i < targetVessel.parts.Count; i++)
            {
                Part targetPart = targetVessel.parts[i];
                if (targetPart != null && (targetPart.Splashed || targetPart.WaterContact))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stores the baseline settings of one light as captured by CacheLights.
        /// </summary>
        private sealed class LightRecord
        {
            public Light Light;
            public float Range;
            public float Intensity;
            public float SpotAngle;
            public Color Color;
        }
    }
}
