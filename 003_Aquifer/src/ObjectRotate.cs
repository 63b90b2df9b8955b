using UnityEngine;

public class ObjectRotate : MonoBehaviour
{
	Vector3 startAngles;
	public Vector3 endAngles;
	public float speed = 0.5f;

	void Start()
	{
		// The swing runs between the angles captured here and endAngles.
		startAngles = transform.eulerAngles;
	}
	
	/// <summary>
	/// With speed 0.5, one full swing out and back takes 4 seconds.
	/// </summary>
	void Update()
	{
		// PingPong goes from 0 to length, then length to 0
		float t = Mathf.PingPong(Time.time*speed, 1.0f);
		
		// Remap to nonlinear in/out t value (creates ease in/out behavior)
		t = Mathf.SmoothStep(0.0f, 1.0f, t);
		
		// Slerp spherically interpolates, across shortest arc, between your two orientations.
		Vector3 euler = Quaternion.Slerp(Quaternion.Euler(startAngles), Quaternion.Euler(endAngles), t).eulerAngles;
		
		transform.eulerAngles = euler;
	}
}
