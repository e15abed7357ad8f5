/*
 * Builds the game's object tree in code and runs its frames for the console. Build creates an
 * inactive root and hangs each script's object under it. It wires references by hand, fills the
 * rest with blank objects through Fill and Blank, then activates the root and runs one frame. The
 * public actions (StartGame, OpenMap, TapLevel, Swipe, Tap, Hammer, HammerTap) each fake one
 * input, through EasyTouch events or direct calls, and then call Settle. Settle steps EngineLoop
 * until nothing is pending and the board is still, up to a time cap. Wait steps for a fixed span
 * of game time instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HedgehogTeam.EasyTouch;
using TMPro;
using UnityEngine;
using UnityEngine.Purchasing;

/// <summary>
/// Builds the objects that the game's Unity scene holds, wired as the inspector wires them, and
/// plays the engine's part for them: the frame loop, and the touches and button presses that the
/// commands stand for. Blank objects stand in for art and sounds.
/// </summary>
public class Scene
{
    public BoardController board;
    public MenuController menu;
    public GameController game;
    public SoundManager sound;
    public HomeDisplayController homeDisplay;
    public HammerController hammer;
    public IAPManager store;
    public AdManager ads;
    public GameServicesManager services;
    /// <summary>
    /// One copy per quest in Quests.json, in level order. Index i holds level i + 1, which TapLevel
    /// and Render rely on.
    /// </summary>
    public List<GameObject> mapLevels = new List<GameObject>();

    public static Scene Build()
    {
        Scene scene = new Scene();

        // The MainCamera tag lets Camera.main find it. With orthographicSize 5, GetWorldSize
        // reports a height of 10 world units.
        GameObject mainCamera = new GameObject("Main Camera");
        mainCamera.tag = "MainCamera";
        mainCamera.transform.position = new Vector3(0, 0, -10);
        mainCamera.AddComponent<Camera>().orthographicSize = 5f;

        // Everything is wired while the scene is inactive, so the scripts wake up with their
        // references set, as they do when the engine loads a scene.
        GameObject root = new GameObject("Scene");
        root.SetActive(false);
        // Templates live under this inactive parent, so they never run themselves. A copy placed
        // under an active parent, as the map levels are below, does run.
        GameObject prefabs = Child(root, "Prefabs", false);

        scene.game = Child(root, "GameController").AddComponent<GameController>();

        GameObject menuObject = Child(root, "MenuController");
        scene.menu = menuObject.AddComponent<MenuController>();
        scene.menu.questLevelHolder = menuObject.AddComponent<QuestLevelHolder>();
        // The quest data overwrites the holder's fields from Quests.json next to the program, and
        // the number of map levels follows its quests list.
        JsonUtility.FromJsonOverwrite(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Quests.json")), scene.menu.questLevelHolder);

        ObjectPooler pooler = Child(root, "ObjectPooler").AddComponent<ObjectPooler>();
        pooler.gemPrefab = GemPrefab(prefabs, "Gem");
        pooler.gemPrefab_L = GemPrefab(prefabs, "Gem_L");

        scene.sound = Fill(Child(root, "SoundManager").AddComponent<SoundManager>());

        GameObject boardObject = Child(root, "BoardController");
        BoardController board = scene.board = boardObject.AddComponent<BoardController>();
        // Home starts active and the quest map hidden, so a new scene opens on the home screen.
        board.home = Child(root, "Home");
        board.questsMap = Child(root, "QuestsMap", false);
        board.grid = Child(root, "Grid").transform;

        // newGems already has its length, and each slot gets a holder transform under the grid.
        for (int i = 0; i < board.newGems.Length; i++)
        {
            board.newGems[i] = Child(board.grid.gameObject, "NewGems_" + i).transform;
        }

        board.gridPrefab = GridCellPrefab(prefabs, "GridCell");
        board.gridPrerab_Large = GridCellPrefab(prefabs, "GridCell_Large");
        board.progressBarIncrementFX = Child(prefabs, "ProgressBarIncrementFX");
        board.progressBarIncrementFX.AddComponent<DestroyByTime>().lifetime = 1f;
        board.questBar = Child(boardObject, "QuestBar", false);
        board.moveCounter = Child(board.questBar, "MoveCounter");
        board.popup_GameOver = Child(boardObject, "Popup_GameOver", false);
        board.doubleCoinButton = Child(board.popup_GameOver, "DoubleCoinButton");
        board.popup_QuestCompleted = Child(boardObject, "Popup_QuestCompleted", false);
        board.doubleCoinButton_Quest = Child(board.popup_QuestCompleted, "DoubleCoinButton");
        board.topBandImage = Child(boardObject, "TopBandImage").AddComponent<SpriteRenderer>();
        board.topBandImage.bounds.size = new Vector3(5.6f, 2f, 0);
        board.showAds = true;

        // Target-indexed arrays hold one slot per Target, slot arrays one per quest target (3).
        board.questTargetObjects = new GameObject[9];
        board.popupTargetObjects = new GameObject[9];
        board.targetCompletedIcon = new GameObject[3];
        board.questTargetTransform = new Transform[3];
        board.questTargetAnimators = new Animator[3];
        board.questTargetText = new TextMeshPro[3];
        board.popupTargetTransform = new Transform[3];
        board.popupTargetText = new TextMeshPro[3];
        board.questStars = new GameObject[3];
        board.questItemCollectSound = new AudioClip[3];

        GameObject hammerBase = Child(root, "HammerBase");
        GameObject hammerObject = Child(hammerBase, "Hammer");
        hammerObject.transform.localPosition = new Vector3(0.05f, 0.15f, -2f);
        HammerController hammer = scene.hammer = hammerObject.AddComponent<HammerController>();
        hammer.hammerCollider = hammerObject.AddComponent<CircleCollider2D>();
        hammer.hammerAnimator = hammerObject.AddComponent<Animator>();
        hammer.hammerImage = Child(hammerObject, "HammerImage");
        hammer.collidingGridCells = new List<GameObject>();
        // Slot 0 is the hammer's own collider, which Program checks before the hammer command.
        // Slot 1 is a pause button's collider.
        board.collidersToTurnoff[0] = hammer.hammerCollider;
        board.collidersToTurnoff[1] = Child(root, "PauseButton").AddComponent<CircleCollider2D>();

        // Fill runs after the hand wiring, so it only blanks references still null, and it fills
        // the arrays above element by element.
        Fill(board);

        scene.homeDisplay = Fill(board.home.AddComponent<HomeDisplayController>());

        Fill(board.questsMap.AddComponent<MapDisplayManager>());
        GameObject mapContent = Child(board.questsMap, "MapContent");
        // Levels are placed 2 units apart from this offset, so level 1 sits at y -1.8 and level 3
        // at 2.2, before any scrolling.
        mapContent.transform.localPosition = new Vector3(0, -1.8f, 0);
        mapContent.AddComponent<MapScrollManager>();
        GameObject mapLevelPrefab = MapLevelPrefab(prefabs);

        for (int i = 0; i < scene.menu.questLevelHolder.quests.Count; i++)
        {
            // Each copy takes the template's children and components. Its name is what Render
            // turns into "level N", and levelNo is set per copy.
            GameObject mapLevel = UnityEngine.Object.Instantiate(mapLevelPrefab);
            mapLevel.name = "MapLevel_" + (i + 1);
            mapLevel.transform.parent = mapContent.transform;
            mapLevel.transform.localPosition = new Vector3(0, 2f * i, 0);
            mapLevel.GetComponent<MapLevelDisplayManager>().levelNo = i + 1;
            scene.mapLevels.Add(mapLevel);
        }

        // The tags let scripts look these objects up by tag, and both tutorials and the arcade
        // tutorial start hidden.
        GameObject tutorialPopups = Child(root, "TutorialPopups");
        tutorialPopups.tag = "TutorialPopups";
        Child(tutorialPopups, "Tutorial1", false).tag = "Tutorial";
        Child(tutorialPopups, "Tutorial2", false).tag = "Tutorial";
        Child(tutorialPopups, "ArcadeTutorial", false).tag = "ArcadeTutorial";

        scene.ads = Child(root, "AdManager").AddComponent<AdManager>();
        scene.services = Child(root, "GameServicesManager").AddComponent<GameServicesManager>();

        // The store's console prices.
        StandInStore.prices[IAPManager.coinPackSmall_Consumable] = new ProductMetadata { isoCurrencyCode = "USD", localizedPrice = 0.99m };
        StandInStore.prices[IAPManager.coinPackMedium_Consumable] = new ProductMetadata { isoCurrencyCode = "USD", localizedPrice = 1.99m };
        StandInStore.prices[IAPManager.coinPackLarge_Consumable] = new ProductMetadata { isoCurrencyCode = "USD", localizedPrice = 4.99m };
        StandInStore.prices[IAPManager.noAds_NonConsumable] = new ProductMetadata { isoCurrencyCode = "USD", localizedPrice = 2.99m };
        // Added after the price table is filled, so the prices are in place when the store script
        // wakes with the root.
        scene.store = Child(root, "IAPManager").AddComponent<IAPManager>();

        root.SetActive(true);
        // One frame runs right after activation, so the returned scene has finished its first
        // frame.
        EngineLoop.Step();

        return scene;
    }

    /// <summary>
    /// A grid cell template with a box collider, five coin slots and seven placeholder colours;
    /// Fill supplies its other references.
    /// </summary>
    private static GameObject GridCellPrefab(GameObject parent, string name)
    {
        GameObject cell = Child(parent, name);
        cell.tag = "GridCell";

        GridManager gridManager = cell.AddComponent<GridManager>();
        gridManager.coll = cell.AddComponent<BoxCollider2D>();
        gridManager.coins = new GameObject[5];
        gridManager.gemPlaceHolderColor = new Color[7];

        for (int i = 0; i < gridManager.gemPlaceHolderColor.Length; i++)
        {
            // The colours fade from green to red: i = 0 gives (0, 1, 0.5), i = 3 gives (0.5, 0.5,
            // 0.5), and i = 6 gives (1, 0, 0.5).
            gridManager.gemPlaceHolderColor[i] = new Color(i / 6f, 1 - i / 6f, 0.5f, 1);
        }

        Fill(gridManager);
        // coinCollectFX only exists after Fill, so the tag is set afterwards.
        gridManager.coinCollectFX.gameObject.tag = "particleFX";

        return cell;
    }

    /// <summary>
    /// The two image objects are wired by hand so that regularGem sits under gemImage. Fill then
    /// blanks GemManager's other fields under the gem.
    /// </summary>
    private static GameObject GemPrefab(GameObject parent, string name)
    {
        GameObject gem = Child(parent, name);

        GemManager gemManager = gem.AddComponent<GemManager>();
        gemManager.gemImage = Child(gem, "GemImage");
        gemManager.regularGem = Child(gemManager.gemImage, "RegularGem");
        Fill(gemManager);

        return gem;
    }

    private static GameObject MapLevelPrefab(GameObject parent)
    {
        GameObject mapLevel = Child(parent, "MapLevel");
        mapLevel.AddComponent<MapLevelDisplayManager>();
        mapLevel.AddComponent<MapLevelTapManager>();
        Child(mapLevel, "LevelText").AddComponent<TextMeshPro>();

        // The current-level mark sits on the active-level mark, so locked levels show neither.
        GameObject activeIndicator = Child(mapLevel, "LevelActiveIndicator", false);
        activeIndicator.tag = "LevelActiveIndicator";
        Child(activeIndicator, "CurrentLevelIndicator").tag = "CurrentLevelIndicator";

        for (int i = 1; i <= 3; i++)
        {
            // Tags Star1 to Star3 are what Render counts as a level's stars.
            Child(mapLevel, "Star" + i, false).tag = "Star" + i;
        }

        return mapLevel;
    }

    /// <summary>
    /// The active flag is set before parenting. A child made inactive stays hidden even under an
    /// active parent.
    /// </summary>
    private static GameObject Child(GameObject parent, string name, bool active = true)
    {
        GameObject child = new GameObject(name);
        child.SetActive(active);
        child.transform.parent = parent.transform;

        return child;
    }

    /// <summary>
    /// Gives each inspector reference of the script that is still unset a blank object of its own:
    /// a child object (hidden until the script shows it), a child's transform, a child carrying the
    /// component, a blank clip, or an empty list. References to the game's own scripts stay unset.
    /// </summary>
    private static T Fill<T>(T script) where T : MonoBehaviour
    {
        // Only public instance fields declared on T itself are visited, not inherited ones. An
        // array field is filled element by element, so the array itself must already exist.
        foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
        {
            object value = field.GetValue(script);
            Array array = value as Array;

            if (array != null)
            {
                for (int i = 0; i < array.Length; i++)
                {
                    if (array.GetValue(i) == null)
                    {
                        // Element blanks are named after the field plus the index, for example
                        // "questStars_0".
                        array.SetValue(Blank(script, field.FieldType.GetElementType(), field.Name + "_" + i), i);
                    }
                }
            }
            else if (value == null)
            {
                // Generic fields, such as lists, get a new empty instance. Other types go to
                // Blank. A null array field also goes to Blank, which returns null for it, so it
                // stays null.
                field.SetValue(script, field.FieldType.IsGenericType ? Activator.CreateInstance(field.FieldType) : Blank(script, field.FieldType, field.Name));
            }
        }

        return script;
    }

    /// <summary>
    /// Returns a new object for GameObject, Transform, AudioClip and components from Component's
    /// own assembly, and null for every other type.
    /// </summary>
    private static object Blank(Component owner, Type type, string name)
    {
        if (type == typeof(GameObject))
        {
            return Child(owner.gameObject, name, false);
        }

        if (type == typeof(Transform))
        {
            return Child(owner.gameObject, name).transform;
        }

        if (type == typeof(AudioClip))
        {
            return new AudioClip { name = name };
        }

        // Only components from the same assembly as Component get a child that carries them. The
        // game's own scripts fall through and stay unset.
        if (typeof(Component).IsAssignableFrom(type) && type.Assembly == typeof(Component).Assembly)
        {
            return Child(owner.gameObject, name).AddComponent(type);
        }

        return null;
    }

    /// <summary>
    /// Runs frames until the board has settled and no coroutine, Invoke or timed Destroy is
    /// pending, for at most five minutes of game time.
    /// </summary>
    public void Settle()
    {
        // The cap is 300 s of game time. The do-while always runs at least one frame, even when
        // the board is already settled.
        float end = Time.time + 300f;

        do
        {
            EngineLoop.Step();
        }
        while ((EngineLoop.Pending || BoardIsBusy()) && Time.time < end);
    }

    private bool BoardIsBusy()
    {
        // A paused or finished game counts as settled, so an open popup doesn't hold Settle until
        // the cap. Otherwise a pending board check, a tapped gem or an unstable board keeps it
        // busy.
        return board.gameInProgress && !menu.gameIsPaused && (board.checkBoard || board.gemTapped || !board.BoardIsStable());
    }

    public void Wait(float seconds)
    {
        // Whole frames run until game time reaches the end, so the last frame may run past it.
        float end = Time.time + seconds;

        while (Time.time < end)
        {
            EngineLoop.Step();
        }
    }

    /// <summary>
    /// The home screen's Classic and Arcade buttons.
    /// </summary>
    public void StartGame(GameMode mode)
    {
        // The mode is chosen before SetupBoard runs, and the home screen is hidden first.
        game.gameMode = mode;
        board.home.SetActive(false);
        board.SetupBoard();
        Settle();
    }

    /// <summary>
    /// The home screen's Quest button.
    /// </summary>
    public void OpenMap()
    {
        board.home.SetActive(false);
        board.questsMap.SetActive(true);
        Settle();
    }

    public void TapLevel(int levelNo)
    {
        // A simple tap with the level's object as the picked object. The null check skips the
        // event when nothing has subscribed to it.
        EasyTouch.On_SimpleTap?.Invoke(new Gesture { pickedObject = mapLevels[levelNo - 1] });
        Settle();
    }

    /// <summary>
    /// A drag of dy pixels from the middle of the screen over ten frames, then the release.
    /// </summary>
    public void Swipe(float dy)
    {
        // Ten moves follow the start, each dy/10 further. For example, dy = 100 gives positions
        // start.y + 10 up to start.y + 100 and swipe lengths from 10 to 100. The end event reuses
        // the last gesture.
        Vector2 start = new Vector2(Screen.width / 2f, Screen.height / 2f);
        Gesture gesture = new Gesture { position = start };
        EasyTouch.On_SwipeStart?.Invoke(gesture);

        for (int i = 1; i <= 10; i++)
        {
            EngineLoop.Step();
            gesture = new Gesture
            {
                position = new Vector2(start.x, start.y + dy * i / 10),
                deltaPosition = new Vector2(0, dy / 10),
                deltaTime = EngineLoop.deltaTime,
                swipeLength = Math.Abs(dy * i / 10),
                swipeVector = new Vector2(0, dy * i / 10)
            };
            EasyTouch.On_Swipe?.Invoke(gesture);
        }

        EasyTouch.On_SwipeEnd?.Invoke(gesture);
        Settle();
    }

    public void Tap(int x, int y)
    {
        board.gemsOnBoard[x, y].TapGemObject();
        Settle();
    }

    /// <summary>
    /// Picks up the hammer, moves it over the cell, where its trigger meets the cell's collider if
    /// that is on, and drops it; once it is back on its base it leaves the cell's trigger.
    /// </summary>
    public void Hammer(int x, int y)
    {
        // The cell is taken from gridManagers2D with the same column and row order as gemsOnBoard.
        GridManager cell = board.gridManagers2D[x, y];

        hammer.PickUpHammer();
        hammer.transform.position = cell.transform.position;

        // The trigger message is sent only for an enabled collider, since a disabled collider
        // meets nothing.
        if (cell.coll.enabled)
        {
            hammer.gameObject.SendMessage("OnTriggerEnter2D", cell.coll);
        }

        // One frame passes with the hammer over the cell before it is dropped.
        EngineLoop.Step();
        hammer.DropHammer();
        Settle();
        // The exit message is sent after settling, whether or not the enter message was sent.
        hammer.gameObject.SendMessage("OnTriggerExit2D", cell.coll);
    }

    /// <summary>
    /// Two touches on the hammer, 0.2 s apart.
    /// </summary>
    public void HammerTap()
    {
        // With the collider off, both touches pick nothing.
        GameObject picked = hammer.hammerCollider.enabled ? hammer.gameObject : null;

        EasyTouch.On_TouchStart?.Invoke(new Gesture { pickedObject = picked });
        Wait(0.2f);
        EasyTouch.On_TouchStart?.Invoke(new Gesture { pickedObject = picked });
        Settle();
    }
}
