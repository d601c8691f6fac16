/*
 * Animates a many-legged gait by bone order. Configure numbers each distinct bone in the order it
 * is found. LateUpdate holds bones 0–3 fixed as the body and treats each following group of four
 * as one leg. SetState sets the gait strength: full while chasing, a slow 22% sway while roaming,
 * and none otherwise.
 */
using System.Collections.Generic;
using UnityEngine;

public class LaytheCreatureBoneAnimation : MonoBehaviour
{
	private sealed class Pose
	{
		public Transform bone;
		public Quaternion baseRotation;
		public int index;
	}
	private readonly List<Pose> poses = new List<Pose>();
	private bool chasing;
	private bool roaming;

	public void Configure(GameObject root)
	{
		HashSet<Transform> seen = new HashSet<Transform>();
		foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
		{
			foreach (var bone in renderer.bones)
			{
				if (bone == null || !seen.Add(bone)) continue;
				poses.Add(new Pose { bone = bone, baseRotation = bone.localRotation, index = poses.Count });
			}
		}
	}

	public void SetState(bool isChasing, bool isRoaming) { chasing = isChasing; roaming = isRoaming; }

	private void LateUpdate()
	{
		float strength = chasing ? 1f : roaming ? 0.22f : 0f;
		float rate = chasing ? 11f : 2.2f;
		foreach (var pose in poses)
		{
			if (pose.bone == null) continue;
			if (pose.index < 4) { pose.bone.localRotation = pose.baseRotation; continue; }
			// For example, index 9 is leg 1, part 1: its phase offset is π/2 and it swings by -21
			// degrees times step.
			int leg = (pose.index - 4) / 4;
			int partInLeg = (pose.index - 4) % 4;
			float phaseOffset = leg * Mathf.PI * 0.5f;
			// Each leg lags the one before it by a quarter cycle. trail runs 0.8 rad ahead of step
			// and drives the small Y twist.
			float step = Mathf.Sin(Time.time * rate + phaseOffset);
			float trail = Mathf.Sin(Time.time * rate + phaseOffset + 0.8f);
			float xRotation = partInLeg == 0 ? 28f : partInLeg == 1 ? -21f : partInLeg == 2 ? 15f : -9f;
			Quaternion gait = Quaternion.Euler(xRotation * step, 2.5f * trail, 1.5f * step);
			// A strength of 0 gives exactly the rest rotation, so bones are held at rest when
			// neither flag is set.
			pose.bone.localRotation = Quaternion.Slerp(pose.baseRotation, pose.baseRotation * gait, strength);
		}
	}
}
