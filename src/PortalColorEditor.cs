/*
 * Shows a draggable modal window for editing one portal's routing, permissions, color and map
 * marker settings, and keeps the mouse cursor free while the window is up. Open loads the portal's
 * route and color data into static fields, and the draw methods edit those in-memory copies each
 * GUI pass. Apply writes them back and triggers routing and color updates. A few buttons take
 * effect immediately: Game Default Color, Disable Routing and the map marker buttons. Open must
 * come before Draw. Close clears the copies and gives back the cursor state saved at the first
 * Open.
 */
using System;
using UnityEngine;

namespace PortalFlare
{
    internal static class PortalColorEditor
    {
        /// <summary>
        /// Identifier passed to GUI.ModalWindow, so it must not clash with any other window id
        /// drawn in the same GUI pass.
        /// </summary>
        private const int WindowId = 736421;

        /// <summary>
        /// Portal being edited; null whenever the editor is closed.
        /// </summary>
        private static TeleportWorld _portal;
        /// <summary>
        /// Working copy of the portal's color settings, edited by the controls and only written
        /// back by Apply or replaced by Game Default Color.
        /// </summary>
        private static PortalColorData _colorData;
        /// <summary>
        /// Working copy of the portal's route settings; Disable Routing and Apply are the paths
        /// that save it.
        /// </summary>
        private static PortalRouteData _routeData;
        private static bool _open;
        private static Vector2 _scroll;
        private static bool _showMapIconPicker;
        /// <summary>
        /// Set while a cursor state is saved and not yet restored, so a second capture cannot
        /// overwrite the saved state with the editor's forced unlocked cursor.
        /// </summary>
        private static bool _hadCursorState;
        private static CursorLockMode _previousLockState;
        private static bool _previousCursorVisible;
        private static GUIStyle _windowStyle;
        private static GUIStyle _labelStyle;
        private static GUIStyle _buttonStyle;
        private static GUIStyle _toggleStyle;
        private static GUIStyle _textFieldStyle;
        private static GUIStyle _boxStyle;
        private static Texture2D _windowBackground;
        private static Texture2D _boxBackground;
        /// <summary>
        /// Window position and size; GUI.ModalWindow returns the dragged rect each pass, and the
        /// scroll view size is derived from it.
        /// </summary>
        private static Rect _windowRect = new Rect(220f, 80f, 520f, 680f);
        /// <summary>
        /// Icon chosen for the next Add / Update Map Marker press; reset to "Auto" on every Open.
        /// </summary>
        private static string _selectedMapIconId = "Auto";

        internal static bool IsOpen
        {
            get { return _open; }
        }

        /// <summary>
        /// Loads the portal's settings, fills blank names from the vanilla tag, saves the cursor
        /// state and marks the editor open; a null portal leaves the editor unchanged.
        /// </summary>
        internal static void Open(TeleportWorld portal)
        {
            if (portal == null)
            {
                return;
            }

            _portal = portal;
            _colorData = PortalTagUtility.GetColorData(portal);
            _routeData = PortalTagUtility.GetRouteData(portal);
            _selectedMapIconId = "Auto";
            _showMapIconPicker = false;

            // A blank route name falls back to the vanilla tag, so a portal tagged "Hub" opens
            // with route name "Hub".
            if (string.IsNullOrWhiteSpace(_routeData.Name))
            {
                string vanillaTag = PortalTagUtility.GetVanillaTag(portal);
                _routeData.Name = vanillaTag;
            }

            // A blank color group takes the route name, which by now may already hold the vanilla
            // tag from the step above.
            if (string.IsNullOrWhiteSpace(_colorData.ColorGroup))
            {
                _colorData.ColorGroup = !string.IsNullOrWhiteSpace(_routeData.Name) ? _routeData.Name : PortalTagUtility.GetVanillaTag(portal);
            }

            PortalFlareLog.Editor("Opening editor for portal: " + PortalFlareLog.DescribePortal(portal));
            // The cursor state is captured before the modal state forces the cursor free,
            // otherwise the forced state would be saved as the one to restore.
            CaptureCursorState();
            _open = true;
            ApplyModalState();
        }

        /// <summary>
        /// Does nothing when already closed, so the cursor is restored at most once per open.
        /// </summary>
        internal static void Close()
        {
            if (!_open)
            {
                return;
            }

            PortalFlareLog.Editor("Closing editor. Last portal=" + PortalFlareLog.DescribePortal(_portal));
            _open = false;
            _portal = null;
            _colorData = null;
            _routeData = null;
            // Drops keyboard focus from any editor text field so it stops taking key presses after
            // the window goes away.
            GUI.FocusControl(null);
            ReleaseModalState();
        }

        /// <summary>
        /// Called each GUI pass; closes the editor instead of drawing if the portal object has been
        /// destroyed, since a destroyed Unity object compares equal to null.
        /// </summary>
        internal static void Draw()
        {
            if (!_open)
            {
                return;
            }

            if (_portal == null)
            {
                PortalFlareLog.Editor("Close button clicked.");
                Close();
                return;
            }

            EnsureStyles();
            // The cursor is forced free and input axes reset on every pass, so anything that locks
            // the cursor again between frames is undone while the window is shown.
            ApplyModalState();
            GUI.depth = -1000;
            _windowRect = GUI.ModalWindow(WindowId, _windowRect, DrawWindow, "PortalFlare", _windowStyle);
        }

        /// <summary>
        /// Lets per-frame code outside the GUI pass reapply the free cursor and input reset while
        /// the editor is open.
        /// </summary>
        internal static void MaintainModalInput()
        {
            if (!_open)
            {
                return;
            }

            ApplyModalState();
        }

        internal static bool ShouldBlockGameInput()
        {
            return _open;
        }

        /// <summary>
        /// Window callback for GUI.ModalWindow; draws the sections in order inside a vertical
        /// scroll view sized from the window rect.
        /// </summary>
        private static void DrawWindow(int id)
        {
            // The skin is shared with every other GUI, so its styles are given back after drawing.
            GUIStyle previousLabel = GUI.skin.label;
            GUIStyle previousButton = GUI.skin.button;
            GUIStyle previousToggle = GUI.skin.toggle;
            GUIStyle previousTextField = GUI.skin.textField;
            GUIStyle previousBox = GUI.skin.box;
            GUI.skin.label = _labelStyle;
            GUI.skin.button = _buttonStyle;
            GUI.skin.toggle = _toggleStyle;
            GUI.skin.textField = _textFieldStyle;
            GUI.skin.box = _boxStyle;

            GUILayout.BeginVertical();
            // Scroll area is the window size minus room for padding and the title bar, with the
            // vertical scrollbar always shown.
            _scroll = GUILayout.BeginScrollView(_scroll, false, true, GUILayout.Width(_windowRect.width - 28f), GUILayout.Height(_windowRect.height - 76f));

            string vanillaTag = PortalTagUtility.GetVanillaTag(_portal);
            GUILayout.Label("Vanilla tag: " + (string.IsNullOrWhiteSpace(vanillaTag) ? "<empty>" : vanillaTag));
            GUILayout.Label("Vanilla tag is not changed by PortalFlare routing.");
            GUILayout.Space(10f);

            DrawRoutingSection();
            GUILayout.Space(14f);
            DrawColorSection();
            GUILayout.Space(14f);
            DrawMapMarkerSection();
            GUILayout.Space(14f);
            DrawButtons();

            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            // The drag strip covers the top 24 pixels at any window width, so only the title bar
            // moves the window.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 24f));

            GUI.skin.label = previousLabel;
            GUI.skin.button = previousButton;
            GUI.skin.toggle = previousToggle;
            GUI.skin.textField = previousTextField;
            GUI.skin.box = previousBox;
        }

        private static void DrawRoutingSection()
        {
            GUILayout.Box("PortalFlare Routing");
            // This toggle is a second switch besides the travel mode; Apply turns routing off
            // whenever the mode is Vanilla, whatever the toggle shows.
            _routeData.Enabled = GUILayout.Toggle(_routeData.Enabled, "Enable custom routing on this portal");

            GUILayout.Label("Portal Name / ID");
            GUI.SetNextControlName("PortalFlare_RouteName");
            _routeData.Name = GUILayout.TextField(_routeData.Name ?? string.Empty);

            GUILayout.Label("Destination Name / ID");
            GUI.SetNextControlName("PortalFlare_Destination");
            _routeData.Destination = GUILayout.TextField(_routeData.Destination ?? string.Empty);

            GUILayout.Label("Travel Mode");
            DrawRouteModeToggle(PortalRouteMode.Vanilla, "Vanilla tag behavior");
            DrawRouteModeToggle(PortalRouteMode.TwoWay, "Two-way route");
            DrawRouteModeToggle(PortalRouteMode.OneWay, "One-way route");
            DrawRouteModeToggle(PortalRouteMode.ReceiveOnly, "Receive only / destination only");

            GUILayout.Label("Examples:");
            GUILayout.Label("HubHome -> Base using One-way route");
            GUILayout.Label("ReturnA -> Hub and ReturnB -> Hub can both return to Hub");
            GUILayout.Space(10f);

            DrawPermissionSection();
        }

        /// <summary>
        /// Acts as one radio button: clicking an unselected mode selects it, while clicking the
        /// selected one again changes nothing, so exactly one mode stays chosen.
        /// </summary>
        private static void DrawRouteModeToggle(PortalRouteMode mode, string label)
        {
            bool selected = _routeData.Mode == mode;
            if (GUILayout.Toggle(selected, label) && !selected)
            {
                _routeData.Mode = mode;
                // Picking Vanilla turns routing off; picking TwoWay, OneWay or ReceiveOnly turns
                // it on.
                _routeData.Enabled = mode != PortalRouteMode.Vanilla;
            }
        }

        private static void DrawPermissionSection()
        {
            GUILayout.Box("PortalFlare Permissions");
            GUILayout.Label("Permissions only affect PortalFlare enhanced routes. Vanilla mode keeps vanilla behavior.");
            DrawAccessModeToggle(PortalAccessMode.Public, "Public - anyone may use this PortalFlare route");
            DrawAccessModeToggle(PortalAccessMode.Private, "Private - only owner/admin may use this PortalFlare route");
            DrawAccessModeToggle(PortalAccessMode.AdminOnly, "Admin only - server admins only");

            string owner = string.IsNullOrWhiteSpace(_routeData.OwnerName) ? _routeData.OwnerId : _routeData.OwnerName;
            GUILayout.Label("Owner: " + (string.IsNullOrWhiteSpace(owner) ? "<none>" : owner));

            // Claiming sets the owner in the working copy only; it is saved when Apply is pressed.
            if (GUILayout.Button("Claim Owner", GUILayout.Height(26f)))
            {
                _routeData.OwnerId = PortalLinkManager.GetCurrentPlayerId();
                _routeData.OwnerName = PortalLinkManager.GetCurrentPlayerName();
                PortalFlareLog.Editor("Claimed portal owner. ownerId='" + _routeData.OwnerId + "', ownerName='" + _routeData.OwnerName + "'.");
            }
        }

        /// <summary>
        /// Radio-button behaviour like the travel modes: only switching to a different access mode
        /// changes the value.
        /// </summary>
        private static void DrawAccessModeToggle(PortalAccessMode mode, string label)
        {
            bool selected = _routeData.AccessMode == mode;
            if (GUILayout.Toggle(selected, label) && !selected)
            {
                _routeData.AccessMode = mode;
            }
        }

        private static void DrawColorSection()
        {
            GUILayout.Box("PortalFlare Color");
            _colorData.Enabled = GUILayout.Toggle(_colorData.Enabled, "Enable custom color on this portal");
            // Stored with the color data and handed to PortalColorManager.SaveAndApply on Apply.
            _colorData.PairSharesColor = GUILayout.Toggle(_colorData.PairSharesColor, "Apply this setting to matching color group, including unloaded portals");

            GUILayout.Label("Color Group");
            GUI.SetNextControlName("PortalFlare_ColorGroup");
            _colorData.ColorGroup = GUILayout.TextField(_colorData.ColorGroup ?? string.Empty);
            GUILayout.Label("Leave blank to use route name, destination, then vanilla tag as fallback.");
            GUILayout.Space(8f);

            GUILayout.Label("Color Mode");
            DrawColorModeToggle(PortalColorMode.GameDefault, "Game default color");
            DrawColorModeToggle(PortalColorMode.CustomColor, "Selected custom color");
            DrawColorModeToggle(PortalColorMode.RandomPerPortal, "Random color for this portal");
            DrawColorModeToggle(PortalColorMode.RandomByTag, "Random color from color group");
            GUILayout.Space(10f);

            GUILayout.Label("Selected Custom Color");
            // Each channel is edited as a 0 to 1 slider value.
            _colorData.CustomColor.r = DrawSlider("Red", _colorData.CustomColor.r);
            _colorData.CustomColor.g = DrawSlider("Green", _colorData.CustomColor.g);
            _colorData.CustomColor.b = DrawSlider("Blue", _colorData.CustomColor.b);
            // Alpha is pinned to fully opaque after every pass, so only the color channels can be
            // changed.
            _colorData.CustomColor.a = 1f;

            Rect previewRect = GUILayoutUtility.GetRect(120f, 32f);
            Color previousColor = GUI.color;
            // GUI.color tints the preview box with the chosen color and is put back right after,
            // so later controls are not tinted.
            GUI.color = _colorData.CustomColor;
            GUI.Box(previewRect, ColorParser.ToHtmlColor(_colorData.CustomColor));
            GUI.color = previousColor;
        }

        /// <summary>
        /// Radio-button behaviour: only selecting a different color mode changes the value.
        /// </summary>
        private static void DrawColorModeToggle(PortalColorMode mode, string label)
        {
            bool selected = _colorData.Mode == mode;
            if (GUILayout.Toggle(selected, label) && !selected)
            {
                _colorData.Mode = mode;
            }
        }

        /// <summary>
        /// Marker buttons act at once, passing the in-editor route data, including edits not yet
        /// applied, together with the selected icon.
        /// </summary>
        private static void DrawMapMarkerSection()
        {
            GUILayout.Box("PortalFlare Map Marker");
            GUILayout.Label("Choose the icon before adding or updating the marker.");
            GUILayout.Label("Selected icon: " + PortalMapMarkerManager.GetIconLabel(_selectedMapIconId));
            // Shows which icon the marker manager would pick for this portal and its current route
            // data if "Auto" stays selected.
            GUILayout.Label("Auto would use: " + PortalMapMarkerManager.GetIconLabel(PortalMapMarkerManager.GetDefaultIconId(_portal, _routeData)));

            if (GUILayout.Button(_showMapIconPicker ? "Hide Icon Choices" : "Choose Marker Icon", GUILayout.Height(28f)))
            {
                _showMapIconPicker = !_showMapIconPicker;
            }

            if (_showMapIconPicker)
            {
                GUILayout.BeginVertical();
                DrawMapIconChoice("Auto");
                DrawMapIconChoice("Vanilla");
                DrawMapIconChoice("TwoWay");
                DrawMapIconChoice("OneWay");
                DrawMapIconChoice("ReceiveOnly");
                DrawMapIconChoice("Multi");
                GUILayout.EndVertical();
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Add / Update Map Marker", GUILayout.Height(30f)))
            {
                PortalFlareLog.Editor("Add/Update Map Marker clicked. iconId='" + _selectedMapIconId + "'.");
                PortalMapMarkerManager.AddOrUpdateMarker(_portal, _routeData, _selectedMapIconId);
            }

            if (GUILayout.Button("Remove Marker", GUILayout.Height(30f)))
            {
                PortalFlareLog.Editor("Remove Map Marker clicked.");
                PortalMapMarkerManager.RemoveMarker(_portal, _routeData);
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Icon ids are compared case-insensitively; picking a new icon also collapses the choice
        /// list.
        /// </summary>
        private static void DrawMapIconChoice(string iconId)
        {
            bool selected = string.Equals(_selectedMapIconId, iconId, StringComparison.OrdinalIgnoreCase);
            if (GUILayout.Toggle(selected, PortalMapMarkerManager.GetIconLabel(iconId)) && !selected)
            {
                _selectedMapIconId = iconId;
                _showMapIconPicker = false;
            }
        }

        /// <summary>
        /// Apply saves both working copies; the other buttons here either act at once or only
        /// change the working copy.
        /// </summary>
        private static void DrawButtons()
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Apply", GUILayout.Height(34f)))
            {
                PortalFlareLog.Editor("Apply button clicked.");
                Apply();
            }

            if (GUILayout.Button("Game Default Color", GUILayout.Height(34f)))
            {
                PortalFlareLog.Editor("Game Default Color button clicked for portal: " + PortalFlareLog.DescribePortal(_portal));
                // Resets the portal at once and replaces the working copy with defaults, which
                // also clears the color group and custom color shown in the editor.
                PortalColorManager.ResetToGameDefault(_portal);
                _colorData = PortalColorData.Default();
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Disable Routing", GUILayout.Height(30f)))
            {
                PortalFlareLog.Editor("Disable Routing button clicked for portal: " + PortalFlareLog.DescribePortal(_portal));
                // Saves default route data straight away and refreshes routing, without waiting
                // for Apply; the color settings are left alone.
                _routeData = PortalRouteData.Default();
                PortalTagUtility.SetRouteData(_portal, _routeData);
                PortalLinkManager.ForceRouterRefresh();
            }

            if (GUILayout.Button("Randomize Color", GUILayout.Height(30f)))
            {
                // A random seed is turned into a color set, and its point-light color becomes the
                // custom color; this only changes the working copy until Apply.
                int seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
                PortalFlareLog.Editor("Randomize Color button clicked. seed=" + seed + ", portal=" + PortalFlareLog.DescribePortal(_portal));
                _colorData.CustomColor = PortalColorSet.FromSeed(seed).PointLight;
                _colorData.Mode = PortalColorMode.CustomColor;
                _colorData.Enabled = true;
            }
            GUILayout.EndHorizontal();

            if (GUILayout.Button("Close", GUILayout.Height(30f)))
            {
                Close();
            }
        }

        /// <summary>
        /// Fills in blanks, normalizes the flags, then saves route data, routing and color.
        /// Fallbacks build on each other in order. With vanilla tag "Hub", a blank name, a blank
        /// group, OneWay mode and a blank destination, the name becomes "Hub", then the group
        /// becomes "Hub", then the destination becomes "Hub".
        /// </summary>
        private static void Apply()
        {
            string vanillaTag = PortalTagUtility.GetVanillaTag(_portal);

            if (string.IsNullOrWhiteSpace(_routeData.Name))
            {
                _routeData.Name = vanillaTag;
            }

            if (string.IsNullOrWhiteSpace(_colorData.ColorGroup))
            {
                _colorData.ColorGroup = !string.IsNullOrWhiteSpace(_routeData.Name) ? _routeData.Name : vanillaTag;
            }

            // Only one-way routes get a fallback destination; other modes keep a blank destination
            // as entered.
            if (_routeData.Mode == PortalRouteMode.OneWay && string.IsNullOrWhiteSpace(_routeData.Destination))
            {
                _routeData.Destination = !string.IsNullOrWhiteSpace(_colorData.ColorGroup) ? _colorData.ColorGroup : vanillaTag;
                PortalFlareLog.Editor("One-way route had no destination; using tag/group destination='" + _routeData.Destination + "'.");
            }

            // Choosing a travel mode ticks the routing box; unticked, it keeps routing off.
            _routeData.Enabled = _routeData.Enabled && _routeData.Mode != PortalRouteMode.Vanilla;

            // A Private route with no owner id is claimed by the player applying it, so it does
            // not end up owned by nobody.
            if (_routeData.AccessMode == PortalAccessMode.Private && string.IsNullOrWhiteSpace(_routeData.OwnerId))
            {
                _routeData.OwnerId = PortalLinkManager.GetCurrentPlayerId();
                _routeData.OwnerName = PortalLinkManager.GetCurrentPlayerName();
                PortalFlareLog.Editor("Private portal had no owner; assigning current player ownerId='" + _routeData.OwnerId + "', ownerName='" + _routeData.OwnerName + "'.");
            }

            // Choosing Game default mode always turns custom color off, even if its checkbox is
            // ticked.
            if (_colorData.Mode == PortalColorMode.GameDefault)
            {
                _colorData.Enabled = false;
            }

            PortalFlareLog.Editor("Applying editor values. routeEnabled=" + _routeData.Enabled + ", routeName='" + _routeData.Name + "', destination='" + _routeData.Destination + "', routeMode=" + _routeData.Mode + ", accessMode=" + _routeData.AccessMode + ", ownerId='" + _routeData.OwnerId + "', ownerName='" + _routeData.OwnerName + "', colorEnabled=" + _colorData.Enabled + ", colorMode=" + _colorData.Mode + ", pairSharesColor=" + _colorData.PairSharesColor + ", colorGroup='" + _colorData.ColorGroup + "', customColor=" + ColorParser.ToHtmlColor(_colorData.CustomColor) + ", portal=" + PortalFlareLog.DescribePortal(_portal));

            // Route data is saved before ApplyTagPairRouting, which is handed only the portal, and
            // before the color is saved and applied.
            PortalTagUtility.SetRouteData(_portal, _routeData);
            PortalLinkManager.ApplyTagPairRouting(_portal);
            PortalColorManager.SaveAndApply(_portal, _colorData);
        }

        /// <summary>
        /// Saves the cursor lock and visibility only if no saved state is pending; repeated Opens
        /// keep the state from before the first one.
        /// </summary>
        private static void CaptureCursorState()
        {
            if (_hadCursorState)
            {
                return;
            }

            _previousLockState = Cursor.lockState;
            _previousCursorVisible = Cursor.visible;
            _hadCursorState = true;
        }

        /// <summary>
        /// Frees the cursor and clears input axes so held movement or look input stops acting on
        /// the game while the window is open.
        /// </summary>
        private static void ApplyModalState()
        {
            ForceCursorForEditor();
            Input.ResetInputAxes();
        }

        /// <summary>
        /// Clears input axes once more on close, so keys held in the editor do not carry into
        /// gameplay, then restores the saved cursor.
        /// </summary>
        private static void ReleaseModalState()
        {
            Input.ResetInputAxes();
            RestoreCursorState();
        }

        private static void ForceCursorForEditor()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Does nothing without a saved state; clearing the flag afterward allows the next Open to
        /// capture again.
        /// </summary>
        private static void RestoreCursorState()
        {
            if (!_hadCursorState)
            {
                return;
            }

            Cursor.lockState = _previousLockState;
            Cursor.visible = _previousCursorVisible;
            _hadCursorState = false;
        }

        /// <summary>
        /// Builds all styles once, on the first Draw; the window style serves as the marker for the
        /// whole set. The styles are copies of the current GUI.skin styles, with dark backgrounds
        /// and white text.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_windowStyle != null)
            {
                return;
            }

            _windowBackground = MakeTexture(new Color(0.025f, 0.028f, 0.032f, 0.99f));
            _boxBackground = MakeTexture(new Color(0.1f, 0.11f, 0.12f, 0.99f));

            _windowStyle = new GUIStyle(GUI.skin.window);
            _windowStyle.normal.background = _windowBackground;
            _windowStyle.onNormal.background = _windowBackground;
            // The larger top padding leaves room for the title text above the content.
            _windowStyle.padding = new RectOffset(14, 14, 28, 14);
            _windowStyle.normal.textColor = Color.white;
            _windowStyle.fontStyle = FontStyle.Bold;

            _labelStyle = new GUIStyle(GUI.skin.label);
            _labelStyle.normal.textColor = Color.white;
            _labelStyle.wordWrap = true;

            _buttonStyle = new GUIStyle(GUI.skin.button);
            _buttonStyle.normal.textColor = Color.white;
            _buttonStyle.hover.textColor = Color.white;
            _buttonStyle.active.textColor = Color.white;
            _buttonStyle.fontStyle = FontStyle.Bold;

            _toggleStyle = new GUIStyle(GUI.skin.toggle);
            _toggleStyle.normal.textColor = Color.white;
            _toggleStyle.hover.textColor = Color.white;
            _toggleStyle.active.textColor = Color.white;
            _toggleStyle.onNormal.textColor = Color.white;
            _toggleStyle.onHover.textColor = Color.white;
            _toggleStyle.wordWrap = true;

            _textFieldStyle = new GUIStyle(GUI.skin.textField);
            _textFieldStyle.normal.textColor = Color.white;
            _textFieldStyle.focused.textColor = Color.white;
            _textFieldStyle.active.textColor = Color.white;
            _textFieldStyle.hover.textColor = Color.white;

            _boxStyle = new GUIStyle(GUI.skin.box);
            _boxStyle.normal.background = _boxBackground;
            _boxStyle.normal.textColor = Color.white;
        }

        /// <summary>
        /// Makes a 1x1 texture of one color for use as a stretched style background. Applying with
        /// makeNoLongerReadable set uploads it without mipmaps and drops the CPU-side copy.
        /// </summary>
        private static Texture2D MakeTexture(Color color)
        {
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixel(0, 0, color);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Draws a labeled 0 to 1 slider and returns the new value; the side label shows it on a 0
        /// to 255 scale, so 0.2 displays as 51.
        /// </summary>
        private static float DrawSlider(string label, float value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(55f));
            value = GUILayout.HorizontalSlider(value, 0f, 1f);
            GUILayout.Label(Mathf.RoundToInt(value * 255f).ToString(), GUILayout.Width(36f));
            GUILayout.EndHorizontal();
            return value;
        }
    }
}
