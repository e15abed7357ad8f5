/*
 * Drives one gem cell on a match-3 board by reacting to static BoardController and SoundManager
 * events while the object is enabled. BoardController sets per-gem flags such as isMatched,
 * isTransformed, willBeMoved and collectQuestItem, along with the current and previous grid
 * coordinates, before raising an event. The matching handler consumes and clears its flag. Match
 * start explodes or upgrades gems, and match end makes them fall and counts down bomb and coin
 * pouch timers. Results go back through shared BoardController.instance fields such as tappedGem,
 * specialGemExprired and the reached-bottom flags.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class GemManager : MonoBehaviour {

	public int xCoord;
	public int yCoord;
	public int gemColor;
	public int numberOfColors = 6;

	public List <GameObject> neighbors = new List <GameObject>();

	/// <summary>
	/// SetGemColor toggles only entries 1 to gems.Length - 1, so slot 0 is never touched; special
	/// types use gemColor 0.
	/// </summary>
	public GameObject [] gems = new GameObject [7];

	public Animator gemAnimator;
	public Animator gemImageAnimator;

	/// <summary>
	/// Z depth used as the end point of every move and as the local z after a move finishes.
	/// </summary>
	private float posDepth = -1f;

	public GemType gemType;

	public GameObject regularGem;
	public GameObject stone;
	public GameObject bomb;
	public GameObject coinPouch;
	public GameObject gemStone;
	public GameObject bombFuse;

	public GameObject gemImage;

	public int coinPouchCounter;
	public int bombCounter;
	public TMPro.TextMeshPro coinPouchCounterText;
	public TMPro.TextMeshPro bombCounterText;

	public GemManager matchedGem;
	public bool isMatched;
	public bool isTransformed;
	public bool isShuffling;
	public bool newBombCreated;
	public bool newCoinPouchCreated;
	public bool hammered;
	public bool willBeMoved;
	public bool isMoving;
	public bool stoppedMoving;

	public bool collectCoinPouch;

	public int previousXCoord;
	public int previousYCoord;

	public float moveCompletionTime = 0.3f;

	public bool collectQuestItem;
	public int questTargetIndex;

	//SOUND

	public AudioSource efxSource;
	public AudioClip dropSound;
	public AudioClip newBombSound;
	public AudioClip newCoinPouchSound;
	public AudioClip bombFuseSound;
	public float lowPitchRange = 0.9f;
	public float highPitchRange = 1.1f;
	/// <summary>
	/// Delegates run in subscription order, so on OnMatchStart this gem's Explode runs before its
	/// Transform.
	/// </summary>
	void OnEnable()
	{
		BoardController.OnMatchStart += Explode;
		BoardController.OnMatchStart += Transform;
		BoardController.OnMatchEnd += Move;
		BoardController.OnMatchEnd += UpdateBombCounter;
		BoardController.OnMatchEnd += UpdateCoinPouchCounter;
		BoardController.OnCreateNewGems += Move;
		BoardController.OnShuffle += Shuffle;
		SoundManager.OnSoundFXOn += GemSoundOn;
		SoundManager.OnSoundFXOff += GemSoundOff;
	}

	void OnDisable()
	{
		BoardController.OnMatchStart -= Explode;
		BoardController.OnMatchStart -= Transform;
		BoardController.OnMatchEnd -= Move;
		BoardController.OnMatchEnd -= UpdateBombCounter;
		BoardController.OnMatchEnd -= UpdateCoinPouchCounter;
		BoardController.OnCreateNewGems -= Move;
		BoardController.OnShuffle -= Shuffle;
		SoundManager.OnSoundFXOn -= GemSoundOn;
		SoundManager.OnSoundFXOff -= GemSoundOff;
	}

	/// <summary>
	/// Removing a handler that is not subscribed is a no-op for C# events, so repeating the
	/// OnDisable removals here does no harm.
	/// </summary>
	void OnDestroy()
	{
		BoardController.OnMatchStart -= Explode;
		BoardController.OnMatchStart -= Transform;
		BoardController.OnMatchEnd -= Move;
		BoardController.OnMatchEnd -= UpdateBombCounter;
		BoardController.OnMatchEnd -= UpdateCoinPouchCounter;
		BoardController.OnCreateNewGems -= Move;
		BoardController.OnShuffle -= Shuffle;
		SoundManager.OnSoundFXOn -= GemSoundOn;
		SoundManager.OnSoundFXOff -= GemSoundOff;
	}

	/// <summary>
	/// Ignores duplicates, so each object appears at most once in neighbors.
	/// </summary>
	public void AddNeighbor(GameObject g) {
		if(!neighbors.Contains(g)) {
			neighbors.Add(g);
		}
	}

	public void RemoveNeighbor(GameObject g) {
		if(neighbors.Contains(g)) {
			neighbors.Remove(g);
		}
	}

	public int RandomColorIndex() {

		// The integer overload excludes the max, so with 6 colors this returns 1 to 5; the top
		// color is reached only through Transform.
		return Random.Range(1, numberOfColors);
	}

	public int NewGemColorIndex() {

		// Buckets: 0-9 gives 5 (10%), 10-24 gives 4 (15%), 25-49 gives 3, 50-74 gives 2 and 75-99
		// gives 1 (25% each), regardless of numberOfColors.
		int randomNumber = Random.Range(0, 100);

		if (randomNumber < 10) {
			return 5;
		}

		if (randomNumber >= 10 && randomNumber < 25) {
			return 4;
		}

		if (randomNumber >= 25 && randomNumber < 50) {
			return 3;
		}

		if (randomNumber >= 50 && randomNumber < 75) {
			return 2;
		}

		if (randomNumber >= 75) {
			return 1;
		}

		return 1;
	}

	/// <summary>
	/// Bombs and coin pouches are flagged as new so that MoveGem plays their first-appearance
	/// animation and sound once they land.
	/// </summary>
	public void SetGem(GemType type) {
		if(type == GemType.regular) {
			SetGemColor(RandomColorIndex());
		} else if (type == GemType.stone) {
			SetGemToStone();
			gemImageAnimator.Play("StoneFirstAppearance");
		} else if (type == GemType.bomb) {
			SetGemToBomb();
			newBombCreated = true;
		} else if (type == GemType.coinPouch) {
			SetGemToCoinPouch();
			newCoinPouchCreated = true;
		} else if (type == GemType.gemStone) {
			SetGemToGemStone();
		}
	}

	/// <summary>
	/// Activates only the child whose index equals color; for example, 3 shows gems[3] and hides 1,
	/// 2, 4, 5 and 6.
	/// </summary>
	public void SetGemColor(int color) {

		gemColor = color;

		for (int i = 1; i < gems.Length; i++) {
			if(i == gemColor) {
				gems[i].SetActive(true);
			} else {
				gems[i].SetActive(false);
			}
		}
	}

	public void SetGemToStone () {
		gemType = GemType.stone;
		gemColor = 0;
		regularGem.SetActive(false);
		stone.SetActive(true);
	}

	public void SetGemToBomb () {
		gemType = GemType.bomb;
		gemColor = 0;
		// The integer range is 5 to 15 inclusive.
		bombCounter = Random.Range (5, 16);
		bombCounterText.text = bombCounter.ToString ();
		regularGem.SetActive(false);
		bomb.SetActive(true);
	}
	public void SetGemToCoinPouch () {
		gemType = GemType.coinPouch;
		gemColor = 0;
		coinPouchCounter = Random.Range (5, 16);
		coinPouchCounterText.text = coinPouchCounter.ToString ();
		regularGem.SetActive(false);
		coinPouch.SetActive(true);
	}
	public void SetGemToGemStone () {
		gemType = GemType.gemStone;
		gemColor = 0;
		regularGem.SetActive(false);
		gemStone.SetActive(true);
	}

	public void Disappear() {
		if (gemType == GemType.bomb) {
			bomb.SetActive(false);
		} else if (gemType == GemType.coinPouch) {
			coinPouch.SetActive(false);
		}
	}

	/// <summary>
	/// Runs on every match end. A counter going from 4 to 3 lights the fuse and (re)starts the
	/// looping fuse sound; reaching 0 marks expiry on the board and stops the sound.
	/// </summary>
	public void UpdateBombCounter() {
		if (gemType == GemType.bomb) {
			bombCounter = bombCounter - 1;
			bombCounterText.text = bombCounter.ToString ();
			if (bombCounter <= 3) {
				bombFuse.SetActive (true);
				PlayFuseSound();
			} 
			if (bombCounter <= 0) {
				BoardController.instance.specialGemExprired = true;
                StopFuseSound();
				bombFuse.SetActive (false);
			}
		}
	}
	/// <summary>
	/// Same countdown as the bomb: at 3 or below the pouch plays its disappearing animation, and at
	/// 0 it sets the expired parameter and board flag.
	/// </summary>
	public void UpdateCoinPouchCounter() {
		if (gemType == GemType.coinPouch) {
			coinPouchCounter = coinPouchCounter - 1;
			coinPouchCounterText.text = coinPouchCounter.ToString ();
			if (coinPouchCounter <= 3) {
				gemImageAnimator.Play("CoinPouchDisappearing");
			} 
			if (coinPouchCounter <= 0) {
				gemImageAnimator.SetBool ("CoinPouchExpired", true);
				BoardController.instance.specialGemExprired = true;
			}
		}
	}

	// EXPLODE GEMS
	// transform gems into something new

	public void TapGemObject() {
		// Taps register only on a stable board, handing this gem to the board via tappedGem.
		if(BoardController.instance.BoardIsStable()) {
			BoardController.instance.gemTapped = true;
			BoardController.instance.tappedGem = this;
			gemAnimator.Play("Gem_large_Tap");
		}
	}

	public void Transform() {
		if(isTransformed == true) {
			isTransformed = false;
			// The color about to step to the top value numberOfColors gets a fuse effect on its
			// grid cell, for example 5 becoming 6.
			if(gemColor == (numberOfColors - 1)) {
				BoardController.instance.gridManagers2D[xCoord,yCoord].fuseFX.Play();
			}
			// The color change is delayed 0.2 s through Invoke, so gemColor still holds the old
			// value until then.
			Invoke("TransformToNextGem", 0.2f);
		}
	}

	void TransformToNextGem() {
		SetGemColor(gemColor + 1);
	}

	public void Explode() {
		if(isMatched) {

			isMatched = false;

			// A matched regular gem below the top color flies to matchedGem. A top-color gem flies
			// to the star counter outside Quest mode; in Quest mode it only plays a disappear
			// effect when it carries no quest item.
			if(matchedGem != null) {

				if(gemType == GemType.regular && gemColor < numberOfColors) {
					MoveTowardsMatchedGem();
				} else if (gemType == GemType.regular && gemColor == numberOfColors && GameController.instance.gameMode != GameMode.Quest) {
					MoveTowardsStarCounter();
                } else if (gemType == GemType.regular && gemColor == numberOfColors && GameController.instance.gameMode == GameMode.Quest && !collectQuestItem) {
                    BoardController.instance.gridManagers2D[xCoord, yCoord].itemDisappearFX.Play();
                    BoardController.instance.gridManagers2D[xCoord, yCoord].PlayStarCollectSound();
                }
				
			} else if (gemType == GemType.coinPouch && collectCoinPouch) {
				collectCoinPouch = false;
				MoveTowardsCoinCounter();
			} else if (gemType == GemType.stone && !hammered) {
				BoardController.instance.gridManagers2D[xCoord,yCoord].stoneBreakFX.Play();
				BoardController.instance.gridManagers2D[xCoord,yCoord].PlayStoneBreakSound();
			}

			if (collectQuestItem) {
				collectQuestItem = false;
				MoveTowardsTarget (questTargetIndex);
			}

			matchedGem = null;

			// Each call edits only the neighbor's list, so this list stays intact for the loop
			// until Clear; the links stay symmetric.
			for (int i = 0; i < neighbors.Count; i++ ) {
				GemManager nextNeighbor = neighbors[i].GetComponent<GemManager>();
				nextNeighbor.RemoveNeighbor(this.gameObject);
			}

			neighbors.Clear();

			// Resets visuals to a plain regular gem so the deactivated object can be set up again
			// later.
			if (gemType != GemType.regular) {
				gemType = GemType.regular;
				bomb.SetActive(false);
				bombFuse.SetActive(false);
				stone.SetActive(false);
				coinPouch.SetActive(false);
				gemStone.SetActive(false);
				regularGem.SetActive (true);
			}

			if (hammered) {
				hammered = false;
			}

			DestroyGemObject ();
   
        } else if (GameController.instance.gameMode == GameMode.Quest && collectQuestItem) {
            collectQuestItem = false;
            MoveTowardsTarget(questTargetIndex);
        }
	}


	public void Shuffle () {
		if(willBeMoved) {
			willBeMoved = false;
			isMoving = true;

			gameObject.transform.parent = BoardController.instance.grids2D[xCoord,yCoord].transform;

			// Duration is 0.2 s per grid unit of straight-line distance; moving from (0,0) to
			// (3,4) takes 5 × 0.2 = 1 s.
			Vector2 previousPosition = new Vector2(previousXCoord, previousYCoord);
			Vector2 newPosition = new Vector2(xCoord, yCoord);
			moveCompletionTime = Vector2.Distance(previousPosition, newPosition) * 0.2f;
			StartCoroutine(MoveGem(moveCompletionTime));
		}
	}

	public void Move () {
		if(willBeMoved) {
			willBeMoved = false;
			isMoving = true;
			
			// Reparenting first lets MoveGem snap to local (0,0) under the new cell at the end.
			gameObject.transform.parent = BoardController.instance.grids2D[xCoord,yCoord].transform;
			
			// Duration is 0.12 s per row fallen; from row 5 to row 2 takes 0.36 s. A zero or
			// negative value skips the lerp, and the gem snaps into place.
			moveCompletionTime = (previousYCoord - yCoord) * 0.12f;
			StartCoroutine(MoveGem(moveCompletionTime));
		}
	}

	/// <summary>
	/// Interpolates the world position by elapsed time over the given duration, then snaps exactly
	/// into the cell, since frame timing can stop short of t = 1.
	/// </summary>
	IEnumerator MoveGem (float time) {

		float timeStartedLerping = Time.time;
		Vector3 startingPos = gameObject.transform.position;
		Vector3 endPos = BoardController.instance.grids2D[xCoord,yCoord].transform.position;

		endPos.z = posDepth;

		while (Time.time - timeStartedLerping < time) {
			gameObject.transform.position = Vector3.Lerp(startingPos, endPos, (Time.time - timeStartedLerping)/time);
			yield return null;
		}

		gameObject.transform.localPosition = new Vector3 (0f, 0f, posDepth);

		// Landing on row 0 tells the board a bomb, coin pouch or gem stone reached the bottom.
		if (gemType == GemType.bomb && yCoord == 0) {
			BoardController.instance.specialGemReachedBottom = true;
		}

		if (gemType == GemType.coinPouch && yCoord == 0) {
			BoardController.instance.specialGemReachedBottom = true;
		}

		if (gemType == GemType.gemStone && yCoord == 0) {
			BoardController.instance.gemStoneReachedBottom = true;
		}

		// isMoving is cleared before the landing effects.
		isMoving = false;

		if (gemType == GemType.bomb && newBombCreated) {
			newBombCreated = false;
			gemImageAnimator.Play("BombFirstAppearance");
			PlayRandomized(newBombSound);
		} else if (gemType == GemType.coinPouch && newCoinPouchCreated) {
			newCoinPouchCreated = false;
			gemImageAnimator.Play("CoinPouchFirstAppearance");
			PlayRandomized(newCoinPouchSound);
		} else if (isShuffling) {
			isShuffling = false;
		} else {
			gemAnimator.Play("Gem_large_Bounce");
		}
	}

	void MoveTowardsMatchedGem () {
		BoardController.instance.gridManagers2D[xCoord,yCoord].SetGemPlaceHolderColor(gemColor);
 		BoardController.instance.gridManagers2D[xCoord,yCoord].MoveGemPlaceHolder(matchedGem.transform.position);
	}

	void MoveTowardsStarCounter () {
		BoardController.instance.gridManagers2D[xCoord,yCoord].SetGemPlaceHolderColor(gemColor);
		BoardController.instance.gridManagers2D[xCoord,yCoord].MoveGemPlaceHolder(BoardController.instance.starCounterTransform.position);
	}

	void MoveTowardsCoinCounter () {
		BoardController.instance.gridManagers2D[xCoord,yCoord].SetGemPlaceHolderColor(gemColor);
		BoardController.instance.gridManagers2D[xCoord,yCoord].MoveGemPlaceHolder(BoardController.instance.coinCounterTransform.position);
	}

	/// <summary>
	/// The quest item placeholder flies from this cell to the chosen target, and the board animates
	/// that target.
	/// </summary>
	void MoveTowardsTarget(int targetIndex) {
		BoardController.instance.gridManagers2D [xCoord, yCoord].SetQuestItemPlaceHolderColor (gemColor);
        BoardController.instance.gridManagers2D [xCoord, yCoord].MoveQuestItemPlaceHolder (BoardController.instance.questTargetTransform [targetIndex].position);
        BoardController.instance.AnimateTarget (questTargetIndex);
	}

	public void DestroyGemObject() {
		gameObject.SetActive (false);
	}

	public void PlayRandomized(AudioClip clip){
		// Random pitch between the two range fields; loop is cleared so a fuse loop on the shared
		// source does not carry over.
		float randomPitch = Random.Range(lowPitchRange, highPitchRange);
		efxSource.pitch = randomPitch;
		efxSource.loop = false;
		efxSource.clip = clip;
		efxSource.Play();
	}

	public void PlayFuseSound() {
		// The shared source loops the fuse until StopFuseSound runs or another clip replaces it.
		efxSource.loop = true;
		efxSource.clip = bombFuseSound;
		efxSource.Play();
	}

	public void StopFuseSound() {
		efxSource.Stop ();
		efxSource.clip = null;
		efxSource.loop = false;
	}

	public void GemSoundOn() {
		// Muting the source keeps its clip and settings, so sounds resume when SoundManager turns
		// effects back on.
		efxSource.mute = false;
	}

	public void GemSoundOff() {
		efxSource.mute = true;
	}
}
