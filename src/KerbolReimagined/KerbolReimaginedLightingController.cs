/*
 * Two jobs share this base component, and each scene gets its own subclass. In map view, and
 * always in the tracking station, LateUpdate turns the sun lights toward the focused body and
 * pushes the sunward direction into shader globals and every AtmosphereFromGround. In flight it
 * hooks Camera.onPreCull and onPostRender. Before each camera culls, if the vessel or camera is
 * under the sea, it removes scaled-space layers from that camera and overrides fog, ambient light,
 * sun lights and the flare according to depth. After the render, and for any camera that is not
 * underwater, every original value saved in the dictionaries is written back and the saved values
 * are cleared, so each override lasts for a single camera's render.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace KerbolReimagined
{
    public abstract class KerbolReimaginedLightingController : MonoBehaviour
    {
        /// <summary>
        /// Depth in metres at which fog density reaches its maximum of 0.62. At 90 m the ratio is
        /// 0.5, SmoothStep keeps it at 0.5, and the density comes out at 0.37.
        /// </summary>
        private const float FogOpaqueDepth = 180.0f;
        /// <summary>
        /// Depth in metres at which fog colour, ambient light, sun intensity and flare reach their
        /// darkest values. At 225 m the weight is 0.5, so the sun fade is Lerp(0.18, 0.002, 0.5) =
        /// 0.091.
        /// </summary>
        private const float FullyDarkDepth = 450.0f;

        /// <summary>
        /// Original enabled flag for each hidden renderer. It is recorded only the first time a
        /// renderer is touched, so hiding the same renderer again does not overwrite the original
        /// with false.
        /// </summary>
        private readonly Dictionary<Renderer, bool> hiddenScaledBodyRenderers = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Original culling mask for each camera changed by the underwater occlusion. It is saved
        /// on first touch and restored and cleared in RestoreUnderwaterState.
        /// </summary>
        private readonly Dictionary<Camera, int> cameraCullingMasks = new Dictionary<Camera, int>();
        /// <summary>
        /// Original intensity and colour for each sun light that has been dimmed. Every fade scales
        /// from these values, so repeated pre-culls do not compound.
        /// </summary>
        private readonly Dictionary<Light, LightState> sunLightStates = new Dictionary<Light, LightState>();
        /// <summary>
        /// Original flare brightness, saved on first touch so the depth scaling always starts from
        /// the unmodified value.
        /// </summary>
        private readonly Dictionary<LensFlare, float> lensFlareBrightness = new Dictionary<LensFlare, float>();
        /// <summary>
        /// Scratch list reused on every pre-cull to gather the distinct sun lights without
        /// allocating a new list.
        /// </summary>
        private readonly List<Light> sunLightBuffer = new List<Light>(2);
        /// <summary>
        /// Cached layer mask of scaled-space layers, valid for the body named in the next field. It
        /// is rebuilt when the body name changes or when the cached mask is 0.
        /// </summary>
        private int cachedUnderwaterHiddenLayerMask;
        private string cachedUnderwaterHiddenBodyName = string.Empty;
        /// <summary>
        /// Snapshot of RenderSettings taken before the first underwater override. It is meaningful
        /// only while hasRenderState is true.
        /// </summary>
        private RenderState renderState;
        private bool hasRenderState;
        /// <summary>
        /// Guards against adding the camera handlers twice when OnEnable runs more than once.
        /// </summary>
        private bool subscribedToCamera;
        /// <summary>
        /// Looked up once by reflection. If the field does not exist, this is null and
        /// GetScaledSunLight returns null, so the scaled sun light is skipped.
        /// </summary>
        private static readonly FieldInfo ScaledSunLightField = typeof(Sun).GetField("scaledSunLight", BindingFlags.Instance | BindingFlags.NonPublic);

        public void OnEnable()
        {
            // Only flight subscribes to the camera events. A tracking-station instance runs only
            // the map-light path in LateUpdate.
            if (!HighLogic.LoadedSceneIsFlight) return;
            if (!subscribedToCamera)
            {
                Camera.onPreCull += HandleCameraPreCull;
                Camera.onPostRender += HandleCameraPostRender;
                subscribedToCamera = true;
            }
        }

        public void OnDisable()
        {
            if (subscribedToCamera)
            {
                Camera.onPreCull -= HandleCameraPreCull;
                Camera.onPostRender -= HandleCameraPostRender;
                subscribedToCamera = false;
            }
            // Restoring here covers a disable that lands between a camera's pre-cull and its
            // post-render, which would otherwise leave the overrides in place.
            RestoreUnderwaterState();
        }

        public void OnDestroy()
        {
            RestoreUnderwaterState();
        }

        public void LateUpdate()
        {
            // Runs every frame while the map condition holds, which re-applies the direction after
            // anything else has rotated the lights.
            if (ShouldCorrectMapLight()) ApplySunDirectionToMapLight();
        }

        /// <summary>
        /// Called for every camera in the scene before it culls, with that camera as the argument.
        /// Because RenderSettings is global, the overrides are applied per camera here and undone
        /// in HandleCameraPostRender.
        /// </summary>
        private void HandleCameraPreCull(Camera renderCamera)
        {
            if (renderCamera == null) return;

            CelestialBody underwaterBody;
            float underwaterDepth;
            if (TryGetUnderwaterCameraBody(renderCamera, out underwaterBody, out underwaterDepth))
            {
                ApplyUnderwaterOcclusion(underwaterBody, renderCamera);
                ApplyUnderwaterRenderState(underwaterDepth);
                ApplyUnderwaterSunFade(underwaterDepth);
            }
            else
            {
                // Clears any override still in place from an earlier camera, so this camera
                // renders with the original settings.
                RestoreUnderwaterState();
            }
        }

        /// <summary>
        /// Restores the originals after each render, so the next camera starts from the unmodified
        /// state.
        /// </summary>
        private void HandleCameraPostRender(Camera renderCamera)
        {
            RestoreUnderwaterState();
        }

        /// <summary>
        /// Reports the vessel's main body and an underwater depth, which is the greater of the
        /// camera's depth and the vessel's depth below sea level. It fails outside flight, for
        /// cameras ShouldMaskCamera rejects, on bodies without an ocean, for cameras far from the
        /// vessel, and when both depths are 5 cm or less.
        /// </summary>
        private static bool TryGetUnderwaterCameraBody(Camera renderCamera, out CelestialBody body, out float depth)
        {
            body = null;
            depth = 0.0f;
            if (!HighLogic.LoadedSceneIsFlight || !ShouldMaskCamera(renderCamera)) return false;

            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null || vessel.mainBody == null || !vessel.mainBody.ocean) return false;

            if (vessel.transform != null)
            {
                // Radius of the region that counts as near the vessel: 20% of the body radius, but
                // at least 5000 m. A 600000 m body gives 120000 m, while a 10000 m body gives 2000
                // m, which is raised to 5000 m.
                float relevanceRadius = Mathf.Max(5000.0f, (float)vessel.mainBody.Radius * 0.2f);
                if (Vector3.Distance(renderCamera.transform.position, vessel.transform.position) > relevanceRadius)
                    return false;
            }

            // Altitude is negative below sea level, so negating it and clamping at 0 gives the
            // depth. A vessel 30 m down gives 30; any vessel above the surface gives 0.
            float vesselDepth = Mathf.Max(0.0f, -(float)vessel.altitude);
            Vector3 cameraPosition = renderCamera.transform.position;
            double cameraAltitude = vessel.mainBody.GetAltitude(new Vector3d(cameraPosition.x, cameraPosition.y, cameraPosition.z));
            float cameraDepth = Mathf.Max(0.0f, -(float)cameraAltitude);
            if (cameraDepth <= 0.05f && vesselDepth <= 0.05f) return false;

            body = vessel.mainBody;
            // With the vessel 30 m down and the camera 2 m above the water, the depth is max(0,
            // 30) = 30, so a camera just above a submerged vessel still gets the underwater look.
            depth = Mathf.Max(cameraDepth, vesselDepth);
            return true;
        }

        /// <summary>
        /// True in the tracking station, and in flight only while map view is open. If reading
        /// MapView throws, the method treats the map as closed.
        /// </summary>
        private static bool ShouldCorrectMapLight()
        {
            if (HighLogic.LoadedScene == GameScenes.TRACKSTATION) return true;
            if (!HighLogic.LoadedSceneIsFlight) return false;
            try
            {
                return MapView.MapIsEnabled;
            }
            catch
            {
                return false;
            }
        }

        private static void ApplySunDirectionToMapLight()
        {
            Sun sunComponent = Sun.Instance;
            if (sunComponent == null || sunComponent.sun == null) return;

            Vector3d targetPosition;
            if (!TryGetMapLightTarget(out targetPosition)) return;

            Vector3d sunToBody = targetPosition - sunComponent.sun.position;
            Vector3d bodyToSun = sunComponent.sun.position - targetPosition;
            // If the sun and the target are within 1 m of each other, there is no usable
            // direction, so the lights are left as they are.
            if (sunToBody.sqrMagnitude < 1.0 || bodyToSun.sqrMagnitude < 1.0) return;

            // lightDirection points from the sun to the body, so a light looking along it shines
            // onto the body. sunward is the reverse and feeds the shader and atmosphere inputs.
            Vector3 lightDirection = ToNormalizedVector3(sunToBody);
            Vector3 sunward = ToNormalizedVector3(bodyToSun);
            Quaternion lightRotation = RotationLookingAlong(lightDirection);

            ApplyLightRotation(sunComponent.sunLight, lightRotation);
            ApplyLightRotation(GetScaledSunLight(sunComponent), lightRotation);
            ApplySunShaderDirection(sunComponent, sunward);
        }

        /// <summary>
        /// Picks the body to light in this order: the planetarium camera's target body, then the
        /// active vessel's main body, then FlightGlobals.currentMainBody. It fails only when all
        /// three are missing.
        /// </summary>
        private static bool TryGetMapLightTarget(out Vector3d targetPosition)
        {
            targetPosition = Vector3d.zero;
            PlanetariumCamera cam = PlanetariumCamera.fetch;
            if (cam != null && cam.target != null && cam.target.celestialBody != null)
            {
                targetPosition = cam.target.celestialBody.position;
                return true;
            }
            if (FlightGlobals.ActiveVessel != null && FlightGlobals.ActiveVessel.mainBody != null)
            {
                targetPosition = FlightGlobals.ActiveVessel.mainBody.position;
                return true;
            }
            if (FlightGlobals.currentMainBody != null)
            {
                targetPosition = FlightGlobals.currentMainBody.position;
                return true;
            }
            return false;
        }

        private static void ApplyLightRotation(Light light, Quaternion rotation)
        {
            if (light == null) return;
            light.transform.rotation = rotation;
        }

        private static void ApplySunShaderDirection(Sun sunComponent, Vector3 sunward)
        {
            // sunDirection gets the sunward vector and sunRotation gets its negation, which points
            // from the sun toward the body.
            sunComponent.sunDirection = new Vector3d(sunward.x, sunward.y, sunward.z);
            sunComponent.sunRotation = new Vector3d(-sunward.x, -sunward.y, -sunward.z);

            // The same sunward vector, with w set to 0, is published under four global shader
            // property names. Any shader that reads one of these names gets the same direction.
            Shader.SetGlobalVector("sunLightDirection", new Vector4(sunward.x, sunward.y, sunward.z, 0.0f));
            Shader.SetGlobalVector("_SunLightDirection", new Vector4(sunward.x, sunward.y, sunward.z, 0.0f));
            Shader.SetGlobalVector("_SunDir", new Vector4(sunward.x, sunward.y, sunward.z, 0.0f));
            Shader.SetGlobalVector("_LightDir", new Vector4(sunward.x, sunward.y, sunward.z, 0.0f));

            // FindObjectsOfType searches the whole scene every frame this path runs.
            AtmosphereFromGround[] atmospheres = FindObjectsOfType<AtmosphereFromGround>();
            for (int i = 0; i < atmospheres.Length; ++i)
            {
                AtmosphereFromGround atmosphere = atmospheres[i];
                if (atmosphere == null) continue;

                // Each atmosphere uses the direction from its own planet to the sun when the
                // planet is known. Otherwise it falls back to the focused body's sunward vector.
                Vector3 atmosphereSunDirection = sunward;
                if (atmosphere.planet != null && sunComponent.sun != null)
                {
                    atmosphereSunDirection = ToNormalizedVector3(sunComponent.sun.position - atmosphere.planet.position);
                }

                atmosphere.sunLightDirection = atmosphereSunDirection;
                if (sunComponent.sunLight != null)
                {
                    atmosphere.sunLight = sunComponent.sunLight.gameObject;
                }
                atmosphere.UpdateAtmosphere(true);
            }
        }

        private static Light GetScaledSunLight(Sun sunComponent)
        {
            if (sunComponent == null || ScaledSunLightField == null) return null;
            return ScaledSunLightField.GetValue(sunComponent) as Light;
        }

        /// <summary>
        /// The new mask is built from the saved original rather than the current mask, so it comes
        /// out the same however many times it runs before a restore. A hidden mask of 0 leaves the
        /// camera untouched and saves nothing.
        /// </summary>
        private void ApplyUnderwaterOcclusion(CelestialBody currentBody, Camera renderCamera)
        {
            if (!ShouldMaskCamera(renderCamera)) return;

            int hiddenLayerMask = GetUnderwaterHiddenLayerMask(currentBody);
            if (hiddenLayerMask == 0) return;
            if (!cameraCullingMasks.ContainsKey(renderCamera)) cameraCullingMasks[renderCamera] = renderCamera.cullingMask;
            renderCamera.cullingMask = cameraCullingMasks[renderCamera] & ~hiddenLayerMask;
        }

        /// <summary>
        /// Returns the cached mask while the body name matches (case-insensitive) and the cache is
        /// non-zero. An empty result is rebuilt on every call.
        /// </summary>
        private int GetUnderwaterHiddenLayerMask(CelestialBody currentBody)
        {
            string currentBodyName = currentBody == null ? string.Empty : currentBody.bodyName;
            if (!string.Equals(cachedUnderwaterHiddenBodyName, currentBodyName, StringComparison.OrdinalIgnoreCase) || cachedUnderwaterHiddenLayerMask == 0)
            {
                cachedUnderwaterHiddenLayerMask = BuildUnderwaterHiddenLayerMask();
                cachedUnderwaterHiddenBodyName = currentBodyName;
            }
            return cachedUnderwaterHiddenLayerMask;
        }

        /// <summary>
        /// Combines the named layers with every layer used by any object under ScaledSpace.
        /// Inactive children are included, because GetComponentsInChildren is called with true.
        /// </summary>
        private int BuildUnderwaterHiddenLayerMask()
        {
            int hiddenLayerMask = 0;
            AddKnownHiddenLayers(ref hiddenLayerMask);

            ScaledSpace scaledSpace = ScaledSpace.Instance;
            if (scaledSpace != null) AddLayersRecursive(scaledSpace.gameObject, ref hiddenLayerMask);
            return hiddenLayerMask;
        }

        private static void AddKnownHiddenLayers(ref int hiddenLayerMask)
        {
            AddLayerIfKnown(ref hiddenLayerMask, "Scaled Scenery");
            AddLayerIfKnown(ref hiddenLayerMask, "ScaledSpace");
            AddLayerIfKnown(ref hiddenLayerMask, "Scaled Space");
            AddLayerIfKnown(ref hiddenLayerMask, "MapFX");
            AddLayerIfKnown(ref hiddenLayerMask, "Map FX");
            AddLayerIfKnown(ref hiddenLayerMask, "Orbit");
            AddLayerIfKnown(ref hiddenLayerMask, "Orbits");
            AddLayerIfKnown(ref hiddenLayerMask, "Vectors");
            AddLayerIfKnown(ref hiddenLayerMask, "Planetarium");
            AddLayerIfKnown(ref hiddenLayerMask, "SkySphere");
        }

        /// <summary>
        /// NameToLayer returns -1 for a name that is not defined, and AddLayer then rejects it, so
        /// missing layer names add nothing.
        /// </summary>
        private static void AddLayerIfKnown(ref int hiddenLayerMask, string layerName)
        {
            AddLayer(ref hiddenLayerMask, LayerMask.NameToLayer(layerName));
        }

        private static void AddLayersRecursive(GameObject root, ref int hiddenLayerMask)
        {
            if (root == null) return;
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; ++i)
            {
                if (transforms[i] != null) AddLayer(ref hiddenLayerMask, transforms[i].gameObject.layer);
            }
        }

        private static void AddLayer(ref int hiddenLayerMask, int layer)
        {
            // Unity user layers only. Never hide Builtin Default/UI/etc.
            if (layer < 8 || layer > 31) return;
            // Sets the bit for this layer. For example, layer 10 adds 1 << 10 = 1024 to the mask.
            hiddenLayerMask |= (1 << layer);
        }

        private void HideOtherScaledBodies(CelestialBody currentBody)
        {
            PSystemManager pSystemManager = PSystemManager.Instance;
            if (pSystemManager == null || pSystemManager.scaledBodies == null) return;
            string currentBodyName = currentBody == null ? string.Empty : currentBody.bodyName;
            for (int i = 0; i < pSystemManager.scaledBodies.Count; ++i)
            {
                GameObject scaledBody = pSystemManager.scaledBodies[i];
                if (scaledBody == null || string.Equals(scaledBody.name, currentBodyName, StringComparison.OrdinalIgnoreCase)) continue;
                Renderer[] renderers = scaledBody.GetComponentsInChildren<Renderer>(true);
                for (int j = 0; j < renderers.Length; ++j)
                {
                    Renderer renderer = renderers[j];
                    if (renderer == null) continue;
                    if (!hiddenScaledBodyRenderers.ContainsKey(renderer)) hiddenScaledBodyRenderers[renderer] = renderer.enabled;
                    renderer.enabled = false;
                }
            }
        }

        private void HideRenderersOnLayerMask(int hiddenLayerMask)
        {
            if (hiddenLayerMask == 0) return;
            Renderer[] renderers = FindObjectsOfType<Renderer>();
            for (int i = 0; i < renderers.Length; ++i)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || (hiddenLayerMask & (1 << renderer.gameObject.layer)) == 0) continue;
                if (!hiddenScaledBodyRenderers.ContainsKey(renderer)) hiddenScaledBodyRenderers[renderer] = renderer.enabled;
                renderer.enabled = false;
            }
        }

        private void ApplyCameraCullingMasks(int hiddenLayerMask)
        {
            if (hiddenLayerMask == 0) return;
            Camera[] cameras = Camera.allCameras;
            for (int i = 0; i < cameras.Length; ++i)
            {
                Camera renderCamera = cameras[i];
                if (!ShouldMaskCamera(renderCamera)) continue;
                if (!cameraCullingMasks.ContainsKey(renderCamera)) cameraCullingMasks[renderCamera] = renderCamera.cullingMask;
                renderCamera.cullingMask = cameraCullingMasks[renderCamera] & ~hiddenLayerMask;
            }
        }

        /// <summary>
        /// Rejects null cameras and any camera whose lowercased name contains "ui", "canvas",
        /// "dialog" or "tooltip" anywhere in it, so interface cameras keep their normal culling
        /// mask.
        /// </summary>
        private static bool ShouldMaskCamera(Camera renderCamera)
        {
            if (renderCamera == null) return false;
            string cameraName = renderCamera.name == null ? string.Empty : renderCamera.name.ToLowerInvariant();
            if (cameraName.Contains("ui") || cameraName.Contains("canvas") || cameraName.Contains("dialog") || cameraName.Contains("tooltip"))
                return false;
            return true;
        }

        /// <summary>
        /// The snapshot is taken only when none is held. RestoreUnderwaterState clears
        /// hasRenderState, so the next underwater pre-cull takes a fresh snapshot of whatever
        /// settings are current then.
        /// </summary>
        private void ApplyUnderwaterRenderState(float depth)
        {
            if (!hasRenderState)
            {
                renderState.Fog = RenderSettings.fog;
                renderState.FogMode = RenderSettings.fogMode;
                renderState.FogDensity = RenderSettings.fogDensity;
                renderState.FogColor = RenderSettings.fogColor;
                renderState.AmbientLight = RenderSettings.ambientLight;
                hasRenderState = true;
            }

            // shallow drives fog density over 0–180 m and deep drives colours over 0–450 m. At 90
            // m, shallow is 0.5, giving a density of 0.37, while deep is SmoothStep of 0.2, which
            // is 0.104, so the colours are still near their shallow values.
            float shallow = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01(depth / FogOpaqueDepth));
            float deep = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01(depth / FullyDarkDepth));
            Color shallowFogColor = new Color(0.002f, 0.014f, 0.030f, 1.0f);
            Color deepFogColor = new Color(0.0f, 0.0004f, 0.0020f, 1.0f);
            Color shallowAmbientColor = new Color(0.008f, 0.018f, 0.028f, 1.0f);
            Color deepAmbientColor = new Color(0.0f, 0.0003f, 0.0010f, 1.0f);

            // Fog is forced on with exponential-squared falloff whatever the scene had before. The
            // originals are brought back from renderState on restore.
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = Mathf.Lerp(0.120f, 0.620f, shallow);
            RenderSettings.fogColor = Color.Lerp(shallowFogColor, deepFogColor, deep);
            RenderSettings.ambientLight = Color.Lerp(shallowAmbientColor, deepAmbientColor, deep);
        }

        /// <summary>
        /// The sun keeps 18% of its original intensity at the surface and 0.2% at 450 m and below.
        /// The flare multiplier falls from 0.04 to 0 over the same range.
        /// </summary>
        private void ApplyUnderwaterSunFade(float depth)
        {
            float deep = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01(depth / FullyDarkDepth));
            float fade = Mathf.Lerp(0.18f, 0.002f, deep);

            sunLightBuffer.Clear();
            Sun sunComponent = Sun.Instance;
            if (sunComponent != null)
            {
                AddSunLight(sunComponent.sunLight);
                AddSunLight(GetScaledSunLight(sunComponent));

                if (sunComponent.sunFlare != null)
                {
                    if (!lensFlareBrightness.ContainsKey(sunComponent.sunFlare)) lensFlareBrightness[sunComponent.sunFlare] = sunComponent.sunFlare.brightness;
                    sunComponent.sunFlare.brightness = lensFlareBrightness[sunComponent.sunFlare] * Mathf.Lerp(0.04f, 0.0f, deep);
                }
            }

            // The tint weight grows from 0.55 at the surface to 1.0 at full depth. Each light's
            // colour is then a 55% blend from its original colour toward this tint.
            Color deepTint = Color.Lerp(Color.white, new Color(0.12f, 0.28f, 0.42f, 1.0f), Mathf.Lerp(0.55f, 1.0f, deep));

            for (int i = 0; i < sunLightBuffer.Count; ++i)
            {
                Light light = sunLightBuffer[i];
                if (light == null) continue;
                LightState state;
                // The original values are recorded on first touch, so intensity is always the
                // original times fade, never a value that has already been faded.
                if (!sunLightStates.TryGetValue(light, out state))
                {
                    state = new LightState();
                    state.Intensity = light.intensity;
                    state.Color = light.color;
                    sunLightStates[light] = state;
                }
                light.intensity = state.Intensity * fade;
                light.color = Color.Lerp(state.Color, deepTint, 0.55f);
            }
        }

        private void AddSunLight(Light light)
        {
            // Skips null lights and duplicates, for example when the scaled sun light is the same
            // object as sunLight.
            if (light != null && !sunLightBuffer.Contains(light)) sunLightBuffer.Add(light);
        }

        /// <summary>
        /// Writes back every saved value, then empties the stores, so a second call does nothing.
        /// Entries whose Unity object has been destroyed are skipped by the null check.
        /// </summary>
        private void RestoreUnderwaterState()
        {
            if (hasRenderState)
            {
                RenderSettings.fog = renderState.Fog;
                RenderSettings.fogMode = renderState.FogMode;
                RenderSettings.fogDensity = renderState.FogDensity;
                RenderSettings.fogColor = renderState.FogColor;
                RenderSettings.ambientLight = renderState.AmbientLight;
                hasRenderState = false;
            }

            foreach (KeyValuePair<Renderer, bool> pair in hiddenScaledBodyRenderers)
                if (pair.Key != null) pair.Key.enabled = pair.Value;
            hiddenScaledBodyRenderers.Clear();

            foreach (KeyValuePair<Camera, int> pair in cameraCullingMasks)
                if (pair.Key != null) pair.Key.cullingMask = pair.Value;
            cameraCullingMasks.Clear();

            foreach (KeyValuePair<Light, LightState> pair in sunLightStates)
            {
                if (pair.Key != null && pair.Value != null)
                {
                    pair.Key.intensity = pair.Value.Intensity;
                    pair.Key.color = pair.Value.Color;
                }
            }
            sunLightStates.Clear();

            foreach (KeyValuePair<LensFlare, float> pair in lensFlareBrightness)
                if (pair.Key != null) pair.Key.brightness = pair.Value;
            lensFlareBrightness.Clear();
        }

        /// <summary>
        /// Falls back to Vector3.forward when the vector is nearly zero, because normalising it
        /// would give no usable direction.
        /// </summary>
        private static Vector3 ToNormalizedVector3(Vector3d direction)
        {
            Vector3 result = new Vector3((float)direction.x, (float)direction.y, (float)direction.z);
            if (result.sqrMagnitude < 0.000001f) return Vector3.forward;
            return result.normalized;
        }

        /// <summary>
        /// LookRotation is ill-defined when forward is almost parallel to the up hint. Beyond a dot
        /// product of 0.98 in magnitude, the hint changes to world right.
        /// </summary>
        private static Quaternion RotationLookingAlong(Vector3 forward)
        {
            Vector3 up = Vector3.up;
            if (Mathf.Abs(Vector3.Dot(forward, up)) > 0.98f) up = Vector3.right;
            return Quaternion.LookRotation(forward, up);
        }

        private sealed class LightState
        {
            public float Intensity;
            public Color Color;
        }

        private struct RenderState
        {
            public bool Fog;
            public FogMode FogMode;
            public float FogDensity;
            public Color FogColor;
            public Color AmbientLight;
        }
    }

    /// <summary>
    /// A fresh instance is created each time a flight scene loads, because the once argument is
    /// false.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class KerbolReimaginedFlightLightingController : KerbolReimaginedLightingController
    {
    }

    /// <summary>
    /// The tracking-station instance never subscribes to camera events, so it only corrects the map
    /// light.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.TrackingStation, false)]
    public sealed class KerbolReimaginedTrackingStationLightingController : KerbolReimaginedLightingController
    {
    }
}
