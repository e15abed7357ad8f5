/*
 * Sends taps on this object to MenuController.instance.PlayQuestLevel with the levelNo that
 * MapLevelDisplayManager assigned, listening only while enabled.
 */
using HedgehogTeam.EasyTouch;
using UnityEngine;

public class MapLevelTapManager : MonoBehaviour
{
    public int levelNo;

    void OnEnable()
    {
        EasyTouch.On_SimpleTap += On_SimpleTap;
    }
    void OnDisable()
    {
        EasyTouch.On_SimpleTap -= On_SimpleTap;
    }

    void OnDestroy()
    {
        EasyTouch.On_SimpleTap -= On_SimpleTap;
    }

    public void On_SimpleTap(Gesture gesture)
    {
        // On_SimpleTap is a static event, so every marker receives every tap; this check keeps
        // only taps on this object.
        if (gesture.pickedObject == gameObject)
        {
            MenuController.instance.PlayQuestLevel(levelNo);
        }
    }
}
