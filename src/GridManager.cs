/*
 * Plays one board cell's effects: the bomb blast, collection flights for gems, coin pouches and
 * quest items, and short sounds. A caller first runs SetGemPlaceHolderColor or
 * SetQuestItemPlaceHolderColor, which pick the look and store the flight type and duration in
 * fields. The caller then runs MoveGemPlaceHolder or MoveQuestItemPlaceHolder, which start
 * coroutines using those stored values. Each flight lands on its target for one frame, then snaps
 * back to the cell and hides, so the same objects can be reused. Sound goes through one
 * AudioSource that SoundManager events mute and unmute.
 */
using UnityEngine;
using System.Collections;

public class GridManager : MonoBehaviour
{

    /// <summary>
    /// Together with yCoord, indexes BoardController.instance.gemsOnBoard in GemWithin.
    /// </summary>
    public int xCoord;
    public int yCoord;

    public GameObject highlighter;
    public GameObject bombExplosion;
    public GameObject gemPlaceHolder;
    public GameObject gem;
    public GameObject starGemPlaceHolder;
    public GameObject coinPouchPlaceHolder;
    public GameObject[] coins;
    public SpriteRenderer gemPlaceHolderImage;
    public GameObject questItemPlaceHolder;
    public GameObject questItem;
    public GameObject starQuestItemPlaceHolder;
    public GameObject gemStoneQuestItemPlaceHolder;
    public SpriteRenderer questItemPlaceHolderImage;
    public ParticleSystem gemPlaceHolderParticle;
    public Color[] gemPlaceHolderColor;
    /// <summary>
    /// Scratch values shared by the flight coroutines. The gem and coin flights write these fields
    /// rather than locals.
    /// </summary>
    Vector3 startingPos;
    Vector3 currentPos;
    Vector3 startingSize;
    Vector3 endSize;
    Vector3 bendingVector;
    Color startingColor;
    Color endColor;
    /// <summary>
    /// Set by the Set...Color methods and read when a Move... method starts its coroutine.
    /// Whichever Set... method ran last decides the duration.
    /// </summary>
    float lerpDuration;
    float timeStartedLerping;
    /// <summary>
    /// Chooses between the single-gem flight and the coin spread in MoveGemPlaceHolder.
    /// </summary>
    GemType movedGemType;
    public BoxCollider2D coll;
    public ParticleSystem breakFX;
    public ParticleSystem stoneBreakFX;
    public ParticleSystem itemDisappearFX;
    public ParticleSystem itemCollectFX;
    public ParticleSystem starCollectFX;
    public ParticleSystem fuseFX;
    public ParticleSystem coinCollectFX;

    public AudioClip itemBreakSound;
    public AudioClip itemDisappearSound;
    public AudioClip coinCollectSound;
    public AudioClip bombExplosionSound;
    public AudioClip stoneBreakSound;
    public AudioClip starCollectSound;

    /// <summary>
    /// Stagger between coin launches, cached so each coin reuses one yield object.
    /// </summary>
    WaitForSeconds delay = new WaitForSeconds(0.050f);

    /// <summary>
    /// Raised by DetonateBomb and consumed by the next Update, which schedules the blast to switch
    /// off.
    /// </summary>
    bool bombExplosionFXOn;

    public AudioSource fxSource;

    /// <summary>
    /// Subscribes only while enabled, so mute changes reach fxSource only while the cell is active.
    /// </summary>
    void OnEnable()
    {
        SoundManager.OnSoundFXOn += GridSoundOn;
        SoundManager.OnSoundFXOff += GridSoundOff;
    }

    void OnDisable()
    {
        SoundManager.OnSoundFXOn -= GridSoundOn;
        SoundManager.OnSoundFXOff -= GridSoundOff;
    }

    /// <summary>
    /// Removing a handler that is not subscribed does nothing in C#, so running this after
    /// OnDisable has no effect.
    /// </summary>
    void OnDestroy()
    {
        SoundManager.OnSoundFXOn -= GridSoundOn;
        SoundManager.OnSoundFXOff -= GridSoundOff;
    }

    /// <summary>
    /// Several detonations in one frame schedule a single Invoke. A detonation in a later frame
    /// schedules another Invoke, 0.6 s from then.
    /// </summary>
    void Update()
    {
        if (bombExplosionFXOn == true)
        {
            bombExplosionFXOn = false;
            Invoke("StopBombExplosionFX", 0.60f);
        }
    }

    /// <summary>
    /// Returns null while the board is settling, so callers never read a gem mid-move.
    /// </summary>
    public GemManager GemWithin()
    {
        if (BoardController.instance.BoardIsStable())
        {
            return BoardController.instance.gemsOnBoard[xCoord, yCoord];
        }
        return null;
    }

    public void DetonateBomb()
    {
        bombExplosionFXOn = true;
        bombExplosion.SetActive(true);
        PlayExplosionSound();
    }

    void StopBombExplosionFX()
    {
        bombExplosion.SetActive(false);
    }

    /// <summary>
    /// Example with numberOfColors = 5. Index 0 is the coin pouch with a 1 s flight. Indexes 1–3
    /// fade toward the next color over 0.2 s. Index 4, the last color, is set with no fade. Index 5
    /// is the star, with a 0.5 s arcing flight. Indexes 1–4 all take the plain 0.2 s flight.
    /// </summary>
    public void SetGemPlaceHolderColor(int colorIndex)
    {
        gem.SetActive(true);
        if (colorIndex == 0)
        {
            coinPouchPlaceHolder.SetActive(true);
            gemPlaceHolderImage.color = gemPlaceHolderColor[colorIndex];
            PlaySoundFX(coinCollectSound);
        }
        else if (colorIndex < BoardController.instance.numberOfColors - 1)
        {
            // The particle tint is set first so the burst starts in the cell's color before the
            // fade runs.
            gemPlaceHolderParticle.startColor = gemPlaceHolderColor[colorIndex];
            gemPlaceHolderParticle.Play();
            gemPlaceHolderImage.color = gemPlaceHolderColor[colorIndex];
            startingColor = gemPlaceHolderColor[colorIndex];
            // Fades toward the next palette entry. This branch only runs below the last color, so
            // colorIndex + 1 stays inside the colors in use.
            endColor = gemPlaceHolderColor[colorIndex + 1];
            // The fade takes as long as the plain gem's move, which is set below.
            StartCoroutine(ChangeColor(0.2f));
        }
        else if (colorIndex == BoardController.instance.numberOfColors - 1)
        {
            gemPlaceHolderParticle.startColor = gemPlaceHolderColor[colorIndex];
            gemPlaceHolderParticle.Play();
            gemPlaceHolderImage.color = gemPlaceHolderColor[colorIndex];
        }
        else if (colorIndex == BoardController.instance.numberOfColors)
        {
            // Turning this on is what makes MoveGemPlaceHolder take the arcing, shrinking star
            // path.
            starGemPlaceHolder.SetActive(true);
        }
        if (colorIndex == 0)
        {
            movedGemType = GemType.coinPouch;
            lerpDuration = 1f;
        }
        else if (colorIndex < BoardController.instance.numberOfColors)
        {
            movedGemType = GemType.regular;
            lerpDuration = 0.2f;
        }
        else if (colorIndex == BoardController.instance.numberOfColors)
        {
            movedGemType = GemType.regular;
            lerpDuration = 0.50f;
        }
    }

    /// <summary>
    /// The fraction runs from 0 toward 1 over changeTime. The image is then set exactly to
    /// endColor, because the loop exits before the fraction reaches 1.
    /// </summary>
    IEnumerator ChangeColor(float changeTime)
    {
        timeStartedLerping = Time.time;
        while (Time.time - timeStartedLerping < changeTime)
        {
            gemPlaceHolderParticle.startColor = Color.Lerp(startingColor, endColor, (Time.time - timeStartedLerping) / changeTime);
            gemPlaceHolderImage.color = Color.Lerp(startingColor, endColor, (Time.time - timeStartedLerping) / changeTime);
            yield return null;
        }
        gemPlaceHolderImage.color = endColor;

    }

    /// <summary>
    /// Must follow SetGemPlaceHolderColor, which sets movedGemType and lerpDuration.
    /// </summary>
    public void MoveGemPlaceHolder(Vector3 endPosition)
    {
        if (movedGemType == GemType.regular)
        {
            StartCoroutine(MoveGemPlaceHolder(endPosition, lerpDuration));
        }
        else if (movedGemType == GemType.coinPouch)
        {
            StartCoroutine(MoveCoins(endPosition, lerpDuration));
        }
    }

    IEnumerator MoveGemPlaceHolder(Vector3 endPos, float moveTime)
    {
        gem.SetActive(true);
        float timeStartedLerping = Time.time;
        startingPos = gemPlaceHolder.transform.position;
        // A fixed depth of -2 keeps the flying gem drawn at the same depth whatever z the target
        // has.
        endPos.z = -2;
        if (starGemPlaceHolder.activeSelf)
        {
            starCollectFX.Play();
            startingSize = gemPlaceHolder.transform.localScale;
            endSize = startingSize * 0.75f;
            // The sideways bow is sin(fraction·π) units. It is 0 at both ends and a full unit
            // right at the midpoint; for example, at 0.25 s of a 0.5 s flight, x is offset by 1.
            bendingVector = Vector3.right;

            while (Time.time - timeStartedLerping < moveTime)
            {
                currentPos = Vector3.Lerp(startingPos, endPos, (Time.time - timeStartedLerping) / moveTime);
                currentPos.x += bendingVector.x * Mathf.Sin(Mathf.Clamp01((Time.time - timeStartedLerping) / moveTime) * Mathf.PI);
                currentPos.y += bendingVector.y * Mathf.Sin(Mathf.Clamp01((Time.time - timeStartedLerping) / moveTime) * Mathf.PI);
                currentPos.z += bendingVector.z * Mathf.Sin(Mathf.Clamp01((Time.time - timeStartedLerping) / moveTime) * Mathf.PI);
                gemPlaceHolder.transform.position = currentPos;
                // The star shrinks to 0.75 of its size on the way; the scale is restored after the
                // snap back.
                gemPlaceHolder.transform.localScale = Vector3.Lerp(startingSize, endSize, (Time.time - timeStartedLerping) / moveTime);
                yield return null;
            }
            gemPlaceHolder.transform.localScale = endSize;
            gemPlaceHolder.transform.position = endPos;
            yield return null;
            // After one frame on the target, the placeholder returns to the cell so the next
            // flight starts from there.
            gemPlaceHolder.transform.position = startingPos;
        }
        else
        {
            while (Time.time - timeStartedLerping < moveTime)
            {
                gemPlaceHolder.transform.position = Vector3.Lerp(startingPos, endPos, (Time.time - timeStartedLerping) / moveTime);
                yield return null;
            }
            gemPlaceHolder.transform.position = endPos;
            yield return null;
            gemPlaceHolder.transform.position = startingPos;
            gemPlaceHolderParticle.Stop();
        }
        // Checked again after the flight because the star object is still active here. This
        // restores the scale saved on the star path only.
        if (starGemPlaceHolder.activeSelf)
        {
            gemPlaceHolder.transform.localScale = startingSize;
            starGemPlaceHolder.SetActive(false);
        }
        gem.SetActive(false);
    }

    /// <summary>
    /// Coins launch 0.05 s apart. With 4 coins and a 1 s flight, the last coin starts at 0.15 s and
    /// lands at 1.15 s. The pouch hides at 1.2 s, after the fourth 0.05 s wait plus the 1 s wait,
    /// so every coin has landed first.
    /// </summary>
    IEnumerator MoveCoins(Vector3 endPos, float moveTime)
    {
        coinCollectFX.Play();
        // The collect particles fly alongside the coins, started first and without stagger.
        StartCoroutine(MoveObject(coinCollectFX.gameObject, endPos, moveTime));

        for (int i = 0; i < coins.Length; i++)
        {
            StartCoroutine(MoveObject(coins[i], endPos, moveTime));
            yield return delay;
        }
        yield return new WaitForSeconds(moveTime);
        coinPouchPlaceHolder.SetActive(false);
        gem.SetActive(false);
        // The coin count refreshes only after the last coin has landed.
        BoardController.instance.UpdateCoinCountText();
    }

    IEnumerator MoveObject(GameObject obj, Vector3 endPos, float moveTime)
    {
        obj.SetActive(true);
        float timeStartedLerping = Time.time;
        // Each coin runs its own copy of this at once, so each keeps its own start.
        Vector3 startingPos = obj.transform.position;
        // The coins fly at depth -4, in front of the gem flights at -2.
        endPos.z = -4;
        bendingVector = Vector3.right;
        while (Time.time - timeStartedLerping < moveTime)
        {
            currentPos = Vector3.Lerp(startingPos, endPos, (Time.time - timeStartedLerping) / moveTime);
            currentPos.x += bendingVector.x * Mathf.Sin(Mathf.Clamp01((Time.time - timeStartedLerping) / moveTime) * Mathf.PI);
            currentPos.y += bendingVector.y * Mathf.Sin(Mathf.Clamp01((Time.time - timeStartedLerping) / moveTime) * Mathf.PI);
            currentPos.z += bendingVector.z * Mathf.Sin(Mathf.Clamp01((Time.time - timeStartedLerping) / moveTime) * Mathf.PI);
            obj.transform.position = currentPos;
            yield return null;
        }
        obj.transform.position = endPos;
        yield return null;
        obj.transform.position = startingPos;
        // The particle object stays active so its particles can finish playing after it jumps
        // back.
        if (obj.tag != "particleFX")
            obj.SetActive(false);
    }

    /// <summary>
    /// Index 0 shows the gem stone item, and an index equal to numberOfColors shows the star item.
    /// Any other index below numberOfColors only tints the image.
    /// </summary>
    public void SetQuestItemPlaceHolderColor(int colorIndex)
    {
        questItem.SetActive(true);
        if (colorIndex == 0)
        {
            gemStoneQuestItemPlaceHolder.SetActive(true);
            questItemPlaceHolderImage.color = gemPlaceHolderColor[colorIndex];
            PlaySoundFX(coinCollectSound);
        }
        else if (colorIndex < BoardController.instance.numberOfColors)
        {
            questItemPlaceHolderImage.color = gemPlaceHolderColor[colorIndex];
        }
        else if (colorIndex == BoardController.instance.numberOfColors)
        {
            starQuestItemPlaceHolder.SetActive(true);
        }
        // This writes the duration shared with the gem flight. MoveGemPlaceHolder must therefore
        // start before this runs if the gem needs its own duration.
        lerpDuration = 0.45f;
    }

    public void MoveQuestItemPlaceHolder(Vector3 endPosition)
    {
        StartCoroutine(MoveQuestItemPlaceHolder(endPosition, lerpDuration));
    }

    IEnumerator MoveQuestItemPlaceHolder(Vector3 endPos, float moveTime)
    {
        float timeStartedLerping = Time.time;
        // A gem that is also a quest item flies its gem placeholder from this cell at the same
        // time, so this start is kept apart from that one's.
        Vector3 startingPos = questItemPlaceHolder.transform.position;
        endPos.z = -2;
        startingSize = questItemPlaceHolder.transform.localScale;
        // The quest item shrinks to half size in flight. Both the position and the scale are
        // restored after the one-frame hold on the target.
        endSize = startingSize * 0.5f;
        while (Time.time - timeStartedLerping < moveTime)
        {
            questItemPlaceHolder.transform.position = Vector3.Lerp(startingPos, endPos, (Time.time - timeStartedLerping) / moveTime);
            questItemPlaceHolder.transform.localScale = Vector3.Lerp(startingSize, endSize, (Time.time - timeStartedLerping) / moveTime);
            yield return null;
        }
        questItemPlaceHolder.transform.position = endPos;
        questItemPlaceHolder.transform.localScale = endSize;
        yield return null;
        questItemPlaceHolder.transform.position = startingPos;
        questItemPlaceHolder.transform.localScale = startingSize;
        if (starQuestItemPlaceHolder.activeSelf)
        {
            starQuestItemPlaceHolder.SetActive(false);
        }
        if (gemStoneQuestItemPlaceHolder.activeSelf)
        {
            gemStoneQuestItemPlaceHolder.SetActive(false);
        }
        questItem.SetActive(false);
    }
    /// <summary>
    /// Every sound shares one AudioSource, so starting a clip cuts off whatever was playing.
    /// </summary>
    void PlaySoundFX(AudioClip clip)
    {
        fxSource.clip = clip;
        fxSource.Play();
    }

    public void PlayItemDisappearSound()
    {
        PlaySoundFX(itemDisappearSound);
    }

    public void PlayItemBreakSound()
    {
        PlaySoundFX(itemBreakSound);
    }

    public void PlayExplosionSound()
    {
        PlaySoundFX(bombExplosionSound);
    }

    public void PlayStoneBreakSound()
    {
        PlaySoundFX(stoneBreakSound);
    }

    public void PlayStarCollectSound()
    {
        PlaySoundFX(starCollectSound);
    }

    /// <summary>
    /// Only mutes and unmutes; a clip that is playing keeps running silently.
    /// </summary>
    public void GridSoundOn()
    {
        fxSource.mute = false;
    }

    public void GridSoundOff()
    {
        fxSource.mute = true;
    }


}
