// The host is a stand-in for the game and for BepInEx loading the plug-in: this file builds the game's world.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Safehouse;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>
    /// Builds the stand-in world of scene Game-Main (safe zones, a hall of game props, the item
    /// database, the player) and loads the plug-in on a kept GameObject, as BepInEx does.
    /// </summary>
    public static class World
    {
        public const string Scene = "Game-Main";
        public const string Menu = "Main-Menu";
        static readonly Vector3 BetaOrigin = new Vector3(0, 0, 60);
        static readonly Vector3 HallOrigin = new Vector3(40, 0, 0);

        // Served level assets, made once per start and kept outside every scene.
        static M_Level.LevelAssetHolder alpha, beta, gamma, nullLevel;
        static M_Gamemode standard, tester;
        internal static ButtonProbe Probe;

        /// <summary>Starts a fresh world with its config (and save) folder and returns the loaded plug-in.</summary>
        public static Studio Start(string configDir)
        {
            Loop.Reset();
            GUIHost.Reset();
            InputHost.Reset();
            configDir = Path.GetFullPath(configDir);
            Directory.CreateDirectory(configDir);
            Paths.ConfigPath = configDir;
            CL_SaveManager.saveFolder = Path.Combine(configDir, "Saves");
            Screen.width = 1920; Screen.height = 1080;
            Application.isFocused = true;
            Application.KnownScenes.Add(Scene);
            Application.KnownScenes.Add(Menu);
            CL_GameManager.showCursor = false;
            // In play the game keeps the cursor locked and hidden; the console starts closed, the mouse still.
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            CommandConsole.consoleVisible = false; InputManager.hostLook = Vector2.zero;
            CL_GameManager.playerDead = CL_GameManager.loading = CL_GameManager.hardmode = false;
            CL_SaveManager.loadSessionSaveOnLoad = false;
            InputManager.hostDown.Clear(); InputManager.hostPressed.Clear(); InputManager.hostReleased.Clear();
            MakeAssets();
            // A run is under way in the standard mode.
            CL_GameManager.gamemode = standard;
            Loop.BuildScene = Build;
            SceneManager.LoadScene(Scene);
            Loop.Frame();

            var host = new GameObject("Host input");
            Object.DontDestroyOnLoad(host);
            Probe = host.AddComponent<ButtonProbe>();
            // BepInEx keeps its manager object across scene loads and adds each plug-in to it.
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<Studio>();
        }

        /// <summary>Loop.BuildScene: the game's part of loading Game-Main or the main menu.</summary>
        static void Build(string scene)
        {
            if (scene != Scene && scene != Menu) return;
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var served = new GameObject("CL_AssetManager").AddComponent<CL_AssetManager>();
            served.levelAssets.AddRange(new[] { alpha, beta, gamma, nullLevel });
            served.gamemodeAssets.AddRange(new[] { standard, tester });
            if (scene == Menu)
            {
                // The main menu has no player and no rooms; its game manager still initialises the globals.
                new GameObject("MenuManager").AddComponent<MenuManager>();
                new GameObject("CL_GameManager").AddComponent<CL_GameManager>();
                return;
            }
            // The game's managers set their singletons in Awake.
            new GameObject("FXManager").AddComponent<FXManager>();
            var floor = new GameObject("DEN_DeathFloor");
            floor.transform.position = new Vector3(0, -50, 0);
            floor.AddComponent<DEN_DeathFloor>();
            new GameObject("CL_SaveManager").AddComponent<CL_SaveManager>();

            // A workshop gamemode loads its playlist's first level alone; otherwise the default world.
            var levels = new List<WorldLoader.LevelInfo>();
            var mode = CL_GameManager.gamemode;
            var playlist = mode ? mode.playlistLevelAssets : null;
            if (playlist != null && playlist.Count > 0 && playlist[0] != null && playlist[0].level)
                levels.Add(Load(playlist[0], Vector3.zero));
            else
            {
                levels.Add(Load(alpha, Vector3.zero));
                levels.Add(Load(beta, BetaOrigin));
                levels.Add(new WorldLoader.LevelInfo { level = Hall() });
            }
            var loader = new GameObject("WorldLoader").AddComponent<WorldLoader>();
            loader.currentBranch = new WorldLoader.BranchInfo { levelTracker = levels, currentLevel = levels[0] };

            // The game manager's Awake initialises the globals and takes the player made before it.
            var player = Player();
            new GameObject("CL_GameManager").AddComponent<CL_GameManager>();

            var spawn = loader.currentBranch.currentLevel.GetLevel().spawnPosition;
            player.Teleport(spawn.position, spawn.rotation, false);
            // A loaded session then puts the player back where the run was saved.
            if (CL_SaveManager.loadSessionSaveOnLoad) CL_SaveManager.instance.LoadSession();
        }

        /// <summary>Places a copy of a level asset in the scene under the asset's own name.</summary>
        static WorldLoader.LevelInfo Load(M_Level.LevelAssetHolder asset, Vector3 origin)
        {
            var level = Object.Instantiate(asset.level, origin, Quaternion.identity);
            level.name = asset.level.name;
            return new WorldLoader.LevelInfo { level = level, levelAsset = asset };
        }

        /// <summary>The player: feet at (0,0,-3), eye camera at 1.6 m looking +Z, two hands.</summary>
        static ENT_Player Player()
        {
            var body = new GameObject("Player");
            body.transform.position = new Vector3(0, 0, -3);
            var control = body.AddComponent<CharacterController>();
            control.radius = 0.3f; control.height = 1.8f; control.center = new Vector3(0, 0.9f, 0);
            var eye = new GameObject("Main Camera");
            eye.transform.SetParent(body.transform, false);
            eye.transform.localPosition = new Vector3(0, 1.6f, 0);
            var player = body.AddComponent<ENT_Player>();
            player.cCon = control;
            // The player grabs, steps and jumps on surfaces of the Default layer.
            player.interactMask = player.stepMask = player.jumpMask = 1;
            player.cam = eye.AddComponent<Camera>();
            player.hands.Add(new ENT_Player.Hand { fireButton = "Fire1", throwButton = "Throw1" });
            player.hands.Add(new ENT_Player.Hand { fireButton = "Fire2", throwButton = "Throw2" });
            return player;
        }

        static void MakeAssets()
        {
            alpha = Holder("safe_zone_alpha", Zone("Safe_Zone_Alpha"));
            beta = Holder("safe_zone_beta", Zone("Safe_Zone_Beta"));
            gamma = Holder("safe_zone_gamma", Zone("Safe_Zone_Gamma"));
            var none = new GameObject("MX_Level_Null").AddComponent<M_Level>();
            none.levelName = "MX_Level_Null";
            none.gameObject.MarkAsset();
            nullLevel = Holder("MX_Level_Null", none);
            standard = ScriptableObject.CreateInstance<M_Gamemode>();
            standard.name = "GM_Standard";
            tester = ScriptableObject.CreateInstance<M_Gamemode>();
            tester.name = "GM_Level_Tester";

            var database = ScriptableObject.CreateInstance<WKAssetDatabase>();
            database.name = "WK_AssetDatabase";
            var held = new GameObject("Hammer_Held").AddComponent<HandItem_Melee>();
            held.gameObject.MarkAsset();
            var crowbar = new GameObject("Crowbar_Held").AddComponent<HandItem_Melee>();
            crowbar.gameObject.MarkAsset();
            database.itemPrefabs = new List<GameObject>
            {
                ItemPrefab("Item_Milk", "Milk", null, new Vector3(0.1f, 0.1965f, 0.07f), new Color(0.95f, 0.95f, 0.92f)).gameObject,
                ItemPrefab("Item_Hammer", "Hammer", held, new Vector3(0.12f, 0.35f, 0.04f), new Color(0.45f, 0.45f, 0.5f)).gameObject,
                // An item and a weapon that no catalog row names, for the catalog to discover.
                ItemPrefab("Item_Canteen", "Canteen", null, new Vector3(0.1f, 0.2f, 0.1f), new Color(0.3f, 0.4f, 0.25f)).gameObject,
                ItemPrefab("Item_Crowbar", "Crowbar", crowbar, new Vector3(0.05f, 0.6f, 0.03f), new Color(0.7f, 0.1f, 0.1f)).gameObject,
            };
            var carabiner = Trinket("Trinket_Carabiner", "Carabiner",
                ItemPrefab("Item_Trinket_Carabiner", "Carabiner", null, new Vector3(0.06f, 0.1f, 0.015f), new Color(0.8f, 0.3f, 0.2f)), default);
            var chalk = Trinket("Trinket_Chalk", "Climbing chalk", null, new Color32(235, 235, 225, 255));
            // Two trinkets no catalog row names: one granting its item, one with only an icon.
            var compass = Trinket("Trinket_Compass", null,
                ItemPrefab("Item_Trinket_Compass", "Compass", null, new Vector3(0.05f, 0.02f, 0.05f), new Color(0.8f, 0.7f, 0.2f)), default);
            var whistle = Trinket("Trinket_Whistle", "Whistle", null, new Color32(60, 120, 220, 255));
            database.trinketAssets = new List<Trinket> { carabiner, chalk, compass, whistle };
            CL_AssetManager.baseDatabase = database;
            Resources.Register("WK_AssetDatabase", database);

            // The game's outline shader and the loaded material its highlighted objects wear.
            var outline = new Shader("Dark Machine/SHDR_Outline")
                .AddProperty("_Color", UnityEngine.Rendering.ShaderPropertyType.Color)
                .AddProperty("_OutlineWidth", UnityEngine.Rendering.ShaderPropertyType.Float, number: 0.01f);
            Shader.Register(outline);
            new Material(outline) { name = "MAT_Outline", color = new Color(1f, 0.9f, 0.5f) };
        }

        static M_Level.LevelAssetHolder Holder(string id, M_Level level)
        {
            return new M_Level.LevelAssetHolder { id = id, level = level };
        }

        /// <summary>
        /// A safe zone prefab: a 10 x 3 x 10 room on its origin, floor top at y 0, walls' inner
        /// faces at x, z = ±5, ceiling at y 3, spawn at (0,0,-3) facing +Z.
        /// </summary>
        static M_Level Zone(string name)
        {
            var root = new GameObject(name);
            var level = root.AddComponent<M_Level>();
            level.levelName = name;
            level.safeArea = true;
            level.localBounds = new Bounds(new Vector3(0, 1.5f, 0), new Vector3(10, 3, 10));
            Wall(root, "Floor", new Vector3(0, -0.25f, 0), new Vector3(11, 0.5f, 11));
            Wall(root, "Ceiling", new Vector3(0, 3.25f, 0), new Vector3(11, 0.5f, 11));
            Wall(root, "Wall_East", new Vector3(5.25f, 1.5f, 0), new Vector3(0.5f, 3, 11));
            Wall(root, "Wall_West", new Vector3(-5.25f, 1.5f, 0), new Vector3(0.5f, 3, 11));
            Wall(root, "Wall_North", new Vector3(0, 1.5f, 5.25f), new Vector3(11, 3, 0.5f));
            Wall(root, "Wall_South", new Vector3(0, 1.5f, -5.25f), new Vector3(11, 3, 0.5f));
            var spawn = new GameObject("Spawn");
            spawn.transform.SetParent(root.transform, false);
            spawn.transform.localPosition = new Vector3(0, 0, -3);
            level.spawnPosition = spawn.transform;
            root.MarkAsset();
            return level;
        }

        static void Wall(GameObject room, string name, Vector3 center, Vector3 size)
        {
            var wall = new GameObject(name);
            wall.transform.SetParent(room.transform, false);
            wall.transform.localPosition = center;
            wall.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>The hall of game props the catalog binds its models to, at (40,0,0).</summary>
        static M_Level Hall()
        {
            var root = new GameObject("Hall_Props");
            root.transform.position = HallOrigin;
            var level = root.AddComponent<M_Level>();
            level.levelName = "Hall_Props";
            level.localBounds = new Bounds(new Vector3(0, 1.5f, 0), new Vector3(20, 3, 10));
            Prop(root, "ChristmasTree", -8, new Vector3(1f, 1.68f, 1f), new Color(0.1f, 0.45f, 0.2f));
            Prop(root, "Prop_DeskLamp_01", -6, new Vector3(0.15f, 0.25f, 0.15f), new Color(0.9f, 0.8f, 0.3f));
            Prop(root, "L_Desk", -4, new Vector3(1.2f, 0.75f, 0.6f), new Color(0.45f, 0.3f, 0.2f));
            Prop(root, "Rho_Candle_Beige_03", -2, new Vector3(0.06f, 0.2f, 0.06f), new Color(0.9f, 0.85f, 0.7f));
            Prop(root, "Prop_Button_Arrow_Left", 0, new Vector3(0.1f, 0.1f, 0.03f), new Color(0.6f, 0.6f, 0.6f));
            Prop(root, "SmallPlantPot_02", 2, new Vector3(0.3f, 0.3f, 0.3f), new Color(0.7f, 0.4f, 0.25f));
            Prop(root, "L_SmallBush", 4, new Vector3(0.6f, 0.5f, 0.6f), new Color(0.2f, 0.55f, 0.2f));
            // A prop no catalog row names, for the catalog to discover.
            Prop(root, "Prop_Stool_01", 8, new Vector3(0.4f, 0.45f, 0.4f), new Color(0.55f, 0.35f, 0.15f));
            // The poster's picture sits on its child "Model", a textured thin board.
            var poster = new GameObject("poster-64x64-staycalm");
            poster.transform.SetParent(root.transform, false);
            poster.transform.localPosition = new Vector3(6, 1, 0);
            var model = new GameObject("Model");
            model.transform.SetParent(poster.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = Box("poster-64x64-staycalm", new Vector3(0.64f, 0.64f, 0.01f), Vector3.zero);
            var paper = Paint("poster-64x64-staycalm", Color.white);
            paper.mainTexture = Plain("poster-64x64-staycalm", 64, new Color32(200, 40, 40, 255));
            model.AddComponent<MeshRenderer>().sharedMaterial = paper;
            return level;
        }

        /// <summary>A trinket asset granting an item, or with only a plain icon of that colour.</summary>
        static Trinket Trinket(string name, string title, Item_Object granted, Color32 icon)
        {
            var trinket = ScriptableObject.CreateInstance<Trinket>();
            trinket.name = name;
            trinket.title = title;
            if (granted) trinket.itemsToGrant = new List<Item_Object> { granted };
            else trinket.icon = Sprite.Create(Plain(name + "_Icon", 64, icon), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            return trinket;
        }

        /// <summary>A prop object named like its mesh, standing on the hall floor at local x.</summary>
        internal static void Prop(GameObject hall, string name, float x, Vector3 size, Color color)
        {
            var prop = new GameObject(name);
            prop.transform.SetParent(hall.transform, false);
            prop.transform.localPosition = new Vector3(x, 0, 0);
            prop.AddComponent<MeshFilter>().sharedMesh = Box(name, size, new Vector3(0, size.y / 2, 0));
            prop.AddComponent<MeshRenderer>().sharedMaterial = Paint(name, color);
        }

        /// <summary>An item prefab asset: Item_Object with its data and a box model.</summary>
        static Item_Object ItemPrefab(string name, string label, HandItem held, Vector3 size, Color color)
        {
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = Box(name, size, new Vector3(0, size.y / 2, 0));
            go.AddComponent<MeshRenderer>().sharedMaterial = Paint(name, color);
            var item = go.AddComponent<Item_Object>();
            item.itemData = new Item { prefabName = name, itemName = label, handItemAsset = held };
            go.MarkAsset();
            return item;
        }

        static Material Paint(string name, Color color)
        {
            return new Material(Shader.Find("Standard")) { name = name, color = color };
        }

        static Texture2D Plain(string name, int size, Color32 color)
        {
            var texture = new Texture2D(size, size) { name = name };
            var pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>A box mesh of the given size around center: 24 vertices, normals and uv per face.</summary>
        static Mesh Box(string name, Vector3 size, Vector3 center)
        {
            var h = size * 0.5f;
            // Each face: its normal and two axes spanning it.
            Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            var vertices = new List<Vector3>(); var faceNormals = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            foreach (var n in normals)
            {
                var u = n.y != 0 ? Vector3.right : Vector3.Cross(Vector3.up, n);
                var v = Vector3.Cross(n, u);
                int first = vertices.Count;
                for (int i = 0; i < 4; i++)
                {
                    float a = i == 1 || i == 2 ? 1 : -1, b = i >= 2 ? 1 : -1;
                    var p = n + u * a + v * b;
                    vertices.Add(center + Vector3.Scale(p, h));
                    faceNormals.Add(n);
                    uv.Add(new Vector2((a + 1) / 2, (b + 1) / 2));
                }
                // Clockwise seen from outside, as the engine's front faces are.
                triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
            var mesh = new Mesh { name = name };
            mesh.vertices = vertices.ToArray();
            mesh.normals = faceNormals.ToArray();
            mesh.uv = uv.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    /// <summary>A game script that reads one button through InputManager.GetButton during Update.</summary>
    internal sealed class ButtonProbe : MonoBehaviour
    {
        internal string button;
        internal InputManager.ButtonInput result;

        void Update()
        {
            if (button != null) result = InputManager.GetButton(button);
        }
    }
}
