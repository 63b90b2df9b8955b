/*
 * Keeps the Light on this object matching an assigned directional light's facing, color and
 * intensity in every LateUpdate, in edit mode as well as play mode.
 */
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("")]
public class VolumetricLightDirectionalSync : MonoBehaviour
{

	public Light directionalLight;
	private Light fakeLight = null;


	private void OnEnable ()
	{
		this.fakeLight = GetComponent<Light> ();
	}


	private void LateUpdate ()
	{
		if (this.directionalLight != null) {
			this.transform.forward = this.directionalLight.transform.forward;
			this.fakeLight.color = this.directionalLight.color;
			this.fakeLight.intensity = this.directionalLight.intensity;
		}
	}
}
