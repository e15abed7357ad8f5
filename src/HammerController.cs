/*
 * Runs the hammer power-up, which the player drags over the board to break the gem in the nearest
 * grid cell. While the hammer is picked up and not yet dropped, Update rescans the cells its
 * trigger overlaps and highlights the closest one. On drop, the hammer either returns to its base
 * or runs HitTheGem on that cell. HitTheGem plays the effects, collects the gem and resets the
 * hammer. The parent object doubles as the "no target" value for gridCellToDrop. Bomb, coin pouch
 * and gem stone cells have their colliders switched off for the whole drag, so they cannot be
 * targeted.
 */
using System.Collections;
using System.Collections.Generic;
using HedgehogTeam.EasyTouch;
using UnityEngine;

public class HammerController : MonoBehaviour
{
    /// <summary>
    /// Grid cells now overlapping the hammer's trigger; the enter and exit handlers keep each cell
    /// in it at most once.
    /// </summary>
    public List<GameObject> collidingGridCells;
    public CircleCollider2D hammerCollider;
    public GameObject hammerImage;
    public Animator hammerAnimator;
    /// <summary>
    /// Cell the hammer will strike on drop; while it equals the parent object, DropHammer sends the
    /// hammer back to base instead.
    /// </summary>
    public GameObject gridCellToDrop;
    public GameObject highlightedCell;
    public GameObject highlighter;
    public GemManager gem;
    public float currentDistanceFromCell;
    /// <summary>
    /// Starting value for the nearest-cell search, restored after every scan, so a cell more than
    /// 15 units away is never chosen.
    /// </summary>
    public float lastDistanceFromCell = 15;
    public bool isPickedUp;
    /// <summary>
    /// Set for the length of HitTheGem so Update stops retargeting while the hit plays out.
    /// </summary>
    public bool isDropped;

    BoxCollider2D gridCollider;
    GameObject gridCell;
    GridManager gridManager;

    /// <summary>
    /// Yield instructions created once and reused: 0.7 s for the swing, then 0.3 s for the break
    /// effect.
    /// </summary>
    WaitForSeconds hammerAnimationDelay = new WaitForSeconds(.7f);
    WaitForSeconds breakAnimationDelay = new WaitForSeconds(.3f);
    
    private float lastTapTime; // Store the last time the object was tapped
    private float currentTapTime; // Store the current tap time

    void Start()
    {
        // The parent is the hammer's base slot and serves as the "no target" value.
        gridCellToDrop = transform.parent.gameObject;
    }

    void OnEnable()
    {
        // Subscribes while enabled; OnDisable and OnDestroy unsubscribe so a disabled hammer
        // ignores touches.
        EasyTouch.On_TouchStart += On_TouchStart;
    }
    void OnDisable()
    {
        EasyTouch.On_TouchStart -= On_TouchStart;
    }
    void OnDestroy()
    {
        EasyTouch.On_TouchStart -= On_TouchStart;
    }
    public void On_TouchStart(Gesture gesture)
    {
        if (gesture.pickedObject == gameObject)
        {
            if (BoardController.instance.gameInProgress)
            {
                // Keeps the previous tap time so two taps on the hammer less than 1 second apart
                // open the tutorial, e.g. taps at 4.2 and 4.9 differ by 0.7.
                lastTapTime = currentTapTime;
                currentTapTime = Time.time;

                if (currentTapTime - lastTapTime < 1)
                {
                    OpenHammerTutorialPopup();
                }
            }
        }
    }

    void Update()
    {
        if (isPickedUp && !isDropped)
        {
            DetermineDropPlace();
        }
    }

    public void OpenHammerTutorialPopup()
    {
        MenuController.instance.CallMethod("OpenPopupHammerTutorial");
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        if (other.CompareTag("GridCell"))
        {
            if (!collidingGridCells.Contains(other.gameObject))
            {
                // Only objects tagged GridCell are tracked, and the Contains check keeps repeated
                // enters from adding duplicates.
                collidingGridCells.Add(other.gameObject);
            }
        }
    }

    void OnTriggerExit2D(Collider2D other)
    {
        if (collidingGridCells.Contains(other.gameObject))
        {
            collidingGridCells.Remove(other.gameObject);
        }
    }

    public void PickUpHammer()
    {
        isPickedUp = true;
        // Disables colliders of cells holding a bomb, coin pouch or gem stone so they cannot join
        // collidingGridCells during the drag.
        TurnOffUnavailableColliders();
    }


    public void DropHammer()
    {
        // Restores the colliders disabled at pick-up before the drop target is acted on.
        TurnOnColliders();
        TurnOffHighlightedCell();
        // A target other than the base slot means a cell was highlighted, so the hammer strikes
        // the gem that cell holds.
        if (gridCellToDrop != transform.parent.gameObject)
        {
            isDropped = true;
            BoardController.instance.checkBoard = true;
            gridManager = gridCellToDrop.GetComponent<GridManager>();
            gem = gridManager.GemWithin();
            StartCoroutine(HitTheGem());
        }
        else ReturnToBase();
    }

    void ReturnToBase()
    {
        transform.position = transform.parent.position;
        // Overwrites the position set above with a fixed offset from the base slot.
        transform.localPosition = new Vector3(0.05f, 0.15f, -2f);
        isPickedUp = false;
    }


    public void DetermineDropPlace()
    {
        // Keeps the overlapping cell with the smallest distance, e.g. cells at 1.2 and 0.8 units
        // give the second; cells are compared in list order and the first wins a tie.
        if (collidingGridCells.Count > 0)
        {
            for (int i = 0; i < collidingGridCells.Count; i++)
            {
                gridCell = collidingGridCells[i];

                currentDistanceFromCell = Vector3.Distance(transform.position, gridCell.transform.position);

                if (currentDistanceFromCell < lastDistanceFromCell)
                {
                    lastDistanceFromCell = currentDistanceFromCell;
                    gridCellToDrop = gridCell;
                }

            }

            // Swaps the highlight only when the target changes, switching the old highlighter off
            // before replacing the reference.
            if (highlightedCell != gridCellToDrop)
            {
                TurnOffHighlightedCell();
                highlighter = gridCellToDrop.GetComponent<GridManager>().highlighter;
                highlighter.SetActive(true);
                highlightedCell = gridCellToDrop;
            }

            // Reset so the next frame's scan does not have to beat this frame's best distance.
            lastDistanceFromCell = 15;
        }

        else
        {
            TurnOffHighlightedCell();
            highlightedCell = null;
            // With no overlap the target falls back to the base slot, so a drop here returns the
            // hammer.
            gridCellToDrop = transform.parent.gameObject;
            lastDistanceFromCell = 15;
        }
    }

    public void TurnOffHighlightedCell()
    {
        // The highlighter reference is never cleared, so this may switch off an object that is
        // already inactive.
        if (highlighter != null)
        {
            highlighter.SetActive(false);
        }
    }

    public void TurnOffUnavailableColliders()
    {
        // Visits every board cell, gridWidth by gridHeigth, and checks the three gem types also
        // used by TurnOnColliders.
        for (int i = 0; i < BoardController.instance.gridWidth; i++)
        {
            for (int j = 0; j < BoardController.instance.gridHeigth; j++)
            {
                if (BoardController.instance.gemsOnBoard[i, j].gemType == GemType.bomb ||
                    BoardController.instance.gemsOnBoard[i, j].gemType == GemType.coinPouch ||
                    BoardController.instance.gemsOnBoard[i, j].gemType == GemType.gemStone)
                {
                    BoardController.instance.gridManagers2D[i, j].coll.enabled = false;
                }
            }
        }
    }

    public void TurnOnColliders()
    {
        for (int i = 0; i < BoardController.instance.gridWidth; i++)
        {
            for (int j = 0; j < BoardController.instance.gridHeigth; j++)
            {
                if (BoardController.instance.gemsOnBoard[i, j].gemType == GemType.bomb ||
                    BoardController.instance.gemsOnBoard[i, j].gemType == GemType.coinPouch ||
                    BoardController.instance.gemsOnBoard[i, j].gemType == GemType.gemStone)
                {
                    BoardController.instance.gridManagers2D[i, j].coll.enabled = true;
                }
            }
        }
    }

    IEnumerator HitTheGem()
    {
        hammerAnimator.SetBool("HammerIsHit", true);

        yield return hammerAnimationDelay;

        hammerAnimator.SetBool("HammerIsHit", false);
        hammerImage.SetActive(false);

        // Stones are marked hammered and get the stone effect and sound; other gems get the item
        // break effect tinted by their color.
        if (gem.gemType == GemType.stone)
        {
            gem.hammered = true;
            gridManager.stoneBreakFX.Play();
            gridManager.PlayStoneBreakSound();
        }
        else
        {
            gridManager.PlayItemBreakSound();

            // Colors below numberOfColors index the palette directly; a color equal to
            // numberOfColors uses two below it, e.g. 5 of 5 gives index 3; any other color keeps
            // the previous tint.
            if (gem.gemColor < BoardController.instance.numberOfColors)
            {
                gridManager.breakFX.startColor = gridManager.gemPlaceHolderColor[gem.gemColor];
            }
            else if (gem.gemColor == BoardController.instance.numberOfColors)
            {
                gridManager.breakFX.startColor = gridManager.gemPlaceHolderColor[gem.gemColor - 2];
            }

            gridManager.breakFX.Play();
        }

        // The gem image stays hidden during the break delay and is shown again before the gem is
        // collected.
        gem.gemImage.SetActive(false);

        yield return breakAnimationDelay;
        
        hammerImage.SetActive(true);
        hammerAnimator.Play("HammerAppear");
        gem.gemImage.SetActive(true);
        // A gem whose color equals numberOfColors also adds one star.
        if (gem.gemColor == BoardController.instance.numberOfColors)
        {
            BoardController.instance.UpdateStarCount(1);
        }

        BoardController.instance.CollectGem(gem);
        BoardController.instance.UpdateCoinCount();

        // Clears the target and isDropped so the next pick-up starts fresh.
        gridCellToDrop = transform.parent.gameObject;
        isDropped = false;
        ReturnToBase();
    }
}
