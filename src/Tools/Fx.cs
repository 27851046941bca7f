/*
 * Spawns a named effect prefab at a position, counts each spawn and removes the copy after six
 * seconds unless it has TimedDestruction or ZNetView.
 */
using UnityEngine;
namespace GaldrMagic.Tools;

internal static class Fx
{
	public static int Spawned;

	public static void Play(string prefab, Vector3 pos)
	{
		GameObject gameObject = Prefabs.Find(prefab);
		if (gameObject != null)
		{
			GameObject instance = Object.Instantiate(gameObject, pos, Quaternion.identity);
			Spawned++;
			// Instances with either component are not destroyed here.
			if (instance.GetComponent<TimedDestruction>() == null && instance.GetComponent<ZNetView>() == null)
			{
				Object.Destroy(instance, 6f);
			}
		}
	}
}
