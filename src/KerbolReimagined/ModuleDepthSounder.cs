/*
 * Shows the vessel's depth below sea level in the part's flight UI, recomputed from vessel
 * altitude on each update. It shows "Dry" outside flight or on bodies that have no ocean.
 */
using UnityEngine;

namespace KerbolReimagined
{
    /// <summary>
    /// Small submarine instrument: displays depth below ocean level while submerged.
    /// </summary>
    public sealed class ModuleDepthSounder : PartModule
    {
        [KSPField(guiActive = true, guiName = "Depth")]
        public string depthDisplay = "Dry";

        public override void OnUpdate()
        {
            base.OnUpdate();
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || vessel.mainBody == null ||
                !vessel.mainBody.ocean)
            {
                depthDisplay = "Dry";
                return;
            }

            // Altitude is negated and floored at zero. An altitude of -12.34 shows "12.3 m", while
            // any altitude above -0.1 shows "Surface".
            float depthMeters = Mathf.Max(0.0f, (float)(-vessel.altitude));
            depthDisplay = depthMeters <= 0.1f ? "Surface" : depthMeters.ToString("0.0") + " m";
        }

        public override string GetInfo()
        {
            return "Displays vessel depth below ocean level while splashed or submerged.";
        }
    }
}
