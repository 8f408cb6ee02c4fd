/*
 * While spinning is set, turns the object 6 degrees about z every frame, so 60 frames a second
 * give one full turn a second.
 */
using UnityEngine;

public class SpinnerBehaviour : MonoBehaviour {
	public bool spinning;

	void Update () {
		if (spinning) {
			transform.Rotate (0f, 0f, -6f);
		}
	}
}
