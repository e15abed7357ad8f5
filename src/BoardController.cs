/*
 * Runs a tap-to-match gem board in Classic, Arcade and Quest modes: it builds the grid, fills it
 * with pooled gems, finds connected same-colour groups from a tapped gem, removes them, compacts
 * each column and refills from the top. Update is a small state machine gated by BoardIsStable: a
 * tap runs CheckMatch, ProcessMatchList and ExplodeMatches, which chain through coroutines and
 * Invoke into UpdateBoardAfterMatch and CreateNewGems. The checkBoard flag then makes the next
 * stable frame look for bombs, coin pouches, gem stones, quest completion, running out of moves or
 * a dead board. Shared state lives in gemsOnBoard, the per-column matched and non-matched lists,
 * matchList and many quest counters, and it is saved and restored through SaveLoadManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Advertisements;

public class BoardController : MonoBehaviour
{
    /// <summary>
    /// Singleton reference set in Awake; other scripts reach the board through it.
    /// </summary>
    public static BoardController instance = null;

    public GameObject home;
    public GameObject questsMap;
    public GameObject topBand;
    public GameObject bottomBand;
    public SpriteRenderer topBandImage;
    public GameObject maximumStarContainer;
    public GameObject maximumScoreContainer;
    public GameObject transparentLayer;
    public GameObject popupShuffle;
    public GameObject popupGetMoves;
    public GameObject popup_QuestCompleted;
    public GameObject popup_GameOver;
    public GameObject shuffleMessage;

    private Vector2 worldSize;

    public int gridWidth;
    public int gridHeigth;
    public GameObject gridPrefab;
    public GameObject gridPrerab_Large;

    public Transform grid;
    public Transform starCounterTransform;
    public Transform coinCounterTransform;

    /// <summary>
    /// Board sizes per mode: Classic uses the 5x5 board, Arcade the 6x6 one, and Quest takes its
    /// size from the quest data but still picks prefabs, pools and start positions by comparing
    /// against standardBoardGridWidth.
    /// </summary>
    private int standardBoardGridWidth = 5;
    private int standardBoardGridHeigth = 5;
    private int largeBoardGridWidth = 6;
    private int largeBoardGridHeigth = 6;
    /// <summary>
    /// Gap added per row and column on top of the cell pitch, so cell x sits at start.x + x *
    /// (pitch + 0.015).
    /// </summary>
    private float spaceBetweenRows = 0.015f;
    private float spaceBetweenColumns = 0.015f;

    /// <summary>
    /// Bottom-left cell position for each board size, before the whole grid is shifted up by 3.5%
    /// of the world height.
    /// </summary>
    private Vector3 standardBoardStartPosition = new Vector3(-2.43f, -3.23f, 0);
    private Vector3 largeBoardStartPosition = new Vector3(-2.54f, -3.4f, 0);
    private Vector3 startPosition;

    public Quest questLevelToPlay;
    public int currentQuest;

    public int minMatch = 3;
    public bool isMatched = false;
    private int numberOfStarsCollected;

    public bool gameInProgress;
    public bool gemTapped = false;
    public bool checkBoard = false;
    private bool thereIsMatch;
    private bool collectingSpecialGem;
    private bool newStarBorn;

    private bool questTargetCollected;

    /// <summary>
    /// Cached waits that the coroutines reuse instead of allocating a new WaitForSeconds on every
    /// yield.
    /// </summary>
    private WaitForSeconds shortDelay = new WaitForSeconds(0.1f);
    private WaitForSeconds longDelay = new WaitForSeconds(0.6f);

    public GemManager tappedGem;

    /// <summary>
    /// Filled by CheckMatch: regular gems of the tapped colour in one connected group, and the
    /// stones touching that group. Both are cleared on each CheckMatch, so ThereIsMatch overwrites
    /// them.
    /// </summary>
    private List<GemManager> matchList = new List<GemManager>();
    private List<GemManager> stoneMatchList = new List<GemManager>();

    public GemManager specialGem;
    public bool generateSpecialGem = false;
    public bool thereIsBomb = false;
    public bool specialGemReachedBottom;
    public bool specialGemExprired;
    public bool paused;
    public int specialGemColumn;
    public bool thereIsCoinPouch;
    public bool deactivateBomb;
    private int randomnessRate;
    private int classicGameRandomnessRate;
    /// <summary>
    /// Out of 10: GenerateSpecialGem returns true when Random.Range(0, 10) is below this value, so
    /// 2 gives a 20% chance per refill.
    /// </summary>
    private int arcadeGameRandomnessRate = 2;

    /// <summary>
    /// Board contents indexed [x, y], with y = 0 as the bottom row. A null cell means a refill is
    /// pending, and BoardIsStable reports false until it is filled.
    /// </summary>
    public GemManager[,] gemsOnBoard;
    /// <summary>
    /// Per-column split built by ProcessMatchList, bottom to top: matched gems are recycled into
    /// the top cells and non-matched gems slide down.
    /// </summary>
    public List<GemManager>[] matchedGems;
    public List<GemManager>[] nonMatchedGems;

    public GameObject[,] grids2D;
    public GridManager[,] gridManagers2D;

    public int hammerPrice = 250;
    public int shufflePrice = 250;
    public int extraMovePrice = 500;

    public AudioClip matchSound;

    public int maximumScore;
    public int maximumStarCount;
    public int maximumArcadeScore;
    public int maximumArcadeStarCount;
    public int maximumQuestScore;
    public int totalCoinCount;
    public int currentCoinCount;
    public int score;
    public int starCount;
    public int tapCount;
    public int moveCount;
    public int questTopScore;
    public int questRemaningMoveScoreIncrement;
    public int questStarCount;
    public int questLevel;
    public float questProgressBarScale;
    public int extraMoves = 5;

    private int gemStoneColumn;

    private int numberOfQuests;

    public TextMeshPro starCountText;
    public TextMeshPro scoreText;
    public TextMeshPro maximumStarCountText;
    public TextMeshPro maximumScoreText;
    public TextMeshPro totalCoinCountText;
    public TextMeshPro hammerPriceText;

    public TextMeshPro extraMovePriceText;

    public int numberOfColors = 6;

    private GemManager gemStone;
    public bool gemStoneReachedBottom;
    public bool generateGemStone;

    public List<int> questStarCounts;
    public List<int> maximumQuestScores;

    public GameObject[] questTargetObjects;
    public GameObject[] targetCompletedIcon;
    public Transform[] questTargetTransform;
    public Animator[] questTargetAnimators;

    public GameObject questProgressBar;
    public GameObject[] questStars;
    public GameObject questBar;
    public GameObject counters;

    /// <summary>
    /// Per-column initial layout for Quest mode, indexed [x][y]; LoadNewBoard reads 0 as a random
    /// colour, 1 to 6 as fixed colours, 7 as a gem stone and 8 as a stone.
    /// </summary>
    public int[][] questGems;

    public Target[] questTargets;
    public int[] questTargetValues;

    public GameObject questCompletedFX;
    public GameObject moveCounter;
    public GameObject progressBarIncrementFX;
    public Transform progressBarPosition;

    public TextMeshPro[] questTargetText;
    public TextMeshPro moveCountText;

    public GameObject[] popupTargetObjects;
    public Transform[] popupTargetTransform;
    public Transform popupTargetParentTransform;
    public TextMeshPro[] popupTargetText;

    public bool highScoreAchieved;
    public bool highStarCountAchieved;

    public GameObject doubleCoinButton;
    public GameObject doubleCoinButton_Quest;
    public TextMeshPro coinAmountText;
    public TextMeshPro coinAmountText_Quest;
    public GameObject coinAmountContainer;
    public GameObject coinAmountContainer_Quest;

    public Animator popupAnimator;
    public Animator UIAnimator;
    public bool usedShuffle;
    public bool offerExtraMoves;

    private bool questCompleted;

    private bool collectScore;
    private bool collectBlueGem;
    private bool collectGreenGem;
    private bool collectYellowGem;
    private bool collectOrangeGem;
    private bool collectRedGem;
    private bool collectStarGem;
    private bool collectGemStone;
    private bool collectStone;

    [HideInInspector]
    public int scoreToCollect;
    [HideInInspector]
    public int scoreTargetIndex;
    [HideInInspector]
    public int blueGemsToCollect;
    [HideInInspector]
    public int blueGemTargetIndex;
    [HideInInspector]
    public int greenGemsToCollect;
    [HideInInspector]
    public int greenGemTargetIndex;
    [HideInInspector]
    public int yellowGemsToCollect;
    [HideInInspector]
    public int yellowGemTargetIndex;
    public int orangeGemsToCollect;
    public int orangeGemTargetIndex;
    public int redGemsToCollect;
    public int redGemTargetIndex;
    [HideInInspector]
    public int starGemsToCollect;
    [HideInInspector]
    public int starGemTargetIndex;
    public int gemStonesToCollect;
    public int gemStoneTargetIndex;
    private bool gemStoneOnBoard;
    public int stonesToCollect;
    public int stoneTargetIndex;
    public int numberOfTargetsToCollect;
    /// <summary>
    /// Target slot most recently counted down; it picks the collect sound and the slot that
    /// CompleteQuestTarget marks done.
    /// </summary>
    private int collectedTargetIndex;

    public AudioClip gameOverSound;
    public AudioClip arcadeGameOverSound;
    public AudioClip questFailedSound;
    public AudioClip questCompletedSound;
    public AudioClip questCompletedFXSound;
    public AudioClip targetCompletedSound;
    public AudioClip starCreationSound;
    public AudioClip starCollectSound;
    public AudioClip starCollectSwooshSound;
    public AudioClip coinCollectSound;
    public AudioClip[] questItemCollectSound;
    public AudioClip whooshSound;
    public AudioClip coinCountSound;
    public AudioClip scoreIncrementSound;
    public AudioClip shuffleSound;

    public bool showAds;

    [HideInInspector]
    public bool achievementCollect5StarsUnlocked = false;
    [HideInInspector]
    public bool achievementCollect10StarsUnlocked = false;
    [HideInInspector]
    public bool achievementCollect15StarsUnlocked = false;
    [HideInInspector]
    public bool achievementt10StarsUnlocked = false;
    [HideInInspector]
    public bool achievementt25StarsUnlocked = false;
    [HideInInspector]
    public bool achievementt50StarsUnlocked = false;
    [HideInInspector]
    public bool achievementt100StarsUnlocked = false;
    [HideInInspector]
    public bool achievementt250StarsUnlocked = false;
    [HideInInspector]
    public bool achievementt500StarsUnlocked = false;
    [HideInInspector]
    public bool achievementt1000StarsUnlocked = false;

    public List<Gem> savedGems = new List<Gem>();
    public CircleCollider2D[] collidersToTurnoff = new CircleCollider2D[2];

    /// <summary>
    /// Spawn anchors, one per column, placed by CreateGridCells one row above the board; refilled
    /// gems are parented here before they fall into place.
    /// </summary>
    public Transform[] newGems = new Transform[6];

    /// <summary>
    /// Static events other components subscribe to; each is raised only after a null check, so
    /// having no listeners is fine.
    /// </summary>
    public delegate void Action();
    public static event Action OnMatchStart;
    public static event Action OnMatchEnd;
    public static event Action OnCreateNewGems;
    public static event Action OnShuffle;

    /// <summary>
    /// Keeps the first instance and destroys any later duplicate GameObject, so only one board
    /// controller stays in the scene.
    /// </summary>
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

    /// <summary>
    /// Loads player info, places the top and bottom bands from the world size, sizes both object
    /// pools, and pads questStarCounts and maximumQuestScores with zeros up to the quest count so
    /// that indexing by currentQuest - 1 stays in range.
    /// </summary>
    private void Start()
    { 
        SaveLoadManager.GetPlayerInfo();
        worldSize = GameController.GetWorldSize();
        SetupTopBand();

        ObjectPooler.instance.amountToPool = largeBoardGridWidth * largeBoardGridHeigth;
        ObjectPooler.instance.amountToPool_L = standardBoardGridWidth * standardBoardGridHeigth;

        numberOfQuests = MenuController.instance.questLevelHolder.quests.Count;

        if (questStarCounts.Count < numberOfQuests)
        {
            for (int i = questStarCounts.Count; i < numberOfQuests; i++)
            {
                questStarCounts.Add(0);
            }
        }

        if (maximumQuestScores.Count < numberOfQuests)
        {
            for (int i = maximumQuestScores.Count; i < numberOfQuests; i++)
            {
                maximumQuestScores.Add(0);
            }
        }
    }

    /// <summary>
    /// Acts only on frames where the game is running, not paused, and the board is stable. A
    /// pending checkBoard takes priority over a pending tap, so end-of-move bookkeeping finishes
    /// before the next tap is read.
    /// </summary>
    private void Update()
    {
        if (gameInProgress && !MenuController.instance.gameIsPaused)
        {
            if (BoardIsStable())
            {
                if (checkBoard == true)
                {
                    checkBoard = false;

                    // Neighbour lists must reflect the settled board before ThereIsMatch
                    // flood-fills through them.
                    UpdateNeighborLists();

                    // A special gem that reached the bottom row is collected: a coin pouch pays 50
                    // coins, and a bomb is flagged so CollectGem plays its disappear effect
                    // instead of detonating.
                    if (specialGemReachedBottom)
                    {
                        specialGemReachedBottom = false;

                        if (specialGem != null)
                        {
                            if (specialGem.gemType == GemType.coinPouch)
                            {
                                totalCoinCount += 50;
                                specialGem.collectCoinPouch = true;
                                SoundManager.instance.PlayExtraFX(coinCollectSound);
                                gridManagers2D[specialGem.xCoord, specialGem.yCoord].itemCollectFX.Play();
                            }
                            else if (specialGem.gemType == GemType.bomb)
                            {
                                deactivateBomb = true;
                            }

                            CollectGem(specialGem);
                            specialGem = null;
                        }
                    }
                    else if (specialGemExprired)
                    {
                        specialGemExprired = false;

                        if (specialGem != null)
                        {
                            // An expired special gem is handled in a coroutine that holds
                            // collectingSpecialGem, keeping the board unstable for its delay.
                            StartCoroutine("ExpireSpecialGem");

                        }
                    }

                    // Quest checks run in priority order: a gem stone at the bottom, then all
                    // targets done, then moves used up, then no match left. Only one of them fires
                    // per stable check.
                    if (GameController.instance.gameMode == GameMode.Quest)
                    {
                        if (collectGemStone && gemStoneReachedBottom)
                        {
                            gemStoneReachedBottom = false;

                            if (gemStone != null)
                            {
                                CollectGem(gemStone);
                                gemStone = null;
                            }
                        }
                        else if (numberOfTargetsToCollect == 0)
                        {
                            gameInProgress = false;
                            TurnOffColliders();

                            StartCoroutine("QuestCompleted");
                        }
                        else if (moveCount <= 0)
                        {
                            gameInProgress = false;
                            TurnOffColliders();

                            // Running out of moves ends the game with offerExtraMoves set, so
                            // EndGame shows the buy-moves popup instead of a result.
                            offerExtraMoves = true;
                            Invoke("EndGame", 1f);
                        }
                        else if (!ThereIsMatch())
                        {
                            // A dead quest board is shuffled after a one-second message instead of
                            // ending the game.
                            shuffleMessage.SetActive(true);
                            Invoke("ShuffleBoard", 1f);
                        }
                    }
                    else if (!ThereIsMatch())
                    {
                        gameInProgress = false;
                        TurnOffColliders();
                        Invoke("EndGame", 1f);
                    }
                }
                else if (gemTapped == true)
                {
                    // In Quest mode a tap is ignored once no moves are left.
                    if (!(GameController.instance.gameMode == GameMode.Quest && moveCount <= 0))
                    {

                        gemTapped = false;

                        UpdateNeighborLists();

                        CheckMatch(tappedGem);

                        // Groups smaller than minMatch (3) do nothing; the tap is consumed.
                        // isMatched stays true until CreateNewGems clears it, which keeps
                        // BoardIsStable false and stops Update from overwriting matchList
                        // mid-match.
                        if (matchList.Count >= minMatch)
                        {
                            isMatched = true;
                            checkBoard = true;
                        }

                        if (isMatched)
                        {
                            SoundManager.instance.PlayMatchSound(matchSound);
                            ProcessMatchList(tappedGem, matchList);
                            ExplodeMatches();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// For each stored value, reads the saved copy if the key exists; otherwise it writes the
    /// current field value as the initial saved value.
    /// </summary>
    private void CheckPlayerPrefs()
    {
        if (PlayerPrefs.HasKey("totalCoinCount"))
        {
            totalCoinCount = PlayerPrefs.GetInt("totalCoinCount");
        }
        else
        {
            PlayerPrefs.SetInt("totalCoinCount", totalCoinCount);
        }

        if (PlayerPrefs.HasKey("maximumScore"))
        {
            maximumScore = PlayerPrefs.GetInt("maximumScore");
        }
        else
        {
            PlayerPrefs.SetInt("maximumScore", maximumScore);
        }

        if (PlayerPrefs.HasKey("maximumArcadeScore"))
        {
            maximumArcadeScore = PlayerPrefs.GetInt("maximumArcadeScore");
        }
        else
        {
            PlayerPrefs.SetInt("maximumArcadeScore", maximumArcadeScore);
        }

        if (PlayerPrefs.HasKey("maximumStarCount"))
        {
            maximumStarCount = PlayerPrefs.GetInt("maximumStarCount");
        }
        else
        {
            PlayerPrefs.SetInt("maximumStarCount", maximumStarCount);
        }

        if (PlayerPrefs.HasKey("maximumArcadeStarCount"))
        {
            maximumArcadeStarCount = PlayerPrefs.GetInt("maximumArcadeStarCount");
        }
        else
        {
            PlayerPrefs.SetInt("maximumArcadeStarCount", maximumArcadeStarCount);
        }
    }

    /// <summary>
    /// Puts the top band flush with the top edge of the view (half the world height minus half the
    /// band height) and lifts the bottom band by 0.75 of the top band height from the bottom edge.
    /// </summary>
    public void SetupTopBand()
    {
        Vector3 topBandSize = topBandImage.bounds.size;
        topBand.transform.position = new Vector3(0, worldSize.y * 0.5f - topBandSize.y * 0.5f, -3.5f);

        float bottomBandHeight = topBandSize.y * 0.75f;
        bottomBand.transform.position = new Vector3(0, -worldSize.y * 0.5f + bottomBandHeight, 0);
    }

    /// <summary>
    /// Picks board size, start position and special-gem rate for the current mode, then creates the
    /// matching object pool and allocates the board arrays. It must run before CreateGridCells and
    /// before any board load.
    /// </summary>
    public void SetGameVariables()
    {
        if (GameController.instance.firstGame)
        {
            // Saved records are read from PlayerPrefs only on the first game.
            CheckPlayerPrefs();
        }

        totalCoinCountText.text = totalCoinCount.ToString();
        hammerPriceText.text = hammerPrice.ToString();

        if (GameController.instance.gameMode != GameMode.Quest)
        {
            starCountText.text = starCount.ToString();
            scoreText.text = score.ToString();
        }

        if (GameController.instance.gameMode == GameMode.Classic)
        {
            maximumStarCountText.text = maximumStarCount.ToString();
            maximumScoreText.text = maximumScore.ToString();

            startPosition = standardBoardStartPosition;

            gridWidth = standardBoardGridWidth;
            gridHeigth = standardBoardGridHeigth;

            randomnessRate = classicGameRandomnessRate;
        }
        else if (GameController.instance.gameMode == GameMode.Arcade)
        {
            maximumStarCountText.text = maximumArcadeStarCount.ToString();
            maximumScoreText.text = maximumArcadeScore.ToString();

            startPosition = largeBoardStartPosition;

            gridWidth = largeBoardGridWidth;
            gridHeigth = largeBoardGridHeigth;

            randomnessRate = arcadeGameRandomnessRate;
        }
        else if (GameController.instance.gameMode == GameMode.Quest)
        {
            currentQuest = questLevelToPlay.questNo;
            gridWidth = questLevelToPlay.gridWidth;
            gridHeigth = questLevelToPlay.gridHeigth;

            moveCount = questLevelToPlay.moveCount;

            questTopScore = questLevelToPlay.topScore;

            randomnessRate = questLevelToPlay.randomnessRate;

            // Points granted for each unused move when a quest ends: for example a top score of
            // 1000 with 25 moves gives 40. Integer division, so a quest with moveCount 0 would
            // throw DivideByZeroException.
            questRemaningMoveScoreIncrement = questTopScore / moveCount;

            // One column array per board column; the sixth is assigned only on the 6-wide board.
            questGems = new int[gridWidth][];

            questGems[0] = questLevelToPlay.gemColumnsToGenerate_1;
            questGems[1] = questLevelToPlay.gemColumnsToGenerate_2;
            questGems[2] = questLevelToPlay.gemColumnsToGenerate_3;
            questGems[3] = questLevelToPlay.gemColumnsToGenerate_4;
            questGems[4] = questLevelToPlay.gemColumnsToGenerate_5;

            if (gridWidth == largeBoardGridWidth)
            {
                questGems[5] = questLevelToPlay.gemColumnsToGenerate_6;
            }

            questTargets = questLevelToPlay.targetTypes;

            questTargetValues = questLevelToPlay.targetValues;

            // Quest numbers start at 1, so quest 1 reads index 0.
            maximumQuestScore = maximumQuestScores[currentQuest - 1];

            maximumScoreContainer.SetActive(false);
            maximumStarContainer.SetActive(false);
            moveCountText.text = moveCount.ToString();

            // Each target type lowers this counter once when its goal is reached; the quest
            // completes when Update sees it at 0.
            numberOfTargetsToCollect = questTargets.Length;

            if (gridWidth == standardBoardGridWidth)
            {
                startPosition = standardBoardStartPosition;
            }
            else
            {
                startPosition = largeBoardStartPosition;
            }

            SetupQuestBar();
        }

        // The 5-wide board uses the _L pool, and every other width uses the default pool;
        // LoadNewBoard and LoadSavedGems use the same width test to draw gems.
        if (gridWidth == standardBoardGridWidth)
        {
            ObjectPooler.instance.CreatePool_L();
        }
        else
        {
            ObjectPooler.instance.CreatePool();
        }

        gemsOnBoard = new GemManager[gridWidth, gridHeigth];
        grids2D = new GameObject[gridWidth, gridHeigth];
        gridManagers2D = new GridManager[gridWidth, gridHeigth];

        matchedGems = new List<GemManager>[gridWidth];
        nonMatchedGems = new List<GemManager>[gridWidth];

        // Each column list is created once here and cleared, not reallocated, before each match.
        for (int i = 0; i < gridWidth; i++)
        {
            matchedGems[i] = new List<GemManager>();
            nonMatchedGems[i] = new List<GemManager>();
        }
    }

    /// <summary>
    /// Turns each quest target into a tracked goal: sets its collect flag, remaining amount and
    /// slot index, then moves the icon for that target type into slot i on both the quest bar and
    /// the target popup. Input is blocked and the game paused until StartQuest runs.
    /// </summary>
    private void SetupQuestBar()
    {
        questBar.SetActive(true);
        counters.SetActive(false);

        for (int i = 0; i < questTargets.Length; i++)
        {
            switch (questTargets[i])
            {
                case Target.score:
                    collectScore = true;
                    scoreToCollect = questTargetValues[i];
                    scoreTargetIndex = i;
                    break;
                case Target.blueGem:
                    collectBlueGem = true;
                    blueGemsToCollect = questTargetValues[i];
                    blueGemTargetIndex = i;
                    break;
                case Target.greenGem:
                    collectGreenGem = true;
                    greenGemsToCollect = questTargetValues[i];
                    greenGemTargetIndex = i;
                    break;
                case Target.yellowGem:
                    collectYellowGem = true;
                    yellowGemsToCollect = questTargetValues[i];
                    yellowGemTargetIndex = i;
                    break;
                case Target.orangeGem:
                    collectOrangeGem = true;
                    orangeGemsToCollect = questTargetValues[i];
                    orangeGemTargetIndex = i;
                    break;
                case Target.redGem:
                    collectRedGem = true;
                    redGemsToCollect = questTargetValues[i];
                    redGemTargetIndex = i;
                    break;
                case Target.starGem:
                    collectStarGem = true;
                    starGemsToCollect = questTargetValues[i];
                    starGemTargetIndex = i;
                    break;
                case Target.gemStone:
                    collectGemStone = true;
                    gemStonesToCollect = questTargetValues[i];
                    gemStoneTargetIndex = i;
                    break;
                case Target.stone:
                    collectStone = true;
                    stonesToCollect = questTargetValues[i];
                    stoneTargetIndex = i;
                    break;
            }

            // Icons are indexed by the Target enum value, so each target type owns one icon object
            // that is reparented into whichever slot lists it.
            questTargetObjects[(int)questTargets[i]].transform.parent = questTargetTransform[i];
            questTargetObjects[(int)questTargets[i]].transform.localPosition = Vector3.zero;
            questTargetObjects[(int)questTargets[i]].SetActive(true);

            questTargetText[i].text = questTargetValues[i].ToString();

            questProgressBar.transform.localScale = new Vector3(0, 1, 1);

            popupTargetObjects[(int)questTargets[i]].transform.parent = popupTargetTransform[i];
            popupTargetObjects[(int)questTargets[i]].transform.localPosition = Vector3.zero;
            popupTargetObjects[(int)questTargets[i]].SetActive(true);
            popupTargetText[i].text = questTargetValues[i].ToString();

            if (questTargets.Length == 2)
            {
                Vector3 newTargetsScoreBoardsPosition = popupTargetParentTransform.localPosition + new Vector3(0.2f, 0, 0);
                popupTargetParentTransform.localPosition = newTargetsScoreBoardsPosition;
            }
            else if (questTargets.Length == 1)
            {
                Vector3 newTargetsScoreBoardsPosition = popupTargetParentTransform.localPosition + new Vector3(0.75f, 0, 0);
                popupTargetParentTransform.localPosition = newTargetsScoreBoardsPosition;
            }

            TurnOffColliders();
            MenuController.instance.gameIsPaused = true;
            Invoke("ShowQuestTargets", 0.2f);
        }
    }

    /// <summary>
    /// Creates gridHeigth rows of cells plus one extra row, used only to place each column's spawn
    /// anchor above the board. The 5-wide board uses a pitch of 1.2 and larger boards 1.0. For
    /// example, on the 5x5 board x = 2 gives -2.43 + 2.4 + 0.03 = 0, the centre column.
    /// </summary>
    private void CreateGridCells()
    {
        for (int y = 0; y <= gridHeigth; y++)
        {
            for (int x = 0; x < gridWidth; x++)
            {
                GameObject newGrid;

                float posX;
                float posY;

                if (gridWidth == standardBoardGridWidth)
                {
                    posX = startPosition.x + (x * 1.2f) + (spaceBetweenColumns * x);
                    posY = startPosition.y + (y * 1.2f) + (spaceBetweenRows * y);
                }
                else
                {
                    posX = startPosition.x + x + (spaceBetweenColumns * x);
                    posY = startPosition.y + y + (spaceBetweenRows * y);
                }

                if (y < gridHeigth)
                {
                    if (gridWidth == standardBoardGridWidth)
                    {
                        newGrid = Instantiate(gridPrerab_Large, new Vector3(posX, posY, 0f), Quaternion.identity);
                    }
                    else
                    {
                        newGrid = Instantiate(gridPrefab, new Vector3(posX, posY, 0f), Quaternion.identity);
                    }

                    newGrid.name = "Grid_" + x + "_" + y;
                    newGrid.transform.parent = grid;

                    grids2D[x, y] = newGrid;

                    GridManager gridManager = newGrid.GetComponent<GridManager>();
                    gridManager.xCoord = x;
                    gridManager.yCoord = y;

                    gridManagers2D[x, y] = gridManager;
                }
                else if (y == gridHeigth)
                {
                    newGems[x].localPosition = new Vector3(posX, posY, -1f);
                }
            }
        }

        // Shifts the whole grid up by 3.5% of the world height after the cells are placed relative
        // to the start position.
        grid.transform.position = new Vector3(0, worldSize.y * 0.035f, 0);
    }

    /// <summary>
    /// Fills every cell with a pooled gem at z = -1, in front of its cell. Outside Quest mode every
    /// gem is a random regular gem, and in Quest mode the layout code decides each one. A needed
    /// gem stone not placed by the layout goes into the top row, and the board is rerolled until at
    /// least one match exists.
    /// </summary>
    public void LoadNewBoard()
    {
        gemStoneOnBoard = false;

        for (int x = 0; x < gridWidth; x++)
        {
            for (int y = 0; y < gridHeigth; y++)
            {
                Vector3 position = grids2D[x, y].transform.position;
                position.z = -1;

                GameObject pooledGem;

                if (gridWidth == standardBoardGridWidth)
                {
                    pooledGem = ObjectPooler.instance.GetPooledObject_L();
                }
                else
                {
                    pooledGem = ObjectPooler.instance.GetPooledObject();
                }

                if (pooledGem != null)
                {
                    pooledGem.transform.parent = grids2D[x, y].transform;
                    pooledGem.transform.position = position;

                    pooledGem.SetActive(true);
                }

                // GetComponent is called even when the pool returned null, in which case it
                // throws.
                GemManager gemManager = pooledGem.GetComponent<GemManager>();
                gemManager.xCoord = x;
                gemManager.yCoord = y;

                if (GameController.instance.gameMode == GameMode.Quest)
                {

                    switch (questGems[x][y])
                    {
                        case 0:
                            gemManager.gemType = GemType.regular;
                            gemManager.SetGem(GemType.regular);
                            break;
                        case 1:
                            gemManager.gemType = GemType.regular;
                            gemManager.SetGemColor(1);
                            break;
                        case 2:
                            gemManager.gemType = GemType.regular;
                            gemManager.SetGemColor(2);
                            break;
                        case 3:
                            gemManager.gemType = GemType.regular;
                            gemManager.SetGemColor(3);
                            break;
                        case 4:
                            gemManager.gemType = GemType.regular;
                            gemManager.SetGemColor(4);
                            break;
                        case 5:
                            gemManager.gemType = GemType.regular;
                            gemManager.SetGemColor(5);
                            break;
                        case 6:
                            gemManager.gemType = GemType.regular;
                            gemManager.SetGemColor(6);
                            break;
                        case 7:
                            gemManager.gemType = GemType.gemStone;
                            gemManager.SetGem(GemType.gemStone);
                            gemStone = gemManager;
                            gemStoneOnBoard = true;
                            break;
                        case 8:
                            gemManager.gemType = GemType.stone;
                            gemManager.SetGem(GemType.stone);
                            break;
                    }
                }
                else
                {
                    gemManager.gemType = GemType.regular;
                    gemManager.SetGem(GemType.regular);
                }

                gemsOnBoard[x, y] = gemManager;
            }
        }

        // The gem stone overwrites a random top-row gem, so it has to be moved to the bottom by
        // clearing the gems beneath it.
        if (GameController.instance.gameMode == GameMode.Quest && collectGemStone && gemStoneOnBoard == false)
        {
            gemStoneColumn = UnityEngine.Random.Range(0, gridWidth - 1);

            gemsOnBoard[gemStoneColumn, gridHeigth - 1].gemType = GemType.gemStone;
            gemsOnBoard[gemStoneColumn, gridHeigth - 1].SetGem(GemType.gemStone);

            gemStone = gemsOnBoard[gemStoneColumn, gridHeigth - 1];
        }

        grid.transform.position = new Vector3(0, worldSize.y * 0.035f, 0);

        UpdateNeighborLists();

        // Rerolls until a group of minMatch exists. In Quest mode only cells with layout code 0
        // are rerolled, so fixed colours, stones and stones placed by the layout keep their place
        // between attempts.
        while (!ThereIsMatch())
        {
            for (int x = 0; x < gridWidth; x++)
            {
                for (int y = 0; y < gridHeigth; y++)
                {
                    GemManager gemManager = gemsOnBoard[x, y];

                    if (GameController.instance.gameMode == GameMode.Quest)
                    {

                        if (questGems[x][y] == 0)
                        {
                            gemManager.gemType = GemType.regular;
                            gemManager.SetGem(GemType.regular);
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        gemManager.gemType = GemType.regular;
                        gemManager.SetGem(GemType.regular);
                    }
                }
            }

            if (GameController.instance.gameMode == GameMode.Quest && collectGemStone && !gemStoneOnBoard)
            {
                gemStoneColumn = UnityEngine.Random.Range(0, gridWidth - 1);
                gemsOnBoard[gemStoneColumn, gridHeigth - 1].gemType = GemType.gemStone;
                gemsOnBoard[gemStoneColumn, gridHeigth - 1].SetGem(GemType.gemStone);

                gemStone = gemsOnBoard[gemStoneColumn, gridHeigth - 1];
            }

            UpdateNeighborLists();
        }
    }

    private void ShowQuestTargets()
    {
        popupAnimator.Play("QuestTargetsPopup_In");
    }

    /// <summary>
    /// Invoked three seconds after SetupBoard in Quest mode: hides the target popup, re-enables
    /// input, unpauses, and drops any tap made while the popup was showing.
    /// </summary>
    private void StartQuest()
    {
        popupAnimator.Play("QuestTargetsPopup_Out");
        TurnOnColliders();
        MenuController.instance.gameIsPaused = false;
        gemTapped = false;
        tappedGem = null;
    }

    /// <summary>
    /// Activates every child of the tutorial popup parent tagged Tutorial, pauses the game and
    /// plays the first tutorial page; StartArcadeTutorial does the same for children tagged
    /// ArcadeTutorial.
    /// </summary>
    private void StartTutorial()
    {
        Transform popupParent = GameObject.FindWithTag("TutorialPopups").transform;

        foreach (Transform child in popupParent)
        {
            if (child.CompareTag("Tutorial"))
            {
                child.gameObject.SetActive(true);
            }
        }

        MenuController.instance.gameIsPaused = true;
        MenuController.instance.currentPopup = "Tutorial";
        transparentLayer.SetActive(true);
        popupAnimator.Play("Tutorial1Popup_In");
    }

    private void StartArcadeTutorial()
    {
        Transform popupParent = GameObject.FindWithTag("TutorialPopups").transform;

        foreach (Transform child in popupParent)
        {
            if (child.CompareTag("ArcadeTutorial"))
            {
                child.gameObject.SetActive(true);
            }
        }

        MenuController.instance.gameIsPaused = true;
        MenuController.instance.currentPopup = "ArcadeTutorial";
        transparentLayer.SetActive(true);
        popupAnimator.Play("ArcadeTutorialPopup_In");
    }

    /// <summary>
    /// Runs only when no game is in progress. Order matters: variables and arrays first, then
    /// cells, then gems from the save or a new board, and gameInProgress is set only once the board
    /// is full so Update never sees empty arrays.
    /// </summary>
    public void SetupBoard()
    {
        if (!gameInProgress)
        {
            SetGameVariables();
            CreateGridCells();

            if (SaveLoadManager.LoadSavedGame())
            {
                LoadSavedGame();
            }
            else
            {
                LoadNewBoard();
            }

            SoundManager.instance.GetSoundSettingsForBoard();

            gameInProgress = true;

            // Tutorials start one second later with input off; the tutorial popups are then
            // responsible for re-enabling it.
            if (GameController.instance.tutorialCompleted == false && GameController.instance.gameMode == GameMode.Classic)
            {
                TurnOffColliders();
                Invoke("StartTutorial", 1f);
            }

            if (GameController.instance.tutorialArcadeCompleted == false && GameController.instance.gameMode == GameMode.Arcade)
            {
                TurnOffColliders();
                Invoke("StartArcadeTutorial", 1f);
            }

            if (GameController.instance.gameMode == GameMode.Quest)
            {
                Invoke("StartQuest", 3f);
            }

            if (GameController.instance.firstGame == false && showAds)
            {
                AdManager.instance.RequestBanner();
            }
        }
    }
    
    /// <summary>
    /// Hides the no-match message if it is showing, then starts the Shuffle coroutine.
    /// </summary>
    public void ShuffleBoard()
    {
        if (shuffleMessage.activeInHierarchy == true)
        {
            shuffleMessage.SetActive(false);
        }

        SoundManager.instance.PlayFX(shuffleSound);
        StartCoroutine("Shuffle");
    }

    /// <summary>
    /// Runs in two phases. First it sends every regular, non-star gem to cell (2, 2) and raises
    /// OnShuffle, waiting until no gem reports isMoving. Then it swaps random pairs of those gems
    /// until a match exists, writes their new coordinates and raises OnShuffle again after a 0.6 s
    /// pause. Star gems and special gems keep their cells throughout.
    /// </summary>
    IEnumerator Shuffle()
    {
        GemManager[,] tempGemsOnBoard = new GemManager[gridWidth, gridHeigth];

        for (int x = 0; x < gridWidth; x++)
        {
            for (int y = 0; y < gridHeigth; y++)
            {
                tempGemsOnBoard[x, y] = gemsOnBoard[x, y];

                if (gemsOnBoard[x, y].gemType == GemType.regular && (gemsOnBoard[x, y].gemColor != numberOfColors))
                {
                    gemsOnBoard[x, y].willBeMoved = true;
                    gemsOnBoard[x, y].isShuffling = true;

                    gemsOnBoard[x, y].previousXCoord = x;
                    gemsOnBoard[x, y].previousYCoord = y;

                    gemsOnBoard[x, y].xCoord = 2;
                    gemsOnBoard[x, y].yCoord = 2;
                }

                // Every cell is nulled for the shuffle, so BoardIsStable stays false and Update
                // takes no taps until the shuffled board is written back.
                gemsOnBoard[x, y] = null;
            }
        }

        if (OnShuffle != null)
        {
            OnShuffle();
        }

        bool boardIsMoving = true;

        while (boardIsMoving)
        {
            boardIsMoving = false;

            for (int x = 0; x < gridWidth; x++)
            {
                for (int y = 0; y < gridHeigth; y++)
                {
                    if (tempGemsOnBoard[x, y].isMoving)
                    {
                        boardIsMoving = true;
                    }
                }
            }

            yield return shortDelay;
        }

        bool thereIsMatch = false;

        while (!thereIsMatch)
        {
            int maxIndex = gridWidth * gridHeigth;
            bool shuffledEnough = false;

            GemManager tempGem = null;

            // Each successful swap has a 5% chance of ending the round, so a round averages about
            // 20 swaps. Draws that hit a non-regular or star gem are redrawn without counting.
            while (!shuffledEnough)
            {
                int firstIndex = UnityEngine.Random.Range(0, maxIndex);
                int secondIndex = UnityEngine.Random.Range(0, maxIndex);

                // Decodes a flat index as (index / gridHeigth, index % gridHeigth), which reaches
                // every cell exactly once. On a 5x5 board, index 13 is cell (2, 3) and index 24 is
                // cell (4, 4).
                if (tempGemsOnBoard[firstIndex / gridHeigth, firstIndex % gridHeigth].gemType == GemType.regular &&
                    tempGemsOnBoard[firstIndex / gridHeigth, firstIndex % gridHeigth].gemColor != numberOfColors &&
                    tempGemsOnBoard[secondIndex / gridHeigth, secondIndex % gridHeigth].gemType == GemType.regular &&
                    tempGemsOnBoard[secondIndex / gridHeigth, secondIndex % gridHeigth].gemColor != numberOfColors)
                {

                    tempGem = tempGemsOnBoard[firstIndex / gridHeigth, firstIndex % gridHeigth];
                    tempGemsOnBoard[firstIndex / gridHeigth, firstIndex % gridHeigth] = tempGemsOnBoard[secondIndex / gridHeigth, secondIndex % gridHeigth];
                    tempGemsOnBoard[secondIndex / gridHeigth, secondIndex % gridHeigth] = tempGem;

                    if (UnityEngine.Random.value < 0.05f)
                    {
                        shuffledEnough = true;
                    }
                }
            }

            for (int xCoord = 0; xCoord < gridWidth; xCoord++)
            {
                for (int yCoord = 0; yCoord < gridHeigth; yCoord++)
                {
                    gemsOnBoard[xCoord, yCoord] = tempGemsOnBoard[xCoord, yCoord];

                    // Only regular gems get moved; non-regular gems were never swapped, so they
                    // are written back to their original cells.
                    if (gemsOnBoard[xCoord, yCoord].gemType == GemType.regular)
                    {
                        gemsOnBoard[xCoord, yCoord].willBeMoved = true;
                        gemsOnBoard[xCoord, yCoord].isShuffling = true;

                        gemsOnBoard[xCoord, yCoord].previousXCoord = gemsOnBoard[xCoord, yCoord].xCoord;
                        gemsOnBoard[xCoord, yCoord].previousYCoord = gemsOnBoard[xCoord, yCoord].yCoord;

                        gemsOnBoard[xCoord, yCoord].xCoord = xCoord;
                        gemsOnBoard[xCoord, yCoord].yCoord = yCoord;
                    }
                }
            }

            UpdateNeighborLists();

            // If the shuffled board still has no match, the loop reshuffles the already shuffled
            // arrangement.
            thereIsMatch = ThereIsMatch();
        }

        yield return longDelay;

        if (OnShuffle != null)
        {
            OnShuffle();
        }
    }

    private void CheckBoard()
    {
        checkBoard = true;
    }

    /// <summary>
    /// The board is stable only when no match is being processed, no special gem is being removed,
    /// and every cell holds a gem that is not moving. Update does nothing on unstable frames.
    /// </summary>
    public bool BoardIsStable()
    {
        if (isMatched)
            return false;

        if (collectingSpecialGem)
            return false;

        for (int x = 0; x < gridWidth; x++)
        {
            for (int y = 0; y < gridHeigth; y++)
            {
                if (gemsOnBoard[x, y] == null)
                {
                    return false;
                }

                if (gemsOnBoard[x, y].isMoving)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Tries a flood fill from every cell and stops at the first group of at least minMatch. It
    /// leaves matchList holding the last group it tried, so it must not run between a tap's
    /// CheckMatch and the scoring that reads matchList.
    /// </summary>
    public bool ThereIsMatch()
    {
        for (int x = 0; x < gridWidth; x++)
        {
            for (int y = 0; y < gridHeigth; y++)
            {
                CheckMatch(gemsOnBoard[x, y]);

                if (matchList.Count >= minMatch)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Lowers the matching quest counters for one removed gem. Stones count toward the stone
    /// target. Regular colours 1 to 5 count toward blue, green, yellow, orange and red, and a
    /// colour equal to numberOfColors toward stars. Reaching 0 clears the collect flag, so later
    /// gems of that kind no longer count, and schedules the completion 0.5 s later.
    /// </summary>
    private void CheckForQuestTarget(GemManager g)
    {
        if (g.gemType == GemType.stone)
        {
            if (collectStone)
            {
                stonesToCollect--;

                questTargetText[stoneTargetIndex].text = stonesToCollect.ToString();
                collectedTargetIndex = stoneTargetIndex;
                AnimateTarget(stoneTargetIndex);

                if (stonesToCollect == 0)
                {
                    collectStone = false;
                    Invoke("CompleteStoneTarget", 0.5f);
                }
            }
        }

        if (g.gemType == GemType.regular)
        {
            if (collectBlueGem)
            {
                if (g.gemColor == 1)
                {
                    blueGemsToCollect--;

                    questTargetText[blueGemTargetIndex].text = blueGemsToCollect.ToString();
                    questTargetCollected = true;
                    collectedTargetIndex = blueGemTargetIndex;
                    // The gem is told which slot it belongs to and flagged, so its own code can
                    // handle the collection effect for that slot.
                    g.questTargetIndex = blueGemTargetIndex;
                    g.collectQuestItem = true;

                    if (blueGemsToCollect == 0)
                    {
                        collectBlueGem = false;
                        Invoke("CompleteQuestTarget", 0.5f);
                    }
                }
            }

            if (collectGreenGem)
            {
                if (g.gemColor == 2)
                {
                    greenGemsToCollect--;

                    questTargetText[greenGemTargetIndex].text = greenGemsToCollect.ToString();
                    questTargetCollected = true;
                    collectedTargetIndex = greenGemTargetIndex;
                    g.questTargetIndex = greenGemTargetIndex;
                    g.collectQuestItem = true;

                    if (greenGemsToCollect == 0)
                    {
                        collectGreenGem = false;
                        Invoke("CompleteQuestTarget", 0.5f);
                    }
                }
            }

            if (collectYellowGem)
            {
                if (g.gemColor == 3)
                {
                    yellowGemsToCollect--;

                    questTargetText[yellowGemTargetIndex].text = yellowGemsToCollect.ToString();
                    questTargetCollected = true;
                    collectedTargetIndex = yellowGemTargetIndex;
                    g.questTargetIndex = yellowGemTargetIndex;
                    g.collectQuestItem = true;

                    if (yellowGemsToCollect == 0)
                    {
                        collectYellowGem = false;
                        Invoke("CompleteQuestTarget", 0.5f);
                    }
                }
            }

            if (collectOrangeGem)
            {
                if (g.gemColor == 4)
                {
                    orangeGemsToCollect--;

                    questTargetText[orangeGemTargetIndex].text = orangeGemsToCollect.ToString();
                    questTargetCollected = true;
                    collectedTargetIndex = orangeGemTargetIndex;
                    g.questTargetIndex = orangeGemTargetIndex;
                    g.collectQuestItem = true;

                    if (orangeGemsToCollect == 0)
                    {
                        collectOrangeGem = false;
                        Invoke("CompleteQuestTarget", 0.5f);
                    }
                }
            }

            if (collectRedGem)
            {
                if (g.gemColor == 5)
                {
                    redGemsToCollect--;

                    questTargetText[redGemTargetIndex].text = redGemsToCollect.ToString();
                    questTargetCollected = true;
                    collectedTargetIndex = redGemTargetIndex;
                    g.questTargetIndex = redGemTargetIndex;
                    g.collectQuestItem = true;

                    if (redGemsToCollect == 0)
                    {
                        collectRedGem = false;
                        Invoke("CompleteQuestTarget", 0.5f);
                    }
                }
            }

            if (collectStarGem)
            {
                if (g.gemColor == numberOfColors)
                {
                    starGemsToCollect--;

                    questTargetText[starGemTargetIndex].text = starGemsToCollect.ToString();
                    questTargetCollected = true;
                    collectedTargetIndex = starGemTargetIndex;
                    g.questTargetIndex = starGemTargetIndex;
                    g.collectQuestItem = true;

                    if (starGemsToCollect == 0)
                    {
                        collectStarGem = false;
                        Invoke("CompleteQuestTarget", 0.5f);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each completion method clears the slot's number, shows its done icon, lowers the remaining
    /// target count and sets checkBoard so the next stable frame can detect that the quest is
    /// complete.
    /// </summary>
    private void CompleteStoneTarget()
    {
        SoundManager.instance.PlayExtraFX(targetCompletedSound);

        questTargetText[stoneTargetIndex].text = string.Empty;
        targetCompletedIcon[stoneTargetIndex].SetActive(true);
        numberOfTargetsToCollect--;
        checkBoard = true;
    }

    private void CompleteGemStoneTarget()
    {
        SoundManager.instance.PlayExtraFX(targetCompletedSound);

        questTargetText[gemStoneTargetIndex].text = string.Empty;
        targetCompletedIcon[gemStoneTargetIndex].SetActive(true);
        numberOfTargetsToCollect--;
        checkBoard = true;
    }

    private void CompleteQuestTarget()
    {
        SoundManager.instance.PlayExtraFX(targetCompletedSound);

        questTargetText[collectedTargetIndex].text = string.Empty;
        targetCompletedIcon[collectedTargetIndex].SetActive(true);
        numberOfTargetsToCollect--;
        checkBoard = true;
    }

    /// <summary>
    /// Builds a fresh match from g using g's own colour. UpdateNeighborLists must have run on the
    /// current board first, because the search follows the neighbour lists.
    /// </summary>
    public void CheckMatch(GemManager g)
    {
        matchList.Clear();
        stoneMatchList.Clear();

        ConstructMatchList(g.gemColor, g, ref matchList, ref stoneMatchList);
    }

    /// <summary>
    /// Recursive flood fill over the 4-neighbour lists. Special gems and gem stones stop it; gems
    /// already collected are skipped, so each gem is visited once. Stones are recorded but not
    /// expanded, so only stones touching the group are taken. Example: a red group of 3 with one
    /// stone beside it gives 3 gems in matchedList and 1 in matchedStonesList.
    /// </summary>
    void ConstructMatchList(int color, GemManager gem, ref List<GemManager> matchedList, ref List<GemManager> matchedStonesList)
    {
        if (gem == null || gem.gemType == GemType.coinPouch || gem.gemType == GemType.bomb || gem.gemType == GemType.gemStone)
        {
            return;
        }

        if (matchedList.Contains(gem) || matchedStonesList.Contains(gem))
        {
            return;
        }

        if ((gem.gemColor != color) && (gem.gemType != GemType.stone))
        {
            return;
        }

        if (gem.gemType == GemType.stone)
        {
            matchedStonesList.Add(gem);
        }
        else
        {
            matchedList.Add(gem);

            for (int i = 0; i < gem.neighbors.Count; i++)
            {
                GemManager g = gem.neighbors[i].GetComponent<GemManager>();
                ConstructMatchList(color, g, ref matchedList, ref matchedStonesList);
            }
        }
    }

    private void ResetMatchedGemsList()
    {
        for (int x = 0; x < gridWidth; x++)
        {
            matchedGems[x].Clear();
        }
    }

    private void ResetNonMatchedGemsList()
    {
        for (int x = 0; x < gridWidth; x++)
        {
            nonMatchedGems[x].Clear();
        }
    }

    /// <summary>
    /// Marks the gems to remove and splits every column into matched and non-matched lists, bottom
    /// to top. The tapped gem is kept when its colour is below numberOfColors and is flagged as
    /// transformed, with colour numberOfColors - 1 announcing a new star. A tapped star group is
    /// removed entirely, and its size becomes the number of stars collected.
    /// </summary>
    private void ProcessMatchList(GemManager g, List<GemManager> matchList)
    {
        ResetMatchedGemsList();
        ResetNonMatchedGemsList();

        // Touching stones are removed with the group and count toward any stone target.
        for (int i = 0; i < stoneMatchList.Count; i++)
        {
            stoneMatchList[i].isMatched = true;
            CheckForQuestTarget(stoneMatchList[i]);
        }

        for (int i = 0; i < matchList.Count; i++)
        {
            if (matchList[i] != g)
            {
                matchList[i].isMatched = true;
                // Each removed gem records the tapped gem it merges into.
                matchList[i].matchedGem = g;
            }

            CheckForQuestTarget(matchList[i]);
        }

        if (g.gemColor < numberOfColors)
        {
            g.isTransformed = true;

            if (g.gemColor == numberOfColors - 1)
            {
                newStarBorn = true;
            }
        }
        else if (g.gemColor == numberOfColors)
        {
            numberOfStarsCollected = matchList.Count;

            g.isMatched = true;
            g.matchedGem = g;
        }

        // The split scans the whole board, so any gem already flagged isMatched, including stones,
        // lands in matchedGems.
        for (int x = 0; x < gridWidth; x++)
        {
            for (int y = 0; y < gridHeigth; y++)
            {
                if (gemsOnBoard[x, y].isMatched)
                {
                    matchedGems[x].Add(gemsOnBoard[x, y]);
                }
                else
                {
                    nonMatchedGems[x].Add(gemsOnBoard[x, y]);
                }
            }
        }
    }

    /// <summary>
    /// Spends one move per match. With no moves left it only sets checkBoard so Update can reach
    /// the out-of-moves branch.
    /// </summary>
    private void UpdateMoveCount()
    {
        if (moveCount > 0)
        {
            moveCount -= 1;
            moveCountText.text = moveCount.ToString();
        }
        else
        {
            checkBoard = true;
        }
    }

    /// <summary>
    /// Adds collected stars, refreshes the counter and checks achievements. The reset to 0 comes
    /// after the achievement check because that check reads numberOfStarsCollected.
    /// </summary>
    public void UpdateStarCount(int numStarsCollected)
    {
        if (numStarsCollected > 0)
        {
            starCount += numStarsCollected;

            UIAnimator.Play("StarCounterUpdate");

            starCountText.text = starCount.ToString();

            CheckStarCountAchievements();

            numberOfStarsCollected = 0;
        }
    }

    /// <summary>
    /// The first three checks reward a single large star match (5, 10 or 15 stars at once). Outside
    /// Quest mode the running star total is then checked from the highest tier down, and at most
    /// one tier is unlocked per call.
    /// </summary>
    private void CheckStarCountAchievements()
    {
        if (!achievementCollect5StarsUnlocked && numberOfStarsCollected >= 5)
        {
            achievementCollect5StarsUnlocked = true;
            GameServicesManager.instance.UnlockAchievement("ACHIEVEMENT_ID_COLLECT_5_STARS");
        }

        if (!achievementCollect10StarsUnlocked && numberOfStarsCollected >= 10)
        {
            achievementCollect10StarsUnlocked = true;
            GameServicesManager.instance.UnlockAchievement("ACHIEVEMENT_ID_COLLECT_10_STARS");
        }

        if (!achievementCollect15StarsUnlocked && numberOfStarsCollected >= 15)
        {
            achievementCollect15StarsUnlocked = true;
            GameServicesManager.instance.UnlockAchievement("ACHIEVEMENT_ID_COLLECT_15_STARS");
        }

        if (GameController.instance.gameMode != GameMode.Quest)
        {
            if (!achievementt1000StarsUnlocked && starCount >= 1000)
            {
                GameServicesManager.instance.UnlockAchievement("ACHIEVEMENT_ID_1000_STARS");
            }
            else if (!achievementt500StarsUnlocked && starCount >= 500)
            {
                GameServicesManager.instance.UnlockAchievement("ACHIEVEMENT_ID_500_STARS");
            }
            else if (!achievementt250StarsUnlocked && starCount >= 250)
            {
                GameServicesManager.instance.UnlockAchievement("ACHIEVEMENT_ID_250_STARS");
            }
            else if (!achievementt100StarsUnlocked && starCount >= 100)
            {
                GameServicesManager.instance.UnlockAchievement("ACHIEVEMENT_ID_100_STARS");
            }
            else if (!achievementt50StarsUnlocked && starCount >= 50)
            {
                GameServicesManager.instance.UnlockAchievement("ACHIEVEMENT_ID_50_STARS");
            }
            else if (!achievementt25StarsUnlocked && starCount >= 25)
            {
                GameServicesManager.instance.UnlockAchievement("ACHIEVEMENT_ID_25_STARS");
            }
            else if (!achievementt10StarsUnlocked && starCount >= 10)
            {
                GameServicesManager.instance.UnlockAchievement("ACHIEVEMENT_ID_10_STARS");
            }
        }
    }

    /// <summary>
    /// Score grows with the square of the group size times the tapped colour: floor(count² × colour
    /// × 0.25). For example 4 gems of colour 3 give floor(16 × 3 × 0.25) = 12, and 3 gems of colour
    /// 1 give floor(2.25) = 2. It reads matchList and tappedGem, so both must still hold this
    /// match.
    /// </summary>
    private void UpdateScore()
    {
        score += (int)Mathf.Floor(Mathf.Pow(matchList.Count, 2) * tappedGem.gemColor * 0.25f);

        if (GameController.instance.gameMode == GameMode.Quest)
        {
            UpdateProgressBar();

            if (collectScore)
            {
                // The score target shows progress as score/goal and is completed here directly,
                // not through a delayed Invoke.
                if (score < scoreToCollect)
                {
                    questTargetText[scoreTargetIndex].text = score.ToString() + "/" + scoreToCollect.ToString();
                }
                else
                {
                    SoundManager.instance.PlayExtraFX(targetCompletedSound);

                    collectScore = false;

                    questTargetText[scoreTargetIndex].text = string.Empty;
                    targetCompletedIcon[scoreTargetIndex].SetActive(true);
                    numberOfTargetsToCollect--;
                }
            }
        }
        else
        {
            scoreText.text = score.ToString();
        }
    }

    /// <summary>
    /// Scales the bar to score / questTopScore, capped at 1, and lights stars at 30%, 60% and 90%
    /// of the top score with integer division. For a top score of 1000 the thresholds are 300, 600
    /// and 900; for 1005 the first is 301.
    /// </summary>
    private void UpdateProgressBar()
    {
        questProgressBarScale = (float)score / questTopScore;

        if (questProgressBarScale > 1f)
        {
            questProgressBarScale = 1;
        }

        questProgressBar.transform.localScale = new Vector3(questProgressBarScale, 1, 1);

        if (questStars[0].activeInHierarchy == false && score >= questTopScore * 3 / 10)
        {
            questStars[0].SetActive(true);
            questStarCount = 1;
        }

        if (questStars[1].activeInHierarchy == false && score >= questTopScore * 6 / 10)
        {
            questStars[1].SetActive(true);
            questStarCount = 2;
        }

        if (questStars[2].activeInHierarchy == false && score >= questTopScore * 9 / 10)
        {
            questStars[2].SetActive(true);
            questStarCount = 3;
        }
    }

    /// <summary>
    /// Plays the star-creation or collect sounds for this match, then hands off to the ExplodeGems
    /// coroutine.
    /// </summary>
    private void ExplodeMatches()
    {
        if (newStarBorn)
        {
            newStarBorn = false;
            SoundManager.instance.PlaySound(starCreationSound);
        }

        if (GameController.instance.gameMode != GameMode.Quest)
        {
            if (numberOfStarsCollected > 0)
            {
                SoundManager.instance.PlayFX(starCollectSound);
                SoundManager.instance.PlaySecondaryFX(starCollectSwooshSound);
            }
        }
        else
        {
            if (questTargetCollected)
            {
                questTargetCollected = false;
                SoundManager.instance.PlayFX(questItemCollectSound[collectedTargetIndex]);
                SoundManager.instance.PlaySecondaryFX(starCollectSwooshSound);
            }
        }

        StartCoroutine("ExplodeGems");
    }

    /// <summary>
    /// For a star match outside Quest mode, each gem explodes 0.1 s apart. Stars, score and moves
    /// are then updated, OnMatchStart is raised, and the board update runs 0.3 s later.
    /// </summary>
    IEnumerator ExplodeGems()
    {
        if (GameController.instance.gameMode != GameMode.Quest)
        {
            if (numberOfStarsCollected > 0)
            {
                for (int i = 0; i < matchList.Count; i++)
                {
                    matchList[i].Explode();
                    yield return shortDelay;
                }
            }
        }

        UpdateStarCount(numberOfStarsCollected);
        UpdateScore();

        if (GameController.instance.gameMode == GameMode.Quest)
        {
            UpdateMoveCount();
        }

        if (OnMatchStart != null)
        {
            OnMatchStart();
        }

        Invoke("UpdateBoardAfterMatch", 0.3f);
    }

    /// <summary>
    /// Order matters: surviving gems get their new rows first, then the board array is rebuilt,
    /// leaving the top cells null, and finally CreateNewGems fills those cells.
    /// </summary>
    void UpdateBoardAfterMatch()
    {
        MoveGemsToNewPositions();
        UpdateGemsOnBoard();
        StartCoroutine(CreateNewGems());
    }

    /// <summary>
    /// Compacts each column: the gem at list index y moves to row y. For example, in a column where
    /// rows 1 and 3 matched, the gems from rows 0, 2 and 4 become rows 0, 1 and 2.
    /// </summary>
    private void MoveGemsToNewPositions()
    {
        for (int x = 0; x < gridWidth; x++)
        {
            for (int y = 0; y < nonMatchedGems[x].Count; y++)
            {
                if (nonMatchedGems[x][y].yCoord != y)
                {
                    nonMatchedGems[x][y].willBeMoved = true;

                    nonMatchedGems[x][y].previousYCoord = nonMatchedGems[x][y].yCoord;

                    nonMatchedGems[x][y].yCoord = y;
                }
            }
        }

        if (OnMatchEnd != null)
        {
            OnMatchEnd();
        }
    }

    /// <summary>
    /// After clearing the array, only the compacted survivors are written back. The vacated top
    /// cells stay null so BoardIsStable reports false until they are refilled.
    /// </summary>
    private void UpdateGemsOnBoard()
    {
        for (int x = 0; x < gridWidth; x++)
        {
            for (int y = 0; y < gridHeigth; y++)
            {
                gemsOnBoard[x, y] = null;
            }
        }

        for (int x = 0; x < gridWidth; x++)
        {
            for (int y = 0; y < nonMatchedGems[x].Count; y++)
            {
                gemsOnBoard[x, y] = nonMatchedGems[x][y];
            }
        }
    }

    /// <summary>
    /// Rebuilds each gem's left, right, down and up neighbours from gemsOnBoard; the flood fill
    /// relies on these lists. Every cell must hold a gem when this runs, since each cell's list is
    /// cleared without a null check.
    /// </summary>
    private void UpdateNeighborLists()
    {
        for (int x = 0; x < gridWidth; x++)
        {
            for (int y = 0; y < gridHeigth; y++)
            {
                gemsOnBoard[x, y].neighbors.Clear();

                if (x - 1 >= 0 && gemsOnBoard[x - 1, y] != null)
                {
                    gemsOnBoard[x, y].AddNeighbor(gemsOnBoard[x - 1, y].gameObject);
                }

                if (x + 1 < gridWidth && gemsOnBoard[x + 1, y] != null)
                {
                    gemsOnBoard[x, y].AddNeighbor(gemsOnBoard[x + 1, y].gameObject);
                }

                if (y - 1 >= 0 && gemsOnBoard[x, y - 1] != null)
                {
                    gemsOnBoard[x, y].AddNeighbor(gemsOnBoard[x, y - 1].gameObject);
                }

                if (y + 1 < gridHeigth && gemsOnBoard[x, y + 1] != null)
                {
                    gemsOnBoard[x, y].AddNeighbor(gemsOnBoard[x, y + 1].gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Reuses the matched gems as new gems in the top cells of their columns, one every 0.1 s. At
    /// most one special gem exists at a time: none is rolled while a gem stone is due or a bomb or
    /// coin pouch is on the board. The chosen special appears in the top cell of a column that is
    /// being refilled.
    /// </summary>
    private IEnumerator CreateNewGems()
    {
        yield return shortDelay;

        isMatched = false;
        generateSpecialGem = false;

        // A special gem is only rolled when no gem stone is due and no bomb or coin pouch is
        // already on the board.
        if (!generateGemStone && !thereIsBomb && !thereIsCoinPouch)
        {
            generateSpecialGem = GenerateSpecialGem(randomnessRate);
        }

        if (generateGemStone)
        {
            gemStoneColumn = DetermineSpecialGemColumn();
        }
        else if (generateSpecialGem)
        {
            int randomNo = UnityEngine.Random.Range(0, 10);

            // Bomb and coin pouch are equally likely: 0 to 4 gives a bomb and 5 to 9 a coin pouch.
            if (randomNo < 5)
            {
                thereIsBomb = true;
            }
            else
            {
                thereIsCoinPouch = true;
            }

            specialGemColumn = DetermineSpecialGemColumn();
        }

        for (int x = 0; x < gridWidth; x++)
        {
            for (int i = 0; i < matchedGems[x].Count; i++)
            {
                // Matched gems fill the top rows: with height 5 and 2 matched gems, they take rows
                // 3 and 4, and previousYCoord is set to the spawn row above the board.
                int y = gridHeigth - matchedGems[x].Count + i;

                gemsOnBoard[x, y] = matchedGems[x][i];

                gemsOnBoard[x, y].willBeMoved = true;

                gemsOnBoard[x, y].previousYCoord = gridHeigth;

                gemsOnBoard[x, y].yCoord = y;

                gemsOnBoard[x, y].gameObject.transform.parent = newGems[x];
                gemsOnBoard[x, y].gameObject.transform.localPosition = Vector3.zero;

                if (generateGemStone && x == gemStoneColumn && y == gridHeigth - 1)
                {
                    generateGemStone = false;
                    gemsOnBoard[x, y].SetGem(GemType.gemStone);
                    gemStone = gemsOnBoard[x, y];
                }
                else if (generateSpecialGem && x == specialGemColumn && y == gridHeigth - 1)
                {
                    if (thereIsBomb)
                    {
                        gemsOnBoard[x, y].SetGem(GemType.bomb);
                    }
                    else if (thereIsCoinPouch)
                    {
                        gemsOnBoard[x, y].SetGem(GemType.coinPouch);
                    }

                    specialGem = gemsOnBoard[x, y];
                }
                else
                {
                    gemsOnBoard[x, y].SetGem(GemType.regular);
                }

                gemsOnBoard[x, y].gameObject.SetActive(true);

                if (OnCreateNewGems != null)
                {
                    OnCreateNewGems();
                }

                yield return shortDelay;
            }
        }
    }

    /// <summary>
    /// Returns true with probability rate / 10, since Random.Range(0, 10) yields 0 to 9; rate 0
    /// never and 10 always succeeds.
    /// </summary>
    public bool GenerateSpecialGem(int rate)
    {
        int randomNo = UnityEngine.Random.Range(0, 10);

        if (randomNo < rate)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Chooses at random among the columns that lost a gem in this match, because only those get a
    /// new top cell. After a match at least one column qualifies.
    /// </summary>
    public int DetermineSpecialGemColumn()
    {
        List<int> availableColumns = new List<int>();

        for (int x = 0; x < gridWidth; x++)
        {
            if (matchedGems[x].Count > 0)
            {
                availableColumns.Add(x);
            }
        }

        int random = UnityEngine.Random.Range(0, availableColumns.Count);
        return availableColumns[random];
    }

    /// <summary>
    /// Turns the up to eight bounds-checked cells around (x, y) into stones; a corner bomb at (0,
    /// 0) affects only three cells.
    /// </summary>
    private void TransformSurroundingGemsToStone(int x, int y)
    {
        if (x - 1 >= 0 && y - 1 >= 0)
            gemsOnBoard[x - 1, y - 1].SetGem(GemType.stone);
        if (x - 1 >= 0)
            gemsOnBoard[x - 1, y].SetGem(GemType.stone);
        if (x - 1 >= 0 && y + 1 <= gridHeigth - 1)
            gemsOnBoard[x - 1, y + 1].SetGem(GemType.stone);
        if (y - 1 >= 0)
            gemsOnBoard[x, y - 1].SetGem(GemType.stone);
        if (y + 1 <= gridHeigth - 1)
            gemsOnBoard[x, y + 1].SetGem(GemType.stone);
        if (x + 1 <= gridWidth - 1 && y - 1 >= 0)
            gemsOnBoard[x + 1, y - 1].SetGem(GemType.stone);
        if (x + 1 <= gridWidth - 1)
            gemsOnBoard[x + 1, y].SetGem(GemType.stone);
        if (x + 1 <= gridWidth - 1 && y + 1 <= gridHeigth - 1)
            gemsOnBoard[x + 1, y + 1].SetGem(GemType.stone);
    }

    /// <summary>
    /// Removes a single gem outside the match flow: updates its quest and special-gem bookkeeping,
    /// drops every gem above it by one row, and reuses the gem as a new regular gem in the top
    /// cell. For example, removing row 1 in a 5-high column moves rows 2 to 4 down to rows 1 to 3
    /// and refills row 4.
    /// </summary>
    public void CollectGem(GemManager gem)
    {
        checkBoard = true;

        CheckForQuestTarget(gem);

        if (gem.gemType == GemType.bomb)
        {
            thereIsBomb = false;

            if (deactivateBomb)
            {
                deactivateBomb = false;

                gridManagers2D[gem.xCoord, gem.yCoord].itemDisappearFX.Play();
                gridManagers2D[gem.xCoord, gem.yCoord].PlayItemDisappearSound();
            }
        }
        else if (gem.gemType == GemType.coinPouch)
        {
            thereIsCoinPouch = false;
        }
        else if (gem.gemType == GemType.gemStone)
        {
            gemStonesToCollect--;

            questTargetText[gemStoneTargetIndex].text = gemStonesToCollect.ToString();
            collectedTargetIndex = gemStoneTargetIndex;
            SoundManager.instance.PlayFX(starCollectSound);
            SoundManager.instance.PlaySecondaryFX(starCollectSwooshSound);
            gem.questTargetIndex = gemStoneTargetIndex;
            gem.collectQuestItem = true;

            // The last gem stone clears checkBoard so that CompleteGemStoneTarget, 0.5 s later, is
            // what triggers the next board check. If more remain, generateGemStone makes the next
            // refill spawn another.
            if (gemStonesToCollect == 0)
            {
                checkBoard = false;
                collectGemStone = false;
                generateGemStone = false;
                Invoke("CompleteGemStoneTarget", 0.5f);
            }
            else
            {
                generateGemStone = true;
            }
        }

        gem.isMatched = true;
        gem.matchedGem = null;
        gem.Explode();

        if (gem.yCoord != gridHeigth - 1)
        {
            for (int y = gem.yCoord + 1; y < gridHeigth; y++)
            {
                gemsOnBoard[gem.xCoord, y].willBeMoved = true;

                gemsOnBoard[gem.xCoord, y].previousYCoord = gemsOnBoard[gem.xCoord, y].yCoord;

                gemsOnBoard[gem.xCoord, y].yCoord = y - 1;

                gemsOnBoard[gem.xCoord, y].Move();
            }

            for (int y = gem.yCoord; y < gridHeigth - 1; y++)
            {
                gemsOnBoard[gem.xCoord, y] = gemsOnBoard[gem.xCoord, y + 1];
            }
        }

        // The removed gem is recycled right away as a new regular gem in the top cell, so the
        // board never holds a null cell here.
        gemsOnBoard[gem.xCoord, gridHeigth - 1] = gem;

        gem.willBeMoved = true;
        gem.previousYCoord = gem.yCoord;
        gem.yCoord = gridHeigth - 1;
        gem.gameObject.transform.parent = newGems[gem.xCoord];
        gem.gameObject.transform.localPosition = Vector3.zero;
        gem.SetGem(GemType.regular);
        gem.gameObject.SetActive(true);
        gem.Move();
    }

    /// <summary>
    /// Plays the expiry effect (a bomb detonates and turns its surroundings to stone, a coin pouch
    /// just disappears), then waits 0.6 s with collectingSpecialGem set so the board stays
    /// unstable, and finally removes the gem through CollectGem.
    /// </summary>
    IEnumerator ExpireSpecialGem()
    {
        if (specialGem.gemType == GemType.bomb)
        {
            gridManagers2D[specialGem.xCoord, specialGem.yCoord].DetonateBomb();
            TransformSurroundingGemsToStone(specialGem.xCoord, specialGem.yCoord);
        }
        else if (specialGem.gemType == GemType.coinPouch)
        {
            gridManagers2D[specialGem.xCoord, specialGem.yCoord].itemDisappearFX.Play();
            gridManagers2D[specialGem.xCoord, specialGem.yCoord].PlayItemDisappearSound();
        }

        specialGem.Disappear();

        collectingSpecialGem = true;

        yield return longDelay;

        CollectGem(specialGem);

        collectingSpecialGem = false;

        specialGem = null;
    }

    /// <summary>
    /// Pays for the hammer, saves at once and doubles the next price: 250, then 500, then 1000.
    /// </summary>
    public void UpdateCoinCount()
    {
        totalCoinCount -= hammerPrice;
        SaveLoadManager.SetPlayerInfo();
        SaveLoadManager.SaveGame();
        UpdateCoinCountText();
        
        hammerPrice *= 2;
        UpdateHammerPriceText();
    }

    public void UpdateCoinCountText()
    {
        totalCoinCountText.text = totalCoinCount.ToString();
    }

    public void UpdateHammerPriceText()
    {
        hammerPriceText.text = hammerPrice.ToString();
    }

    public void UpdateMoveCountText()
    {
        moveCountText.text = moveCount.ToString();
    }

    /// <summary>
    /// Coins earned are 4% of the score, rounded down: a score of 1234 gives 49.
    /// </summary>
    public void CalculateCoins()
    {
        currentCoinCount = (int)Mathf.Floor(score * 0.04f);
        totalCoinCount += currentCoinCount;
    }

    /// <summary>
    /// Classic and Arcade keep separate records and post new highs to their own leaderboards. A
    /// quest score counts only if the quest was completed, and it is stored per quest.
    /// </summary>
    public void CheckMaximumScore()
    {
        if (GameController.instance.gameMode == GameMode.Classic)
        {
            if (score > maximumScore)
            {
                maximumScore = score;

                highScoreAchieved = true;
                GameServicesManager.instance.PostScoreToLeaderBoard(score);
            }
        }
        else if (GameController.instance.gameMode == GameMode.Arcade)
        {
            if (score > maximumArcadeScore)
            {
                maximumArcadeScore = score;

                highScoreAchieved = true;
                GameServicesManager.instance.PostScoreToArcadeLeaderBoard(score);
            }
        }
        if (GameController.instance.gameMode == GameMode.Quest)
        {
            if (questCompleted && score > maximumQuestScore)
            {
                maximumQuestScores[currentQuest - 1] = score;

                highScoreAchieved = true;
            }
        }
    }

    public void CheckMaximumStarCount()
    {
        if (GameController.instance.gameMode == GameMode.Classic)
        {
            if (starCount > maximumStarCount)
            {
                maximumStarCount = starCount;

                highStarCountAchieved = true;
                GameServicesManager.instance.PostStarCountToLeaderBoard(starCount);
            }
        }
        else if (GameController.instance.gameMode == GameMode.Arcade)
        {
            if (starCount > maximumArcadeStarCount)
            {
                maximumArcadeStarCount = starCount;

                highStarCountAchieved = true;
                GameServicesManager.instance.PostStarCountToArcadeLeaderBoard(starCount);
            }
        }
    }

    /// <summary>
    /// Plays the completion effect, then turns each unused move into
    /// questRemaningMoveScoreIncrement points with a particle that travels from the move counter to
    /// the progress bar in 0.1 s. With an increment of 40 and 5 moves left, that adds 200 points
    /// and can light more stars before EndGame runs.
    /// </summary>
    private IEnumerator QuestCompleted()
    {
        WaitForSeconds delay = new WaitForSeconds(2.0f);

        yield return longDelay;

        SoundManager.instance.PlayFX(questCompletedFXSound);
        questCompletedFX.SetActive(true);

        yield return delay;

        if (moveCount > 0)
        {
            Vector3 startingPos = moveCounter.transform.position;
            Vector3 endPos = progressBarPosition.position;

            while (moveCount > 0)
            {
                yield return shortDelay;

                moveCount -= 1;
                moveCountText.text = moveCount.ToString();

                SoundManager.instance.PlaySecondaryFX(scoreIncrementSound);

                GameObject particleObj = Instantiate(progressBarIncrementFX);
                particleObj.transform.parent = moveCounter.transform;
                particleObj.transform.localPosition = new Vector3(0, 0, -0.2f);

                float timeStartedLerping = Time.time;

                while (Time.time - timeStartedLerping < 0.1f)
                {
                    particleObj.transform.position = Vector3.Lerp(startingPos, endPos, (Time.time - timeStartedLerping) / 0.1f);
                    yield return null;
                }

                particleObj.transform.position = endPos;

                yield return null;

                score += questRemaningMoveScoreIncrement;
                UpdateProgressBar();

                yield return null;

                UIAnimator.Play("ProgressBarAnimation");

                yield return shortDelay;
            }
        }

        yield return longDelay;

        questCompleted = true;
        EndGame();
    }

    /// <summary>
    /// Outside Quest mode it first offers a rewarded shuffle if one has not been used and an ad is
    /// ready; otherwise it tallies coins and records and shows game over. In Quest mode it shows
    /// the buy-moves popup or the completed result. Player info is saved, gameplay stopped and
    /// input disabled in every case.
    /// </summary>
    public void EndGame()
    {
        SoundManager.instance.TriggerSoundFXOffEvent();
        transparentLayer.SetActive(true);

        if (GameController.instance.gameMode != GameMode.Quest)
        {
            SoundManager.instance.PlayMatchSound(gameOverSound);

            if (!usedShuffle && AdManager.instance.RewardedAdIsReady())
            {
                popupAnimator.Play("ShufflePopup_In");
                popupShuffle.SetActive(true);

                MenuController.instance.currentPopup = "Shuffle";
            }
            else
            {
                CalculateCoins();
                CheckMaximumStarCount();
                CheckMaximumScore();

                SaveLoadManager.ClearGameData();
                OpenPopup_GameOver();
            }
        }
        else
        {
            if (offerExtraMoves)
            {
                SoundManager.instance.PlayMatchSound(gameOverSound);

                extraMovePriceText.text = extraMovePrice.ToString();

                popupAnimator.Play("GetMovesPopup_In");
                popupGetMoves.SetActive(true);

                MenuController.instance.currentPopup = "GetMoves";
            }
            else if (questCompleted)
            {
                CalculateCoins();

                SoundManager.instance.PlayMatchSound(questCompletedSound);

                // The next quest unlocks only when the highest unlocked quest is the one just
                // completed.
                if (currentQuest == questLevel)
                {
                    questLevel += 1;
                }

                // A replay keeps the quest's best star count.
                if (questStarCount > questStarCounts[currentQuest - 1])
                {
                    questStarCounts[currentQuest - 1] = questStarCount;
                }

                SaveLoadManager.ClearGameData();
                OpenPopup_QuestCompleted();
            }
        }

        SaveLoadManager.SetPlayerInfo();

        gameInProgress = false;
        TurnOffColliders();
    }

    private void OpenPopup_GameOver()
    {
        AdManager.instance.DestroyBanner();
        popupAnimator.Play("GameOverPopup_In");
        popup_GameOver.SetActive(true);
        MenuController.instance.currentPopup = "GameOver";
    }

    private void OpenPopup_QuestCompleted()
    {
        AdManager.instance.DestroyBanner();
        popup_QuestCompleted.SetActive(true);
        popupAnimator.Play("QuestCompletedPopup_In");
        MenuController.instance.currentPopup = "QuestCompleted";
    }

    /// <summary>
    /// Adds the round's coins a second time, saves, hides the double-coins button, re-centres the
    /// amount and animates the count.
    /// </summary>
    public void DoubleCoins()
    {
        totalCoinCount += currentCoinCount;
        SaveLoadManager.SetPlayerInfo();

        if (GameController.instance.gameMode != GameMode.Quest)
        {
            doubleCoinButton.SetActive(false);
            coinAmountContainer.transform.localPosition = new Vector3(0.6f, 0, 0);
        }
        else
        {
            doubleCoinButton_Quest.SetActive(false);
            coinAmountContainer_Quest.transform.localPosition = new Vector3(0.6f, 0, 0);
        }

        StartCoroutine("IncreaseCoins");
    }

    /// <summary>
    /// Counts the shown amount from the earned coins up to double, inclusive: one step per frame
    /// outside Quest mode and one per 0.1 s in Quest mode. The loop sound stops when it finishes.
    /// </summary>
    private IEnumerator IncreaseCoins()
    {
        SoundManager.instance.PlayLoopSound(coinCountSound);

        if (GameController.instance.gameMode != GameMode.Quest)
        {
            int coinCount = currentCoinCount;

            while (coinCount <= (2 * currentCoinCount))
            {
                coinAmountText.text = coinCount.ToString();
                yield return null;
                coinCount += 1;
            }
        }
        else
        {
            int coinCount = currentCoinCount;

            while (coinCount <= (2 * currentCoinCount))
            {
                coinAmountText_Quest.text = coinCount.ToString();
                yield return shortDelay;
                coinCount += 1;
            }
        }

        SoundManager.instance.StopLoopSound();
    }

    /// <summary>
    /// Saves player info and the game every time the app is paused; ads are removed only during a
    /// game after the first.
    /// </summary>
    void OnApplicationPause(bool pauseState)
    {
        paused = pauseState;

        if (paused)
        {
            if (GameController.instance.firstGame == false && gameInProgress == true)
            {
                if (showAds)
                {
                    AdManager.instance.RemoveAds();
                }
            }

            SaveLoadManager.SetPlayerInfo();
            SaveLoadManager.SaveGame();
        }

    }

    void OnApplicationQuit()
    {
        if (gameInProgress)
        {
            AdManager.instance.RemoveAds();
            SaveLoadManager.SetPlayerInfo();
            SaveLoadManager.SaveGame();
        }
    }

    /// <summary>
    /// The colliders in collidersToTurnoff are enabled or disabled together; they are turned off
    /// while popups, tutorials and end-of-game sequences run.
    /// </summary>
    public void TurnOnColliders()
    {
        for (int i = 0; i < collidersToTurnoff.Length; i++)
        {
            collidersToTurnoff[i].enabled = true;
        }
    }

    public void TurnOffColliders()
    {
        for (int i = 0; i < collidersToTurnoff.Length; i++)
        {
            collidersToTurnoff[i].enabled = false;
        }
    }

    public void LoadSavedGame()
    {
        LoadSavedGems();
        LoadUIElements();
    }

    /// <summary>
    /// Rebuilds the board from the saved gem list only when it holds exactly one entry per cell;
    /// otherwise nothing is placed and a message is logged. Each pooled gem goes to its saved cell
    /// and is restored by type, and the special-gem state is restored from the saved gems.
    /// </summary>
    public void LoadSavedGems()
    {
        if (savedGems != null)
        {
            if (savedGems.Count == gridWidth * gridHeigth)
            {
                for (int i = 0; i < savedGems.Count; i++)
                {
                    Gem gem = savedGems[i];

                    GameObject pooledGem;

                    if (gridWidth == standardBoardGridWidth)
                    {
                        pooledGem = ObjectPooler.instance.GetPooledObject_L();
                    }
                    else
                    {
                        pooledGem = ObjectPooler.instance.GetPooledObject();
                    }

                    GemManager gemManager = pooledGem.GetComponent<GemManager>();

                    gemManager.xCoord = gem.xCoord;
                    gemManager.yCoord = gem.yCoord;

                    pooledGem.transform.parent = grids2D[gem.xCoord, gem.yCoord].transform;

                    Vector3 position = grids2D[gem.xCoord, gem.yCoord].transform.position;
                    position.z = -1;

                    pooledGem.transform.position = position;

                    gemsOnBoard[gemManager.xCoord, gemManager.yCoord] = gemManager;

                    pooledGem.SetActive(true);

                    gemManager.gemType = gem.gemType;
                    gemManager.gemColor = gem.gemColor;

                    if (gemManager.gemType == GemType.regular)
                    {
                        gemManager.SetGemColor(gemManager.gemColor);
                    }
                    else if (gemManager.gemType == GemType.stone)
                    {
                        gemManager.regularGem.SetActive(false);
                        gemManager.stone.SetActive(true);
                    }
                    else if (gemManager.gemType == GemType.bomb)
                    {
                        gemManager.regularGem.SetActive(false);
                        gemManager.bomb.SetActive(true);
                        // Bomb and coin pouch counters are restored one higher than saved before
                        // their display is refreshed.
                        gemManager.bombCounter = gem.bombCounter + 1;
                        gemManager.UpdateBombCounter();

                        thereIsBomb = true;

                        specialGem = gemManager;
                    }
                    else if (gemManager.gemType == GemType.coinPouch)
                    {
                        gemManager.regularGem.SetActive(false);
                        gemManager.coinPouch.SetActive(true);
                        gemManager.coinPouchCounter = gem.coinPouchCounter + 1;
                        gemManager.UpdateCoinPouchCounter();

                        thereIsCoinPouch = true;

                        specialGem = gemManager;
                    }
                    else if (gemManager.gemType == GemType.gemStone)
                    {
                        gemManager.regularGem.SetActive(false);
                        gemManager.gemStone.SetActive(true);
                        gemStone = gemManager;
                    }
                }

                grid.transform.position = new Vector3(0, worldSize.y * 0.035f, 0);

                // Neighbour lists are rebuilt only on a full restore, since the flood fill depends
                // on them.
                UpdateNeighborLists();
            }
            else
            {
                Debug.Log("Gems were not saved properly!!");
            }
        }
        else
        {
            Debug.Log("Gems were not saved properly!!");
        }
    }

    /// <summary>
    /// Refreshes the score, star and hammer texts from the restored values. Arcade shows its own
    /// records and every other mode shows the Classic ones.
    /// </summary>
    public void LoadUIElements()
    {
        scoreText.text = score.ToString();
        starCountText.text = starCount.ToString();
        hammerPriceText.text = hammerPrice.ToString();

        if (GameController.instance.gameMode == GameMode.Arcade)
        {
            maximumScoreText.text = maximumArcadeScore.ToString();
            maximumStarCountText.text = maximumArcadeStarCount.ToString();
        }
        else
        {
            maximumScoreText.text = maximumScore.ToString();
            maximumStarCountText.text = maximumStarCount.ToString();
        }
    }

    /// <summary>
    /// Each coin pack adds a fixed amount (5000, 12500 or 35000), refreshes the counter and saves
    /// player info.
    /// </summary>
    public void LoadSmallCoinPack()
    {
        totalCoinCount += 5000;
        UpdateCoinCountText();

        SaveLoadManager.SetPlayerInfo();
    }

    public void LoadMediumCoinPack()
    {
        totalCoinCount += 12500;
        UpdateCoinCountText();

        SaveLoadManager.SetPlayerInfo();
    }

    public void LoadLargeCoinPack()
    {
        totalCoinCount += 35000;
        UpdateCoinCountText();

        SaveLoadManager.SetPlayerInfo();
    }

    /// <summary>
    /// Plays the pulse animation for quest target slots 0 to 2; any other index plays nothing.
    /// </summary>
    public void AnimateTarget(int targetIndex)
    {
        switch (targetIndex)
        {
            case 0:
                UIAnimator.Play("QuestTarget_One");
                break;
            case 1:
                UIAnimator.Play("QuestTarget_Two");
                break;
            case 2:
                UIAnimator.Play("QuestTarget_Three");
                break;
        }
    }

    /// <summary>
    /// Returns false only when Unity reports the network as NotReachable; any carrier or local
    /// network counts as reachable.
    /// </summary>
    bool InternetIsReachable()
    {
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            return false;
        }

        return true;
    }
}
