using UnityEngine;

/// <summary>
/// Starts quest levels from the map, opens the menu popups and answers the popups that the board
/// opens.
/// </summary>
public class MenuController : MonoBehaviour
{
    public static MenuController instance = null;

    public QuestLevelHolder questLevelHolder;
    public bool gameIsPaused;
    public string currentPopup = "";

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
    /// Locked levels keep levelNo 0, so only levels 1 to questLevel start.
    /// </summary>
    public void PlayQuestLevel(int levelNo)
    {
        BoardController board = BoardController.instance;

        if (levelNo >= 1 && levelNo <= board.questLevel)
        {
            board.questLevelToPlay = questLevelHolder.quests[levelNo - 1];
            GameController.instance.gameMode = GameMode.Quest;
            board.questsMap.SetActive(false);
            board.SetupBoard();
        }
    }

    public void CallMethod(string methodName)
    {
        Invoke(methodName, 0f);
    }

    public void OpenPopupHammerTutorial()
    {
        OpenPopup("HammerTutorial");
    }

    public void OpenPopupSuccess()
    {
        OpenPopup("Success");
    }

    public void OpenPopupFailure()
    {
        OpenPopup("Failure");
    }

    private void OpenPopup(string popupName)
    {
        BoardController.instance.popupAnimator.Play(popupName + "Popup_In");
        BoardController.instance.transparentLayer.SetActive(true);
        currentPopup = popupName;
        gameIsPaused = true;
    }

    /// <summary>
    /// Closing the extra-moves or shuffle offer declines it. Closing a tutorial marks it as seen,
    /// so it is shown once per mode.
    /// </summary>
    public void ClosePopup()
    {
        BoardController board = BoardController.instance;

        if (currentPopup == "GetMoves")
        {
            DeclineExtraMoves();
            return;
        }

        if (currentPopup == "Shuffle")
        {
            DeclineShuffle();
            return;
        }

        if (currentPopup == "Tutorial")
        {
            GameController.instance.tutorialCompleted = true;
            SaveLoadManager.SetPlayerInfo();
        }
        else if (currentPopup == "ArcadeTutorial")
        {
            GameController.instance.tutorialArcadeCompleted = true;
            SaveLoadManager.SetPlayerInfo();
        }

        HidePopup();

        if (board.gameInProgress)
        {
            board.TurnOnColliders();
        }
    }

    /// <summary>
    /// Buys extraMoves moves for extraMovePrice coins; without enough coins the offer stays open.
    /// The board is checked again, so a board without a group is shuffled.
    /// </summary>
    public void BuyExtraMoves()
    {
        BoardController board = BoardController.instance;

        if (board.totalCoinCount >= board.extraMovePrice)
        {
            board.totalCoinCount -= board.extraMovePrice;
            board.moveCount += board.extraMoves;
            board.offerExtraMoves = false;

            board.UpdateCoinCountText();
            board.UpdateMoveCountText();
            SaveLoadManager.SetPlayerInfo();

            ResumeGame(board.popupGetMoves);
            board.checkBoard = true;
        }
    }

    public void DeclineExtraMoves()
    {
        BoardController board = BoardController.instance;

        board.offerExtraMoves = false;
        board.popupGetMoves.SetActive(false);
        HidePopup();

        SoundManager.instance.PlayMatchSound(board.questFailedSound);
        SaveLoadManager.ClearGameData();
    }

    public void TakeShuffle()
    {
        BoardController board = BoardController.instance;

        board.usedShuffle = true;
        ResumeGame(board.popupShuffle);
        board.ShuffleBoard();
    }

    /// <summary>
    /// With the shuffle used up, EndGame settles coins and records and opens the game-over popup.
    /// </summary>
    public void DeclineShuffle()
    {
        BoardController board = BoardController.instance;

        board.usedShuffle = true;
        board.popupShuffle.SetActive(false);
        board.popupAnimator.Play("ShufflePopup_Out");
        board.EndGame();
    }

    private void HidePopup()
    {
        BoardController.instance.popupAnimator.Play(currentPopup + "Popup_Out");
        BoardController.instance.transparentLayer.SetActive(false);
        currentPopup = "";
        gameIsPaused = false;
    }

    private void ResumeGame(GameObject popup)
    {
        BoardController board = BoardController.instance;

        popup.SetActive(false);
        HidePopup();

        board.gameInProgress = true;
        board.TurnOnColliders();
        SoundManager.instance.GetSoundSettingsForBoard();
    }
}
