/*
 * SlideOut hides the object at once, with no motion.
 */
using UnityEngine;

public class SlideBehaviour : MonoBehaviour {
	public void SlideOut () {
		gameObject.SetActive (false);
	}
}
