using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the quest levels, in level order.
/// </summary>
public class QuestLevelHolder : MonoBehaviour
{
    public List<Quest> quests = new List<Quest>();
}
