/*
 * Drives a hunting stride on a skinned creature's bones after animation each frame. Configure
 * gathers distinct bones from all SkinnedMeshRenderers under the root. For each it stores the rest
 * rotation, a kind taken from the name, a left/right sign and a random phase. LateUpdate builds a
 * chase pose for each kind from one shared stride sine and blends from rest toward it by an
 * amount. The amount is 1 only while chasing and unpaused and 0 otherwise, so otherwise every bone
 * is reset to rest each frame.
 */
using System.Collections.Generic;
using UnityEngine;

public class RakeBoneAnimation : MonoBehaviour
{
	private enum BoneKind { Other, Thigh, Shin, Foot, UpperArm, Forearm, Hand, Spine, Head }
	private sealed class BonePose { public Transform transform; public Quaternion baseRotation; public BoneKind kind; public float side; public float phase; }
	private readonly List<BonePose> poses = new List<BonePose>();
	private bool chasing;

	public void Configure(GameObject root)
	{
		HashSet<Transform> seen = new HashSet<Transform>();
		foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
		{
			foreach (var bone in renderer.bones)
			{
				if (bone == null || !seen.Add(bone)) continue;
				string n = bone.name.ToLowerInvariant();
				// side is -1 when the lowercase name contains ".r" or "right", else 1. The phase
				// feeds only the small twitch of unclassified bones.
				poses.Add(new BonePose { transform = bone, baseRotation = bone.localRotation, kind = Classify(n), side = (n.Contains(".r") || n.Contains("right")) ? -1f : 1f, phase = Random.Range(0f, Mathf.PI * 2f) });
			}
		}
	}

	public void SetChasing(bool value) { chasing = value; }

	/// <summary>
	/// The first substring hit decides the kind, so a name containing both "forearm" and "hand" is
	/// Forearm.
	/// </summary>
	private static BoneKind Classify(string name)
	{
		if (name.Contains("thigh")) return BoneKind.Thigh;
		if (name.Contains("shin")) return BoneKind.Shin;
		if (name.Contains("foot") || name.Contains("toe")) return BoneKind.Foot;
		if (name.Contains("upper_arm")) return BoneKind.UpperArm;
		if (name.Contains("forearm")) return BoneKind.Forearm;
		if (name.Contains("hand")) return BoneKind.Hand;
		if (name.Contains("spine")) return BoneKind.Spine;
		if (name.Contains("head")) return BoneKind.Head;
		return BoneKind.Other;
	}

	private void LateUpdate()
	{
		// The amount is all or nothing, so starting or stopping a chase switches the pose in one
		// frame, and pausing also drops bones to rest.
		float amount = chasing && Time.timeScale > 0f ? 1f : 0f;
		// Authored idle is straight; only the hunt amplitude is intentionally strong.
		float stride = Mathf.Sin(Time.time * 10f);
		foreach (var pose in poses)
		{
			if (pose.transform == null) continue;
			// side flips the stride sign: at a stride peak the left thigh sits at +35 degrees
			// while the right sits at -35.
			float limbStride = stride * pose.side;
			Quaternion pose3d;
			switch (pose.kind)
			{
			case BoneKind.Thigh: pose3d = Quaternion.AngleAxis(35f * limbStride, Vector3.right); break;
			case BoneKind.Shin: pose3d = Quaternion.AngleAxis(-30f * limbStride, Vector3.right); break;
			case BoneKind.Foot: pose3d = Quaternion.AngleAxis(14f * limbStride, Vector3.right); break;
			// Upper arms hold -52 degrees with an 8-degree swing and a roll mirrored by side.
			// Hands and head use fixed tilts.
			case BoneKind.UpperArm: pose3d = Quaternion.Euler(-52f + 8f * limbStride, 0f, 10f * pose.side); break;
			case BoneKind.Forearm: pose3d = Quaternion.Euler(-36f - 5f * limbStride, 0f, 4f * pose.side); break;
			case BoneKind.Hand: pose3d = Quaternion.Euler(-16f, 0f, 0f); break;
			case BoneKind.Spine: pose3d = Quaternion.Euler(5f * stride, 0f, 2f * stride); break;
			case BoneKind.Head: pose3d = Quaternion.Euler(-8f, 0f, 0f); break;
			// Unclassified bones twitch up to 2.5 degrees about local Y at 7 rad/s, and each
			// bone's phase keeps them out of step.
			default: pose3d = Quaternion.AngleAxis(2.5f * Mathf.Sin(Time.time * 7f + pose.phase), Vector3.up); break;
			}
			pose.transform.localRotation = Quaternion.Slerp(pose.baseRotation, pose.baseRotation * pose3d, amount);
		}
	}
}
