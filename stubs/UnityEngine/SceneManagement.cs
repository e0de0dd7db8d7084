// Stand-in for UnityEngine.SceneManagement: one loaded scene, and the active-scene event.
using System;

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		public string name => "Main";
		public bool IsValid() => true;
	}

	public static class SceneManager
	{
		public static event Action<Scene, Scene> activeSceneChanged;
		public static Scene GetActiveScene() => new Scene();
		/// <summary>The host switches scenes: every listener hears it.</summary>
		internal static void ChangeScene() => activeSceneChanged?.Invoke(new Scene(), new Scene());
	}
}
