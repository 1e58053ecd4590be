/*
 * Each flight frame, until it succeeds, looks for the body named Kestora (case-insensitive) in
 * FlightGlobals.Bodies, then turns its atmosphere flag on and sets its oxygen flag through
 * reflection. The reflection helper tries a bool field first, then a writable bool property, and
 * skips the write if neither is found. After one success, Update returns at once for the rest of
 * the component's life.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace KerbolReimagined
{
    // Apply this once; later changes to the body are left alone.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class KerbolReimaginedKestoraSafetyController : MonoBehaviour
    {
        private const string KestoraBodyName = "Kestora";
        private bool applied;

        public void Update()
        {
            if (applied) return;
            // This stays false while the bodies list is null or Kestora is absent, so the search
            // runs again next frame until the body turns up.
            applied = TryApplyKestoraAtmosphereSafety();
        }

        private static bool TryApplyKestoraAtmosphereSafety()
        {
            if (FlightGlobals.Bodies == null) return false;

            for (int i = 0; i < FlightGlobals.Bodies.Count; ++i)
            {
                CelestialBody body = FlightGlobals.Bodies[i];
                if (body == null || !string.Equals(body.bodyName, KestoraBodyName, StringComparison.OrdinalIgnoreCase)) continue;

                body.atmosphere = true;
                // The write goes through reflection by name, so if no bool member by this name
                // exists, only the atmosphere flag changes.
                SetBooleanMember(body, "atmosphereContainsOxygen", true);
                return true;
            }

            return false;
        }

        private static void SetBooleanMember(object target, string memberName, bool value)
        {
            if (target == null) return;
            Type type = target.GetType();
            FieldInfo field = type.GetField(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // The type check stops SetValue from throwing when a member with this name holds a
            // non-bool value; if the field fails the check, a property of the same name is tried
            // next.
            if (field != null && field.FieldType == typeof(bool))
            {
                field.SetValue(target, value);
                return;
            }

            PropertyInfo property = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // Read-only properties are skipped, so a getter-only member never causes an exception
            // here.
            if (property != null && property.PropertyType == typeof(bool) && property.CanWrite)
            {
                property.SetValue(target, value, null);
            }
        }
    }
}
