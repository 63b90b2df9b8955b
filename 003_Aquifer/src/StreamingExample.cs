using Aquifer.Streaming;
using UnityEngine;

public class StreamingExample : MonoBehaviour
{
	//Add AquiferDataReader
	public AquiferDataReader dataReader;
	//used for reading the blendshape mapping
	public SkinnedMeshRenderer smr;
	//the shape prefix that must be added to the frame value keys; e.g. the iClone blendshapes are all lowercase, and have an "ExPack00_" prefix
	public string prefix;
	//grab the head transform so we can add headpose; doesn't have to be a skeleton transform, it just needs a consistently identifiable root transform with a consistent similar hierarchy
	public Transform head;


	private void Start ()
	{
		// The SkinnedMeshRenderer components usually have a prefix baked into the blend shapes. 
		// This is the case with iClone's ARKit profile, for example. The GetBlendShapePrefix 
		// utility function will try to guess what the prefix is if there is one. 
		prefix = ModelUtils.GetBlendShapePrefix( smr );
	}

	void Update ()
	{
		// Read the names and weights that we stream from the blendShapeData dictionary
		// using a KeyValuePair iteration.
		foreach ( var item in dataReader.blendShapeData )
		{
			// Using the stream keys ( "EyeBlink_L" for example ) and the prefix we create a string
			// that references blendshapes on the mesh. Never use the blendShapeCount index field.
			// GetBlendShapeIndex will return -1 if there is no matching shape on the mesh. 
			int index = smr.sharedMesh.GetBlendShapeIndex( prefix + item.Key );
			if ( index >= 0 )
			{
				smr.SetBlendShapeWeight( index, item.Value * 100f );
			}
		}

		//get any headpose data (only rotation is stored)
		head.localRotation = dataReader.headPose.rotation;
	}
}
