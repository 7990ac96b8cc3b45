/*
 * Watches for the configured editor key and opens the portal editor for the portal the local
 * player is looking at, or shows a center message when none is found. It looks for a portal in
 * three stages, stopping at the first success. First it reads the player's hover object through
 * reflection. Next it casts a ray from the camera and takes the nearest hit. Last it scans a
 * sphere around the player for the portal closest to the camera's forward direction. Every
 * candidate must pass the same support check and distance limit.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace PortalFlare
{
    internal static class PortalEditorHotkey
    {
        /// <summary>
        /// Does nothing while the mod or editing is disabled, or while the editor is already open,
        /// so the key cannot reopen it over itself.
        /// </summary>
        internal static void Update()
        {
            if (!ModConfig.EnableMod.Value || !ModConfig.AllowPortalEditing.Value || PortalColorEditor.IsOpen)
            {
                return;
            }

            if (!WasEditorKeyPressed())
            {
                return;
            }

            TeleportWorld portal = FindLookedAtPortal();
            if (portal == null)
            {
                Player player = Player.m_localPlayer;
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, "Look at a portal to configure PortalFlare", 0, null);
                }

                Plugin.DebugLog("PortalFlare editor hotkey pressed, but no supported portal was found under the crosshair.");
                return;
            }

            PortalColorEditor.Open(portal);
        }

        /// <summary>
        /// Parses the configured key name case-insensitively into a KeyCode, falling back to B when
        /// the setting is missing, blank or not a valid key name.
        /// </summary>
        private static bool WasEditorKeyPressed()
        {
            string keyName = ModConfig.OpenEditorKey != null ? ModConfig.OpenEditorKey.Value : "B";
            if (string.IsNullOrWhiteSpace(keyName))
            {
                keyName = "B";
            }

            KeyCode keyCode;
            try
            {
                keyCode = (KeyCode)Enum.Parse(typeof(KeyCode), keyName.Trim(), true);
            }
            catch
            {
                keyCode = KeyCode.B;
            }

            return Input.GetKeyDown(keyCode);
        }

        private static TeleportWorld FindLookedAtPortal()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return null;
            }

            // Search radius comes from config but is never below 1, with 5 used when the setting
            // is absent.
            float maxDistance = ModConfig.OpenEditorDistance != null ? Mathf.Max(1f, ModConfig.OpenEditorDistance.Value) : 5f;

            TeleportWorld hoveredPortal = TryFindPortalFromPlayerHover(player, maxDistance);
            if (hoveredPortal != null)
            {
                return hoveredPortal;
            }

            // Camera lookup tries the main camera, then the game camera's component, then an
            // object named "Camera".
            Camera camera = Camera.main;
            if (camera == null && GameCamera.instance != null)
            {
                camera = GameCamera.instance.GetComponent<Camera>();
            }

            if (camera == null)
            {
                GameObject cameraObject = GameObject.Find("Camera");
                if (cameraObject != null)
                {
                    camera = cameraObject.GetComponent<Camera>();
                }
            }

            if (camera == null)
            {
                return null;
            }

            Ray ray = new Ray(camera.transform.position, camera.transform.forward);
            // All layers and trigger colliders are included; RaycastAll returns hits in no set
            // order, so they are sorted nearest first.
            RaycastHit[] hits = Physics.RaycastAll(ray, maxDistance, -1, QueryTriggerInteraction.Collide);
            Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));

            for (int hitIndex = 0; hitIndex < hits.Length; hitIndex++)
            {
                TeleportWorld hitPortal = FindPortalFromCollider(hits[hitIndex].collider);
                if (IsUsablePortal(player, hitPortal, maxDistance))
                {
                    return hitPortal;
                }
            }

            // Fallback when the ray misses: among usable portals in range, keeps the one whose
            // direction from the camera has the largest dot product with the view direction, and
            // only if that exceeds 0.75. A portal straight ahead scores close to 1.
            Collider[] colliders = Physics.OverlapSphere(player.transform.position, maxDistance, -1, QueryTriggerInteraction.Collide);
            TeleportWorld bestPortal = null;
            float bestDot = 0.75f;
            Vector3 forward = camera.transform.forward;

            for (int colliderIndex = 0; colliderIndex < colliders.Length; colliderIndex++)
            {
                TeleportWorld nearbyPortal = FindPortalFromCollider(colliders[colliderIndex]);
                if (!IsUsablePortal(player, nearbyPortal, maxDistance))
                {
                    continue;
                }

                Vector3 direction = (nearbyPortal.transform.position - camera.transform.position).normalized;
                float dot = Vector3.Dot(forward, direction);
                if (dot > bestDot)
                {
                    bestDot = dot;
                    bestPortal = nearbyPortal;
                }
            }

            return bestPortal;
        }

        /// <summary>
        /// Tries the methods GetHoverObject and GetHoveringObject, then the fields m_hovering,
        /// m_hoveringObject and m_hoverObject. Any that are missing or throw are skipped, and the
        /// first non-null value wins.
        /// </summary>
        private static TeleportWorld TryFindPortalFromPlayerHover(Player player, float maxDistance)
        {
            if (player == null)
            {
                return null;
            }

            object hoverValue = null;
            Type playerType = player.GetType();

            string[] methodNames = new string[] { "GetHoverObject", "GetHoveringObject" };
            for (int methodIndex = 0; methodIndex < methodNames.Length && hoverValue == null; methodIndex++)
            {
                MethodInfo method = playerType.GetMethod(methodNames[methodIndex], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Only parameterless methods are invoked, since Invoke is called with no
                // arguments.
                if (method == null || method.GetParameters().Length != 0)
                {
                    continue;
                }

                try
                {
                    hoverValue = method.Invoke(player, null);
                }
                catch
                {
                    hoverValue = null;
                }
            }

            string[] fieldNames = new string[] { "m_hovering", "m_hoveringObject", "m_hoverObject" };
            for (int fieldIndex = 0; fieldIndex < fieldNames.Length && hoverValue == null; fieldIndex++)
            {
                FieldInfo field = playerType.GetField(fieldNames[fieldIndex], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                {
                    continue;
                }

                try
                {
                    hoverValue = field.GetValue(player);
                }
                catch
                {
                    hoverValue = null;
                }
            }

            // The hover value may be a GameObject or a Component; either way the portal is looked
            // up on it or its parents.
            GameObject hoverObject = hoverValue as GameObject;
            if (hoverObject == null)
            {
                Component hoverComponent = hoverValue as Component;
                if (hoverComponent != null)
                {
                    hoverObject = hoverComponent.gameObject;
                }
            }

            TeleportWorld portal = hoverObject != null ? hoverObject.GetComponentInParent<TeleportWorld>() : null;
            return IsUsablePortal(player, portal, maxDistance) ? portal : null;
        }

        /// <summary>
        /// Looks for a portal on the collider or its parents, and otherwise searches the children
        /// of the nearest parent network object.
        /// </summary>
        private static TeleportWorld FindPortalFromCollider(Collider collider)
        {
            if (collider == null)
            {
                return null;
            }

            TeleportWorld portal = collider.GetComponentInParent<TeleportWorld>();
            if (portal != null)
            {
                return portal;
            }

            ZNetView netView = collider.GetComponentInParent<ZNetView>();
            if (netView != null)
            {
                portal = netView.GetComponentInChildren<TeleportWorld>();
            }

            return portal;
        }

        private static bool IsUsablePortal(Player player, TeleportWorld portal, float maxDistance)
        {
            if (player == null || portal == null || !PortalTagUtility.IsSupportedPortal(portal))
            {
                return false;
            }

            // Distance is measured between transform positions with one unit of slack, so with a
            // limit of 5 a portal whose origin is 5.8 away still counts.
            return Vector3.Distance(player.transform.position, portal.transform.position) <= maxDistance + 1f;
        }
    }
}
