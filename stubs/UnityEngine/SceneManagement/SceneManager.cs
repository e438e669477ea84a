// Stand-in for the engine's UnityEngine.SceneManagement namespace: the mod imports it (Drake.Visuals.cs) but uses
// nothing from it, so only the namespace's main type is here, empty.
namespace UnityEngine.SceneManagement
{
    public class SceneManager { }
}
