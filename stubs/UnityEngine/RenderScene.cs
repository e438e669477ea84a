// Stand-in for the engine's Light, Camera, AudioSource and CanvasGroup (UnityEngine): components that hold
// their settings; nothing is lit, drawn or played.
namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public class Light : Behaviour
    {
        [SerializeField] private LightType m_Type = LightType.Point;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private float m_Intensity = 1f;
        [SerializeField] private float m_Range = 10f;
        [SerializeField] private LightShadows m_Shadows = LightShadows.None;

        public LightType type { get => m_Type; set => m_Type = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public float range { get => m_Range; set => m_Range = value; }
        public LightShadows shadows { get => m_Shadows; set => m_Shadows = value; }
    }

    public class Camera : Behaviour
    {
        [SerializeField] private float m_FieldOfView = 60f;

        /// <summary>
        /// Only stores the value, as this stub has no projection; in Unity, setting fieldOfView
        /// also changes the camera's projection matrix.
        /// </summary>
        public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
    }

    public class AudioSource : Behaviour
    {
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private bool m_Loop;

        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public bool loop { get => m_Loop; set => m_Loop = value; }
    }

    public class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1f;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
    }
}
