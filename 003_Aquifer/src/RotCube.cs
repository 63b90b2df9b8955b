/*
 * Applies per-frame gravity to the object, spins it each frame, and lets Jump add upward speed.
 */
using UnityEngine;

public class RotCube : MonoBehaviour
{	
	private float vy = 0f;
	void Start ()
	{
	
	}
	
	// Update is called once per frame
	void Update ()
	{
        // Once below ground, the velocity is zeroed and the position is reset to the origin, which
        // also drops any x and z offset.
        if (transform.position.y < 0)
        {
            vy = 0;
            transform.position = new Vector3(0,0,0);
        }
        else
        {
            vy -= 0.006f;
            transform.position += new Vector3(0,vy,0);
        }
		
        
		transform.Rotate(2,-3,4);
	}
	
	public void Jump()
	{
		vy += 0.1f;
        transform.position += new Vector3(0,vy,0);
	}
}
