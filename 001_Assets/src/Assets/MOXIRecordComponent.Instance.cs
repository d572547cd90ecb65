/*
 * Gives static access to the MOXIRecordComponent stored in the _instance field.
 */
using UnityEngine;

public partial class MOXIRecordComponent : MonoBehaviour
{
	public static MOXIRecordComponent Instance()
	{
		return _instance;
	}
}
