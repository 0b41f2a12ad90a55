using UnityEngine;

/// <summary>
/// Plays the scene's clips by name: music on one source, effects on another.
/// </summary>
public class AudioController : MonoBehaviour {

	public static AudioController instance;

	public AudioSource musicSource;
	public AudioSource sfxSource;
	public AudioClip[] clips;

	void Awake() {
		instance = this;
		DontDestroyOnLoad(gameObject);
	}

	AudioClip FindClip(string name) {
		foreach (AudioClip clip in clips) {
			if (clip.name == name) {
				return clip;
			}
		}
		return null;
	}

	/// <summary>
	/// A clip that already plays goes on without starting again.
	/// </summary>
	public void PlayMusic(string name, bool loop) {
		AudioClip clip = FindClip(name);
		if (musicSource.isPlaying && musicSource.clip == clip) {
			return;
		}
		musicSource.clip = clip;
		musicSource.loop = loop;
		musicSource.Play();
	}

	public void PlaySFX(string name) {
		sfxSource.PlayOneShot(FindClip(name));
	}
}
