/*
 * Holds a domino tile's two side values and a stop-moving flag.
 */
using UnityEngine;

public class TileBehaviour : MonoBehaviour {
	public short SideValue1;
	public short SideValue2;
	public bool stopMoving;
}
