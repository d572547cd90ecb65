using UnityEngine;

public partial class MOXIRecorderComponent : MonoBehaviour
{
	public static MOXIRecorderComponent Instance()
	{
		return _instance;
	}

	void Awake()
	{
		_instance = this;
	}

	void Start()
	{
	}
}
