/*
 * Animates a creature built from rigid parts by moving renderer transforms rather than bones.
 * Configure records each Renderer transform's rest local position and rotation, lowercase name and
 * a random phase. LateUpdate rebuilds each piece from that rest state and adds a mouth, eye or
 * body motion chosen by name. That motion is scaled to zero unless chasing is on and the game is
 * unpaused.
 */
using System.Collections.Generic;
using UnityEngine;

public class RakeEntityAnimation : MonoBehaviour
{
	private sealed class PiecePose { public Transform transform; public Vector3 basePosition; public Quaternion baseRotation; public string name; public float phase; }
	private readonly List<PiecePose> pieces = new List<PiecePose>();
	private bool chasing;

	public void Configure(GameObject root)
	{
		foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
		{
			Transform t = renderer.transform;
			// The name is lowercased once here, so the per-frame substring checks need no
			// conversion.
			pieces.Add(new PiecePose { transform = t, basePosition = t.localPosition, baseRotation = t.localRotation, name = t.name.ToLowerInvariant(), phase = Random.Range(0f, Mathf.PI * 2f) });
		}
	}

	public void SetChasing(bool value) { chasing = value; }

	private void LateUpdate()
	{
		float amount = chasing && Time.timeScale > 0f ? 1f : 0f;
		float t = Time.time;
		foreach (var piece in pieces)
		{
			if (piece.transform == null) continue;
			// Each piece has its own 10 rad/s sine. Its absolute value drives the jaw, so the
			// mouth opens twice per cycle.
			float motion = Mathf.Sin(t * 10f + piece.phase);
			// Repin every mesh part to its original socket.
			Vector3 pos = piece.basePosition; Quaternion rot = piece.baseRotation;
			if (piece.name.Contains("lowerteeth"))
			{
				// While chasing, the lower teeth drop 0.10 units plus up to 0.06 more, so 0.16 at
				// a sine peak, and pitch up to 8 degrees.
				pos += Vector3.down * (0.10f + 0.06f * Mathf.Abs(motion)) * amount;
				rot *= Quaternion.Euler(8f * Mathf.Abs(motion) * amount, 0f, 0f);
			}
			else if (piece.name.Contains("upperteeth"))
			{
				rot *= Quaternion.Euler(-3f * Mathf.Abs(motion) * amount, 0f, 0f);
			}
			else if (piece.name.Contains("eyes"))
			{
				// Eyes shake at two frequencies, 10 and 17 rad/s, by at most 0.012 units sideways
				// and 0.018 units vertically.
				pos += new Vector3(0.012f * motion, 0.018f * Mathf.Sin(t * 17f + piece.phase), 0f) * amount;
			}
			else
			{
				// Every other piece bobs down and lurches along Z with a 2-degree pitch.
				pos += new Vector3(0f, -0.045f * Mathf.Abs(motion), 0.055f * motion) * amount;
				rot *= Quaternion.Euler(2f * motion * amount, 0f, 0f);
			}
			piece.transform.localPosition = pos;
			piece.transform.localRotation = rot;
		}
	}
}
