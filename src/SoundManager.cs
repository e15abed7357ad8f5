using UnityEngine;

/// <summary>
/// Plays the game's sounds on its own sources, and tells the gems and grid cells whether their
/// sound effects are on.
/// </summary>
public class SoundManager : MonoBehaviour
{
    public static SoundManager instance = null;

    public delegate void SoundAction();
    public static event SoundAction OnSoundFXOn;
    public static event SoundAction OnSoundFXOff;

    public AudioSource fxSource;
    public AudioSource secondaryFxSource;
    public AudioSource extraFxSource;
    public AudioSource matchSource;
    public AudioSource soundSource;
    public AudioSource loopSource;

    public bool soundFXOn = true;

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
        else if (instance != this)
        {
            Destroy(gameObject);
        }
    }

    public void PlayFX(AudioClip clip)
    {
        Play(fxSource, clip);
    }

    public void PlaySecondaryFX(AudioClip clip)
    {
        Play(secondaryFxSource, clip);
    }

    public void PlayExtraFX(AudioClip clip)
    {
        Play(extraFxSource, clip);
    }

    public void PlayMatchSound(AudioClip clip)
    {
        Play(matchSource, clip);
    }

    public void PlaySound(AudioClip clip)
    {
        Play(soundSource, clip);
    }

    public void PlayLoopSound(AudioClip clip)
    {
        loopSource.loop = true;
        Play(loopSource, clip);
    }

    public void StopLoopSound()
    {
        loopSource.Stop();
    }

    /// <summary>
    /// Gems and grid cells mute or unmute their sources to follow the sound setting.
    /// </summary>
    public void GetSoundSettingsForBoard()
    {
        if (soundFXOn)
        {
            if (OnSoundFXOn != null)
            {
                OnSoundFXOn();
            }
        }
        else
        {
            TriggerSoundFXOffEvent();
        }
    }

    public void TriggerSoundFXOffEvent()
    {
        if (OnSoundFXOff != null)
        {
            OnSoundFXOff();
        }
    }

    private void Play(AudioSource source, AudioClip clip)
    {
        source.clip = clip;
        source.Play();
    }
}
