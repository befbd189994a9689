// Stand-in for the engine's player loop: what Unity does each frame. Each frame calls Start once
// and then Update on every live, enabled behaviour whose object is active, then carries out
// the destruction requested during the frame. Reset destroys every object but those kept with
// DontDestroyOnLoad (a new scene).
using System.Linq;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static void RunFrame(float deltaTime = 0.02f)
        {
            // Time advances by the given fixed step, unlike Unity, which measures frame time.
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (var behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                if (!behaviour || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy)
                    continue;
                if (!behaviour.Started)
                {
                    behaviour.Started = true;
                    behaviour.Call("Start");
                }
                behaviour.Call("Update");
            }
            Object.FlushDestroyed();
            Input.EndFrame();
        }

        public static void Reset()
        {
            foreach (var obj in Object.Live.OfType<GameObject>().ToList())
                if (!obj.KeepOnLoad && obj.transform.parent == null)
                    Object.Destroy(obj);
            Object.FlushDestroyed();
            Input.Reset();
        }
    }
}
