using UnityEngine;

namespace Evremex
{
  // Follows the owner's hips, set off to its right side and turned with its body.
  internal class OnHip : MonoBehaviour
  {
    internal Transform Owner;

    Transform _hips;

    private void LateUpdate()
    {
      if (Owner == null)
        return;

      // The hips are searched for every frame until found, then cached; the owner's rig is assumed
      // not to change afterwards.
      if (_hips == null)
      {
        // Humanoid rigs name the bone; any other body is searched for a "Hips" transform.
        Animator a = Owner.GetComponentInChildren<Animator>();
        if (a != null && a.isHuman)
          _hips = a.GetBoneTransform(HumanBodyBones.Hips);
        if (_hips == null)
          _hips = Find(Owner, "Hips");
        if (_hips == null)
          return;
      }

      Transform t = Owner;
      // The offset follows the owner's own axes rather than the bone's rotation: 0.2 m to the
      // right, 0.05 m down and 0.03 m back from the hips.
      transform.position = _hips.position + t.right * 0.2f + t.up * -0.05f - t.forward * 0.03f;
      transform.rotation = t.rotation * Quaternion.Euler(0f, 0f, -90f);
    }

    /// <summary>
    /// Depth-first search with an exact, case-sensitive name match; the first match wins, the root
    /// included.
    /// </summary>
    private static Transform Find(Transform t, string name)
    {
      if (t.name == name)
        return t;
      foreach (Transform c in t)
      {
        Transform f = Find(c, name);
        if (f != null)
          return f;
      }
      return null;
    }
  }
}
