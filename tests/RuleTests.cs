/*
 * Tests game rules with xUnit through the scene and board that the base class supplies. Each test
 * starts a mode or plays a quest, lays out gems as rows of characters, then taps or hammers cells.
 * It then checks the score, gem counts, quest counters, stars or coins. The layout is set after
 * the game starts and before the first action.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The rules that the jobs rest on, where a fault would hide.
/// </summary>
public class RuleTests : GameTest
{
    [Fact]
    public void StonesStopAGroupAndSpecialGemsNeverFormOne()
    {
        scene.StartGame(GameMode.Classic);
        SetBoard(With(NoMatch5, 4, "111S1"));
        // Holds the gem's reference so that Assert.Same can show the tap left that cell's gem in
        // place.
        GemManager pastTheStone = board.gemsOnBoard[4, 0];

        scene.Tap(1, 0);

        Assert.Equal(2, board.score);
        Assert.Same(pastTheStone, board.gemsOnBoard[4, 0]);
        Assert.Equal(0, Count(g => g.gemType == GemType.stone));

        SetBoard("SSS23", "BBB45", "GGG12", "CCC51", "12345");

        // Taps column 1 on rows 1 to 4; the score must still be 2 afterwards, so none of these
        // taps may score.
        for (int y = 1; y < 5; y++)
        {
            scene.Tap(1, y);
        }

        Assert.Equal(2, board.score);
        Assert.Equal(3, Count(g => g.gemType == GemType.gemStone));
    }

    [Fact]
    public void QuestTargetCountsOnlyItsOwnColourAndCompletesOnce()
    {
        PlayerPrefs.SetInt("questLevel", 2);
        Restart();
        PlayQuest(2);

        SetBoard(With(NoMatch5, 4, "22245"));
        scene.Tap(1, 0);

        Assert.Equal(3, board.greenGemsToCollect);
        Assert.Equal(6, board.yellowGemsToCollect);

        for (int i = 0; i < 2; i++)
        {
            SetBoard(With(NoMatch5, 4, "22224"));
            scene.Tap(1, 0);
        }

        // After two more taps green reaches 0, the first target's text is empty, and the target
        // count reads 2.
        Assert.Equal(0, board.greenGemsToCollect);
        Assert.Equal(2, board.numberOfTargetsToCollect);
        Assert.Equal("", board.questTargetText[0].text);
    }

    [Theory]
    [InlineData(0, 0, 3)]
    [InlineData(0, 3, 5)]
    public void BombAtAnEdgeTurnsOnlyCellsOnTheBoardToStone(int x, int y, int stones)
    {
        scene.StartGame(GameMode.Arcade);
        SetBoard(Put(With(Spare6, 0, "111454"), x, y, 'B'));
        // With the counter at 1, the corner (0,0) expects 3 stones and the edge cell (0,3) expects
        // 5, the neighbours of a 3x3 area that lie on the board.
        board.gemsOnBoard[x, y].bombCounter = 1;

        scene.Tap(1, 5);

        Assert.Equal(stones, Count(g => g.gemType == GemType.stone));
    }

    [Fact]
    public void QuestShuffleReachesEveryColumnOfABoardWiderThanItIsTall()
    {
        scene.menu.questLevelHolder.quests[0].gridWidth = 6;
        scene.menu.questLevelHolder.quests[0].gemColumnsToGenerate_6 = new int[5];
        PlayQuest(1);
        // Keeps column 5's gem references so that NotEqual can show the shuffle changed the last
        // column.
        GemManager[] lastColumn = Enumerable.Range(0, 5).Select(y => board.gemsOnBoard[5, y]).ToArray();

        LeaveNoGroup("345123", "512345", "234512", "451234", "123451");

        Assert.Equal(0, Count(g => g == null));
        Assert.True(board.ThereIsMatch());
        Assert.NotEqual(lastColumn, Enumerable.Range(0, 5).Select(y => board.gemsOnBoard[5, y]));
    }

    [Fact]
    public void SavedBoardOfTheWrongSizeIsNotLoaded()
    {
        PlayerPrefs.SetString("savedGame", "{\"gameMode\":0,\"score\":50,\"gems\":[{\"xCoord\":0,\"yCoord\":0,\"gemColor\":1}]}");

        scene.StartGame(GameMode.Classic);

        // The saved game holds one gem, and not one gem may appear on the Classic board.
        Assert.Equal(0, Count(g => g != null));
    }

    [Fact]
    public void ProgressBarLightsStarsAtThirtySixtyAndNinetyPercentOfTheTopScore()
    {
        PlayQuest(1);

        // Four yellows score 12; quest 1's top score is 150, so stars light at 45, 90 and 135.
        int[,] startAndStars = { { 32, 0 }, { 33, 1 }, { 77, 1 }, { 78, 2 }, { 122, 2 }, { 123, 3 } };

        // Each tap adds 12, so 32+12=44 stays below 45 while 33+12=45 lights the first star.
        for (int i = 0; i < startAndStars.GetLength(0); i++)
        {
            board.score = startAndStars[i, 0];
            SetBoard(With(NoMatch5, 4, "33345"));
            scene.Tap(1, 0);

            Assert.Equal(startAndStars[i, 1], board.questStars.Count(star => star.activeSelf));
        }
    }

    [Fact]
    public void HammerReachesACellThatAGemStoneHasLeft()
    {
        scene.StartGame(GameMode.Classic);
        board.totalCoinCount = 2000;
        SetBoard(Put(Spare5, 2, 4, 'G'));

        scene.Hammer(2, 0);
        scene.Hammer(2, 4);

        // Two hammer uses cost 750 in all, from 2000 down to 1250, and leave the price at 1000.
        Assert.Equal(1000, board.hammerPrice);
        Assert.Equal(1250, board.totalCoinCount);
    }
}
