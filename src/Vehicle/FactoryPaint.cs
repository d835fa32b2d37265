using UnityEngine;

namespace MIBENIX.Vehicle
{
	///
	/// Stock paint colour.
	///
	public class FactoryPaint : MonoBehaviour
	{
	}
}
