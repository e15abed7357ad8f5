using System;

/// <summary>
/// One saved cell of a Classic or Arcade board.
/// </summary>
[Serializable]
public class Gem
{
    public int xCoord;
    public int yCoord;
    public GemType gemType;
    public int gemColor;
    public int bombCounter;
    public int coinPouchCounter;
}
