// Stand-in for Jötunn's managers (Jotunn.dll): prefabs (with the vanilla-prefabs event), pieces,
// items, localization and the GUI widgets.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _holder;
        private bool _announced;

        /// <summary>Fires OnVanillaPrefabsAvailable once, the first time the scene and object database are up.</summary>
        internal void AnnounceWhenReady()
        {
            if (_announced || !ZNetScene.instance || !ObjectDB.instance) return;
            _announced = true;
            LocalizationManager.Instance.Feed();
            OnVanillaPrefabsAvailable?.Invoke();
        }

        /// <summary>An added prefab, else one of the scene's prefabs, else an item of the object database.</summary>
        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out GameObject own) && own) return own;
            GameObject scene = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (scene) return scene;
            return ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        /// <summary>Copies a prefab under Jötunn's inactive holder, so the copy never wakes.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source)
            {
                Logger.LogError("No existe el prefab base " + baseName + " para " + name);
                return null;
            }
            if (!_holder)
            {
                _holder = new GameObject("JotunnPrefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, _holder.transform);
            clone.name = name;
            _prefabs[name] = clone;
            return clone;
        }

        /// <summary>Puts a prefab in the scene's prefab list, where the net scene finds it by name hash.</summary>
        internal static void RegisterToScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (!scene || scene.m_prefabs.Contains(prefab)) return;
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        /// <summary>Adds the piece to its piece table and to the scene's prefabs.</summary>
        public bool AddPiece(CustomPiece piece)
        {
            if (piece == null || !piece.PiecePrefab) return false;
            // Unlike Jötunn's PieceManager, which keeps its pieces and puts them in their tables
            // once the tables load, this stub needs the table prefab at the time of the call, and
            // otherwise returns false and drops the piece.
            GameObject tablePrefab = PrefabManager.Instance.GetPrefab(piece.PieceTable);
            PieceTable table = tablePrefab ? tablePrefab.GetComponent<PieceTable>() : null;
            if (!table)
            {
                Logger.LogError("Tabla de piezas desconocida: " + piece.PieceTable);
                return false;
            }
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            PrefabManager.RegisterToScene(piece.PiecePrefab);
            _pieces.Add(piece);
            return true;
        }

        public CustomPiece GetPiece(string name) => _pieces.FirstOrDefault(p => p.PiecePrefab && p.PiecePrefab.name == name);
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Adds the item and its recipe to the object database, and the item to the scene's prefabs.</summary>
        public bool AddItem(CustomItem item)
        {
            // This stub adds the item only to the object database that exists at the time of the
            // call, and returns false when there is none, keeping no list; Jötunn's ItemManager
            // keeps its items and adds them to each object database as it is created.
            if (item == null || !item.ItemDrop || !ObjectDB.instance) return false;
            ObjectDB db = ObjectDB.instance;
            if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            if (item.Recipe && !db.m_recipes.Contains(item.Recipe)) db.m_recipes.Add(item.Recipe);
            PrefabManager.RegisterToScene(item.ItemPrefab);
            return true;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;

        /// <summary>Gives the game's Localization the tokens of its language, else those of English, Jötunn's default language.</summary>
        internal void Feed()
        {
            Localization game = Localization.instance;
            Dictionary<string, Dictionary<string, string>> all = _localization.m_languages;
            if (game == null) return;
            if (!all.TryGetValue(game.GetSelectedLanguage(), out Dictionary<string, string> words)
                && !all.TryGetValue("English", out words))
                return;
            foreach (KeyValuePair<string, string> w in words) game.AddWord(w.Key, w.Value);
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        private static int _blocks;

        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige { get; } = new Color(0.863f, 0.808f, 0.694f, 1f);
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");

        /// <summary>Counts block requests: the game's input stays blocked while any is held.</summary>
        public static void BlockInput(bool block)
        {
            _blocks = Math.Max(0, _blocks + (block ? 1 : -1));
        }

        public static bool IsInputBlocked => _blocks > 0;

        private static GameObject Widget(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width = 0f, float height = 0f,
            bool addContentSizeFitter = false)
        {
            GameObject go = Widget("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            Text t = go.GetComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            if (addContentSizeFitter) go.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            GameObject go = Widget("InputField", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(InputField));
            InputField field = go.GetComponent<InputField>();
            field.contentType = contentType;
            field.targetGraphic = go.GetComponent<Image>();
            field.textComponent = CreateText("", go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, fontSize,
                Color.white, false, Color.black).GetComponent<Text>();
            field.placeholder = CreateText(placeholderText, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold,
                fontSize, Color.gray, false, Color.black).GetComponent<Text>();
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 100f, float height = 30f)
        {
            GameObject go = Widget("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, ValheimOrange, true, Color.black)
                .GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return go;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, bool draggable)
        {
            // Here draggable only changes the object's name; Jötunn's version adds a drag
            // controller so the panel can be moved, and gives the panel the game's wood sprite,
            // which this Image lacks.
            GameObject go = Widget(draggable ? "WoodpanelDraggable" : "Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));
            go.GetComponent<Image>().type = Image.Type.Sliced;
            return go;
        }

        public void ApplyScrollbarStyle(Scrollbar scrollbar)
        {
            if (scrollbar.targetGraphic) scrollbar.targetGraphic.color = ValheimBeige;
            if (scrollbar.handleRect && scrollbar.handleRect.GetComponent<Image>() is Image handle) handle.color = ValheimOrange;
        }
    }
}
