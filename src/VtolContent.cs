/*
 * Loads the VTOL gizmo icons and line materials once and hands them out through properties.
 * Loading happens only on the main thread. The static constructor loads at once when already on
 * that thread, and otherwise queues LoadAll to run when the current long event finishes. Each
 * getter also retries through EnsureLoaded. Until loading succeeds, or if an asset is missing,
 * getters return the game's placeholder texture or material.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace VTOLVehicle
{
    /// <summary>
    /// Shared textures and materials for VTOL gizmos, loaded once on the main thread.
    /// </summary>
    [StaticConstructorOnStartup]
    internal static class VtolContent
    {
        /// <summary>
        /// Both colors have the same RGB; only the alpha applied in LoadAll differs, 0.55 for the
        /// auto-land line and 0.35 for the go-to line.
        /// </summary>
        private static readonly Color AutoLandOverlayColor = new Color(153f / 255f, 207f / 255f, 135f / 255f, 1f);
        private static readonly Color FeedbackColor = new Color(153f / 255f, 207f / 255f, 135f / 255f, 1f);

        /// <summary>
        /// Set as the last step of LoadAll; while it is false, every getter called on the main
        /// thread tries loading again.
        /// </summary>
        private static bool loaded;
        private static Texture2D takeOffIcon;
        private static Texture2D landIcon;
        private static Texture2D autoLandIcon;
        private static Material autoLandLineMaterial;
        private static Material gotoLineMaterial;

        static VtolContent()
        {
            if (UnityData.IsInMainThread)
            {
                LoadAll();
            }
            else
            {
                LongEventHandler.ExecuteWhenFinished(LoadAll);
            }
        }

        public static Texture2D TakeOffIcon
        {
            get
            {
                EnsureLoaded();
                // Falls back to BadTex when loading has not happened yet, for example off the main
                // thread, or when the texture was not found.
                return takeOffIcon ?? BaseContent.BadTex;
            }
        }

        public static Texture2D LandIcon
        {
            get
            {
                EnsureLoaded();
                return landIcon ?? BaseContent.BadTex;
            }
        }

        public static Texture2D AutoLandIcon
        {
            get
            {
                EnsureLoaded();
                return autoLandIcon ?? BaseContent.BadTex;
            }
        }

        public static Material AutoLandLineMaterial
        {
            get
            {
                EnsureLoaded();
                return autoLandLineMaterial ?? BaseContent.BadMat;
            }
        }

        public static Material GotoLineMaterial
        {
            get
            {
                EnsureLoaded();
                return gotoLineMaterial ?? BaseContent.BadMat;
            }
        }

        private static void EnsureLoaded()
        {
            if (loaded || !UnityData.IsInMainThread)
            {
                return;
            }

            LoadAll();
        }

        private static void LoadAll()
        {
            if (loaded || !UnityData.IsInMainThread)
            {
                return;
            }

            // reportFailure makes ContentFinder log a missing texture; the field is then null and
            // its getter falls back to the placeholder.
            takeOffIcon = ContentFinder<Texture2D>.Get("UI/Gizmos/Gizmo_VTOL_TakeOff", reportFailure: true);
            landIcon = ContentFinder<Texture2D>.Get("UI/Gizmos/Gizmo_VTOL_Land", reportFailure: true);
            autoLandIcon = ContentFinder<Texture2D>.Get("UI/Gizmos/Gizmo_VTOL_RTB", reportFailure: true);
            autoLandLineMaterial = MaterialPool.MatFrom(
                "UI/Overlays/ThickLine",
                ShaderDatabase.Transparent,
                AutoLandOverlayColor * new Color(1f, 1f, 1f, 0.55f));
            gotoLineMaterial = MaterialPool.MatFrom(
                "UI/Overlays/ThickLine",
                ShaderDatabase.Transparent,
                FeedbackColor * new Color(1f, 1f, 1f, 0.35f));
            loaded = true;
        }
    }
}
