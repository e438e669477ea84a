// Stand-in for the engine's Animator (UnityEngine): holds the controller's parameters and their values, the current
// state (set with Play) and its time, which runs with game time × speed and with Update(dt). No clips are played:
// bones move only when someone moves them. Humanoid bones are the child transforms named like the bone.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public enum HumanBodyBones { Hips = 0 }

    [Serializable]
    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }   // whole loops done + fraction of the current one
        public float length { get; internal set; }

        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == fullPathHash || hash == shortNameHash;
        }
    }

    public class Animator : Behaviour
    {
        private const float StateLength = 1f;   // seconds per loop of a state (no clips are held)

        [SerializeField] private AnimatorControllerParameter[] m_Parameters = new AnimatorControllerParameter[0];
        [SerializeField] private AnimatorCullingMode m_CullingMode = AnimatorCullingMode.AlwaysAnimate;
        [SerializeField] private float m_Speed = 1f;
        private readonly Dictionary<int, float> _values = new Dictionary<int, float>();   // bools and triggers as 0/1
        private string _state;
        private float _stateTime;    // seconds spent in the current state
        private float _clock = -1f;  // game time the state time was last brought up to

        public AnimatorCullingMode cullingMode { get => m_CullingMode; set => m_CullingMode = value; }

        public float speed
        {
            get => m_Speed;
            set { CatchUp(); m_Speed = value; }
        }

        // The controller's parameters. (Setting them stands in for assigning a controller asset.)
        public AnimatorControllerParameter[] parameters
        {
            get => (AnimatorControllerParameter[])m_Parameters.Clone();
            set { m_Parameters = value ?? new AnimatorControllerParameter[0]; _values.Clear(); }
        }

        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;

        // The first transform under the animator whose name, without a "rig:" prefix, is the bone's name.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            string bone = humanBoneId.ToString();
            var stack = new Stack<Transform>();
            stack.Push(transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                string n = t.name;
                int colon = n.LastIndexOf(':');
                if (colon >= 0) n = n.Substring(colon + 1);
                if (t != transform && string.Equals(n, bone, StringComparison.OrdinalIgnoreCase)) return t;
                for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
            }
            return null;
        }

        // The engine's hash: CRC-32 of the UTF-8 name.
        public static int StringToHash(string name)
        {
            byte[] b = Encoding.UTF8.GetBytes(name ?? "");
            return (int)Crc32.Compute(0, b, 0, b.Length);
        }

        // A parameter of another name or type is not there: the engine warns and leaves everything as it was.
        private AnimatorControllerParameter Find(int id, AnimatorControllerParameterType type)
        {
            foreach (AnimatorControllerParameter p in m_Parameters)
                if (p != null && p.nameHash == id && p.type == type) return p;
            Debug.LogWarning("Parameter '" + (_names.TryGetValue(id, out string n) ? n : id.ToString()) + "' does not exist.");
            return null;
        }

        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();   // hash -> name, for warnings

        private static int Hash(string name)
        {
            int id = StringToHash(name);
            _names[id] = name;
            return id;
        }

        private float Get(int id, AnimatorControllerParameterType type)
        {
            AnimatorControllerParameter p = Find(id, type);
            if (p == null) return 0f;
            if (_values.TryGetValue(id, out float v)) return v;
            return type == AnimatorControllerParameterType.Float ? p.defaultFloat
                : type == AnimatorControllerParameterType.Int ? p.defaultInt : p.defaultBool ? 1f : 0f;
        }

        private void Set(int id, AnimatorControllerParameterType type, float value)
        {
            if (Find(id, type) != null) _values[id] = value;
        }

        public float GetFloat(string name) => GetFloat(Hash(name));
        public float GetFloat(int id) => Get(id, AnimatorControllerParameterType.Float);
        public void SetFloat(string name, float value) => SetFloat(Hash(name), value);
        public void SetFloat(int id, float value) => Set(id, AnimatorControllerParameterType.Float, value);
        public int GetInteger(string name) => GetInteger(Hash(name));
        public int GetInteger(int id) => (int)Get(id, AnimatorControllerParameterType.Int);
        public void SetInteger(string name, int value) => SetInteger(Hash(name), value);
        public void SetInteger(int id, int value) => Set(id, AnimatorControllerParameterType.Int, value);
        public bool GetBool(string name) => GetBool(Hash(name));
        public bool GetBool(int id) => Get(id, AnimatorControllerParameterType.Bool) != 0f;
        public void SetBool(string name, bool value) => SetBool(Hash(name), value);
        public void SetBool(int id, bool value) => Set(id, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        // Triggers stay set until reset (no transitions consume them here).
        public void SetTrigger(string name) => SetTrigger(Hash(name));
        public void SetTrigger(int id) => Set(id, AnimatorControllerParameterType.Trigger, 1f);
        public void ResetTrigger(string name) => ResetTrigger(Hash(name));
        public void ResetTrigger(int id) => Set(id, AnimatorControllerParameterType.Trigger, 0f);

        // Enters a state of the base layer; normalizedTime as in the engine (negative infinity = from the start).
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            CatchUp();
            _state = stateName;
            _stateTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * StateLength;
        }

        // Advances the animator by deltaTime (times speed), as a manual update.
        public void Update(float deltaTime)
        {
            CatchUp();
            _stateTime += deltaTime * m_Speed;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            CatchUp();
            string s = _state ?? "";
            return new AnimatorStateInfo
            {
                shortNameHash = StringToHash(s),
                fullPathHash = StringToHash("Base Layer." + s),
                normalizedTime = _stateTime / StateLength,
                length = StateLength,
            };
        }

        // Game time passed since the last look, while enabled and active, runs the state at the current speed. An inactive
        // one (a prefab's) holds no clock, so a copy of it starts its state when it is first looked at, not at the prefab's.
        private void CatchUp()
        {
            float now = Time.time;
            bool running = enabled && gameObject.activeInHierarchy;
            if (_clock >= 0f && running) _stateTime += (now - _clock) * m_Speed;
            _clock = running ? now : -1f;
        }
    }
}
