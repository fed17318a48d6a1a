/*
 * On Start, moves its children to the scene root, then destroys its own object.
 */
using UnityEngine;

public class DetachAndDestroy : MonoBehaviour
{
    public void Start()
    {
		transform.DetachChildren();
		Destroy(gameObject);
	}
}
