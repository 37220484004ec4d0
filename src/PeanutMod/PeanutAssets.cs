using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Peanut;

// The sounds, loaded once from the sounds folder beside the plug-in.
internal static class PeanutAssets
{
	internal static AudioClip StoneDrag;
	// Three of each, so a random one can be picked.
	internal static readonly AudioClip[] Rattle = new AudioClip[3];
	internal static readonly AudioClip[] NeckSnap = new AudioClip[3];
	// Set while the clips are loading, so they are asked for only once.
	internal static bool Loading;

	// Starts loading on the given behaviour; the clips fill in as they arrive.
	internal static void LoadSounds(MonoBehaviour host)
	{
		Loading = true;
		host.StartCoroutine(LoadAll());
	}

	static IEnumerator LoadAll()
	{
		var folder = Path.Combine(Path.GetDirectoryName(typeof(PeanutAssets).Assembly.Location), "sounds");
		for (int i = 0; i < 3; i++)
		{
			yield return Load(folder, "rattle" + (i + 1), clip => Rattle[i] = clip);
			yield return Load(folder, "neck_snap" + (i + 1), clip => NeckSnap[i] = clip);
		}
		// Loaded last, since a loaded drag sound means all are done.
		yield return Load(folder, "stone_drag", clip => StoneDrag = clip);
		Loading = false;
	}

	static IEnumerator Load(string folder, string name, System.Action<AudioClip> done)
	{
		var path = Path.Combine(folder, name + ".wav");
		using (var www = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.WAV))
		{
			yield return www.SendWebRequest();
			if (www.result != UnityWebRequest.Result.Success)
			{
				Plugin.Log.LogWarning("Peanut: couldn't load " + path + ": " + www.error);
				yield break;
			}
			var clip = DownloadHandlerAudioClip.GetContent(www);
			clip.name = name;
			done(clip);
		}
	}
}
