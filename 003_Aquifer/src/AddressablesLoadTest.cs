using Aquifer;
using System.Collections;
using UnityEngine;

public class AddressablesLoadTest : MonoBehaviour
{
    // Start is called before the first frame update
    IEnumerator Start()
    {
        yield return AddressablesLoader.InitializeAddressables(false);
    }
}
