/*
 * Runs the game as a text console. Main points saved data at an optional folder, builds the scene
 * and prints it, then passes each input line to Execute until "quit" or the end of input. Execute
 * first checks that a command fits the screen that is showing (home, quest map, board or popup)
 * and answers with a message if it does not. Otherwise it calls a Scene action that runs game time
 * until the board settles, and returns Render's text. Render picks one view by checking home, then
 * map, then board, and adds the open popup and any game-services posts not printed yet.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// Plays the game in a console, in the engine's place: it reads one command a line, turns it into
/// the touch or button press it stands for, lets game time run until the board settles, and prints
/// the state as text (the stand-in for the renderer). README lists the commands.
/// </summary>
public static class Program
{
    /// <summary>
    /// The scene being played. It is replaced by a fresh build when a mode command arrives away
    /// from the home screen, so code reads it through this field instead of keeping a copy.
    /// </summary>
    private static Scene scene;
    /// <summary>
    /// Count of entries of scene.services.posted already printed. Render prints only the entries
    /// past it, then moves it to the list's count. It is reset to 0 whenever the scene is rebuilt,
    /// because the posted list belongs to the old scene.
    /// </summary>
    private static int postsShown;

    public static void Main(string[] args)
    {
        // PlayerPrefs are kept in the folder given as the first argument or in GAME_DATA, if any.
        string dataPath = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("GAME_DATA");

        // An empty value counts as unset and keeps the default persistentDataPath, for example
        // when there is no argument and GAME_DATA is not set.
        if (!string.IsNullOrEmpty(dataPath))
        {
            // Set before Scene.Build, because scripts wake during Build and read PlayerPrefs
            // there, as GameController.Awake does when it checks for totalCoinCount.
            Application.persistentDataPath = dataPath;
        }

        scene = Scene.Build();
        Console.WriteLine(Render());

        string line;

        // Input is trimmed before the test, so "  quit " also stops the loop.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            // Echoing the trimmed command pairs each command with its output in a log.
            Console.WriteLine("> " + line.Trim());
            // Splitting on spaces drops empty entries, so "tap  2 3" gives three words, and a
            // blank line gives an empty array that Execute answers with "".
            Console.WriteLine(Execute(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
        }

        // Quitting, or the end of the input, closes the game as the engine does.
        EngineLoop.SendMessageToAll("OnApplicationQuit", null);
    }

    /// <summary>
    /// Returns either the rendered state or a one-line refusal. A refusal leaves the game
    /// untouched, because every check comes before the scene is changed.
    /// </summary>
    private static string Execute(string[] words)
    {
        if (words.Length == 0)
        {
            return "";
        }

        BoardController board = scene.board;
        MenuController menu = scene.menu;
        int x;
        int y;
        float number;

        switch (words[0])
        {
            case "classic":
            case "arcade":
            case "map":
                // Away from home, a mode command first goes back to a new home screen, unless a
                // game can still continue.
                if (!board.home.activeSelf)
                {
                    // While the extra-moves or shuffle offer is open, the game can still resume
                    // through BuyExtraMoves or TakeShuffle, so those popups count as a game in
                    // progress.
                    if (board.gameInProgress || menu.currentPopup == "GetMoves" || menu.currentPopup == "Shuffle")
                    {
                        return "a game is in progress";
                    }

                    // Back on the home screen, as the game's home button loads the scene again.
                    EngineLoop.UnloadScene();
                    // After this line, scene holds new objects, but the locals board and menu
                    // still point to the old ones. That is why the code below reads scene
                    // directly.
                    scene = Scene.Build();
                    postsShown = 0;
                }

                // For arcade or map, the home screen's lockArcade or lockQuest marker decides.
                // While that marker is active, the mode is refused and the home screen is printed
                // with the reason.
                if (words[0] == "classic")
                {
                    scene.StartGame(GameMode.Classic);
                }
                else if ((words[0] == "arcade" ? scene.homeDisplay.lockArcade : scene.homeDisplay.lockQuest).activeSelf)
                {
                    return Render() + "\n" + (words[0] == "arcade" ? "Arcade" : "Quest") + " is locked until the Classic tutorial is done";
                }
                else if (words[0] == "arcade")
                {
                    scene.StartGame(GameMode.Arcade);
                }
                else
                {
                    scene.OpenMap();
                }

                return Render();

            // Both commands need the quest map object to be active, which OpenMap sets.
            case "level":
            case "swipe":
                if (!board.questsMap.activeSelf)
                {
                    return "the quest map is not open";
                }

                // The distance is parsed with TryNumber, so "-3.5" is read the same in any locale.
                if (words[0] == "swipe" && words.Length == 2 && TryNumber(words[1], out number))
                {
                    scene.Swipe(number);
                }
                else if (words[0] == "level" && words.Length == 2 && int.TryParse(words[1], out x) && x >= 1 && x <= scene.mapLevels.Count)
                {
                    // Level numbers start at 1 and are bounded by the map levels built from
                    // Quests.json. For example, with 12 quests, "level 13" gets the usage message.
                    scene.TapLevel(x);
                }
                else
                {
                    return words[0] == "level" ? "level needs a level number from 1 to " + scene.mapLevels.Count : "swipe needs a distance in pixels, up if positive";
                }

                return Render();

            case "tap":
            case "hammer":
                // A null gemsOnBoard means no board has been set up yet. x is the column and y the
                // row, and row 0 is the bottom line that Render prints.
                if (words.Length != 3 || board.gemsOnBoard == null || !int.TryParse(words[1], out x) || !int.TryParse(words[2], out y) ||
                    x < 0 || y < 0 || x >= board.gridWidth || y >= board.gridHeigth)
                {
                    return words[0] + " needs a column and a row on the board";
                }

                // OpenPopup switches transparentLayer on, so board touches are refused while any
                // menu popup is open.
                if (board.transparentLayer.activeSelf)
                {
                    return "a popup covers the board";
                }

                if (words[0] == "tap")
                {
                    scene.Tap(x, y);
                }
                else if (scene.hammer.hammerCollider.enabled && board.gameInProgress)
                {
                    // The hammer's collider is slot 0 of board.collidersToTurnoff, wired in
                    // Scene.Build. When that collider is disabled, the hammer is treated as not
                    // pickable.
                    scene.Hammer(x, y);
                }
                else
                {
                    return "the hammer can't be picked up now";
                }

                return Render();

            case "hammertap":
                // No checks here: HammerTap picks nothing when the hammer's collider is off, so
                // the touches land on nothing.
                scene.HammerTap();
                return Render();

            case "close":
            case "moves":
            case "shuffle":
                // "close" answers any popup, while "moves" and "shuffle" need their own offer. For
                // example, "moves" while the Shuffle offer is open is refused.
                if (menu.currentPopup == "" || (words[0] == "moves" && menu.currentPopup != "GetMoves") || (words[0] == "shuffle" && menu.currentPopup != "Shuffle"))
                {
                    return words[0] == "close" ? "no popup is open" : "that offer is not open";
                }

                if (words[0] == "close")
                {
                    // ClosePopup on an offer declines it, as the code in MenuController shows.
                    menu.ClosePopup();
                }
                else if (words[0] == "moves")
                {
                    menu.BuyExtraMoves();
                }
                else
                {
                    menu.TakeShuffle();
                }

                // The menu calls mostly change flags, such as checkBoard after buying moves.
                // Settling runs the frames those changes set going.
                scene.Settle();
                return Render();

            case "double":
                // activeInHierarchy is true only while the button and its popup are both showing.
                // Either popup's button is accepted.
                if (!board.doubleCoinButton.activeInHierarchy && !board.doubleCoinButton_Quest.activeInHierarchy)
                {
                    return "no double-coins button is showing";
                }

                board.DoubleCoins();
                scene.Settle();
                return Render();

            case "buy":
            case "price":
                // A short name or a full product id is accepted; any other word, or a wrong word
                // count, gives null.
                string productId = words.Length == 2 ? ProductId(words[1]) : null;

                if (productId == null)
                {
                    return words[0] + " needs small, medium, large or noads";
                }

                if (words[0] == "price")
                {
                    // Reading a price needs no game time, so nothing is settled.
                    return "price: " + scene.store.GetProductPrice(productId);
                }

                // The id is compared with the IAPManager constants in turn, and "noads" reaches
                // the last branch.
                if (productId == IAPManager.coinPackSmall_Consumable)
                {
                    scene.store.BuySmallCoinPack();
                }
                else if (productId == IAPManager.coinPackMedium_Consumable)
                {
                    scene.store.BuyMediumCoinPack();
                }
                else if (productId == IAPManager.coinPackLarge_Consumable)
                {
                    scene.store.BuyLargeCoinPack();
                }
                else
                {
                    scene.store.BuyNoAds();
                }

                scene.Settle();
                return Render();

            case "restore":
                scene.store.RestorePurchases();
                scene.Settle();
                return Render();

            case "pause":
                // Sends the same message the engine sends when the app goes to the background. No
                // frames run, and the text only reports the save.
                EngineLoop.SendMessageToAll("OnApplicationPause", true);
                return Render() + "\npaused: progress saved";

            case "wait":
                // Negative or unparsed values are refused. Zero is accepted and runs no frame,
                // because Wait's loop test fails at once.
                if (words.Length != 2 || !TryNumber(words[1], out number) || number < 0)
                {
                    return "wait needs a number of seconds";
                }

                scene.Wait(number);
                return Render();

            default:
                return "unknown command: " + words[0];
        }
    }

    /// <summary>
    /// The invariant culture makes "." the decimal point everywhere, and NumberStyles.Float also
    /// accepts forms such as "-1.5" or "1e2".
    /// </summary>
    private static bool TryNumber(string text, out float number)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// The two arrays are matched by position. For example, "medium" is at index 1 and maps to
    /// coinPackMedium_Consumable, so both arrays must keep the same order.
    /// </summary>
    private static string ProductId(string name)
    {
        string[] ids = { IAPManager.coinPackSmall_Consumable, IAPManager.coinPackMedium_Consumable, IAPManager.coinPackLarge_Consumable, IAPManager.noAds_NonConsumable };
        string[] names = { "small", "medium", "large", "noads" };

        return ids.Contains(name) ? name : (names.Contains(name) ? ids[Array.IndexOf(names, name)] : null);
    }

    /// <summary>
    /// Exactly one of the home, map or board views is printed, chosen in that order. When none
    /// applies, only popup and post lines appear.
    /// </summary>
    private static string Render()
    {
        BoardController board = scene.board;
        MenuController menu = scene.menu;
        StringBuilder text = new StringBuilder();

        if (board.home.activeSelf)
        {
            HomeDisplayController home = scene.homeDisplay;
            text.Append("home screen | coins " + board.totalCoinCount);
            text.Append(home.bestClassicScore.activeSelf ? " | best Classic stars " + home.bestClassicScoreText.text : "");
            text.Append(home.bestArcadeScore.activeSelf ? " | best Arcade stars " + home.bestArcadeScoreText.text : "");
            text.Append(home.lockArcade.activeSelf ? " | Arcade locked" : "");
            text.Append(home.lockQuest.activeSelf ? " | Quest locked" : "");
        }
        else if (board.questsMap.activeSelf)
        {
            // Reports the world y of the map's MapScrollManager to two decimals, which Swipe
            // moves. The true argument also finds it while inactive.
            text.Append("quest map at y " + board.questsMap.transform.GetComponentInChildren<MapScrollManager>(true).transform.position.y.ToString("0.00", CultureInfo.InvariantCulture));

            foreach (GameObject level in scene.mapLevels)
            {
                Transform[] parts = level.GetComponentsInChildren<Transform>(true);
                // Stars are counted by tag prefix, and MapLevelPrefab tags them Star1 to Star3, so
                // the count runs from 0 to 3.
                int stars = parts.Count(p => p.gameObject.tag.StartsWith("Star") && p.gameObject.activeSelf);
                bool unlocked = parts.Any(p => p.CompareTag("LevelActiveIndicator") && p.gameObject.activeSelf);
                // activeInHierarchy is used because the current-level mark only shows while its
                // parent active-level mark is on too.
                bool current = parts.Any(p => p.CompareTag("CurrentLevelIndicator") && p.gameObject.activeInHierarchy);

                // "MapLevel_3" prints as "level 3".
                text.Append("\n  " + level.name.Replace("MapLevel_", "level ") + ": " + (unlocked ? "unlocked" : "locked"));
                // A level's star count and label text are printed only when it is unlocked.
                text.Append((current ? ", current" : "") + (unlocked ? ", stars " + stars + ", shows \"" + level.GetComponentInChildren<TMPro.TextMeshPro>(true).text + "\"" : ""));
            }
        }
        else if (board.gemsOnBoard != null)
        {
            bool quest = scene.game.gameMode == GameMode.Quest;

            // Quest prints the raw score and counts lit star objects. Classic and Arcade print
            // their on-screen score and star texts.
            text.Append(quest ? "Quest " + board.currentQuest + " | score " + board.score + " | stars lit " + board.questStars.Count(s => s.activeSelf) : scene.game.gameMode + " | score " + board.scoreText.text + " | stars " + board.starCountText.text);
            text.Append(" | coins " + board.totalCoinCount + " | hammer " + board.hammerPriceText.text + (quest ? " | moves " + board.moveCountText.text : ""));

            // Rows print from the top down, so row 0 comes last. Each token is padded to width 4,
            // for example "B3" becomes "  B3".
            for (int row = board.gridHeigth - 1; row >= 0; row--)
            {
                text.Append("\n ");

                for (int column = 0; column < board.gridWidth; column++)
                {
                    text.Append(Token(board.gemsOnBoard[column, row]).PadLeft(4));
                }
            }

            if (quest)
            {
                text.Append("\ntargets left:");

                for (int i = 0; i < board.questTargets.Length; i++)
                {
                    string left = board.questTargetText[i].text;
                    // An empty target text is printed as "done"; targets are separated by commas
                    // with none after the last.
                    text.Append(" " + board.questTargets[i] + " " + (left == "" ? "done" : left) + (i < board.questTargets.Length - 1 ? "," : ""));
                }
            }

            // The game is over when it is not in progress and no offer could restart it.
            if (!board.gameInProgress && menu.currentPopup != "GetMoves" && menu.currentPopup != "Shuffle")
            {
                text.Append("\ngame over | coins earned " + board.currentCoinCount + (board.highScoreAchieved ? " | new best score" : "") + (board.highStarCountAchieved ? " | new best star count" : ""));
            }
        }

        if (menu.currentPopup != "")
        {
            text.Append("\npopup: " + menu.currentPopup);
        }

        // Only posts added since the last render are printed.
        foreach (string post in scene.services.posted.Skip(postsShown))
        {
            text.Append("\nposted: " + post);
        }

        postsShown = scene.services.posted.Count;

        return text.ToString();
    }

    /// <summary>
    /// A colour 1 to 6 (6 is the star), S stone, B bomb and C coin pouch with their counters, G gem
    /// stone.
    /// </summary>
    private static string Token(GemManager gem)
    {
        // An empty cell prints as ".".
        if (gem == null)
        {
            return ".";
        }

        switch (gem.gemType)
        {
            case GemType.stone:
                return "S";
            case GemType.bomb:
                return "B" + gem.bombCounter;
            case GemType.coinPouch:
                return "C" + gem.coinPouchCounter;
            case GemType.gemStone:
                return "G";
            default:
                // Regular gems, and any type not listed above, print their colour number.
                return gem.gemColor.ToString();
        }
    }
}
