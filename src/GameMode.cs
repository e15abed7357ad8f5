/// <summary>
/// The three modes of play: Classic, Arcade and Quest.
/// </summary>
public enum GameMode
{
    Classic,
    Arcade,
    Quest
}
