using System;

/// <summary>
/// One quest level. Each gemColumnsToGenerate array holds one column's layout codes, one a row and
/// bottom first: 0 is a random gem, 1 to 6 a fixed colour, 7 a gem stone and 8 a stone.
/// </summary>
[Serializable]
public class Quest
{
    public int questNo;
    public int gridWidth;
    public int gridHeigth;
    public int moveCount;
    public int topScore;
    public int randomnessRate;
    public int[] gemColumnsToGenerate_1;
    public int[] gemColumnsToGenerate_2;
    public int[] gemColumnsToGenerate_3;
    public int[] gemColumnsToGenerate_4;
    public int[] gemColumnsToGenerate_5;
    public int[] gemColumnsToGenerate_6;
    public Target[] targetTypes;
    public int[] targetValues;
}
