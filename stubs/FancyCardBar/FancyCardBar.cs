// Small working replacement for the optional Fancy Card Bar mod (types FancyCardBar.*), written
// from its callers: an icon a card, or the card's art on a blank icon, and its on/off settings.
// Not Fancy Card Bar's code.
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace FancyCardBar
{
    [BepInPlugin("com.fancycardbar.rounds", "Fancy Card Bar", "1.0.0")]
    public class FancyCardBar : BaseUnityPlugin
    {
        public static GameObject blankIcon;
        private static FancyCardBar instance;
        public bool active = true;
        public bool generate = true;

        // On while the mod is loaded and switched on.
        public static bool modActive => instance != null && instance.active;
        public static bool genIcons => instance != null && instance.generate;

        private void Awake()
        {
            instance = this;
            blankIcon = new GameObject("BlankIcon", typeof(RectTransform));
            blankIcon.AddComponent<Image>();
            EngineHost.MakeAsset(blankIcon);
        }
    }

    // A card's own icon.
    public class FancyIcon : MonoBehaviour
    {
        public GameObject fancyIcon;
    }
}
