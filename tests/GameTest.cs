using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The game keeps static singletons and events, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test plays on a scene that the example builds, with PlayerPrefs in a fresh folder, the
/// tutorials marked as seen and Random seeded.
/// </summary>
public abstract class GameTest : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString());

    protected Scene scene;

    protected GameTest()
    {
        Application.persistentDataPath = folder;
        PlayerPrefs.SetInt("tutorialCompleted", 1);
        PlayerPrefs.SetInt("tutorialArcadeCompleted", 1);
        UnityEngine.Random.InitState(7);
        scene = Scene.Build();
    }

    protected BoardController board
    {
        get { return scene.board; }
    }

    /// <summary>
    /// The game started again on the same PlayerPrefs.
    /// </summary>
    protected void Restart()
    {
        EngineLoop.UnloadScene();
        scene = Scene.Build();
    }

    public void Dispose()
    {
        EngineLoop.UnloadScene();
        UnityEngine.Purchasing.StandInStore.approvePurchases = false;
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Leaves a board with no group on it, NoMatch5 unless rows are given, and lets the game check it.
    /// </summary>
    protected void LeaveNoGroup(params string[] rows)
    {
        SetBoard(rows.Length > 0 ? rows : NoMatch5);
        board.checkBoard = true;
        scene.Settle();
    }

    protected void PlayQuest(int levelNo)
    {
        scene.OpenMap();
        scene.TapLevel(levelNo);
    }

    /// <summary>
    /// Sets the board from rows given top row first: a digit is a colour, S a stone, B a bomb, C a
    /// coin pouch and G a gem stone. A bomb or pouch becomes the board's special gem.
    /// </summary>
    protected void SetBoard(params string[] rows)
    {
        for (int row = 0; row < rows.Length; row++)
        {
            for (int x = 0; x < rows[row].Length; x++)
            {
                GemManager gem = board.gemsOnBoard[x, rows.Length - 1 - row];
                char code = rows[row][x];

                if (char.IsDigit(code))
                {
                    gem.gemType = GemType.regular;
                    gem.SetGemColor(code - '0');
                }
                else
                {
                    gem.SetGem(code == 'S' ? GemType.stone : code == 'B' ? GemType.bomb : code == 'C' ? GemType.coinPouch : GemType.gemStone);
                    board.specialGem = code == 'B' || code == 'C' ? gem : board.specialGem;
                    board.thereIsBomb |= code == 'B';
                    board.thereIsCoinPouch |= code == 'C';
                }
            }
        }
    }

    /// <summary>
    /// A board in which no two touching gems share a colour, and boards whose only group is three
    /// gems down the right-hand column, which keeps the game going after a test's own tap.
    /// </summary>
    protected static readonly string[] NoMatch5 = { "45123", "23451", "51234", "34512", "12345" };
    protected static readonly string[] Spare5 = { "45121", "23451", "51231", "34512", "12345" };
    protected static readonly string[] Spare6 = { "123454", "451234", "234514", "512345", "345123", "123451" };

    protected static string[] With(string[] rows, int row, string text)
    {
        string[] copy = rows.ToArray();
        copy[row] = text;
        return copy;
    }

    protected static string[] Put(string[] rows, int x, int y, char code)
    {
        string[] copy = rows.ToArray();
        char[] row = copy[rows.Length - 1 - y].ToCharArray();
        row[x] = code;
        copy[rows.Length - 1 - y] = new string(row);
        return copy;
    }

    protected int Count(Func<GemManager, bool> test)
    {
        return board.gemsOnBoard.Cast<GemManager>().Count(test);
    }
}
