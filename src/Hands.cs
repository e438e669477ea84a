/*
 * Reads a humanoid's right- and left-hand items through reflection on its private fields, giving
 * null for a null humanoid or a field that was not found.
 */
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // The items in a humanoid's hands, read from its private fields.
    internal static class Hands
    {
        internal static ItemDrop.ItemData Right(Humanoid h)
        {
            return h != null && RightF != null ? RightF.GetValue(h) as ItemDrop.ItemData : null;
        }

        internal static ItemDrop.ItemData Left(Humanoid h)
        {
            return h != null && LeftF != null ? LeftF.GetValue(h) as ItemDrop.ItemData : null;
        }

        /// <summary>
        /// Looked up once, when the class initialises; stays null if the name does not exist.
        /// </summary>
        private static readonly FieldInfo RightF = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly FieldInfo LeftF = AccessTools.Field(typeof(Humanoid), "m_leftItem");
    }
}
