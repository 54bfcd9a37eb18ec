/*
 * Lets the player decorate safe-zone rooms. An IMGUI panel browses decorations, posters and safe
 * zones, and an in-world tool aims a ghost copy of an item from the camera and commits it. Each
 * placement, move, toggle and removal goes through Commit, which writes the room's layout through
 * LayoutStore, re-applies it to every live RoomView with that key and pushes an Edit onto a
 * per-room undo stack. Update gates input in a fixed order (key capture, panel, lamp use, tool
 * exit), LateUpdate moves and places the ghost, and OnGUI only draws. Visiting an unloaded zone
 * saves the run, loads the game scene with a cloned gamemode and lands the player through
 * TickArrival. Harmony patches mute game input while the studio blocks it, redirect the arrival
 * spawn and swap the session file used when a suspended run resumes.
 */
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace Safehouse {
    /// <summary>
    /// DefaultExecutionOrder(-1000) makes Unity run this behaviour's Update and LateUpdate before
    /// scripts with the default order of 0.
    /// </summary>
    [BepInPlugin(Id, "CustomSafeZone", "0.11.0"), DefaultExecutionOrder(-1000)]
    public sealed class Studio : BaseUnityPlugin {
        /// <summary>
        /// Serves as the plugin GUID, the Harmony instance id and the key this plugin uses with the
        /// shared language service.
        /// </summary>
        public const string Id = "melrator.whiteknuckle.safehouse-studio";
        internal static Studio instance;
        /// <summary>
        /// A non-blank query makes Catalog.Visible match across shelves, and the catalog header
        /// then reads "Across all categories".
        /// </summary>
        string query = "";
        /// <summary>
        /// unfocus asks the next OnGUI pass to clear keyboard focus, because GUI.FocusControl can
        /// only be called during GUI events and Update cannot clear focus itself.
        /// </summary>
        bool textFocus, unfocus;
        Texture2D searchIcon;
        const int IconSize = 48;
        Shelf shelf = Shelf.Table;
        /// <summary>
        /// Tab ids: 0 decorations, 1 safe zones, 2 controls, 3 placed items, TrinketsTab for
        /// trinkets. DrawPanel picks the body from this value.
        /// </summary>
        int tab;
        /// <summary>
        /// Zero-based page of the catalog grid. DrawCatalog clamps it to the page count on every
        /// pass.
        /// </summary>
        int catalogPage;
        const int TrinketsTab = 4;
        Vector2 scroll;
        /// <summary>
        /// store is rebuilt by RefreshAccount whenever the account string changes, so layouts are
        /// kept per account.
        /// </summary>
        Catalog catalog; Controls controls; Harmony patches; LayoutStore store; string account;
        /// <summary>
        /// ready turns true only after InitializeCatalog succeeds. noteUntil is the unscaled time
        /// at which the transient message stops drawing. scanAt is the next time Update may call
        /// Scan or retry initialisation.
        /// </summary>
        bool ready, panel, picking, mainMenu; string noteRu, noteEn; float noteUntil, scanAt;
        /// <summary>
        /// capture is the action waiting for a new key. captureFrame keeps the click that started
        /// capture from being read as that key. releaseMouse keeps game buttons masked until
        /// Confirm, Cancel and Back are all released.
        /// </summary>
        Act? capture; int captureFrame; bool releaseMouse;
        /// <summary>
        /// The cursor, input-lock and EventSystem state found when the panel opened. Close puts it
        /// back, but only while panelOwner is still the current game manager.
        /// </summary>
        CL_GameManager panelOwner; bool savedInput, savedCursor, savedVisible; CursorLockMode savedLock; EventSystem pausedUI;
        RoomView editing; Decor chosen;
        /// <summary>
        /// Keyed by the zone's M_Level instance id, so a room reloaded as a new object gets a new
        /// view.
        /// </summary>
        readonly Dictionary<int, RoomView> views = new Dictionary<int, RoomView>();
        /// <summary>
        /// Keyed by the room's layout key rather than the instance id. Undo therefore still works
        /// after leaving and re-entering a room, until a scene change or an account change clears
        /// the stacks.
        /// </summary>
        readonly Dictionary<string, Stack<Edit>> history = new Dictionary<string, Stack<Edit>>();
        /// <summary>
        /// drain is the last frame whose input is ignored; -1 means none. modelBranchCount is the
        /// levelTracker count last seen by Scan; -1 forces a rebind on the next scan.
        /// </summary>
        int drain = -1, modelBranchCount = -1;
        /// <summary>
        /// suspendedSlot is the session name saved before a workshop visit. ResumeRun moves it to
        /// resumeSlot, which the ReturnFile patch uses while loadingReturnSession is set.
        /// </summary>
        bool suspendedRun; string suspendedSlot, resumeSlot; bool loadingReturnSession;
        /// <summary>
        /// destinations is refreshed each time the panel opens. reportedZones holds the last logged
        /// id list, so the log line appears only when the list changes.
        /// </summary>
        List<M_Level.LevelAssetHolder> destinations; string reportedZones;
        /// <summary>
        /// workshop is the cloned gamemode used for visits and priorMode the mode it replaced.
        /// arrival is the normalised id of the room to land in. workshopMenu is the menu scene to
        /// reload if no landing succeeds.
        /// </summary>
        M_Gamemode workshop, priorMode; string arrival, workshopMenu; float arrivalUntil, nextLandingProbe;
        /// <summary>
        /// departureScene is the handle of the scene active when a visit began, so the old scene is
        /// never taken for the destination. applyingLanding lets WorkshopSpawn pass the studio's
        /// own teleports through unchanged.
        /// </summary>
        int departureScene, failedLandings; bool applyingLanding;
        const string GameScene = "Game-Main";
        /// <summary>
        /// Poster dialog state. posterChoice and posterEdit select the crop dialog, placingCrop is
        /// the crop the ghost and the committed piece use, dialogCrop is the crop being edited, and
        /// dragPosition is the last mouse point of a pan.
        /// </summary>
        Decor posterChoice; Piece posterEdit; PosterCrop placingCrop, dialogCrop; bool cropDragging; Vector2 dragPosition;
        /// <summary>
        /// posterBrowser shows the path and file-picker view. fileSelection is the pending picker
        /// task, polled by FinishFileSelection.
        /// </summary>
        bool posterBrowser; int selectedFormat; string pathEntry, posterError; Task<string> fileSelection;

        /// <summary>
        /// A null before means the edit placed a piece and a null after means it deleted one. Undo
        /// applies the pair in reverse, after to before.
        /// </summary>
        sealed class Edit { internal Piece before, after; }

        /// <summary>
        /// Index-aligned with shelfRu and shelfEn. Trinkets is left out because it has its own tab.
        /// </summary>
        static readonly Shelf[] shelves = {
            Shelf.Table, Shelf.Props, Shelf.Furniture, Shelf.Plants,
            Shelf.Weapons, Shelf.Winter, Shelf.Storage, Shelf.Electronics
        };
        static readonly string[] shelfRu = {
            "Сервировка", "Предметы", "Мебель", "Растения", "Оружие", "Зима", "Хранение", "Техника"
        };
        static readonly string[] shelfEn = {
            "Table setting", "Props", "Furniture", "Plants", "Weapons",
            "Winter", "Storage", "Electronics"
        };
        // The panel's window order intentionally differs from the underlying tab ids.
        static readonly int[] tabOrder = { 0, TrinketsTab, 1, 3, 2 };
        /// <summary>
        /// Panel palette. These colours are passed to Fill and Text as tints over the white texture
        /// or label text.
        /// </summary>
        static readonly Color back = new Color(0.062f, 0.094f, 0.102f, 0.985f);
        static readonly Color surface = new Color(0.107f, 0.157f, 0.164f, 1f);
        static readonly Color edge = new Color(0.19f, 0.27f, 0.27f, 1f);
        static readonly Color accent = new Color(0.91f, 0.73f, 0.44f, 1f);
        static readonly Color muted = new Color(0.69f, 0.78f, 0.77f, 1f);
        static readonly Color ink = new Color(0.94f, 0.96f, 0.93f, 1f);
        static readonly Color mint = new Color(0.49f, 0.87f, 0.67f, 1f);
        /// <summary>
        /// Builds an IconSize-square alpha mask from two distance fields: a ring of radius 12
        /// around (19,19), 2.3 units either side of the circle, and a capsule of radius 2.6 along
        /// the diagonal. Alpha is clamp01(0.5 − nearest distance), which gives about one pixel of
        /// antialiasing. Example: pixel (31,18) has dx 12.5 and dy −0.5, a radius near 12.51 and a
        /// ring distance of −1.79, so it is fully opaque. Pixel (18,18) lies 8.99 outside the ring,
        /// so it is transparent.
        /// </summary>
        internal static Color32[] MagnifierPixels() {
            var pixels = new Color32[IconSize * IconSize];
            const float center = 19f, ring = 12f, stroke = 2.3f;
            const float handleStart = 8.5f;
            for (int y = 0; y < IconSize; y++)
                for (int x = 0; x < IconSize; x++) {
                    var dx = x + 0.5f - center; var dy = y + 0.5f - center;
                    var circle = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - ring) - stroke;
                    // Projects the pixel onto the line dx = dy and clamps the projection to the
                    // 8.5–21.5 span. The handle distance is then measured to that clamped point,
                    // which rounds off the capsule's ends.
                    var nearest = Mathf.Clamp((dx + dy) * 0.5f, handleStart, handleStart + 13f);
                    var handle = Mathf.Sqrt((dx - nearest) * (dx - nearest) + (dy - nearest) * (dy - nearest)) - 2.6f;
                    var alpha = (byte)(255f * Mathf.Clamp01(0.5f - Mathf.Min(circle, handle)));
                    // Rows are written from the top down because Texture2D row 0 is the bottom.
                    // The handle, which runs toward +dx and +dy, therefore appears toward the
                    // lower right in the GUI.
                    pixels[(IconSize - 1 - y) * IconSize + x] = new Color32(206, 222, 218, alpha);
                }
            return pixels;
        }
        /// <summary>
        /// Draws the search field and its icon. The icon texture is created lazily on the first
        /// Repaint event, and Apply with makeNoLongerReadable true releases its CPU-side copy. Any
        /// change to the text resets the page and scroll, jumps to tab 0 and cancels key capture,
        /// so results always show in the decoration grid.
        /// </summary>
        void SearchBox() {
            if (unfocus) { GUI.FocusControl(null); unfocus = false; }
            Fill(R(355, 17, 351, 36), surface);
            if (Event.current.type == EventType.Repaint) {
                if (!searchIcon) {
                    searchIcon = new Texture2D(IconSize, IconSize, TextureFormat.ARGB32, false);
                    searchIcon.filterMode = FilterMode.Bilinear;
                    searchIcon.wrapMode = TextureWrapMode.Clamp;
                    searchIcon.SetPixels32(MagnifierPixels());
                    searchIcon.Apply(false, true);
                }
                GUI.DrawTexture(R(363, 22, 25, 25), searchIcon);
            }
            GUI.SetNextControlName("Studio search");
            // The field takes at most 80 characters.
            var text = GUI.TextField(R(394, 19, 277, 32), query, 80, input);
            textFocus = GUI.GetNameOfFocusedControl() == "Studio search";
            // Placeholder text is drawn only while the field is empty and unfocused, so it never
            // overlaps typing.
            if (text.Length == 0 && !textFocus) Text(R(400, 19, 270, 32), T("Поиск предметов", "Search items"), small, muted);
            // Clearing sets text to "" instead of query, so the change branch below still runs its
            // resets.
            if (query.Length > 0 && Btn(R(672, 20, 29, 30), "×")) { text = ""; GUI.FocusControl(null); textFocus = false; }
            if (text != query) {
                query = text;
                catalogPage = 0;
                scroll = Vector2.zero;
                tab = 0;
                capture = null;
            }
        }
        /// <summary>
        /// The decoration and trinket tabs share the same card grid and catalog rendering.
        /// </summary>
        bool CatalogOpen => tab == 0 || tab == TrinketsTab;
        Shelf ActiveShelf => tab == TrinketsTab ? Shelf.Trinkets : shelf;

        /// <summary>
        /// Tints the white texture through GUI.color and then restores the previous colour, so
        /// later draws are not tinted.
        /// </summary>
        static void Fill(Rect r, Color color) {
            var previous = GUI.color; GUI.color = color;
            GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = previous;
        }
        static Rect R(float x, float y, float w, float h) { return new Rect(x, y, w, h); }
        static GUIStyle Type(int size, FontStyle weight, TextAnchor align) {
            return new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = weight, alignment = align,
                padding = new RectOffset(0, 0, 0, 0), wordWrap = false, clipping = TextClipping.Clip };
        }
        GUIStyle title, body, small, center, button, input;
        /// <summary>
        /// Runs once, on the first OnGUI pass, because GUI.skin can only be read inside OnGUI.
        /// title doubles as the "already built" flag.
        /// </summary>
        void Styles() {
            if (title != null) return;
            title = Type(28, FontStyle.Bold, TextAnchor.MiddleLeft);
            body = Type(16, FontStyle.Normal, TextAnchor.MiddleLeft);
            small = Type(14, FontStyle.Normal, TextAnchor.MiddleLeft);
            center = Type(16, FontStyle.Normal, TextAnchor.MiddleCenter);
            button = new GUIStyle(GUIStyle.none);
            input = new GUIStyle(GUI.skin.textField) { fontSize = 14, alignment = TextAnchor.MiddleLeft,
                wordWrap = false, padding = new RectOffset(6, 6, 0, 0), contentOffset = Vector2.zero };
        }
        /// <summary>
        /// Sets the colour on the shared style in place. Every call sets it again, so the colour
        /// left by an earlier call never carries over.
        /// </summary>
        static void Text(Rect rect, string text, GUIStyle style, Color color) {
            style.normal.textColor = color; GUI.Label(rect, text, style);
        }
        /// <summary>
        /// Draws its own background, selection underline and label, then lays an invisible
        /// GUI.Button over them to catch the click. When disabled it returns false without creating
        /// that button.
        /// </summary>
        bool Btn(Rect r, string label, bool enabled = true, bool selected = false) {
            var hover = enabled && r.Contains(Event.current.mousePosition);
            Fill(r, selected ? new Color(0.21f, 0.29f, 0.27f) : hover ? edge : surface);
            if (selected) Fill(R(r.x, r.yMax - 2, r.width, 2), accent);
            Text(r, label, center, enabled ? (selected ? accent : ink) : muted * 0.65f);
            return enabled && GUI.Button(r, GUIContent.none, button);
        }
        string SurfaceName(Mount m) {
            return m == Mount.Wall ? T("Стена", "Wall") : m == Mount.Floor ? T("Пол", "Floor") : T("Потолок", "Ceiling");
        }
        /// <summary>
        /// Draws only when the panel is open, the tool is active or a note is still showing. Layout
        /// is done in a virtual space scaled uniformly to fit. Example: at 1920×1080 the candidates
        /// are 2.11, 1.61 and max(0.8, 1.125); the scale is 1.125, giving a 1706×960 virtual
        /// screen. At 1280×720 the third term floors at 0.8, giving 1600×900.
        /// </summary>
        void OnGUI() {
            if (!ready || (!panel && editing == null && Time.unscaledTime >= noteUntil)) return;
            Styles();
            var savedMatrix = GUI.matrix; var savedDepth = GUI.depth; var savedColor = GUI.color;
            var scale = Mathf.Min(Screen.width / 910f, Screen.height / 670f, Mathf.Max(0.8f, Screen.height / 960f));
            // Guards against a zero-sized screen, which would make the matrix and the virtual size
            // degenerate.
            if (scale <= 0) return;
            try {
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
                GUI.color = Color.white;
                // A lower GUI.depth draws on top of OnGUI content from behaviours with a higher
                // depth.
                GUI.depth = -900;
                var w = Screen.width / scale; var h = Screen.height / scale;
                if (panel) {
                    Fill(R(0, 0, w, h), new Color(0.014f, 0.026f, 0.03f, 0.69f));
                    GUI.BeginGroup(R((w - 868) / 2, (h - 620) / 2, 868, 620));
                    try { DrawPanel(); } finally { GUI.EndGroup(); }
                } else {
                    DrawHud(w, h);
                }
            } finally {
                // The matrix, depth and colour are restored even if drawing throws, so other
                // plugins' GUI is not drawn scaled.
                GUI.matrix = savedMatrix; GUI.depth = savedDepth; GUI.color = savedColor;
            }
        }
        /// <summary>
        /// Builds the fixed 868×620 panel. The poster dialog replaces the whole body while it is
        /// open. Tab buttons are laid out in tabOrder, so slot i shows names[tabOrder[i]], and
        /// names is indexed by tab id. Choosing a tab clears the search, scroll and key capture;
        /// the page resets only when the tab actually changes.
        /// </summary>
        void DrawPanel() {
            Fill(R(0, 0, 868, 620), back);
            Fill(R(0, 0, 868, 3), accent);
            Text(R(24, 13, 326, 49), "CustomSafeZone", title, ink);
            if (posterBrowser || posterChoice != null) { DrawPosterDialog(); return; }
            SearchBox();
            // The language toggle appears only when the shared language service assigns its button
            // to this plugin.
            if (WKModUI.SharedLanguage.OwnsButton(Id) && Btn(R(726, 17, 64, 36), WKModUI.SharedLanguage.Label)) WKModUI.SharedLanguage.Toggle();
            if (Btn(R(799, 17, 44, 36), "×")) { Close(); return; }
            var names = new[] { T("Украшения", "Decorations"), T("Сейф-зоны", "Safe zones"),
                T("Управление", "Controls"), T("В комнате", "Placed items"), T("Тринкеты", "Trinkets") };
            for (int i = 0; i < names.Length; ++i)
                if (Btn(R(24 + i * 165, 67, 160, 38), names[tabOrder[i]], true, tab == tabOrder[i])) {
                    if (tab != tabOrder[i]) catalogPage = 0;
                    GUI.FocusControl(null); textFocus = false;
                    query = ""; tab = tabOrder[i]; scroll = Vector2.zero; capture = null;
                }
            Fill(R(24, 115, 820, 1), edge);
            if (CatalogOpen) DrawCatalog();
            else if (tab == 1) DrawZones();
            else if (tab == 2) DrawBindings();
            else DrawPlaced();
            Fill(R(24, 555, 820, 1), edge);
            // A live note takes the place of the autosave hint until it expires.
            if (Time.unscaledTime < noteUntil) Text(R(24, 564, 395, 40), T(noteRu, noteEn), small, mint);
            else if (CatalogOpen && Here() != null) Text(R(24, 564, 370, 40), T("Правки сохраняются после каждого действия", "Every edit is saved automatically"), small, muted);
            if (Btn(R(429, 567, 235, 36), T("YouTube автора", "Creator’s YouTube"))) Application.OpenURL("https://www.youtube.com/@decorcreator");
            if (Btn(R(681, 567, 163, 36), T("Закрыть", "Close"))) Close();
        }
        /// <summary>
        /// Draws the catalog header, shelf buttons, pager and card grid, then the edit, undo and
        /// placement-mode buttons. Cards place items only while standing in a tracked room outside
        /// the main menu. Poster cards stay clickable everywhere, because a crop can be saved
        /// without placing anything.
        /// </summary>
        void DrawCatalog() {
            var room = Here();
            bool onShelf = room != null && !mainMenu;
            string status = onShelf
                ? Rooms.Label(room.room) + "   /   " + room.layout.pieces.Count + T(" размещено", " placed")
                : T("Чтобы начать, выбери комнату на вкладке «Сейф-зоны»", "Choose a room in Safe zones to start decorating");
            // Shelf buttons are hidden while searching and on the trinket tab, because neither
            // view filters by the chosen shelf.
            if (query.Trim().Length == 0 && tab != TrinketsTab)
                for (int n = 0; n < shelves.Length; ++n) {
                    if (Btn(R(24 + n * 103, 159, 99, 32), Russian ? shelfRu[n] : shelfEn[n], true, shelf == shelves[n]) && shelf != shelves[n]) {
                        shelf = shelves[n]; catalogPage = 0;
                    }
                }
            // First pass only counts matches so the page count is known before any card is drawn.
            // Example: with no matches, totalPages is 1 and catalogPage is clamped to 0.
            int matches = 0;
            foreach (var item in catalog.items) if (Catalog.Visible(item, ActiveShelf, query)) ++matches;
            int totalPages = Math.Max(1, (matches + Catalog.PageSize - 1) / Catalog.PageSize);
            catalogPage = Math.Max(0, Math.Min(catalogPage, totalPages - 1));
            if (!string.IsNullOrWhiteSpace(query)) Text(R(24, 159, 810, 32), T("Найдено во всех разделах · ", "Across all categories · ") + matches, body, mint);
            else if (tab == TrinketsTab) Text(R(24, 159, 820, 32), T("Доступно моделей: ", "Available models: ") + matches, body, ink);
            if (matches == 0)
                Text(R(24, 222, 820, 60), string.IsNullOrWhiteSpace(query) ? T("В разделе пока нет моделей", "No models in this section yet") : T("Совпадений нет", "No matches"), body, muted);
            Text(R(24, 122, totalPages > 1 ? 627 : 820, 34), status, body, onShelf ? mint : accent);
            if (totalPages > 1) {
                if (Btn(R(672, 122, 43, 31), "‹", catalogPage > 0)) catalogPage--;
                Text(R(715, 122, 85, 31), (catalogPage + 1) + " / " + totalPages, center, muted);
                if (Btn(R(801, 122, 43, 31), "›", catalogPage + 1 < totalPages)) catalogPage++;
            }
            // Second pass numbers each visible item and draws only the slots on the current page,
            // four cards to a row. Example: slot 5 on a page of at least six cards lands in column
            // 1, row 1, at (231, 338).
            int index = 0;
            foreach (var item in catalog.items) {
                if (!Catalog.Visible(item, ActiveShelf, query)) continue;
                int slot = index++;
                if (slot / Catalog.PageSize != catalogPage) continue;
                int column = slot % 4, row = slot % Catalog.PageSize / 4;
                var card = R(24 + column * 207, 199 + row * 139, 199, 132);
                // Hover highlighting follows the same rule as clicking, so cards that cannot be
                // used do not light up.
                bool hover = (onShelf || item.posterPreset >= 0 || PosterFrame.IsCustom(item)) && card.Contains(Event.current.mousePosition);
                Fill(card, hover ? edge : surface);
                Fill(R(card.x + 1, card.y + 1, card.width - 2, 78), new Color(0.078f, 0.118f, 0.125f, 1));
                var image = R(card.x + 8, card.y + 3, card.width - 16, 73);
                if (item.icon) GUI.DrawTexture(image, item.icon, ScaleMode.ScaleToFit, false);
                else Text(image, item.previewFailed ? T("Ожидает повтора", "Retry pending") : T("Рендер…", "Rendering…"), center, muted);
                Text(R(card.x + 12, card.y + 80, card.width - 24, 25), item.posterPreset >= 0 ? T("Свой плакат", "Custom poster") : item.Name(Russian), body, ink);
                Text(R(card.x + 12, card.y + 105, card.width - 24, 21), item.posterPreset >= 0 ? FormatLabel(item.posterPreset) + " · " + T("Выбрать файл", "Select image") : item.Foliage ? T("Горшок · пол", "Pot · floor") : item.pot ? T("Для посадки растений", "For planting") : item.mount != Mount.Floor || item.group == FurnishingGroup.None || item.group == Shelf.Furniture ? SurfaceName(item.mount) : T("Стол · полка · пол", "Table · shelf · floor"), small, muted);
                // Returns right after the click because ChooseDecoration can start the tool, which
                // closes the panel. The rest of the grid should not be drawn or clicked in that
                // state.
                if ((onShelf || item.posterPreset >= 0 || PosterFrame.IsCustom(item)) && GUI.Button(card, GUIContent.none, button)) { ChooseDecoration(item, null); return; }
            }
            // Undo is enabled only when the current room's key has a non-empty stack.
            bool editAvailable = onShelf && room.layout.pieces.Count > 0, undoAvailable = onShelf && history.TryGetValue(room.key, out var stack) && stack.Count > 0;
            // Passing a null item starts the tool in pick mode, where a placed piece is chosen by
            // aiming at it.
            if (Btn(R(24, 487, 352, 45), T("Выбрать размещённый предмет", "Edit a placed decoration"), editAvailable)) { StartTool(null, null); return; }
            if (Btn(R(387, 487, 280, 45), T("Отменить последнюю правку", "Undo last edit"), undoAvailable)) Undo();
            var placementMode = solidPlacement ? T("С хватом", "Solid") : T("Сквозной", "Pass-through");
            if (Btn(R(677, 487, 167, 45), placementMode + " · " + K(Act.FreePlacement), true, solidPlacement)) TogglePlacement();
        }
        /// <summary>
        /// Button-type switch items read as red or green; every other supported light reads as lit
        /// or out.
        /// </summary>
        string LightVerb(Piece p) {
            if (SwitchArt.IsButton(catalog.Get(p.item))) return p.lightOn ? T("На красный", "Set red") : T("На зелёный", "Set green");
            return p.lightOn ? T("Погасить", "Extinguish") : T("Зажечь", "Light");
        }
        /// <summary>
        /// Lists the room's pieces in a scroll view of 54-unit rows. Move needs both a catalog
        /// entry and a live object for the piece. Each action commits a change that can replace the
        /// layout being iterated, so the loop breaks right after any click.
        /// </summary>
        void DrawPlaced() {
            var room = Here();
            if (room == null || mainMenu) { Text(R(24, 135, 815, 50), T("В этой комнате пока нет размещённых предметов", "No decorations placed in this room"), body, muted); return; }
            Text(R(24, 120, 816, 35), Rooms.Label(room.room) + "   /   " + room.layout.pieces.Count, body, mint);
            var rows = room.layout.pieces;
            if (rows.Count == 0) Text(R(24, 163, 790, 44), T("Предметов пока нет", "No decorations yet"), body, muted);
            scroll = GUI.BeginScrollView(R(24, 163, 820, 311), scroll, R(0, 0, 794, rows.Count * 54), false, false);
            try {
                for (int i = 0; i < rows.Count; ++i) {
                    // mine is true only when this view has spawned an object for the piece, so
                    // pieces without a spawned object cannot be moved.
                    var piece = rows[i]; var d = catalog.Get(piece.item); bool mine = room.objects.ContainsKey(piece.id); float y = i * 54;
                    Fill(R(0, y, 794, 49), surface);
                    Text(R(12, y, 420, 27), (i + 1) + ". " + (d?.Name(Russian) ?? piece.item), body, ink);
                    Text(R(12, y + 24, 400, 23), string.Format("X {0:0.##}    Y {1:0.##}    Z {2:0.##}", piece.x, piece.y, piece.z), small, muted);
                    if (SwitchArt.Supports(d) && Btn(R(297, y + 5, 126, 39), LightVerb(piece))) { ToggleLamp(room, piece); break; }
                    if (Btn(R(424, y + 5, 126, 39), piece.solid ? T("С хватом", "Solid") : T("Сквозной", "Pass-through"))) { Commit(room, piece, piece.WithCollision(!piece.solid)); break; }
                    if (Btn(R(556, y + 5, 114, 39), T("Перенести", "Move"), d != null && mine)) { ChooseDecoration(d, piece); break; }
                    if (Btn(R(675, y + 5, 110, 39), T("Удалить", "Delete"))) { Remove(room, piece); break; }
                }
            } finally { GUI.EndScrollView(); }
            var bottomUndo = history.TryGetValue(room.key, out var stack) && stack.Count > 0;
            if (Btn(R(24, 487, 352, 45), T("Отменить последнюю правку", "Undo last edit"), bottomUndo)) Undo();
        }
        /// <summary>
        /// Builds the destination rows each frame. A Resume row comes first when a run is
        /// suspended, then the zones already loaded in the branch (instant teleport), then catalog
        /// destinations not yet loaded. Ids of loaded zones go into a case-insensitive set, so a
        /// room is never listed twice. A click runs the row's action and returns, because travel
        /// can close the panel or load a scene.
        /// </summary>
        void DrawZones() {
            bool inWorkshop = mainMenu || (workshop && CL_GameManager.gamemode == workshop);
            Text(R(24, 124, 820, 40), inWorkshop ? T("Сейф-зоны мастерской", "Workshop safe zones") : T("Для выезда в незагруженную зону игра сохранит текущий забег.", "Visiting an unloaded room saves your current run."), body, muted);
            var rows = new List<KeyValuePair<string, Action>>(); var labels = new List<string>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (suspendedRun) { rows.Add(new KeyValuePair<string, Action>(T("Текущий забег", "Current run"), ResumeRun)); labels.Add(T("Вернуться", "Resume")); }
            if (!mainMenu) foreach (var n in Rooms.Branch?.levelTracker ?? new List<WorldLoader.LevelInfo>()) {
                var zone = n?.GetLevel();
                if (Rooms.IsZone(zone)) {
                    seen.Add(Rooms.Key(n));
                    rows.Add(new KeyValuePair<string, Action>(Rooms.Label(zone), () => Travel(zone)));
                    labels.Add(T("Телепорт", "Teleport"));
                }
            }
            if (destinations != null) foreach (var a in destinations)
                if (seen.Add(a.id)) { var target = a; rows.Add(new KeyValuePair<string, Action>(Rooms.Label(target.level), () => Visit(target))); labels.Add(inWorkshop ? T("В мастерскую", "Visit workshop") : T("Сохранить и посетить", "Save and visit")); }
            if (rows.Count == 0) { Text(R(24, 185, 812, 62), T("Каталог ещё не загрузил сейф-зоны", "Safe zones are still loading"), body, ink); return; }
            scroll = GUI.BeginScrollView(R(24, 173, 820, 367), scroll, R(0, 0, 795, rows.Count * 52), false, false);
            try {
                for (int i = 0; i < rows.Count; ++i) { float y = i * 52; Fill(R(0, y, 795, 46), surface); Text(R(14, y+2, 583, 42), rows[i].Key, body, ink); if (Btn(R(600, y+4, 187, 38), labels[i])) { rows[i].Value(); return; } }
            } finally { GUI.EndScrollView(); }
        }
        /// <summary>
        /// Lays out one row per Act value: values 0–5 in the left column and the rest on the right
        /// at row value − 6. Example: value 7 goes to column 1, row 1, at (441, 246). Clicking a
        /// row arms capture; captureFrame makes Update skip reading keys until two frames later, so
        /// the click itself is not taken.
        /// </summary>
        void DrawBindings() {
            Text(R(24, 125, 820, 34), capture != null ? T("Нажми новую клавишу или кнопку мыши", "Press a new key or mouse button") : T("Нажми на назначение, чтобы изменить его", "Choose a binding to change it"), body, muted);
            foreach (Act action in Enum.GetValues(typeof(Act))) {
                int index = (int)action;
                int column = index < 6 ? 0 : 1, row = column == 0 ? index : index - 6;
                float x = 24 + column * 417, y = 201 + row * 45;
                Text(R(x, y, 262, 36), controls.Title(action, Russian), body, ink);
                if (Btn(R(x + 262, y, 126, 36), capture == action ? "…" : K(action), true, capture == action)) { capture = action; captureFrame = Time.frameCount + 1; }
            }
            Text(R(24, 164, 385, 30), T("Редактор", "Editor"), small, accent);
            Text(R(441, 164, 385, 30), T("Манипуляции", "Manipulation"), small, accent);
            // Cancels any pending capture first, so the reset is not followed by one more
            // assignment.
            if (Btn(R(24, 487, 349, 42), T("Восстановить стандартные", "Restore defaults"))) { capture = null; controls.Reset(); }
        }
        /// <summary>
        /// Draws the crosshair, the help box and any note. In place mode the height shown is the
        /// item's bounds height times the placement size field `scale` times the room's world
        /// y-scale. Example: bounds 0.5, size 1.2 and room scale 1 show "0.6 m". The axis label
        /// reads surface for axis 0, X for axis 1, and for axis 2 Y on walls, else Z.
        /// </summary>
        void DrawHud(float w, float h) {
            if (editing != null) {
                float center = w / 2, horizon = h / 2;
                Fill(R(center - 5, horizon - 1, 10, 2), Color.white); Fill(R(center - 1, horizon - 5, 2, 10), Color.white);
                var width = Mathf.Min(w - 30, 875); var box = R((w - width) / 2, h - 147, width, 120);
                Fill(box, back);
                string summary, help;
                if (picking) {
                    summary = hover == null ? T("Наведи прицел на украшение", "Aim at a decoration") : catalog.Get(hover.item).Name(Russian);
                    help = K(Act.Confirm) + T(" взять", " pick up") + "    " + K(Act.Delete) + T(" удалить", " remove") + "    " + K(Act.Back) + T(" выход", " exit");
                } else {
                    summary = chosen.Name(Russian) + "   ·   " + SurfaceName(chosen.mount) + "   ·   " + (chosen.bounds.size.y * scale * Mathf.Abs(ghost.transform.parent.lossyScale.y)).ToString("0.###") + T(" м", " m") + "   ·   ×" + scale.ToString("0.##") + "   ·   " + (valid ? (planting ? T("Посадить в горшок", "Plant in pot") : T("Можно поставить", "Ready to place")) : T("Нужна свободная поверхность", "Aim at a clear surface"));
                    help = K(Act.Confirm) + T(" поставить", " place") + "    " + K(Act.Cancel) + T(" отменить", " cancel") + "    " + K(Act.Left) + " / " + K(Act.Right) + " " + (rotationAxis == 0 ? T("по поверхности", "surface") : rotationAxis == 1 ? "X" : (chosen.mount == Mount.Wall ? "Y" : "Z")) + " · " + K(Act.RotationAxis) + T(" ось", " axis") + " · Shift 1°    " + K(Act.Smaller) + " / " + K(Act.Larger) + T(" / колесо — размер · Shift точнее", " / wheel — size · Shift fine");
                }
                Text(R(box.x + 16, box.y + 6, width - 32, 37), summary, body, picking ? ink : (valid ? mint : accent));
                Text(R(box.x + 16, box.y + 43, width - 32, 29), help, small, muted);
                // The extra line shows the delete target (held item or item under aim), undo, and
                // the free-placement state, which is the grip toggle in pick mode and the solid or
                // pass-through mode plus the inset when placing.
                string extra = picking ? "" : K(Act.Delete) + (moving != null ? T(" удалить выбранное", " delete held item") : T(" удалить под прицелом", " delete under aim")) + "    ";
                extra += K(Act.Undo) + T(" отменить правку", " undo");
                extra += "    " + K(Act.FreePlacement) + (picking ? T(" коллизия предмета", " toggle grip")
                    : (solidPlacement ? T(" с хватом", " solid") : T(" сквозной", " pass-through")) + T(" · Alt+колесо врезка ", " · Alt+wheel inset ") + inset.ToString("0.00") + T(" м", " m"));
                Text(R(box.x + 16, box.y + 76, width - 32, 30), extra, small, muted);
            }
            if (Time.unscaledTime < noteUntil) { var noteRect = R((w - 660) / 2, 32, 660, 37); Fill(noteRect, back); Text(noteRect, T(noteRu, noteEn), center, mint); }
        }
        bool Russian => WKModUI.SharedLanguage.Current == "ru";
        string T(string ru, string en) => Russian ? ru : en;
        string K(Act a) => controls.KeyName(a, Russian);
        ENT_Player Player => CL_GameManager.gMan == null ? null : CL_GameManager.gMan.localPlayer;
        /// <summary>
        /// Read by MaskButton. Game buttons stay muted while the panel or tool is active, through
        /// the drain frame, and until the confirming buttons are released.
        /// </summary>
        internal bool Blocking => ready && (panel || editing != null || Time.frameCount <= drain || releaseMouse);

        /// <summary>
        /// Only installs bindings, patches and the scene hook. The catalog is built later from
        /// Update, once a game manager exists.
        /// </summary>
        void Awake() {
            instance = this;
            // PatchAll applies every HarmonyPatch class in this assembly, including the nested
            // ones at the end of this class.
            controls = new Controls(Config); patches = new Harmony(Id); patches.PatchAll(typeof(Studio).Assembly);
            SceneManager.activeSceneChanged += SceneChanged;
            Logger.LogInfo("CustomSafeZone 0.11.0, WK The Core; catalog key " + K(Act.Menu));
        }
        /// <summary>
        /// Builds the catalog, loads posters, detects the main menu and joins the shared language
        /// service. On any failure it disconnects from the language service, disposes the
        /// half-built catalog and leaves ready false, so Update retries about eight seconds later.
        /// </summary>
        void InitializeCatalog() {
            try {
                catalog = new Catalog(); catalog.Initialize();
                catalog.LoadPosters(message => Logger.LogWarning(message));
                mainMenu = FindFirstObjectByType<MenuManager>() != null;
                RefreshAccount(); JoinLanguage(); ready = true;
            } catch (Exception e) {
                WKModUI.SharedLanguage.Disconnect(Id); catalog?.Dispose(); catalog = null; scanAt = Time.unscaledTime + 8f; Logger.LogError(e);
            }
        }
        /// <summary>
        /// The open-panel delegate tells the language service when this plugin's UI is showing; the
        /// config delegate opens the shared settings from the config path.
        /// </summary>
        void JoinLanguage() => WKModUI.SharedLanguage.Connect(Id, saved => { }, () => panel, GameLanguage(), null, () => WKModUI.SharedLanguageConfig.Open(Paths.ConfigPath), e => Logger.LogWarning(e));
        /// <summary>
        /// Falls back to "en" whenever the Steam client is not running.
        /// </summary>
        string GameLanguage() => SteamClient.IsValid ? SteamApps.GameLanguage : "en";
        void OnEnable() { if (ready) { instance = this; JoinLanguage(); } }
        /// <summary>
        /// Tears down only what exists once ready: closes the panel and tool, drops lamp masking
        /// and outline, and leaves the language service.
        /// </summary>
        void OnDisable() { if (ready) { Close(); EndTool(); WKModUI.SharedLanguage.Disconnect(Id); releaseMouse = false; lampTarget = null; outline.Set(null); lampButtons.Clear(); drain = -1; } }
        /// <summary>
        /// Unpatching here means the input and spawn hooks never run against a destroyed instance.
        /// </summary>
        void OnDestroy() {
            outline.Dispose();
            if (searchIcon) Destroy(searchIcon);
            SceneManager.activeSceneChanged -= SceneChanged;
            ClearViews(); if (catalog != null) catalog.Dispose();
            if (patches != null) patches.UnpatchSelf();
            if (instance == this) instance = null;
        }
        /// <summary>
        /// Scene loads drop all room views, undo stacks and tools, and zero scanAt so the next
        /// Update scans again. Suspended-run and arrival data survive only when the new scene is
        /// the game scene, since visits and resumes themselves load it.
        /// </summary>
        void SceneChanged(Scene oldScene, Scene next) {
            Close(); EndTool(); ClearViews(); history.Clear(); nextModelScan = 0; modelBranchCount = -1; scanAt = 0;
            mainMenu = FindFirstObjectByType<MenuManager>() != null;
            if (next.name != GameScene) {
                suspendedRun = false; suspendedSlot = resumeSlot = null; arrival = null;
                ReleaseWorkshop();
            }
        }
        /// <summary>
        /// Restores the prior gamemode only if the workshop clone is still the active mode, then
        /// destroys the clone.
        /// </summary>
        void ReleaseWorkshop() {
            if (!workshop) return;
            if (CL_GameManager.gamemode == workshop) CL_GameManager.gamemode = priorMode;
            Destroy(workshop); workshop = null; priorMode = null;
        }
        /// <summary>
        /// Uses the Steam id, or "local" when Steam is unavailable or the id is 0. A different
        /// account ends the tool, drops views and history, and points store at
        /// config/SafehouseStudio/&lt;account&gt;.
        /// </summary>
        void RefreshAccount() {
            ulong steam = SteamClient.IsValid ? SteamClient.SteamId.Value : 0;
            string value = steam == 0 ? "local" : steam.ToString(CultureInfo.InvariantCulture);
            if (account == value) return;
            EndTool(); ClearViews(); history.Clear(); account = value;
            store = new LayoutStore(Path.Combine(Paths.ConfigPath, "SafehouseStudio", value));
        }
        void ClearViews() { foreach (var view in views.Values) view.Dispose(); views.Clear(); }
        /// <summary>
        /// Called about once a second from Update. Game models are rebound when the branch's level
        /// count changes, or every 20 seconds while the panel is open, but never while the tool is
        /// active. A rebind that reports changes re-applies every live view's layout. Views whose
        /// rooms were destroyed are disposed, and active zones without a view get one built from
        /// the stored layout.
        /// </summary>
        void Scan() {
            RefreshAccount();
            int modelCount = Rooms.Branch?.levelTracker?.Count ?? 0;
            if (editing == null && (modelCount != modelBranchCount || (panel && Time.unscaledTime >= nextModelScan))) {
                nextModelScan = Time.unscaledTime + 20f; modelBranchCount = modelCount;
                if (catalog.BindGameModels(m => Logger.LogInfo(m))) foreach (var cached in views.Values) if (cached.room) cached.Apply(cached.layout, catalog);
            }
            WKModUI.SharedLanguage.Automatic(Id, GameLanguage());
            if (!mainMenu && Player == null) mainMenu = FindFirstObjectByType<MenuManager>() != null;
            // Keys are copied to an array first, because removing from a dictionary while
            // enumerating it throws.
            foreach (int key in views.Where(k => !k.Value.room).Select(k => k.Key).ToArray()) { views[key].Dispose(); views.Remove(key); }
            var branch = Rooms.Branch; if (branch?.levelTracker == null) return;
            foreach (var level in branch.levelTracker) {
                var zone = level?.GetLevel();
                // Only zones active in the hierarchy and not already tracked get a view, so each
                // loaded room instance is built once.
                if (zone && Rooms.IsZone(zone) && zone.gameObject.activeInHierarchy && !views.ContainsKey(zone.GetInstanceID())) {
                    var key = Rooms.Key(level);
                    if (string.IsNullOrEmpty(key)) continue;
                    // A malformed file is not a reason to retry every second or crash rendering.
                    try { views.Add(zone.GetInstanceID(), new RoomView(zone, key, store.Load(key), catalog)); }
                    catch (Exception e) { ReportIO(e); scanAt = Time.unscaledTime + 4f; continue; }
                }
            }
        }
        /// <summary>
        /// Returns null when the current level is missing, is not a safe zone, or has no view yet,
        /// for example before the next scan.
        /// </summary>
        RoomView Here() {
            var zone = Rooms.Current;
            return zone && Rooms.IsZone(zone) && views.TryGetValue(zone.GetInstanceID(), out var view) ? view : null;
        }
        /// <summary>
        /// Input state machine. Gates run in a fixed order: initialisation, pending file picker,
        /// periodic scan, workshop arrival, game-not-playable, key capture, lost focus, drain
        /// frame, text or poster input, menu key, panel keys, then lamp, delete and undo outside
        /// the tool, and finally tool exit checks. Each gate returns, so later gates never see a
        /// key an earlier one used.
        /// </summary>
        void Update() {
            // Aim targets are recomputed every frame below; LateUpdate reads outlineTarget after
            // this.
            lampTarget = null; outlineTarget = null;
            // Lamp masking ends once Confirm is released, which lets the fire and throw buttons
            // through again.
            if (lampButtons.Count > 0 && !controls.Held(Act.Confirm)) lampButtons.Clear();
            if (!ready) { if (CL_GameManager.gMan && Time.unscaledTime >= scanAt) InitializeCatalog(); return; }
            // While a picker task is pending nothing else runs. Its result is read only once the
            // game window has focus again.
            if (panel && fileSelection != null) { if (Application.isFocused) FinishFileSelection(); return; }
            if (Time.unscaledTime >= scanAt) { scanAt = Time.unscaledTime + 1f; Scan(); }
            var gm = CL_GameManager.gMan;
            // releaseMouse clears only when Confirm, Cancel and Back are all up, so a held click
            // never reaches the game.
            if (releaseMouse && !controls.Held(Act.Confirm) && !controls.Held(Act.Cancel) && !controls.Held(Act.Back)) releaseMouse = false;
            if (arrival != null && InDestinationScene()) { TickArrival(); return; }
            // In the menu only a game manager is needed; in game, death, pause, loading or a
            // missing player closes the panel and ends the tool.
            if (!gm || (!mainMenu && (!Player || CL_GameManager.isDead() || gm.isPaused || CL_GameManager.IsLoading()))) { if (panel) Close(); if (editing != null) EndTool(); return; }
            if (capture != null) {
                // A refused assignment keeps capture armed so another key can be tried. In both
                // cases the next frame is drained so the key is not also acted on.
                if (Time.frameCount > captureFrame && controls.Pressed() is string key) {
                    if (!controls.Assign(capture.Value, key)) Say("Эта клавиша уже занята", "Key already in use");
                    else capture = null;
                    drain = Time.frameCount + 1;
                }
                return;
            }
            if (!Application.isFocused) { if (editing != null) EndTool(); return; }
            if (Time.frameCount <= drain) return;
            // While typing or inside the poster dialog only Back is handled. It leaves the dialog,
            // or clears the search and drops focus through unfocus.
            if (panel && (textFocus || posterBrowser || posterChoice != null)) {
                if (controls.Down(Act.Back)) {
                    if (posterBrowser || posterChoice != null) DismissPoster(); else { query = ""; textFocus = false; unfocus = true; }
                    Drain();
                }
                return;
            }
            if (controls.Down(Act.Menu)) {
                if (panel) Close();
                else if (!CommandConsole.IsConsoleVisible() && ((mainMenu || (!CL_GameManager.showCursor && !gm.lockPlayerInput && Player && !Player.IsInteractionLocked())))) { EndTool(); Open(mainMenu ? 1 : 0); }
                return;
            }
            if (panel) { if (controls.Down(Act.Back) || controls.Down(Act.Cancel)) Close();
                else if (CatalogOpen && controls.Down(Act.FreePlacement)) TogglePlacement(); return; }
            if (editing == null) {
                // Outside the tool, lamp aiming reaches 3 units and only covers items SwitchArt
                // supports. lampClickFrame lets MaskLampButton catch weapon buttons pressed in the
                // same frame.
                if (!mainMenu && !gm.lockPlayerInput && !CL_GameManager.showCursor && Player && Player.cam && !Player.IsInteractionLocked() && !CommandConsole.IsConsoleVisible()) {
                    var room = Here();
                    if (room != null && room.hasLamp) {
                        var target = Placement.Pick(room, catalog, Player.cam, 3f, true);
                        if (target != null && SwitchArt.Supports(catalog.Get(target.item))) { lampTarget = target; room.objects.TryGetValue(target.id, out outlineTarget); }
                    }
                    if (lampTarget != null && controls.Down(Act.Confirm)) { lampClickFrame = Time.frameCount; ToggleLamp(room, lampTarget); return; }
                    if (controls.Down(Act.Delete)) { if (room != null) DeleteDecoration(room, Player.cam); return; }
                    if (controls.Down(Act.Undo)) Undo();
                }
                return;
            }
            // The tool ends as soon as the player leaves the edited room, loses interaction, shows
            // a cursor or loses window focus.
            if (Here() != editing || !Player || Player.IsInteractionLocked() || CL_GameManager.showCursor || !Application.isFocused) { EndTool(); return; }
            if (controls.Down(Act.Cancel) || controls.Down(Act.Back)) { EndTool(); return; }
            // Ending the tool first shows any held piece again and removes the ghost before the
            // layout is reverted.
            if (controls.Down(Act.Undo)) { EndTool(); Undo(); return; }
        }
        /// <summary>
        /// Outlines are shown only during normal play. With the panel open the cursor is forced
        /// free every frame and one preview icon is rendered per frame. In the tool, pick mode
        /// looks for a piece to lift, and place mode updates rotation, size, inset and the ghost
        /// pose, then commits on Confirm.
        /// </summary>
        void LateUpdate() {
            outline.Set(panel || editing != null ? null : outlineTarget);
            if (!ready) return;
            if (panel) {
                Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
                if (CatalogOpen && Application.isFocused) catalog.RenderNext(ActiveShelf, catalogPage, query, message => Logger.LogWarning(message));
                return;
            }
            if (editing == null || !Player || !Player.cam || Time.frameCount <= drain) return;
            var cam = Player.cam;
            if (controls.Down(Act.Delete)) { DeleteDecoration(editing, cam); return; }
            if (controls.Down(Act.FreePlacement)) TogglePlacement();
            if (picking) {
                hover = Placement.Pick(editing, catalog, cam);
                if (hover != null && controls.Down(Act.Confirm)) { var held = hover; StartTool(catalog.Get(held.item), held); }
                return;
            }
            // Cycles the axis 0 → 1 → 2 → 0.
            if (controls.Down(Act.RotationAxis)) rotationAxis = (rotationAxis + 1) % 3;
            int direction = (controls.Down(Act.Right) ? 1 : 0) - (controls.Down(Act.Left) ? 1 : 0);
            if (direction != 0) {
                // Steps are 15°, or 1° with fine turning. The modulo keeps twist within ±360.
                // Example: 350 + 15 gives 5.
                float step = direction * (controls.FineTurn ? 1f : 15f);
                if (rotationAxis == 0) twist = (twist + step) % 360f;
                else tilt = Placement.TurnTilt(tilt, chosen.mount, rotationAxis, step);
            }
            scale = Controls.Resize(scale, controls.ScaleSteps(true, out float scaleSteps));
            // The out step count from ScaleSteps moves the inset 0.025 units per step, clamped to
            // ±1. Example: two steps from 0 give 0.05.
            inset = Mathf.Clamp(inset + 0.025f * scaleSteps, -1, 1);
            // The held piece's id is passed so the item being moved does not block its own aim.
            bool aimed = Placement.Aim(editing, cam, moving?.id, out var target, chosen);
            planting = aimed && target.potOpening;
            var t = ghost.transform;
            if (!ghost.activeSelf) ghost.SetActive(true);
            // Without a surface hit the ghost floats 2 units ahead. Its fallback normal faces the
            // camera on walls, points down for ceilings and up otherwise.
            var normal = aimed ? target.normal : (chosen.mount == Mount.Wall ? -cam.transform.forward : chosen.mount == Mount.Ceiling ? Vector3.down : Vector3.up);
            var support = Placement.MountNormal(chosen.mount, normal, cam.transform.forward, true);
            // Standoff from the surface by item kind: posters 0.012, wall_garland 0.032, ungrouped
            // items 0.012, all others 0.0015. Inset is subtracted, so a positive inset sinks the
            // item. Example: poster offset 0.012 with inset 0.05 gives −0.038 along the normal.
            float offset = PosterFrame.IsPoster(chosen) ? 0.012f : chosen.id == "wall_garland" ? 0.032f : (chosen.group == FurnishingGroup.None ? 0.012f : 0.0015f);
            var placed = aimed ? target.point + normal * (offset - inset)
                : cam.transform.position + cam.transform.forward * 2f;
            t.SetPositionAndRotation(placed, Placement.Rotation(chosen.mount, support, twist) * tilt);
            t.localScale = Vector3.one * scale;
            valid = aimed && Placement.Allowed(editing, target, chosen, t, moving?.id, true);
            // Materials are re-tinted only when validity flips, not every frame.
            if (lastTint != valid) { catalog.Tint(ghostRenderers, valid); lastTint = valid; }
            if (valid && controls.Down(Act.Confirm)) {
                // The ghost is parented under the room, so its local pose is stored relative to
                // the room.
                var l = t.localPosition; var r = t.localRotation;
                var before = moving;
                // New pieces get a fresh GUID in "N" form while moves keep their id. The lit state
                // is carried over only for supported lights being moved. After a successful move
                // the tool drops back to pick mode.
                if (Commit(editing, before, new Piece {
                    id = before?.id ?? Guid.NewGuid().ToString("N"), item = chosen.id, x = l.x, y = l.y, z = l.z,
                    qx = r.x, qy = r.y, qz = r.z, qw = r.w, nativeSize = true, solid = solidPlacement,
                    posterFormat = placingCrop.format, cropZoom = placingCrop.zoom, cropU = placingCrop.u, cropV = placingCrop.v,
                    tiltX = tilt.x, tiltY = tilt.y, tiltZ = tilt.z, tiltW = tilt.w,
                    lightOn = SwitchArt.Supports(chosen) && before?.lightOn == true, size = scale, turn = twist % 360
                }) && before != null) { EndTool(); StartTool(null, null); }
            }
        }
        /// <summary>
        /// Tool state. moving is the piece being relocated (null for a new one), hover is the piece
        /// under aim in pick mode, and ghost is the preview object whose renderers are tinted.
        /// </summary>
        Piece moving; Piece hover; GameObject ghost; Renderer[] ghostRenderers; float nextModelScan;
        /// <summary>
        /// scale here is the placement size multiplier, and lastTint is null until the ghost's
        /// first tint after creation.
        /// </summary>
        float scale = 1f; bool valid, planting; bool? lastTint; float twist; float inset;
        int rotationAxis; Quaternion tilt = Quaternion.identity;
        /// <summary>
        /// lampButtons holds the game button names muted since the last lamp click, until Confirm
        /// is released.
        /// </summary>
        Piece lampTarget; int lampClickFrame = -1; readonly HashSet<string> lampButtons = new HashSet<string>();
        bool solidPlacement; GameObject outlineTarget; readonly SwitchOutline outline = new SwitchOutline();

        /// <summary>
        /// Ends any previous tool and closes the panel, then needs a current room or does nothing.
        /// A null item enters pick mode. Otherwise it restores twist, tilt, size and crop from the
        /// edited piece, or uses defaults for a new one. The ghost is created tinted invalid and
        /// hidden until LateUpdate positions it, and a moved piece's own object is hidden
        /// meanwhile.
        /// </summary>
        void StartTool(Decor d, Piece edit, PosterCrop? customCrop = null) {
            Close(); EndTool(); editing = Here(); if (editing == null) return;
            inset = 0; moving = edit; if (edit != null) solidPlacement = edit.solid;
            // Only custom posters carry a crop: an explicit crop wins, then the item's default for
            // new pieces, then the piece's stored crop.
            chosen = d; placingCrop = d == null || !PosterFrame.IsCustom(d) ? default : customCrop ?? (edit == null ? d.defaultCrop : PosterCrop.From(edit));
            picking = d == null; twist = edit?.turn ?? 0;
            // An all-zero stored tilt is treated as no tilt, because a zero quaternion cannot be
            // normalised into a rotation.
            tilt = edit != null && (edit.tiltX != 0 || edit.tiltY != 0 || edit.tiltZ != 0 || edit.tiltW != 0)
                ? new Quaternion(edit.tiltX, edit.tiltY, edit.tiltZ, edit.tiltW).normalized : Quaternion.identity;
            scale = d == null ? 1 : d.InitialScale(edit); hover = null;
            if (!picking) {
                ghost = catalog.Make(d, editing.room.transform, true);
                if (PosterFrame.IsPoster(d)) PosterFrame.Apply(ghost, d, placingCrop);
                ghostRenderers = ghost.GetComponentsInChildren<Renderer>();
                catalog.Tint(ghostRenderers, false); ghost.SetActive(false); lastTint = null;
                if (edit != null) editing.objects[edit.id].SetActive(false);
            }
            Drain();
        }
        /// <summary>
        /// Shows a moved piece's object again if it still exists, destroys the ghost and drains a
        /// frame, but only when a tool was active.
        /// </summary>
        void EndTool() {
            if (editing != null && moving != null && editing.objects.TryGetValue(moving.id, out var mine) && mine) mine.SetActive(true);
            if (ghost) { ghost.SetActive(false); Destroy(ghost); }
            if (editing != null) Drain();
            ghost = null; ghostRenderers = null; moving = null; editing = null; chosen = null; hover = null;
            lastTint = null; picking = false; valid = planting = false;
        }
        /// <summary>
        /// Ignores input through the next frame and masks game buttons until the keys that caused
        /// the change are released.
        /// </summary>
        void Drain() { drain = Time.frameCount + 1; releaseMouse = true; }
        /// <summary>
        /// Locks player input, shows the cursor and disables the active EventSystem so game UI
        /// ignores clicks, saving each state for Close. It also refreshes destinations and logs
        /// their ids when the list changed.
        /// </summary>
        void Open(int page) {
            if (panel) return;
            if (tab != page) catalogPage = 0;
            tab = page; scroll = Vector2.zero; panel = true; panelOwner = CL_GameManager.gMan;
            savedCursor = CL_GameManager.showCursor; savedLock = Cursor.lockState; savedVisible = Cursor.visible;
            if (panelOwner) { savedInput = panelOwner.lockPlayerInput; panelOwner.lockPlayerInput = true; CL_GameManager.showCursor = true; }
            var current = EventSystem.current; if (current && current.enabled) { pausedUI = current; current.enabled = false; }
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            destinations = Rooms.Catalog();
            var joined = string.Join(", ", destinations.Select(a => a.id).ToArray());
            if (joined != reportedZones) { reportedZones = joined; Logger.LogInfo("Workshop destinations (" + destinations.Count + ") | " + joined); }
            Drain();
        }
        /// <summary>
        /// Restores the saved input and cursor state only if the same game manager is still
        /// current; after a scene change those values belong to a gone manager.
        /// </summary>
        void Close() {
            if (!panel) return; panel = false; query = ""; DismissPoster(); capture = null;
            if (pausedUI) { pausedUI.enabled = true; pausedUI = null; }
            if (panelOwner && panelOwner == CL_GameManager.gMan) {
                panelOwner.lockPlayerInput = savedInput; CL_GameManager.showCursor = savedCursor;
                Cursor.lockState = savedLock; Cursor.visible = savedVisible;
            }
            panelOwner = null; Drain();
        }
        /// <summary>
        /// Notes last 3.5 seconds of unscaled time. T picks the language when drawn, so a note
        /// follows a language switch.
        /// </summary>
        void Say(string ru, string en) { noteRu = ru; noteEn = en; noteUntil = Time.unscaledTime + 3.5f; }
        void ReportIO(Exception e) { Logger.LogWarning(e); Say("Расстановка не записана или недоступна. Подробности в LogOutput.log.", "Layout unavailable or not saved. See LogOutput.log."); }
        /// <summary>
        /// The store returns the updated layout, which is re-applied to every live view sharing the
        /// key. Returns false and shows a note when the write fails, so callers skip history and
        /// feedback.
        /// </summary>
        bool Change(string key, Piece before, Piece after) {
            try {
                var layout = store.Change(key, before, after);
                foreach (var view in views.Values) if (view.room && view.key == key) view.Apply(layout, catalog);
                return true;
            } catch (Exception e) { ReportIO(e); return false; }
        }
        /// <summary>
        /// In pick mode it flips collision on the piece under aim and commits it. Otherwise it
        /// flips the mode used for new placements.
        /// </summary>
        void TogglePlacement() {
            if (picking && editing != null) {
                var target = Placement.Pick(editing, catalog, Player.cam);
                if (target != null) Commit(editing, target, target.WithCollision(!target.solid));
                return;
            }
            solidPlacement = !solidPlacement;
        }
        /// <summary>
        /// A held piece takes priority over the one under aim. Deleting it returns the tool to pick
        /// mode.
        /// </summary>
        void DeleteDecoration(RoomView view, Camera cam) {
            var target = moving ?? Placement.Pick(view, catalog, cam);
            if (target == null) { Say("Наведи прицел на размещённый предмет", "Aim at a placed decoration"); return; }
            if (Remove(view, target) && moving != null) StartTool(null, null);
        }
        /// <summary>
        /// Commits the flipped light state. In the world it clears any note and fires a touch wave
        /// at the point the view ray hits the item within 3.02 units. From the panel it names the
        /// new state instead.
        /// </summary>
        void ToggleLamp(RoomView room, Piece piece) {
            var d = catalog.Get(piece.item);
            if (!SwitchArt.Supports(d)) return;
            var toggled = piece.WithLight(!piece.lightOn);
            if (!Commit(room, piece, toggled)) return;
            if (!panel) {
                noteUntil = 0;
                if (outlineTarget && Player && Player.cam) {
                    var view = Player.cam.transform;
                    if (catalog.surfaces.Trace(d, outlineTarget.transform, new Ray(view.position, view.forward), 3.02f, out var point, out var normal))
                        TouchWave.Fire(outlineTarget, d, catalog.surfaces, point, normal);
                }
                return;
            }
            if (SwitchArt.IsButton(d)) Say(toggled.lightOn ? "Зелёный" : "Красный", toggled.lightOn ? "Green" : "Red");
            else Say(toggled.lightOn ? "Свеча зажжена" : "Свеча погашена", toggled.lightOn ? "Candle lit" : "Candle out");
        }
        /// <summary>
        /// Deletion is a commit with a null after, so Undo restores the piece.
        /// </summary>
        bool Remove(RoomView view, Piece target) {
            if (!Commit(view, target, null)) return false; hover = null;
            var d = catalog.Get(target.item);
            Say("Удалено · " + (d?.ru ?? target.item) + "   ·   " + K(Act.Undo) + " вернуть", "Deleted " + (d?.en ?? target.item) + "   ·   " + K(Act.Undo) + " to undo");
            return true;
        }
        /// <summary>
        /// History is pushed only after the store accepts the change, so the undo stack never holds
        /// an edit that was not saved.
        /// </summary>
        bool Commit(RoomView view, Piece before, Piece after) {
            var room = view.key;
            if (!Change(room, before, after)) return false;
            if (!history.TryGetValue(room, out var stack)) history.Add(room, stack = new Stack<Edit>());
            stack.Push(new Edit { before = before, after = after });
            Say(DecorationPhysics.Pending(view, after) ? "Сохранено · Отойди от предмета, чтобы включился хват" : "Сохранено", DecorationPhysics.Pending(view, after) ? "Saved · Step clear to enable collision and grip" : "Saved");
            return true;
        }
        /// <summary>
        /// Peeks rather than pops, so a failed write leaves the edit for another try. Example: a
        /// placement {before null, after P} is undone by Change(key, P, null), which removes P.
        /// </summary>
        void Undo() {
            var view = Here(); if (view == null || !history.TryGetValue(view.key, out var stack) || stack.Count == 0) return;
            var edit = stack.Peek(); if (Change(view.key, edit.after, edit.before)) { stack.Pop(); Say("Правка отменена", "Edit undone"); }
        }
        /// <summary>
        /// applyingLanding lets the WorkshopSpawn prefix pass this teleport through. The finally
        /// block clears it even when TryTeleport throws.
        /// </summary>
        bool Land(M_Level room) {
            try {
                applyingLanding = true;
                if (Rooms.TryTeleport(room, out var info)) { Logger.LogInfo("Safehouse landing | " + info); return true; }
                Logger.LogWarning("Safehouse arrival refused | " + info); return false;
            } catch (Exception e) { Logger.LogWarning(e); return false; }
            finally { applyingLanding = false; }
        }
        /// <summary>
        /// Teleports within the loaded branch and marks the room current; scanAt = 0 rescans on the
        /// next Update.
        /// </summary>
        void Travel(M_Level room) {
            if (!Land(room)) { Say("Не удалось найти свободное место на полу", "Could not find a clear, supported floor"); return; }
            room.SetAsCurrentLevel(); Close(); EndTool(); scanAt = 0;
            Say("Телепорт в сейф-зону", "Teleported to safe zone");
        }
        /// <summary>
        /// True only once a game scene other than the departure one is active, so a pending arrival
        /// never lands in the scene it left.
        /// </summary>
        bool InDestinationScene() {
            var scene = SceneManager.GetActiveScene();
            return scene.name == GameScene && scene.handle != departureScene;
        }
        /// <summary>
        /// Finds the loaded zone whose key equals the normalised arrival id, or null while the
        /// destination is not loaded yet.
        /// </summary>
        M_Level DestinationRoom() {
            foreach (var item in Rooms.Branch?.levelTracker ?? new List<WorldLoader.LevelInfo>()) {
                var zone = item?.GetLevel();
                if (zone && Rooms.IsZone(zone) && Rooms.Key(item) == arrival) return zone;
            }
            return null;
        }
        /// <summary>
        /// Retries landing every 0.5 seconds until 40 seconds after the visit started. It aborts on
        /// death, on the deadline or after 4 refused landings. Success opens the decorations tab in
        /// the arrival room.
        /// </summary>
        void TickArrival() {
            if (!workshop || CL_GameManager.gamemode != workshop) { arrival = null; return; }
            if (Time.unscaledTime >= arrivalUntil) { AbortArrival(); return; }
            if (!Player || CL_GameManager.IsLoading() || Time.unscaledTime < nextLandingProbe) return;
            nextLandingProbe = Time.unscaledTime + 0.5f;
            if (CL_GameManager.isDead()) { AbortArrival(); return; }
            var room = DestinationRoom(); if (!room) return;
            if (!Land(room)) {
                if (++failedLandings >= 4) AbortArrival();
                return;
            }
            arrival = null; Scan(); Open(0);
        }
        /// <summary>
        /// A suspended run is resumed when there is one. Otherwise the remembered menu scene is
        /// reloaded if it can be loaded, and the note is held for 8 seconds.
        /// </summary>
        void AbortArrival() {
            Logger.LogWarning("No safe workshop arrival | " + arrival);
            arrival = null;
            if (suspendedRun) { ResumeRun(); return; }
            if (!string.IsNullOrEmpty(workshopMenu) && Application.CanStreamedLevelBeLoaded(workshopMenu)) SceneManager.LoadScene(workshopMenu);
            Say("В мастерской не найдена безопасная точка входа", "No safe landing was available in this workshop");
            noteUntil = Time.unscaledTime + 8f;
        }
        /// <summary>
        /// Marks the next load to use a session save and hands the slot name to the ReturnSession
        /// and ReturnFile patches before reloading the game scene.
        /// </summary>
        void ResumeRun() {
            if (!suspendedRun || !workshop) return;
            Close(); EndTool(); ReleaseWorkshop(); arrival = null; suspendedRun = false;
            resumeSlot = suspendedSlot; suspendedSlot = null;
            CL_SaveManager.loadSessionSaveOnLoad = true;
            SceneManager.LoadScene(GameScene);
        }
        /// <summary>
        /// Copies every field into a new holder, so the cloned gamemode's playlist does not share
        /// holder objects with the asset catalog.
        /// </summary>
        static M_Level.LevelAssetHolder VisitAsset(M_Level.LevelAssetHolder asset) {
            return new M_Level.LevelAssetHolder {
                id = asset.id, length = asset.length, setCustomRegionInfo = asset.setCustomRegionInfo,
                region = asset.region, subregion = asset.subregion, levelAssetReference = asset.levelAssetReference,
                level = asset.level, spawnSettings = asset.spawnSettings, tags = asset.tags, pauseGeneration = asset.pauseGeneration
            };
        }
        /// <summary>
        /// Starts a workshop visit. From a normal run it first saves the session and checks the
        /// file exists, remembering the slot to resume. It then clones the level-tester gamemode as
        /// a calm mode with scoring and achievements off and goo speed zeroed, whose playlist is
        /// the destination plus a null level. Finally it loads the game scene, after which
        /// TickArrival handles landing.
        /// </summary>
        void Visit(M_Level.LevelAssetHolder a) {
            bool fromSave = !mainMenu && (!workshop || CL_GameManager.gamemode != workshop);
            if (CL_AssetManager.GetAssetManager() == null) { Say("Каталог игры ещё загружается", "The game catalog is still loading"); return; }
            var template = CL_AssetManager.GetGamemodeAsset("GM_Level_Tester", "");
            var menuLevel = CL_AssetManager.GetLevelAsset("MX_Level_Null", "");
            if (!template || menuLevel == null || !Application.CanStreamedLevelBeLoaded(GameScene)) { Say("Игра ещё не подготовила мастерскую", "Workshop assets are not ready"); return; }
            if (fromSave) {
                var save = CL_SaveManager.instance;
                if (save == null || !Player || !Rooms.Current || CL_GameManager.IsLoading()) return;
                try {
                    if (save.SaveSession(false, true, false, "", false) == null || !CL_SaveManager.SessionFileExists(CL_GameManager.GetGamemodeName(false, true), CL_GameManager.IsHardmode())) {
                        Say("Игра не подтвердила сохранение забега", "The game could not verify the run save"); return;
                    }
                    // Slot name is the lower-cased gamemode name, with "-hardmode" appended in
                    // hard mode. Example: a mode named Standard in hard mode gives
                    // "standard-hardmode".
                    suspendedSlot = CL_GameManager.GetGamemodeName(false, true).ToLower() + (CL_GameManager.IsHardmode() ? "-hardmode" : "");
                    suspendedRun = true;
                } catch (Exception e) { ReportIO(e); return; }
            }
            var previous = CL_GameManager.gamemode; var oldWorkshop = workshop; var priorLoad = CL_SaveManager.loadSessionSaveOnLoad;
            var gm = UnityEngine.Object.Instantiate(template);
            gm.name = template.name; gm.modeType = M_Gamemode.GameType.CALM;
            gm.playlistLevelAssets = new List<M_Level.LevelAssetHolder> { VisitAsset(a), VisitAsset(menuLevel) };
            gm.allowAchievements = false; gm.allowHeightAchievements = false; gm.allowLeaderboardScoring = false;
            gm.saveRoaches = false; gm.gooSpeedMult = 0; gm.gooSpeedIncreaseMult = 0;
            // priorMode is captured only when no workshop exists yet, so chained visits still
            // restore the mode that came before the first one.
            if (!oldWorkshop) priorMode = previous; workshop = gm;
            try {
                Close(); EndTool();
                var scene = SceneManager.GetActiveScene();
                if (mainMenu) workshopMenu = scene.name;
                departureScene = (int)scene.handle; failedLandings = 0; nextLandingProbe = 0;
                // arrival is trimmed and lower-cased to match the form DestinationRoom compares
                // against.
                arrival = a.id.Trim().ToLowerInvariant(); arrivalUntil = Time.unscaledTime + 40f;
                CL_SaveManager.loadSessionSaveOnLoad = false;
                CL_GameManager.gamemode = gm; SceneManager.LoadScene(GameScene);
                // The previous clone is destroyed only after the new one is active and the load
                // has been requested.
                if (oldWorkshop) Destroy(oldWorkshop);
            } catch (Exception e) {
                // Rolls back the gamemode, load flag, workshop reference and suspended state so a
                // failed visit leaves the current session as it was.
                CL_GameManager.gamemode = previous; CL_SaveManager.loadSessionSaveOnLoad = priorLoad; workshop = oldWorkshop;
                if (fromSave) suspendedRun = false; arrival = null; Destroy(gm); Logger.LogWarning(e); Say("Не удалось открыть мастерскую", "Could not open workshop");
            }
        }

        /// <summary>
        /// On the frame a lamp was clicked, the hands' fire or throw buttons that went down are
        /// recorded; they stay masked until Confirm is released.
        /// </summary>
        bool MaskLampButton(string name, InputManager.ButtonInput input) {
            if (lampClickFrame == Time.frameCount && input.Down && Player && Player.hands != null)
                foreach (var hand in Player.hands)
                    if (hand != null && (name == hand.fireButton || name == hand.throwButton)) lampButtons.Add(name);
            return lampButtons.Contains(name);
        }
        /// <summary>
        /// With the panel open every button is masked. Otherwise, while Blocking, only Pause,
        /// Rotate, Inventory and the hands' fire and throw buttons are.
        /// </summary>
        internal bool MaskButton(string name) {
            if (!Blocking) return false;
            if (panel) return true;
            if (name == "Pause" || name == "Rotate" || name == "Inventory") return true;
            var player = Player;
            if (player && player.hands != null) foreach (var hand in player.hands) if (hand != null && (name == hand.fireButton || name == hand.throwButton)) return true;
            return false;
        }

        /// <summary>
        /// Index 0 is localised; other indices use PosterFrame's format names.
        /// </summary>
        string FormatLabel(int index) => index == 0 ? T("Оригинал", "Original") : PosterFrame.Formats[index];
        /// <summary>
        /// Drops the picker task reference without waiting for it, so a late result is ignored.
        /// </summary>
        void DismissPoster() {
            fileSelection = null; pathEntry = "";
            cropDragging = false; posterBrowser = false; posterChoice = null;
            posterEdit = null; textFocus = false; unfocus = true;
        }
        /// <summary>
        /// Three routes: a poster preset opens the file browser with its format, a plain item goes
        /// straight to the tool, and a custom poster opens the crop dialog. The crop is normalised
        /// to the image's aspect before it is shown.
        /// </summary>
        void ChooseDecoration(Decor d, Piece edit) {
            if (d.posterPreset >= 0) {
                selectedFormat = d.posterPreset; posterBrowser = true; posterChoice = null;
                posterEdit = null; pathEntry = ""; posterError = "";
                textFocus = false; GUI.FocusControl(null);
                return;
            }
            if (!PosterFrame.IsCustom(d)) { StartTool(d, edit); return; }
            posterChoice = d; posterEdit = edit; cropDragging = false; posterError = "";
            dialogCrop = edit == null ? d.defaultCrop : PosterCrop.From(edit);
            dialogCrop.Normalize((float)d.posterImage.width / d.posterImage.height); textFocus = false;
        }
        /// <summary>
        /// Only one picker runs at a time; a failure to start falls back to the typed-path hint.
        /// </summary>
        void BrowseImage() {
            if (fileSelection != null) return;
            try { fileSelection = WindowsImagePicker.Open(T("Выбрать картинку для плаката", "Choose a poster image"), T("Изображения PNG и JPEG", "PNG and JPEG images")); }
            catch (Exception e) { PickerError(e); }
        }
        void PickerError(Exception e) {
            Logger.LogWarning("Image picker | " + e.GetBaseException().Message);
            posterError = T("Не удалось открыть Проводник. Вставь путь к картинке в поле выше.", "Could not open the file picker. Paste the image path above.");
        }
        /// <summary>
        /// Runs only once the task has completed. A result opens the image only if the browser is
        /// still showing. The drain keeps the click that returned focus from reaching the game.
        /// </summary>
        void FinishFileSelection() {
            var task = fileSelection;
            if (task == null || !task.IsCompleted) return;
            fileSelection = null;
            if (task.IsFaulted) { PickerError(task.Exception); return; }
            if (posterBrowser && !string.IsNullOrEmpty(task.Result)) OpenImage(task.Result);
            Drain();
        }
        /// <summary>
        /// Strips whitespace and surrounding quotes from the path, imports the image and filters
        /// the catalog to the new poster's name. It then opens the crop dialog with the Original
        /// crop in the chosen format. Import failures keep the browser open with the size limits
        /// shown.
        /// </summary>
        void OpenImage(string path) {
            try {
                path = (path ?? "").Trim().Trim('"'); pathEntry = path;
                var created = catalog.ImportPoster(path, true); posterBrowser = false;
                query = created.ru; tab = 0; catalogPage = 0; textFocus = false; unfocus = true;
                ChooseDecoration(created, null);
                dialogCrop = PosterCrop.Original; dialogCrop.format = selectedFormat;
            } catch (Exception e) {
                Logger.LogWarning("Poster import | " + e.Message);
                posterError = T("Нужен PNG или JPEG до 32 МБ, 8192 пикселей по стороне и 16 Мп.", "Choose a PNG or JPEG up to 32 MB, 8192 px per side and 16 MP.");
            }
        }
        /// <summary>
        /// The preview fits the paper shape into 812×285 centred at (434, 310). Example: paper
        /// 1×1.5 gives a factor of min(812, 190) = 190, so a 190×285 viewport. Dragging converts
        /// pixel deltas to UV through the window-to-viewport ratio. u moves against the drag, and v
        /// moves with it because GUI y grows downward while texture v grows upward.
        /// </summary>
        void DrawCrop() {
            var image = posterChoice.posterImage;
            float source = (float)image.width / image.height;
            Text(R(24, 69, 650, 38), posterChoice.Name(Russian), body, ink);
            for (int i = 0; i < PosterFrame.Formats.Length; i++) {
                string label = FormatLabel(i);
                if (Btn(R(24 + i * 103, 117, 96, 35), label, true, dialogCrop.format == i)) dialogCrop.format = i;
            }
            var paper = PosterFrame.Paper(source, 1, dialogCrop.format);
            float preview = Mathf.Min(812f / paper.x, 285f / paper.y);
            var viewport = R(434 - paper.x * preview / 2, 310 - paper.y * preview / 2, paper.x * preview, paper.y * preview);
            dialogCrop.Normalize(source);
            var rect = dialogCrop.Window(source);
            var e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && viewport.Contains(e.mousePosition)) {
                cropDragging = true; dragPosition = e.mousePosition; e.Use();
            }
            else if (e.type == EventType.MouseDrag && cropDragging) {
                Vector2 delta = e.mousePosition - dragPosition; dragPosition = e.mousePosition;
                dialogCrop.u -= delta.x * rect.width / viewport.width;
                dialogCrop.v += delta.y * rect.height / viewport.height; e.Use();
            }
            else if (e.rawType == EventType.MouseUp && cropDragging) { cropDragging = false; e.Use(); }
            else if (e.type == EventType.ScrollWheel && viewport.Contains(e.mousePosition)) {
                float ax = (e.mousePosition.x - viewport.x) / viewport.width;
                float ay = 1 - (e.mousePosition.y - viewport.y) / viewport.height;
                dialogCrop.zoom = Mathf.Clamp(dialogCrop.zoom * Mathf.Pow(1.12f, -e.delta.y), 1f, 16f);
                var updated = dialogCrop.Window(source);
                dialogCrop.u += (rect.width - updated.width) * (ax - .5f);
                dialogCrop.v += (rect.height - updated.height) * (ay - .5f); e.Use();
            }
            Fill(R(viewport.x - 1, viewport.y - 1, viewport.width + 2, viewport.height + 2), edge);
            dialogCrop.Normalize(source);
            GUI.DrawTextureWithTexCoords(viewport, image, dialogCrop.Window(source), true);
            Text(R(24, 466, 265, 36), T("ЛКМ · сдвинуть картинку", "Drag image to pan"), small, muted);
            Text(R(296, 466, 84, 36), T("Масштаб", "Zoom"), small, ink);
            // The slider runs on log2 of zoom, so its 0–4 range covers 1× to 16×.
            float oldSlider = Mathf.Log(dialogCrop.zoom, 2); float slider = GUI.HorizontalSlider(R(381, 477, 200, 22), oldSlider, 0, 4);
            if (slider != oldSlider) dialogCrop.zoom = Mathf.Pow(2, slider);
            Text(R(587, 466, 80, 36), dialogCrop.zoom.ToString("0.00") + "×", center, ink);
            if (Btn(R(672, 466, 170, 36), T("Сбросить кадр", "Reset crop"), true, false)) { dialogCrop.zoom = 1; dialogCrop.u = dialogCrop.v = .5f; }
            dialogCrop.zoom = Mathf.Clamp(dialogCrop.zoom, 1f, 16f); dialogCrop.Normalize(source);
            if (!string.IsNullOrEmpty(pathEntry)) Text(R(24, 504, 816, 28), pathEntry, small, muted);
            // Inside a room the button places the poster with this crop. Elsewhere it only stores
            // the crop as the item's default, which is skipped when re-cropping an existing piece.
            bool canPlace = !mainMenu && Here() != null;
            if (Btn(R(572, 541, 270, 45), canPlace ? T("Разместить", "Place") : T("Сохранить кадр", "Save crop"))) {
                var current = posterChoice; var existing = posterEdit; var crop = dialogCrop;
                try { if (existing == null) catalog.RememberCrop(current, crop); }
                catch (Exception ex) { Logger.LogWarning("Poster crop | " + ex.Message); posterError = T("Не удалось сохранить кадр", "Could not save crop"); return; }
                DismissPoster();
                if (canPlace) StartTool(current, existing, crop); else Say("Кадр сохранён в каталоге", "Crop saved in catalog");
            }
            if (!string.IsNullOrEmpty(posterError)) Text(R(24, 541, 540, 45), posterError, small, accent);
        }
        void DrawPosterDialog() {
            if (Btn(R(701, 69, 140, 38), T("Назад", "Back"))) { DismissPoster(); return; }
            if (!posterBrowser) { DrawCrop(); return; }
            Text(R(24, 69, 655, 38), T("Свой плакат", "Custom poster") + " · " + FormatLabel(selectedFormat), body, ink);
            Text(R(24, 153, 816, 35), T("Путь к картинке PNG или JPEG", "Path to a PNG or JPEG image"), body, ink);
            GUI.SetNextControlName("Poster path");
            var typedPath = R(24, 197, 645, 40);
            pathEntry = GUI.TextField(typedPath, pathEntry ?? "", input);
            // The file picker is offered only on Windows players and the Windows editor; elsewhere
            // only a typed path works.
            bool hasPicker = Application.platform == RuntimePlatform.WindowsPlayer
                || Application.platform == RuntimePlatform.WindowsEditor;
            if (hasPicker && Btn(R(681, 197, 161, 40), T("Обзор…", "Browse…"), fileSelection == null)) BrowseImage();
            Text(R(24, 244, 818, 34), hasPicker ? T("Вставь путь или выбери файл в Проводнике.", "Paste a path or choose a file in Windows Explorer.")
                : T("Вставь полный путь к файлу.", "Paste the full path to the file."), small, muted);
            if (!string.IsNullOrEmpty(posterError)) Text(R(24, 300, 818, 45), posterError, small, accent);
            if (Btn(R(572, 541, 270, 45), T("Открыть картинку", "Open image"), fileSelection == null && !string.IsNullOrWhiteSpace(pathEntry))) OpenImage(pathEntry);
        }

        /// <summary>
        /// While a workshop arrival is pending in the new game scene, any teleport of the local
        /// player is redirected to a pose found in the destination room. Returning false skips the
        /// game's teleport when no pose is found or the search throws. The studio's own landings
        /// and other players are left untouched.
        /// </summary>
        [HarmonyPatch(typeof(ENT_Player), "Teleport", new System.Type[] { typeof(Vector3), typeof(Quaternion), typeof(bool) })]
        static class WorkshopSpawn {
            static bool Prefix(ENT_Player __instance, ref Vector3 pos, ref Quaternion rot, ref bool keepVelocity) {
                var studio = instance;
                if (!studio || studio.arrival == null || studio.applyingLanding || !studio.workshop || CL_GameManager.gamemode != studio.workshop || !studio.InDestinationScene()
                    || (__instance != ENT_Player.playerObject && __instance != studio.Player)) return true;
                try {
                    if (Rooms.TryPose(studio.DestinationRoom(), __instance, out var spot, out var yaw)) {
                        pos = spot; rot = Quaternion.Euler(0, yaw, 0); keepVelocity = false; return true;
                    }
                } catch (Exception e) { studio.Logger.LogWarning(e); }
                return false;
            }
        }
        /// <summary>
        /// A game manager starting outside the game scene means the visit is over, so the workshop
        /// clone is released before globals initialise.
        /// </summary>
        [HarmonyPatch(typeof(CL_GameManager), "InitializeGlobals")]
        static class LeaveWorkshop {
            static void Prefix(CL_GameManager __instance) {
                if (instance != null && instance.workshop && __instance.gameObject.scene.name != GameScene) instance.ReleaseWorkshop();
            }
        }
        /// <summary>
        /// Marks that the LoadSession call in progress is a return to a suspended run. The
        /// finalizer runs whether or not LoadSession throws, so the flag and slot never outlive
        /// that call.
        /// </summary>
        [HarmonyPatch(typeof(CL_SaveManager), "LoadSession")]
        static class ReturnSession {
            static void Prefix() {
                if (instance && instance.resumeSlot != null) instance.loadingReturnSession = true;
            }
            static void Finalizer() {
                if (!instance || !instance.loadingReturnSession) return;
                instance.loadingReturnSession = false; instance.resumeSlot = null;
            }
        }
        /// <summary>
        /// Replaces the first argument of LoadSessionFromFile with the suspended slot name during a
        /// return load.
        /// </summary>
        [HarmonyPatch(typeof(CL_SaveManager), "LoadSessionFromFile")]
        static class ReturnFile {
            static void Prefix(ref string __0) {
                if (instance && instance.loadingReturnSession && instance.resumeSlot != null) __0 = instance.resumeSlot;
            }
        }
        /// <summary>
        /// Masked buttons get a cached neutral copy with the same name and actions but no pressed,
        /// down or up state. The game's own ButtonInput is never modified, and the per-name cache
        /// avoids allocating on every call.
        /// </summary>
        [HarmonyPatch(typeof(InputManager), "GetButton")]
        static class InputGate {
            static readonly Dictionary<string, InputManager.ButtonInput> neutral = new Dictionary<string, InputManager.ButtonInput>();
            static void Postfix(string name, ref InputManager.ButtonInput __result) {
                if (instance == null || __result == null || name == null || (!instance.MaskButton(name) && !instance.MaskLampButton(name, __result))) return;
                if (!neutral.TryGetValue(name, out var quiet)) neutral[name] = quiet = new InputManager.ButtonInput();
                quiet.name = __result.name; quiet.action = __result.action; quiet.altAction = __result.altAction;
                quiet.Pressed = quiet.Down = quiet.Up = false;
                __result = quiet;
            }
        }
        /// <summary>
        /// Zeroes look input while the panel is open so the camera stays still while the mouse is
        /// free.
        /// </summary>
        [HarmonyPatch(typeof(InputManager), "GetLookVector")]
        static class LookGate {
            static bool Prefix(ref Vector2 __result) {
                if (instance == null || !instance.panel) return true;
                __result = Vector2.zero;
                return false;
            }
        }
    }
}
