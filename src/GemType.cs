/// <summary>
/// Kinds of cell: regular gem, stone, bomb, coin pouch and gem stone.
/// </summary>
public enum GemType
{
    regular,
    stone,
    bomb,
    coinPouch,
    gemStone
}
