/*
 * Turns one part module into a ballast controller for the whole vessel it sits on. On each physics
 * step it decides whether sinking is active, from the toggle, the auto-enable flag and an ocean
 * check. While active it claims every part and records the part's original buoyancy in a static
 * table shared by all instances. It then sets buoyancy negative and pushes each rigidbody down,
 * using capped accelerations and direct velocity clamps. A vessel-wide velocity correction runs in
 * the physics step and again in LateUpdate. A part gets its original buoyancy back only when its
 * last claimer releases it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VesselSinker
{
    // Attach this module to one small working part on the vessel. The module will manage
    // every part on that same vessel. This is intentionally a
    // vessel-wide ballast controller, not a normal buoyancy part.
    public sealed class ModuleVesselSinker : PartModule
    {
        /// <summary>
        /// Persisted. Flipped by the UI toggle, by the events and actions below, or by auto-enable
        /// in OnFixedUpdate.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Sinker")]
        [UI_Toggle(enabledText = "On", disabledText = "Off")]
        public bool sinkerEnabled = false;

        /// <summary>
        /// Scales every acceleration and the buoyancy override; the code floors it at 0.1 before
        /// use.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Sink Strength")]
        [UI_FloatRange(minValue = 0.25f, maxValue = 4f, stepIncrement = 0.25f)]
        public float sinkStrength = 1.5f;

        /// <summary>
        /// Display only. It is overwritten on each physics step, so a status set by an event lasts
        /// only until the next step.
        /// </summary>
        [KSPField(guiActive = true, guiName = "Sink Status")]
        public string sinkStatus = "Off";

        // Slightly negative is a ballast setting. Do not make this very negative or the craft will
        // also become hard to pitch and rotate underwater.
        [KSPField]
        public float sinkBuoyancy = -12f;

        // Extra downward acceleration applied to each part while the sinker is active.
        [KSPField]
        public float sinkAcceleration = 18f;

        // Upper limit of the downward acceleration used to stop a part rising faster than maxUpwardSpeed.
        [KSPField]
        public float antiFloatAcceleration = 55f;

        // Extra downward accel applied when a part is below target downward speed.
        [KSPField]
        public float descentControlAcceleration = 40f;

        // Target speed in m/s. Positive means downward.
        [KSPField]
        public float targetSinkSpeed = 0.9f;

        // Hard cap on downward speed. Zero or negative disables it.
        [KSPField]
        public float maxSinkSpeed = 4f;

        // Extra acceleration once vessel altitude is above this depth.
        [KSPField]
        public float surfaceBreakDepth = 1.5f;

        /// <summary>
        /// Added to the base sink acceleration, scaled by strength, only while the surface-break
        /// depth test holds. Defaults to zero, so there is no extra push unless it is configured.
        /// </summary>
        [KSPField]
        public float surfaceBreakAcceleration;

        /// <summary>
        /// Upward speed in m/s a part may keep before anti-float and clamping start. The default of
        /// zero treats any upward motion as excess.
        /// </summary>
        [KSPField]
        public float maxUpwardSpeed;

        // Velocity-level correction applied to the whole vessel.
        [KSPField]
        public float vesselVelocityCorrection = 2.5f;

        /// <summary>
        /// Added to vesselVelocityCorrection while the surface-break depth test holds.
        /// </summary>
        [KSPField]
        public float surfaceVelocityCorrection = 1f;

        // If true, the module also corrects the velocity of the whole vessel downward.
        [KSPField]
        public bool forceVesselVelocity = true;

        /// <summary>
        /// Persisted. Any manual disable clears it, so the module does not switch itself back on in
        /// the next physics step while still in water.
        /// </summary>
        [KSPField(isPersistant = true)]
        public bool autoEnableInWater = true;

        /// <summary>
        /// Depth below sea level, sign ignored, at which the vessel counts as in water even without
        /// part contact or a splashed state.
        /// </summary>
        [KSPField]
        public float waterActivationAltitude = 0.75f;

        [KSPField]
        public bool clampUpwardVelocity = true;

        /// <summary>
        /// When false, an enabled sinker also acts away from ocean water.
        /// </summary>
        [KSPField]
        public bool waterOnly = true;

        // Gradual ballast intake. This avoids an impulse-style jerk when water contact first appears.
        [KSPField]
        public float softStartDuration = 4f;

        /// <summary>
        /// Parts on which this instance holds one claim in SharedBuoyancyRecords.
        /// </summary>
        private readonly HashSet<Part> claimedParts = new HashSet<Part>();
        /// <summary>
        /// Reused snapshot list, so ReleasePart can remove entries from claimedParts without
        /// changing the set while it is being enumerated.
        /// </summary>
        private readonly List<Part> releaseBuffer = new List<Part>();
        /// <summary>
        /// Time.time when the current active period began; -1 means inactive, and SinkRamp then
        /// returns 1.
        /// </summary>
        private float activeStartTime = -1f;
        // Seen by the last physics step, so an off from the UI_Toggle counts as a manual disable.
        private bool lastSinkerEnabled;

        // Several Sinker cores can exist on a ship while transferring/staging. Keep a shared
        // record so the last owner restores the exact original buoyancy value instead of caching
        // an already-modified value from another Sinker.
        private static readonly Dictionary<Part, BuoyancyRecord> SharedBuoyancyRecords = new Dictionary<Part, BuoyancyRecord>();

        /// <summary>
        /// ClaimCount is the number of instances claiming the part. The stored values are written
        /// back only when it falls to zero.
        /// </summary>
        private sealed class BuoyancyRecord
        {
            public float Buoyancy;
            public bool BuoyancyUseSine;
            public int ClaimCount;
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            UpdateEventLabels();
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            // Runs every frame so the label follows the UI toggle, which writes the field without
            // going through ToggleSinker.
            UpdateEventLabels();
        }

        public override void OnFixedUpdate()
        {
            base.OnFixedUpdate();

            if (!HighLogic.LoadedSceneIsFlight || vessel == null)
            {
                sinkStatus = "Off";
                return;
            }

            // Computed once and used both for auto-enable and for the waterOnly gate below.
            bool inOceanWater = VesselIsInOceanWater(vessel, waterActivationAltitude);

            if (lastSinkerEnabled && !sinkerEnabled)
            {
                autoEnableInWater = false;
            }

            // Auto-enable once the vessel reaches ocean water.
            if (!sinkerEnabled && autoEnableInWater && inOceanWater)
            {
                sinkerEnabled = true;
                UpdateEventLabels();
            }
            lastSinkerEnabled = sinkerEnabled;

            if (!sinkerEnabled || (waterOnly && !inOceanWater))
            {
                sinkStatus = sinkerEnabled ? "Waiting for ocean" : "Off";
                // Resetting the start time restarts the soft-start ramp the next time sinking
                // becomes active. Releasing all claims gives parts their original buoyancy back.
                activeStartTime = -1f;
                RestoreAllBuoyancy();
                return;
            }

            if (activeStartTime < 0f)
            {
                activeStartTime = Time.time;
            }

            // Parts that left this vessel or were destroyed are released before the claiming loop,
            // so they are no longer held at ballast buoyancy.
            RestorePartsNotOnCurrentVessel();

            Vector3 up = VesselUp(vessel);
            Vector3 down = -up;

            // Floored at 0.02 s so the speed-error divisions below cannot turn a tiny step into a
            // huge acceleration.
            float dt = Mathf.Max(TimeWarp.fixedDeltaTime, Time.fixedDeltaTime, 0.02f);
            float ramp = SinkRamp();
            float effectiveStrength = Mathf.Max(0.1f, sinkStrength) * ramp;
            // This value is a signed upward speed, where negative means down. With defaults,
            // softStartDuration 4 and 2 s elapsed: ramp is 0.5 and effectiveStrength is 0.75. That
            // gives desiredDownward -0.675 m/s, baseSinkAccel 13.5, antiFloat 41.25 and control 30
            // m/s².
            float desiredDownward = -Mathf.Max(0f, targetSinkSpeed) * effectiveStrength;
            float baseSinkAccel = Mathf.Max(0f, sinkAcceleration) * effectiveStrength;
            float antiFloat = Mathf.Max(0f, antiFloatAcceleration) * effectiveStrength;
            float control = Mathf.Max(0f, descentControlAcceleration) * effectiveStrength;

            // True above sea level or less than surfaceBreakDepth below it; with 1.5, an altitude
            // of -1 counts but -2 does not.
            bool breakingSurface = vessel.altitude > -Mathf.Abs(surfaceBreakDepth);
            if (breakingSurface)
            {
                baseSinkAccel += Mathf.Max(0f, surfaceBreakAcceleration) * effectiveStrength;
            }

            if (forceVesselVelocity)
            {
                ApplyVesselVelocityCorrection(up, down, desiredDownward, breakingSurface, dt, effectiveStrength);
            }

            for (int i = 0; i < vessel.parts.Count; i++)
            {
                Part vesselPart = vessel.parts[i];
                if (vesselPart == null)
                {
                    continue;
                }

                // Claiming and the buoyancy override happen before the rigidbody check, so
                // kinematic parts and parts without a body still get negative buoyancy.
                ClaimPart(vesselPart);
                ApplySinkBuoyancy(vesselPart);

                Rigidbody body = vesselPart.Rigidbody;
                if (body == null)
                {
                    body = vesselPart.rb;
                }
                // Kinematic bodies are skipped because forces do not move them.
                if (body == null || body.isKinematic)
                {
                    continue;
                }

                float upwardSpeed = Vector3.Dot(body.velocity, up);
                float accel = 0f;
                float sinkAccel = baseSinkAccel;

                // Counter flotation while the part rises faster than maxUpwardSpeed.
                if (upwardSpeed > maxUpwardSpeed)
                {
                    // Proportional to the excess speed but capped. Rising at 0.5 m/s with
                    // maxUpwardSpeed 0 and dt 0.02 asks for 25 m/s², which is under the 41.25 cap.
                    // This term is added before the clamp below, so it still applies after the
                    // velocity is cut.
                    accel += Mathf.Min(antiFloat, (upwardSpeed - maxUpwardSpeed) / dt);

                    // Fast path: make the part stop rising in one physics frame.
                    if (clampUpwardVelocity)
                    {
                        body.velocity -= up * (upwardSpeed - maxUpwardSpeed);
                        upwardSpeed = maxUpwardSpeed;
                    }
                }

                // Continuing the example: after the clamp upwardSpeed is 0, and 0.675/0.02 = 33.75
                // is capped to 30. The part then gets 13.5 + 25 + 30 = 68.5 m/s² downward.
                if (upwardSpeed > desiredDownward)
                {
                    accel += Mathf.Min(control, (upwardSpeed - desiredDownward) / dt);
                }

                // Hard downward speed cap. This keeps the craft from turning into an elevator while diving.
                if (maxSinkSpeed > 0f && upwardSpeed < -maxSinkSpeed)
                {
                    // Sets the vertical speed to exactly -maxSinkSpeed and drops the base push.
                    // With defaults the control term is also zero here, because the part is
                    // already below desiredDownward.
                    body.velocity += up * (-maxSinkSpeed - upwardSpeed);
                    sinkAccel = 0f;
                }

                // ForceMode.Acceleration ignores mass, so every part gets the same downward
                // acceleration whatever it weighs.
                body.AddForce(down * (sinkAccel + accel), ForceMode.Acceleration);
            }

            // With softStartDuration 4, this reads Flooding ballast for roughly the first 3.9 s of
            // an active period.
            sinkStatus = ramp < 0.98f ? "Flooding ballast" : "Diving";
        }

        // Apply the vertical velocity correction once per frame as well.
        public void LateUpdate()
        {
            // This path never changes claims, status or start time, and it runs whether or not
            // forceVesselVelocity is set.
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || !sinkerEnabled)
            {
                return;
            }

            if (waterOnly && !VesselIsInOceanWater(vessel, waterActivationAltitude))
            {
                return;
            }

            Vector3 up = VesselUp(vessel);
            Vector3 down = -up;
            // SinkRamp reads the start time set by the physics step; while that is -1 the ramp is
            // 1.
            float strength = Mathf.Max(0.1f, sinkStrength) * SinkRamp();
            float desiredDownward = -Mathf.Max(0f, targetSinkSpeed) * strength;
            bool breakingSurface = vessel.altitude > -Mathf.Abs(surfaceBreakDepth);
            // The frame delta is floored at 0.01 s.
            float dt = Mathf.Max(Time.deltaTime, 0.01f);
            ApplyVesselVelocityCorrection(up, down, desiredDownward, breakingSurface, dt, strength);
        }

        public void OnDestroy()
        {
            // Releases this instance's claims; parts regain their recorded buoyancy once no other
            // instance holds them.
            RestoreAllBuoyancy();
        }

        public override string GetInfo()
        {
            return "Toggleable ballast controller. When enabled near ocean water, it makes every part on the attached vessel sink and suppresses buoyant rise.";
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Enable Sinker")]
        public void ToggleSinker()
        {
            sinkerEnabled = !sinkerEnabled;
            // Turning off also clears auto-enable, so being in water does not switch it back on.
            // Turning on re-arms auto-enable. Either status is replaced on the next physics step.
            if (!sinkerEnabled)
            {
                autoEnableInWater = false;
                sinkStatus = "Off";
                RestoreAllBuoyancy();
            }
            else
            {
                autoEnableInWater = true;
                sinkStatus = "Armed";
            }
            UpdateEventLabels();
        }

        [KSPAction("Toggle Sinker")]
        public void ToggleSinkerAction(KSPActionParam param)
        {
            ToggleSinker();
        }


        [KSPAction("Enable Sinker")]
        public void EnableSinkerAction(KSPActionParam param)
        {
            sinkerEnabled = true;
            autoEnableInWater = true;
            sinkStatus = "Armed";
            UpdateEventLabels();
        }

        [KSPAction("Disable Sinker")]
        public void DisableSinkerAction(KSPActionParam param)
        {
            sinkerEnabled = false;
            autoEnableInWater = false;
            sinkStatus = "Off";
            RestoreAllBuoyancy();
            UpdateEventLabels();
        }

        [KSPEvent(guiActive = true, guiName = "Force Dive Now")]
        public void ForceDiveNow()
        {
            sinkerEnabled = true;
            autoEnableInWater = true;
            // Raises strength to at least 3; because sinkStrength is persistent, it stays there
            // after the dive.
            sinkStrength = Mathf.Max(sinkStrength, 3f);
            sinkStatus = "Forced dive";
            UpdateEventLabels();
        }

        private void ApplySinkBuoyancy(Part vesselPart)
        {
            // Uses sinkStrength without the soft-start ramp, so the override is at full value from
            // the first active step; with defaults it is -12 * 1.5 = -18.
            vesselPart.buoyancy = sinkBuoyancy * Mathf.Max(0.1f, sinkStrength);
            vesselPart.buoyancyUseSine = false;
        }

        private void ApplyVesselVelocityCorrection(Vector3 up, Vector3 down, float desiredUpwardSpeed, bool breakingSurface, float deltaTime, float strength)
        {
            // desiredUpwardSpeed receives the negative desiredDownward. At strength 1.5 the
            // correction is 3.75 m/s², or 5.25 while breaking surface. At dt 0.02 that is at most
            // 0.105 m/s per call, and never more than the error.
            Vector3 vel = vessel.GetSrfVelocity();
            float upwardSpeed = Vector3.Dot(vel, up);
            float correction = Mathf.Max(0f, vesselVelocityCorrection) * strength;
            if (breakingSurface)
            {
                correction += Mathf.Max(0f, surfaceVelocityCorrection) * strength;
            }
            float error = upwardSpeed - desiredUpwardSpeed;

            // A vessel already descending at least as fast as the target is left alone; this path
            // only ever adds downward velocity.
            if (error <= 0f)
            {
                return;
            }

            float change = Mathf.Min(error, correction * deltaTime);
            if (change <= 0f)
            {
                return;
            }

            Vector3d delta = new Vector3d(down.x * change, down.y * change, down.z * change);
            vessel.ChangeWorldVelocity(delta);
        }

        private float SinkRamp()
        {
            if (activeStartTime < 0f || softStartDuration <= 0f)
            {
                return 1f;
            }

            // Linear from 0 to 1 over softStartDuration: with 4 s and 1 s elapsed it gives 0.25,
            // and after 4 s it stays at 1.
            return Mathf.Clamp01((Time.time - activeStartTime) / softStartDuration);
        }

        private void ClaimPart(Part vesselPart)
        {
            // Each instance claims a part once, so ClaimCount equals the number of distinct
            // instances holding it.
            if (claimedParts.Contains(vesselPart))
            {
                return;
            }

            BuoyancyRecord record;
            // Only the first claimer across all instances snapshots buoyancy; later claimers reuse
            // that record and increment it.
            if (!SharedBuoyancyRecords.TryGetValue(vesselPart, out record))
            {
                record = new BuoyancyRecord();
                record.Buoyancy = vesselPart.buoyancy;
                record.BuoyancyUseSine = vesselPart.buoyancyUseSine;
                record.ClaimCount = 0;
                SharedBuoyancyRecords[vesselPart] = record;
            }
            record.ClaimCount++;
            claimedParts.Add(vesselPart);
        }

        private void RestorePartsNotOnCurrentVessel()
        {
            releaseBuffer.Clear();
            foreach (Part claimed in claimedParts)
            {
                // A destroyed part compares equal to null through Unity's overloaded equality, so
                // it is released as well.
                if (claimed == null || vessel == null || !vessel.parts.Contains(claimed))
                {
                    releaseBuffer.Add(claimed);
                }
            }

            for (int i = 0; i < releaseBuffer.Count; i++)
            {
                ReleasePart(releaseBuffer[i]);
            }
            releaseBuffer.Clear();
        }

        private void RestoreAllBuoyancy()
        {
            releaseBuffer.Clear();
            foreach (Part claimed in claimedParts)
            {
                releaseBuffer.Add(claimed);
            }

            for (int i = 0; i < releaseBuffer.Count; i++)
            {
                ReleasePart(releaseBuffer[i]);
            }
            releaseBuffer.Clear();
            claimedParts.Clear();
        }

        private void ReleasePart(Part vesselPart)
        {
            // Remove fails for parts this instance never claimed, so repeated releases cannot take
            // away another instance's claim.
            if (!claimedParts.Remove(vesselPart))
            {
                return;
            }

            BuoyancyRecord record;
            if (!SharedBuoyancyRecords.TryGetValue(vesselPart, out record))
            {
                return;
            }

            record.ClaimCount--;
            // Other instances still hold the part, so its buoyancy stays overridden.
            if (record.ClaimCount > 0)
            {
                return;
            }

            // A destroyed part gets nothing written back, but its record is still removed from the
            // shared table.
            if (vesselPart != null)
            {
                vesselPart.buoyancy = record.Buoyancy;
                vesselPart.buoyancyUseSine = record.BuoyancyUseSine;
            }
            SharedBuoyancyRecords.Remove(vesselPart);
        }

        private static bool VesselIsInOceanWater(Vessel targetVessel, float activationAltitude)
        {
            // Bodies without an ocean never count as water, whatever the altitude.
            if (targetVessel.mainBody == null || !targetVessel.mainBody.ocean)
            {
                return false;
            }

            if (targetVessel.Splashed)
            {
                return true;
            }

            for (int i = 0; i < targetVessel.parts.Count; i++)
            {
                Part vesselPart = targetVessel.parts[i];
                if (vesselPart == null)
                {
                    continue;
                }

                // A single part in contact with water or splashed counts for the whole vessel.
                if (vesselPart.WaterContact || vesselPart.Splashed)
                {
                    return true;
                }
            }

            // A vessel below the activation depth counts as being in water.
            if (targetVessel.altitude <= -Mathf.Abs(activationAltitude))
            {
                return true;
            }

            return false;
        }

        // Normalized vessel up axis, falling back to world-up when the axis is degenerate.
        private static Vector3 VesselUp(Vessel targetVessel)
        {
            // Converted component by component from the double-precision upAxis; a squared-length
            // threshold of 0.001 is a length of about 0.03.
            Vector3d worldUp = targetVessel.upAxis;
            Vector3 up = new Vector3((float)worldUp.x, (float)worldUp.y, (float)worldUp.z);
            if (up.sqrMagnitude < 0.001f)
            {
                return Vector3.up;
            }
            return up.normalized;
        }

        private void UpdateEventLabels()
        {
            // Looked up by method name; the label flips between Enable and Disable to match
            // sinkerEnabled.
            BaseEvent toggleEvent = Events["ToggleSinker"];
            if (toggleEvent != null)
            {
                toggleEvent.guiName = sinkerEnabled ? "Disable Sinker" : "Enable Sinker";
            }
        }
    }
}
