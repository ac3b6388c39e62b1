/*
 * Stops the local player from using demigod abilities whose tree node has not been bought yet, by
 * patching CanExecute through Harmony. LockedNode checks the local god's tree and saved ranks, and
 * the prefix forces a false result with a throttled message.
 */
using System;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace PeltaLix.DemigodTree
{
    /// <summary>
    /// Lock gate: an ability whose graph node exists but isn't unlocked can't be executed.
    /// </summary>
    internal static class AbilityLocks
    {
        public static NodeDef LockedNode(DemigodAbility ability)
        {
            if (ability == null || !Nd.IsLocal(ability.Owner)) return null;
            GodTree tree = TreeDefs.For(Nd.LocalGod());
            NodeDef node = tree?.ForAbility(ability.GetType().Name);
            // Starter and non-purchasable nodes are never locked.
            if (node == null || node.Starter || !node.Purchasable) return null;
            // Rank 0 means not yet bought, so the node is returned as the lock reason.
            return Progress.RankOf(tree.God, node.Id) > 0 ? null : node;
        }
    }

    [HarmonyPatch(typeof(DemigodAbility), nameof(DemigodAbility.CanExecute))]
    internal static class DemigodAbility_CanExecute_Lock
    {
        private static float lastMessage;

        private static bool Prefix(DemigodAbility __instance, bool __0, ref bool __result)
        {
            NodeDef locked = AbilityLocks.LockedNode(__instance);
            if (locked == null) return true;

            __result = false;
            // The message is sent only when the first argument is true, and at most once per 1.5
            // seconds of game time.
            if (__0 && Time.time - lastMessage > 1.5f)
            {
                lastMessage = Time.time;
                Nd.Message($"{locked.Name} is locked. Unlock it in the demigod tree ({Plugin.ToggleKey.Value}).");
            }
            // Returning false skips the original CanExecute, so the result stays false.
            return false;
        }
    }
}
