/*
 * On each physics step in flight, adds extra reentry heat to the active vessel. This happens only
 * while map view is closed and the vessel is inside the atmosphere of a body with a profile,
 * moving at 120 m/s or more. The heat grows with surface speed, the square of Mach, and the square
 * root of dynamic pressure above the profile's minimum. Smooth Mach and pressure gates scale it,
 * and it is capped at the profile's maximum. The result raises the vessel's convective Mach flux
 * and is added as skin, internal and convection flux to every part not shielded from the
 * airstream.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbolReimagined
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class KerbolReimaginedReentryHeatingController : MonoBehaviour
    {
        /// <summary>
        /// Built once, on first use of the type. Lookups are case-insensitive by body name, and
        /// bodies without an entry get no extra heat.
        /// </summary>
        private static readonly Dictionary<string, ReentryProfile> Profiles = CreateProfiles();

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            if (IsMapViewOpen()) return;

            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null || vessel.mainBody == null || !vessel.mainBody.atmosphere) return;

            ReentryProfile profile;
            if (!Profiles.TryGetValue(vessel.mainBody.bodyName, out profile)) return;

            float mach = Mathf.Max(0.0f, (float)vessel.mach);
            float pressureKPa = Mathf.Max(0.0f, (float)vessel.dynamicPressurekPa);
            float surfaceSpeed = Mathf.Max(0.0f, (float)vessel.srfSpeed);
            float altitude = Mathf.Max(0.0f, (float)vessel.altitude);
            float atmosphereTop = Mathf.Max(1.0f, (float)vessel.mainBody.atmosphereDepth);
            // altitude has been clamped at 0, so a vessel below sea level is still treated as
            // inside the atmosphere.
            if (altitude > atmosphereTop || surfaceSpeed < 120.0f) return;

            // Both gates rise smoothly from 0 at the minimum to 1 at the minimum plus the window.
            // For Kronus at Mach 3, (3 − 2) / 2 = 0.5, and Smooth01 gives 0.5.
            float machGate = Smooth01((mach - profile.MinMach) / Mathf.Max(0.01f, profile.MachWindow));
            float pressureGate = Smooth01((pressureKPa - profile.MinDynamicPressure) / Mathf.Max(0.001f, profile.PressureWindow));
            if (machGate <= 0.0f || pressureGate <= 0.0f) return;

            float excessPressure = Mathf.Max(0.0f, pressureKPa - profile.MinDynamicPressure);
            // For Kronus at 1000 m/s, Mach 3 and 1 kPa: the excess pressure is 0.95, whose square
            // root is 0.975, and the pressure gate is clamped to 1. That gives 0.28 × 1000 × 9 ×
            // 0.975 × 0.5 ≈ 1228 kW, which clears the 1000 kW floor.
            float airflowHeat = profile.HeatScale * surfaceSpeed * mach * mach *
                                Mathf.Sqrt(excessPressure) * machGate * pressureGate;
            float extraSkinFluxKw = Mathf.Clamp(airflowHeat, 0.0f, profile.MaxSkinFlux);
            if (extraSkinFluxKw < 1000.0f) return; // Avoid tiny per-frame part noise.

            // Never lower the game's own value.
            vessel.convectiveMachFlux = Math.Max(vessel.convectiveMachFlux, extraSkinFluxKw * 0.001f);

            for (int i = 0; i < vessel.parts.Count; ++i)
            {
                Part part = vessel.parts[i];
                if (part == null) continue;
                if (part.ShieldedFromAirstream) continue;

                float skinMaxTemp = (float)part.skinMaxTemp;
                // Parts with a skin limit of 1500 K or below get 1.12× the flux, and parts at 3200
                // K or above get 0.78×. In between the factor is linear, so 2350 K gives 0.95×.
                float toleranceBonus = Mathf.Lerp(1.12f, 0.78f, Mathf.InverseLerp(1500.0f, 3200.0f, skinMaxTemp));
                float partFluxKw = extraSkinFluxKw * toleranceBonus;
                part.AddSkinThermalFlux(partFluxKw);

                // Besides the skin flux, each part receives the profile's internal fraction as
                // internal flux and 65% of its flux as convection flux.
                part.AddThermalFlux(partFluxKw * profile.InternalFluxFraction);
                part.thermalConvectionFlux += partFluxKw * 0.65f;
            }
        }

        /// <summary>
        /// Cubic smoothstep after clamping to 0..1. For example, 0.25 becomes 0.0625 × 2.5 =
        /// 0.15625, and 0 and 1 map to themselves.
        /// </summary>
        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3.0f - (2.0f * value));
        }

        /// <summary>
        /// An exception while reading MapView counts as the map being closed, so heating continues.
        /// </summary>
        private static bool IsMapViewOpen()
        {
            try
            {
                return MapView.MapIsEnabled;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Per-body tuning. The fields are, in order: the Mach gate start and width, the dynamic
        /// pressure gate start and width in kPa, the heat multiplier, the flux cap in kW, and the
        /// share of the flux that goes into the part's interior.
        /// </summary>
        private sealed class ReentryProfile
        {
            public readonly float MinMach;
            public readonly float MachWindow;
            public readonly float MinDynamicPressure;
            public readonly float PressureWindow;
            public readonly float HeatScale;
            public readonly float MaxSkinFlux;
            public readonly float InternalFluxFraction;

            public ReentryProfile(float minMach, float machWindow, float minDynamicPressure,
                                  float pressureWindow, float heatScale, float maxSkinFlux,
                                  float internalFluxFraction)
            {
                MinMach = minMach;
                MachWindow = machWindow;
                MinDynamicPressure = minDynamicPressure;
                PressureWindow = pressureWindow;
                HeatScale = heatScale;
                MaxSkinFlux = maxSkinFlux;
                InternalFluxFraction = internalFluxFraction;
            }
        }

        private static Dictionary<string, ReentryProfile> CreateProfiles()
        {
            // Keys are compared case-insensitively, matching the lookup against bodyName in
            // FixedUpdate. Add throws if the same name is given twice.
            var profiles = new Dictionary<string, ReentryProfile>(StringComparer.OrdinalIgnoreCase);

            profiles.Add("Nereion", new ReentryProfile(1.1f, 1.2f, 0.015f, 0.18f, 8f, 180000f, 0.10f));
            profiles.Add("Vant", new ReentryProfile(1.1f, 1.35f, 0.0015f, 0.035f, 25f, 150000f, 0.08f));

            profiles.Add("Kronus", new ReentryProfile(2.0f, 2.0f, 0.050f, 0.75f, 0.28f, 320000.0f, 0.12f));
            profiles.Add("Uran", new ReentryProfile(2.0f, 2.0f, 0.045f, 0.70f, 0.30f, 300000.0f, 0.12f));
            profiles.Add("Thaloo", new ReentryProfile(2.0f, 2.0f, 0.045f, 0.70f, 0.30f, 300000.0f, 0.12f));
            return profiles;
        }
    }
}
