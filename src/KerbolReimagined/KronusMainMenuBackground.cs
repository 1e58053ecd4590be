/*
 * Shows a PNG from the GameData folder as a full-screen image behind the main menu. Start reads
 * and decodes the file, then builds a screen-space overlay canvas that holds a RawImage. After
 * that, LateUpdate keeps the canvas active, first among its siblings, and cropped to the current
 * screen aspect on every frame. The texture and the canvas are state shared between these steps,
 * and OnDestroy frees both when the menu scene goes away. If the file is missing or fails to
 * decode, no canvas is built.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace KerbolReimagined
{
    // Main-menu-only background override. Loads a PNG from PluginData at runtime and
    // shows it behind the stock menu while in KSP.MainMenu.
    // This avoids any hard-coded Unity texture-asset reference in config.
    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public sealed class KronusMainMenuBackground : MonoBehaviour
    {
        /// <summary>
        /// Path.Combine joins this onto the GameData folder under the game's root path.
        /// </summary>
        private const string BackgroundRelativePath = "KerbolReimagined/PluginData/KronusMenuBackground.png";

        private Texture2D backgroundTexture;
        private GameObject backgroundCanvasObject;
        private RawImage backgroundImage;
        /// <summary>
        /// Set at the very start of LoadBackground, before any early return, so the file is read at
        /// most once per instance even when it is missing or cannot be decoded.
        /// </summary>
        private bool attemptedLoad;

        public void Start()
        {
            LoadBackground();
            CreateOrUpdateOverlay();
        }

        public void LateUpdate()
        {
            if (backgroundTexture == null && !attemptedLoad)
            {
                LoadBackground();
            }

            // Without a texture nothing is built or shown, so the stock menu stays as it is.
            if (backgroundTexture == null)
            {
                return;
            }

            // Runs every frame so the crop follows resolution or window changes; only the first
            // call creates the canvas.
            CreateOrUpdateOverlay();

            if (backgroundCanvasObject != null)
            {
                backgroundCanvasObject.SetActive(true);
                // Re-applied every frame so the canvas stays active and stays first in order, even
                // if something else changes it.
                backgroundCanvasObject.transform.SetAsFirstSibling();
            }
        }

        public void OnGUI()
        {
        }

        public void OnDestroy()
        {
            // Destroying the canvas object also removes its child image object. The texture was
            // created at runtime, so it is destroyed on its own.
            if (backgroundCanvasObject != null)
            {
                Destroy(backgroundCanvasObject);
                backgroundCanvasObject = null;
                backgroundImage = null;
            }

            if (backgroundTexture != null)
            {
                Destroy(backgroundTexture);
                backgroundTexture = null;
            }
        }

        private void LoadBackground()
        {
            attemptedLoad = true;

            string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", BackgroundRelativePath);
            if (!File.Exists(path))
            {
                Debug.Log("[KerbolReimagined] Main menu background not found: " + path);
                return;
            }

            try
            {
                byte[] pngBytes = File.ReadAllBytes(path);
                // LoadImage resizes this texture to the decoded image, so the starting 2x2 size
                // does not limit the result; it returns false when the bytes cannot be decoded.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
                if (!tex.LoadImage(pngBytes))
                {
                    // The failed texture is destroyed so nothing is left behind and
                    // backgroundTexture stays null.
                    Destroy(tex);
                    Debug.Log("[KerbolReimagined] Failed to decode main menu background: " + path);
                    return;
                }

                // Clamp stops bilinear sampling at the image edges from blending in texels from
                // the opposite side.
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.name = "KerbolReimagined_KronusMenuBackground";
                backgroundTexture = tex;

                Debug.Log("[KerbolReimagined] Loaded main menu background: " + path);
            }
            catch (System.Exception ex)
            {
                // Any read or decode exception is logged and swallowed, which leaves
                // backgroundTexture null and the menu stock.
                Debug.Log("[KerbolReimagined] Failed to load main menu background: " + ex.Message);
            }
        }

        private void CreateOrUpdateOverlay()
        {
            if (backgroundTexture == null)
            {
                return;
            }

            // Built once; later calls only refresh the texture and the crop.
            if (backgroundCanvasObject == null)
            {
                backgroundCanvasObject = new GameObject("KerbolReimagined_KronusMenuBackgroundCanvas");
                backgroundCanvasObject.hideFlags = HideFlags.DontSave;

                Canvas canvas = backgroundCanvasObject.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.overrideSorting = true;
                // A sorting order of short.MinValue puts this canvas under overlay canvases with
                // higher orders, so the menu UI draws over it.
                canvas.sortingOrder = short.MinValue;
                canvas.pixelPerfect = false;

                CanvasScaler scaler = backgroundCanvasObject.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                scaler.matchWidthOrHeight = 0.5f;

                GraphicRaycaster raycaster = backgroundCanvasObject.AddComponent<GraphicRaycaster>();
                // The raycaster is disabled and the image is not a raycast target, so the
                // background takes no pointer hits and clicks reach the menu.
                raycaster.enabled = false;

                GameObject imageObject = new GameObject("KronusMenuBackgroundImage");
                imageObject.hideFlags = HideFlags.DontSave;
                imageObject.transform.SetParent(backgroundCanvasObject.transform, false);

                backgroundImage = imageObject.AddComponent<RawImage>();
                backgroundImage.raycastTarget = false;
                backgroundImage.color = Color.white;

                RectTransform rect = imageObject.GetComponent<RectTransform>();
                // Anchors from 0 to 1 with zero offsets stretch the image over the whole canvas;
                // aspect is handled through UVs instead of the rect.
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                rect.localScale = Vector3.one;
            }

            backgroundImage.texture = backgroundTexture;
            backgroundImage.raycastTarget = false;
            UpdateOverlayUvRect();
        }

        private void UpdateOverlayUvRect()
        {
            // Waits until both the image and the texture exist; the height check guards the aspect
            // division.
            if (backgroundImage == null || backgroundTexture == null || Screen.height <= 0)
            {
                return;
            }

            float screenAspect = Screen.width / Mathf.Max(1f, Screen.height);
            float textureAspect = backgroundTexture.width / Mathf.Max(1f, backgroundTexture.height);

            // Cover mode: avoid black side bars by cropping source UVs.
            float xMin = 0f;
            float xMax = 1f;
            float yMin = 0f;
            float yMax = 1f;

            // The wider ratio is trimmed evenly on both sides. For a 2048x1024 texture (2.0) on a
            // 1920x1080 screen (about 1.778), visible is 0.889, so xMin is about 0.056 and xMax
            // 0.944. Equal ratios take the else branch with visible 1, so nothing is cropped.
            if (textureAspect > screenAspect)
            {
                float visible = screenAspect / textureAspect;
                xMin = (1f - visible) * 0.5f;
                xMax = 1f - xMin;
            }
            else
            {
                // When the texture is narrower than the screen, the vertical range is cut instead:
                // 1536x1024 (1.5) on 1920x1080 gives visible 0.844 and yMin about 0.078.
                float visible = textureAspect / screenAspect;
                yMin = (1f - visible) * 0.5f;
                yMax = 1f - yMin;
            }

            backgroundImage.uvRect = new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }
    }
}
