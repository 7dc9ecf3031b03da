// A plain stand-in for Risk of Rain 2's HUD and loadout panel, written so the mod runs here; not the real thing.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    /// <summary>
    /// This class has no body here, so nothing shows a health value. In Risk of Rain 2, the health
    /// bar draws the health of the body it is attached to.
    /// </summary>
    public class HealthBar : MonoBehaviour { }
    public class MPButton : Button { }
    /// <summary>
    /// Here the controller only holds the token and never uses it. In Risk of Rain 2, it looks the
    /// token up in the current language and writes that text into its label.
    /// </summary>
    public class LanguageTextMeshController : MonoBehaviour { public string token; }

    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> instances = new();
        public static IReadOnlyList<HUD> readOnlyInstanceList => instances;
        public GameObject targetBodyObject, mainUIPanel;
        public HealthBar healthBar;
        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);

        internal static RectTransform Canvas(string name)
        {
            var canvas = new GameObject(name, typeof(RectTransform));
            canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var rect = (RectTransform)canvas.transform;
            rect.pivot = rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.sizeDelta = new Vector2(Screen.width, Screen.height);
            return rect;
        }

        internal static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.anchoredPosition = position; rect.sizeDelta = size;
            return rect;
        }

        /// <summary>A screen-space HUD for a local player's body: the main panel with its health bar low on the left.</summary>
        public static HUD Create(GameObject body)
        {
            var canvas = Canvas("HUDSimple");
            var hud = canvas.gameObject.AddComponent<HUD>();
            hud.targetBodyObject = body;
            hud.mainUIPanel = Rect("MainContainer", canvas, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject;
            hud.healthBar = Rect("HealthBar", hud.mainUIPanel.transform, Vector2.zero, Vector2.zero, new Vector2(260, 90), new Vector2(400, 24)).gameObject.AddComponent<HealthBar>();
            return hud;
        }
    }

    public class LoadoutPanelController : MonoBehaviour
    {
        struct DisplayData { public BodyIndex bodyIndex; }
        class Row
        {
            public RectTransform rowPanelTransform, buttonContainerTransform, choiceHighlightRect;
            public List<RowData> rowData = new();
        }
        class RowData { public MPButton button; public uint variant; }

        DisplayData currentDisplayData = new() { bodyIndex = BodyIndex.None };
        readonly List<Row> rows = new();
        Loadout loadout;

        /// <summary>Opens the loadout panel of a body for a loadout, on a canvas of its own.</summary>
        public static LoadoutPanelController Open(BodyIndex body, Loadout loadout)
        {
            var rect = HUD.Rect("LoadoutPanel", HUD.Canvas("CharacterSelect"), Vector2.zero, Vector2.zero, new Vector2(640, 540), new Vector2(640, 520));
            var panel = rect.gameObject.AddComponent<LoadoutPanelController>();
            panel.loadout = loadout;
            panel.currentDisplayData.bodyIndex = body;
            panel.Rebuild();
            return panel;
        }

        /// <summary>One row a skill slot, then the skin row; a click picks that variant and moves the row's highlight onto the button.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Rebuild()
        {
            foreach (var row in rows) Destroy(row.rowPanelTransform.gameObject);
            rows.Clear();
            var prefab = BodyCatalog.GetBodyPrefab(currentDisplayData.bodyIndex);
            if (!prefab) return;
            var skills = prefab.GetComponent<SkillLocator>();
            for (var i = 0; i < skills.skillSlotCount; i++)
            {
                var slot = skills.GetSkill(i);
                if (slot.hideInLoadoutSelect) continue;
                var index = i;
                AddRow(slot.loadoutTitleToken ?? slot.skillName, slot.skillFamily.variants.Length, (uint)loadout.GetSkillVariant(i), v => loadout.SetSkillVariant(index, v));
            }
            var skins = prefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();
            if (skins) AddRow("LOADOUT_SKIN", skins.skins.Length, loadout.skinIndex, v => loadout.skinIndex = v);
        }

        void AddRow(string title, int count, uint chosen, System.Action<uint> choose)
        {
            var row = new Row();
            row.rowPanelTransform = HUD.Rect("Row", transform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -50 - 100 * rows.Count), new Vector2(0, 100));
            HUD.Rect("Label", row.rowPanelTransform, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(64, 0), new Vector2(120, 40))
                .gameObject.AddComponent<LanguageTextMeshController>().token = title;
            row.buttonContainerTransform = HUD.Rect("ButtonContainer", row.rowPanelTransform, new Vector2(0, 0), new Vector2(0, 1), new Vector2(130, 0), new Vector2(count * 70, 0));
            row.buttonContainerTransform.pivot = new Vector2(0, .5f);
            row.buttonContainerTransform.gameObject.AddComponent<HorizontalLayoutGroup>().spacing = 6;
            for (uint v = 0; v < count; v++)
            {
                var variant = v;
                var button = HUD.Rect("Choice" + v, row.buttonContainerTransform, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(64, 64)).gameObject.AddComponent<MPButton>();
                button.gameObject.AddComponent<Image>();
                button.onClick.AddListener(() => { choose(variant); row.choiceHighlightRect.SetParent(button.transform, false); });
                row.rowData.Add(new RowData { button = button, variant = v });
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(row.buttonContainerTransform);
            row.choiceHighlightRect = HUD.Rect("ChoiceHighlight", row.rowData[(int)System.Math.Min(chosen, (uint)count - 1)].button.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            rows.Add(row);
        }
    }
}
