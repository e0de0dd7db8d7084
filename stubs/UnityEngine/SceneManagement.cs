// Stand-in for UnityEngine.SceneManagement: one loaded scene, and the active-scene event.
using System;

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		public string name => "Main";
	}

	public static class SceneManager
	{
		public static event Action<Scene, Scene> activeSceneChanged;
		public static Scene GetActiveScene() => new Scene();
	}
}
