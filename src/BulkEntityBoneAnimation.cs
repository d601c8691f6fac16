/*
 * Poses a creature's skinned-mesh bones procedurally after animation has run each frame. Configure
 * gathers every distinct bone from all SkinnedMeshRenderers under a root. It records each bone's
 * rest local rotation, sorts it into a kind by name and gives it random wobble settings.
 * LateUpdate then does one of two things for each bone: while chasing is off it eases the bone
 * back to rest, and while chasing is on it sets the rotation to the rest rotation times an offset
 * chosen by kind.
 */
using System.Collections.Generic;
using UnityEngine;

public class BulkEntityBoneAnimation : MonoBehaviour
{
	private enum BoneKind { Other, UpperLeg, LowerLeg, Foot, UpperArm, LowerArm, Hand, Clavicle, Spine }
	/// <summary>
	/// Per-bone record. side is -1 for names marked right and 1 otherwise, which mirrors limb swing
	/// so the left and right limbs move half a cycle apart.
	/// </summary>
	private sealed class BonePose { public Transform transform; public Quaternion baseRotation; public Vector3 axis; public float phase; public float rate; public float amplitude; public BoneKind kind; public float side; }
	private readonly List<BonePose> poses = new List<BonePose>();
	private bool chasing;

	public void Configure(GameObject root)
	{
		if (root == null) return;
		// Several renderers can share one skeleton, so this set stops a bone from being recorded
		// twice within one call.
		HashSet<Transform> seen = new HashSet<Transform>();
		foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
		{
			foreach (var bone in renderer.bones)
			{
				if (bone == null || !seen.Add(bone)) continue;
				string n = bone.name.ToLowerInvariant();
				// The rest rotation is captured here, so whatever pose the bone has at configure
				// time becomes its neutral pose. The random rate (5.5–10 rad/s), amplitude (2–5
				// degrees), axis and phase are used only by Other bones.
				poses.Add(new BonePose { transform = bone, baseRotation = bone.localRotation, axis = Random.onUnitSphere, phase = Random.Range(0f, Mathf.PI * 2f), rate = Random.Range(5.5f, 10f), amplitude = Random.Range(2f, 5f), kind = GetBoneKind(n), side = (n.Contains(".r") || n.Contains("right")) ? -1f : 1f });
			}
		}
	}

	public void SetChasing(bool value) { chasing = value; }

	/// <summary>
	/// Matching is on lowercased substrings and the first match wins, so a name containing both
	/// "upper_arm" and "hand" becomes UpperArm.
	/// </summary>
	private static BoneKind GetBoneKind(string name)
	{
		if (name.Contains("upper_leg")) return BoneKind.UpperLeg;
		if (name.Contains("low_leg") || name.Contains("lower_leg")) return BoneKind.LowerLeg;
		if (name.Contains("foot") || name.Contains("toe")) return BoneKind.Foot;
		if (name.Contains("upper_arm")) return BoneKind.UpperArm;
		if (name.Contains("bottom_arm") || name.Contains("lower_arm") || name.Contains("forearm")) return BoneKind.LowerArm;
		if (name.Contains("hand")) return BoneKind.Hand;
		if (name.Contains("clavicle") || name.Contains("shoulder")) return BoneKind.Clavicle;
		if (name.Contains("spine") || name.Contains("chest")) return BoneKind.Spine;
		return BoneKind.Other;
	}

	private void LateUpdate()
	{
		// While the game is paused, bones stay where they are and neither ease nor swing.
		if (Time.timeScale <= 0f) return;
		float t = Time.time;
		foreach (var p in poses)
		{
			if (p.transform == null) continue;
			// When not chasing, the bone blends toward rest by frame delta times 8. For example,
			// at 0.02 s it closes 16% of the remaining gap each frame, which gives a smooth return
			// rather than a snap.
			if (!chasing) { p.transform.localRotation = Quaternion.Slerp(p.transform.localRotation, p.baseRotation, TimeWarp.deltaTime * 8f); continue; }
			// All limb bones share one 10 rad/s sine, about 1.6 cycles per second. Multiplying it
			// by side puts the two sides in opposite phase.
			float stride = Mathf.Sin(t * 10f); float limbStride = stride * p.side;
			Quaternion offset;
			switch (p.kind)
			{
			case BoneKind.UpperLeg: offset = Quaternion.AngleAxis(31f * limbStride, Vector3.right); break;
			case BoneKind.LowerLeg: offset = Quaternion.AngleAxis(-25f * limbStride, Vector3.right); break;
			case BoneKind.Foot: offset = Quaternion.AngleAxis(12f * limbStride, Vector3.right); break;
			// The clavicle, upper arm, lower arm and hand hold a raised pose whose Z roll is
			// mirrored by side. Only the upper and lower arm add a small stride swing.
			case BoneKind.Clavicle: offset = Quaternion.Euler(-22f, 0f, 7f * p.side); break;
			case BoneKind.UpperArm: offset = Quaternion.Euler(-48f + 7f * limbStride, 0f, 11f * p.side); break;
			case BoneKind.LowerArm: offset = Quaternion.Euler(-36f - 5f * limbStride, 0f, 4f * p.side); break;
			case BoneKind.Hand: offset = Quaternion.Euler(-14f, 0f, 2f * p.side); break;
			case BoneKind.Spine: offset = Quaternion.Euler(2.5f * stride, 0f, 1.5f * stride); break;
			// Unclassified bones wobble on their own about their random axis. For example,
			// amplitude 3 swings the bone between -3 and +3 degrees.
			default: float angle = Mathf.Sin(t * p.rate + p.phase) * p.amplitude; offset = Quaternion.AngleAxis(angle, p.axis); break;
			}
			// The offset is applied in local space on top of the rest rotation and is never
			// accumulated from the previous frame.
			p.transform.localRotation = p.baseRotation * offset;
		}
	}
}
