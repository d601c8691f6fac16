/*
 * Makes a given list of bones twitch and spread apart. Configure stores each bone's rest transform
 * plus a displacement chosen by name. Update rebuilds each listed bone's local position and
 * rotation from that rest state every frame. The chasing and roaming flags scale twitch speed,
 * angle and random jitter, and chasing takes precedence when both are set.
 */
using System.Collections.Generic;
using UnityEngine;

public class GroundEntityGlitchAnimation : MonoBehaviour
{
	private sealed class BonePose { public Transform transform; public Quaternion baseRotation; public Vector3 baseScale; public Vector3 basePosition; public Vector3 positionOffset; public Vector3 rotationAxis; public float phase; public float rate; }
	private readonly List<BonePose> poses = new List<BonePose>();
	private bool chasing;
	private bool roaming;

	public void SetChasing(bool value) { chasing = value; }
	public void SetRoaming(bool value) { roaming = value; }

	public void Configure(List<Transform> bones)
	{
		foreach (Transform bone in bones)
		{
			var p = new BonePose();
			p.transform = bone; p.baseRotation = bone.localRotation; p.baseScale = bone.localScale; p.basePosition = bone.localPosition;
			p.rotationAxis = Random.onUnitSphere; p.phase = Random.Range(0f, Mathf.PI * 2f); p.rate = Random.Range(2f, 5f);
			// radial points from the parent toward the bone's rest position, so limbs are pushed
			// outward along their own offset. A bone sitting at its parent's origin falls back to
			// +X.
			string n = bone.name.ToLowerInvariant(); Vector3 radial = p.basePosition.sqrMagnitude > 0.0001f ? p.basePosition.normalized : Vector3.right;
			// The first matching name wins, and bones matching no name keep a zero offset. The
			// head lifts 1.35 units straight up whatever its direction.
			if (n.Contains("head")) p.positionOffset = new Vector3(0f, 1.35f, 0f);
			else if (n.Contains("shoulder") || n.Contains("clavicle")) p.positionOffset = radial * 0.65f;
			else if (n.Contains("upperarm") || n.Contains("upper_arm") || n.Contains("forearm") || n.Contains("lowerarm") || n.Contains("lower_arm") || n.Contains("bottom_arm")) p.positionOffset = radial * 0.65f;
			else if (n.Contains("thigh") || n.Contains("upperleg") || n.Contains("upper_leg") || n.Contains("calf") || n.Contains("lowerleg") || n.Contains("lower_leg")) p.positionOffset = radial * 0.65f;
			else if (n.Contains("hand") || n.Contains("foot") || n.Contains("toe")) p.positionOffset = radial * 0.45f;
			else if (n.Contains("spine") || n.Contains("neck")) p.positionOffset = new Vector3(0f, 0.18f, 0f);
			bone.localScale = p.baseScale; poses.Add(p);
		}
	}

	private void Update()
	{
		if (Time.timeScale <= 0f) return;
		float t = Time.time;
		foreach (var p in poses)
		{
			if (p.transform == null) continue;
			// Chasing speeds the sines up 4.5 times, scales angles 5 times and adds jitter up to
			// 0.12 units. Roaming gives 1.35, 1.8 and 0.015. Idle gives 1, 1 and no jitter.
			float glitch = chasing ? 4.5f : roaming ? 1.35f : 1f;
			float separation = chasing ? 5f : roaming ? 1.8f : 1f;
			Vector3 jitter = chasing ? Random.insideUnitSphere * 0.12f : roaming ? Random.insideUnitSphere * 0.015f : Vector3.zero;
			// Position is rebuilt from rest every frame, so jitter never builds up, and the
			// name-based displacement applies even when idle.
			p.transform.localPosition = p.basePosition + p.positionOffset + jitter;
			// Two sines of 14 and 8 degrees, the second at 0.37 times the rate, give an irregular
			// swing of at most 22 degrees before separation. That reaches up to 110 degrees while
			// chasing.
			float angle = (Mathf.Sin(t * p.rate * glitch + p.phase) * 14f + Mathf.Sin(t * (p.rate * 0.37f) * glitch + p.phase * 2f) * 8f) * separation;
			p.transform.localRotation = p.baseRotation * Quaternion.AngleAxis(angle, p.rotationAxis);
		}
	}
}
