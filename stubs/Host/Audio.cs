// Stand-in for the Unity engine's audio and its file loading (AudioClip, AudioSource,
// UnityWebRequestMultimedia for file:// WAV files) so the mod builds and runs here; not the real
// engine. Nothing is heard: what plays is kept as state a host can read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public enum AudioType { WAV }

	public class AudioClip : Object
	{
		int frequency, channels;
		float[] samples;
		internal float length => samples.Length / (float)(channels * frequency);

		// A clip from a 16-bit PCM WAV file.
		internal static AudioClip FromWav(string path)
		{
			var data = File.ReadAllBytes(path);
			if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
				throw new InvalidDataException(path + " is not a WAV file");
			var clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path) };
			for (int at = 12; at + 8 <= data.Length;)
			{
				string id = Encoding.ASCII.GetString(data, at, 4);
				int size = BitConverter.ToInt32(data, at + 4);
				if (id == "fmt ")
				{
					clip.channels = BitConverter.ToInt16(data, at + 10);
					clip.frequency = BitConverter.ToInt32(data, at + 12);
				}
				else if (id == "data")
				{
					clip.samples = new float[size / 2];
					for (int i = 0; i < clip.samples.Length; i++)
						clip.samples[i] = BitConverter.ToInt16(data, at + 8 + i * 2) / 32768f;
				}
				at += 8 + size + (size & 1);
			}
			if (clip.samples == null || clip.frequency == 0) throw new InvalidDataException(path + " has no PCM data");
			return clip;
		}
	}

	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public float volume = 1;
		public bool loop;
		public bool isPlaying { get; private set; }
		// Every PlayOneShot of this source: the clip and its volume.
		public readonly List<(AudioClip clip, float volume)> OneShots = new List<(AudioClip, float)>();
		// Every PlayClipAtPoint: the clip, where and how loud.
		public static readonly List<(AudioClip clip, Vector3 position, float volume)> PlayedAtPoint = new List<(AudioClip, Vector3, float)>();
		float playedFor;

		public void Play() => isPlaying = clip;
		public void Pause() => isPlaying = false;
		public void PlayOneShot(AudioClip clip, float volumeScale) => OneShots.Add((clip, volumeScale));
		public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) => PlayedAtPoint.Add((clip, position, volume));

		// A clip that does not loop stops at its end.
		internal override void Tick(float dt)
		{
			if (!isPlaying) return;
			playedFor += dt;
			if (!loop && playedFor >= clip.length) { isPlaying = false; playedFor = 0; }
			else if (loop) playedFor %= Math.Max(clip.length, 1e-3f);
		}
	}
}

namespace UnityEngine.Networking
{
	public class UnityWebRequestAsyncOperation : AsyncOperation
	{
		internal UnityWebRequestAsyncOperation() { isDone = true; }
	}

	// Reads file:// addresses only; there is no network here.
	public class UnityWebRequest : IDisposable
	{
		public enum Result { InProgress, Success, ProtocolError }
		readonly string uri;
		internal AudioClip clip;
		public Result result { get; private set; }
		public string error { get; private set; }

		internal UnityWebRequest(string uri) { this.uri = uri; }

		public UnityWebRequestAsyncOperation SendWebRequest()
		{
			try
			{
				var address = new Uri(uri);
				if (!address.IsFile) throw new NotSupportedException("only file:// addresses are read here");
				clip = AudioClip.FromWav(address.LocalPath);
				result = Result.Success;
			}
			catch (Exception e)
			{
				result = Result.ProtocolError;
				error = e.Message;
			}
			return new UnityWebRequestAsyncOperation();
		}

		public void Dispose() { }
	}

	public static class UnityWebRequestMultimedia
	{
		public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
	}

	public static class DownloadHandlerAudioClip
	{
		public static AudioClip GetContent(UnityWebRequest www) => www.clip;
	}
}
