// Stand-in for Cinemachine: virtual cameras with Priority; each frame the pipeline runs every
// extension's PostPipelineStageCallback per stage and applies the state's PositionCorrection.
using System;
using System.Linq;
using UnityEngine;

namespace Cinemachine
{
	public struct CameraState
	{
		public Vector3 RawPosition;
		public Quaternion RawOrientation;
		public Vector3 PositionCorrection;
	}

	public static class CinemachineCore
	{
		public enum Stage { Body, Aim, Noise, Finalize }
	}

	public class CinemachineVirtualCameraBase : MonoBehaviour
	{
		static CinemachineVirtualCameraBase() { Host.Engine.AfterLateUpdate += RunPipelines; }
		public int Priority { get; set; } = 10;
		/// <summary>The state the last pipeline run produced.</summary>
		public CameraState State { get; private set; }
		static void RunPipelines()
		{
			foreach (CinemachineVirtualCameraBase camera in FindObjectsByType<CinemachineVirtualCameraBase>(FindObjectsSortMode.None))
			{
				var state = new CameraState { RawPosition = camera.transform.position, RawOrientation = camera.transform.rotation };
				CinemachineExtension[] extensions = camera.GetComponents<CinemachineExtension>().Where(e => e.enabled).ToArray();
				foreach (CinemachineCore.Stage stage in Enum.GetValues(typeof(CinemachineCore.Stage)))
					foreach (CinemachineExtension extension in extensions)
						extension.InvokePostPipelineStageCallback(camera, stage, ref state, Time.deltaTime);
				camera.State = state;
			}
		}
	}

	public class CinemachineVirtualCamera : CinemachineVirtualCameraBase { }

	public abstract class CinemachineExtension : MonoBehaviour
	{
		internal void InvokePostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
			=> PostPipelineStageCallback(vcam, stage, ref state, deltaTime);
		protected abstract void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime);
	}
}
