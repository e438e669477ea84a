using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // The saddle item's look: the saddle mesh from SaddleMesh, built once with these proportions and drawn
    // with the material of the item's tier.
    internal class SaddleItemLook : MonoBehaviour
    {
        public int Tier = 1;
        private const float Half = 0.26f, Depth = 0.9f, Pinch = 0.2f;
        private static Mesh _mesh;
        private void Start()
        {
            // An object that already has its model child is left alone, so it never gets a second
            // model.
            if (transform.Find("model") != null) return;
            // The model sits on a child lifted a little above the item's origin.
            GameObject m = new GameObject("model");
            m.layer = gameObject.layer;
            m.transform.SetParent(transform, false);
            m.transform.localPosition = new Vector3(0f, 0.23399998f, 0f);
            // One mesh is built and shared by every saddle item.
            if (_mesh == null) _mesh = SaddleMesh.Build(Half, Depth, Pinch);
            m.AddComponent<MeshFilter>().sharedMesh = _mesh;
            m.AddComponent<MeshRenderer>().sharedMaterial = SaddleMesh.Material(Tier);
        }
    }
}
