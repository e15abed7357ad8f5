using UnityEngine;

public class DestroyByTime : MonoBehaviour {

	public float lifetime;

	// Use this for initialization
	void Start () {

		// Removes this object after lifetime seconds; a lifetime of zero or less removes it at the
		// end of the frame.
		Destroy (gameObject, lifetime);
		
	}
}
