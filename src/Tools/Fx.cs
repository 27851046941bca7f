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
		if (!((Object)gameObject == (Object)null))
		{
			GameObject instance = Object.Instantiate(gameObject, pos, Quaternion.identity);
			Spawned++;
			// Instances with either component are not destroyed here.
			if (!((Object)instance.GetComponent<TimedDestruction>() != (Object)null) && !((Object)instance.GetComponent<ZNetView>() != (Object)null))
			{
				Object.Destroy(instance, 6f);
			}
		}
	}
}
