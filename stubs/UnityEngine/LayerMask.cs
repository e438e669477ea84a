// Stand-in for the engine's LayerMask (UnityEngine): one fixed table of layer names (the engine's
// built-in ones and the ones the mod and the game stand-ins name), only what the mod uses.
using System;

namespace UnityEngine
{
    public struct LayerMask
    {
        // Index = layer number. Unnamed layers are null.
        private static readonly string[] Names = new string[32];

        static LayerMask()
        {
            Names[0] = "Default";
            Names[1] = "TransparentFX";
            Names[2] = "Ignore Raycast";
            Names[4] = "Water";
            Names[5] = "UI";
            string[] game =
            {
                "terrain", "static_solid", "piece", "piece_nonsolid", "vehicle", "item",
                "character", "character_net", "character_ghost", "character_noenv", "hitbox",
            };
            for (int i = 0; i < game.Length; i++) Names[8 + i] = game[i];
        }

        private int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) =>
            layer >= 0 && layer < 32 && Names[layer] != null ? Names[layer] : "";

        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
