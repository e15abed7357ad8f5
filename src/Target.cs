/// <summary>
/// Quest target kinds. BoardController indexes questTargetObjects and popupTargetObjects by this
/// value, so the order must stay as it is.
/// </summary>
public enum Target
{
    score,
    blueGem,
    greenGem,
    yellowGem,
    orangeGem,
    redGem,
    starGem,
    gemStone,
    stone
}
