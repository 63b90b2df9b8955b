/*
 * Declares an internal MonoBehaviour with no fields or methods.
 */
using TMPro;
using UnityEngine;

internal class ProductNameManager : MonoBehaviour
{
	
}
