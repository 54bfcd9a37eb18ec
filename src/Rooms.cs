/*
 * Static helpers for the current world branch and its levels. They build lowercase keys and
 * readable labels, decide which levels count as safe zones, and place the local player on a clear
 * floor inside a zone. TryTeleport activates an inactive room so TryPose can search it. It then
 * moves and turns the player, and drops the death floor below the landing point if that floor is
 * higher. If no move happened, it hides the room again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Safehouse
{
    internal static class Rooms
    {
        /// <summary>
        /// Null when no WorldLoader instance exists, so Current is then null too.
        /// </summary>
        internal static WorldLoader.BranchInfo Branch { get { return WorldLoader.instance ? WorldLoader.instance.currentBranch : null; } }
        internal static M_Level Current { get { return Branch?.currentLevel?.GetLevel(); } }

        internal static string Key(WorldLoader.LevelInfo info)
        {
            // The asset id is preferred: " Room_A " becomes "room_a". Otherwise the level name is
            // used without "(Clone)", so "Room_A(Clone)" also becomes "room_a". The result is null
            // if neither exists.
            var asset = info?.GetLevelAssetReference();
            if (asset != null && !string.IsNullOrWhiteSpace(asset.id)) return asset.id.Trim().ToLowerInvariant();
            var level = info?.GetLevel();
            return level ? level.name.Replace("(Clone)", "").Trim().ToLowerInvariant() : null;
        }

        internal static string Label(M_Level l)
        {
            // Label order is save name, then level name with underscores as spaces, then the
            // object name cleaned the same way.
            if (!string.IsNullOrWhiteSpace(l.saveName)) return l.saveName;
            if (!string.IsNullOrWhiteSpace(l.levelName)) return l.levelName.Replace("_", " ");
            return l.name.Replace("(Clone)", "").Replace("_", " ").Trim();
        }

        internal static List<M_Level.LevelAssetHolder> Catalog()
        {
            return ZoneCatalog.All();
        }

        internal static bool IsZone(M_Level level)
        {
            // A level is a zone if it is flagged as a safe area or either its object name or level
            // name is known to ZoneCatalog.
            return level && (level.safeArea || ZoneCatalog.Named(level.name) || ZoneCatalog.Named(level.levelName));
        }

        internal static bool TryPose(M_Level room, ENT_Player player, out Vector3 position, out float yaw)
        {
            position = Vector3.zero; yaw = 0f;
            // An inactive room fails here, which is why TryTeleport activates a hidden room first.
            if (!room || !IsZone(room) || !room.gameObject.activeInHierarchy || !player || !player.cCon) return false;
            // Syncs transforms so the physics queries in Landing see the room's current, possibly
            // just activated, placement.
            Physics.SyncTransforms();
            var entrance = room.spawnPosition ? room.spawnPosition : room.GetLevelEntrance();
            // Facing is taken from the spawn point, else the level entrance, else the player's
            // current forward.
            yaw = Landing.Yaw(entrance ? entrance.forward : player.transform.forward, player.transform.forward);
            return new Landing(room, player, yaw).Find(out position);
        }

        internal static bool TryTeleport(M_Level room, out string detail)
        {
            detail = "Player or safe zone unavailable";
            CL_GameManager game = CL_GameManager.gMan;
            if (!room || !IsZone(room) || !game || !game.localPlayer || !game.localPlayer.cCon) return false;
            ENT_Player player = game.localPlayer;

            bool hidden = !room.gameObject.activeSelf;
            bool moved = false;
            try
            {
                /* An inactive room is enabled while it is posed and the player
                 * placed, and disabled again if the player was not moved.
                 */
                if (hidden) room.gameObject.SetActive(true);
                Vector3 position; float yaw;
                if (!TryPose(room, player, out position, out yaw))
                    { detail = room.name + " | no clear supported floor"; return false; }
                var angles = new Vector3(0, yaw, 0);

                player.Teleport(position, Quaternion.Euler(angles));
                moved = true;
                player.SetPlayerRotation(angles);
                player.ResetCameraInterpolation();

                if (DEN_DeathFloor.instance && DEN_DeathFloor.instance.transform.position.y > position.y)
                    DEN_DeathFloor.instance.Teleport(position - Vector3.up * 20f);

                detail = room.name + " | floor landing " + position + " | yaw " + yaw +
                         " | noclip " + player.noclip + " | fly " + player.fly;
                return true;
            }
            finally
            {
                // A room that was activated stays active once the player has been moved into it.
                if (hidden && !moved && room) room.gameObject.SetActive(false);
            }
        }
    }
}
