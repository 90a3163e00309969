using UnityEngine;

namespace Magic_Supremacy
{
    /// <summary>
    /// Overlay for Inspiration: while the custom UI is enabled and the local player has active
    /// Inspiration, draws the Inspiration icon at the configured offset from the bottom-left corner
    /// and the progress text beside it. Settings are read every frame, so changes show at once.
    /// </summary>
    public class InspirationSystemUI : MonoBehaviour
    {
        private const float BaseIconSize = 32f;

        private static InspirationSystemUI? _instance;

        public static void Initialize()
        {
            if (_instance != null)
            {
                return;
            }

            var go = new GameObject("InspirationSystemUI");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<InspirationSystemUI>();
        }

        private void OnGUI()
        {
            if (!InspirationSystemConfigs.IsCustomUiEnabled())
            {
                return;
            }

            if (!InspirationSystem.TryGetUIData(Player.m_localPlayer, out InspirationSystem.InspirationUIData data))
            {
                return;
            }

            // GUI space counts y from the top, the settings count from the bottom-left corner.
            float size = BaseIconSize * InspirationSystemConfigs.GetUiIconScale();
            float x = InspirationSystemConfigs.GetUiPosX();
            float y = Screen.height - InspirationSystemConfigs.GetUiPosY() - size;
            StatusEffect? icon = InspirationSystem.GetVisualStatusEffect();
            GUI.DrawTexture(new Rect(x, y, size, size), icon?.m_icon?.texture);

            string? text = FormatProgress(data, InspirationSystemConfigs.GetUiProgressTextMode());
            if (text == null)
            {
                return;
            }

            var style = new GUIStyle(GUI.skin.label)
            {
                fontSize = InspirationSystemConfigs.GetUiTextFontSize(),
                alignment = TextAnchor.MiddleCenter
            };
            style.normal.textColor = ColorUtility.TryParseHtmlString(InspirationSystemConfigs.GetUiTextColor(), out Color color)
                ? color
                : Color.white;
            // The text offset is measured from the icon's centre, y up like the position.
            GUI.Label(new Rect(x + InspirationSystemConfigs.GetUiTextOffsetX(), y - InspirationSystemConfigs.GetUiTextOffsetY(), size, size),
                text, style);
        }

        /// <summary>
        /// "Percent" and "Fraction" show the progress toward the next point, "Points" the points
        /// held of the maximum; "Hidden" (or any other mode) shows no text.
        /// </summary>
        private static string? FormatProgress(InspirationSystem.InspirationUIData data, string mode)
        {
            switch (mode)
            {
                case "Percent":
                    return Mathf.RoundToInt(data.ProgressNormalized * 100f) + "%";
                case "Fraction":
                    return Mathf.RoundToInt(data.Progress) + "/" + Mathf.RoundToInt(data.ProgressMax);
                case "Points":
                    return data.CurrentPoints + "/" + data.MaxPoints;
                default:
                    return null;
            }
        }
    }
}
